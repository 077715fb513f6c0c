/*
 * Checks that GmshThreeBlockMesher turns the triangle gmsh has meshed into quadrangles only. The
 * fixture loads a right triangle whose sides carry five nodes each, and gmsh meshes it in 2D. A
 * TransfiniteFace then describes surface 1 by its corners, the angles at them and the curves of
 * each side, and the mesher replaces the surface mesh. The elements and nodes are read back from
 * gmsh to check their type, count, orientation and total area.
 */
using CaeMesh;
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CaeMesh.Tests
{
    /// <summary>
    /// Joins the collection that shares GmshFixture, so this test runs in the single gmsh session
    /// and never runs alongside the other gmsh tests.
    /// </summary>
    [Collection("gmsh")]
    public class GmshThreeBlockMesherTests
    {
        private readonly GmshFixture _gmsh;

        public GmshThreeBlockMesherTests(GmshFixture gmsh)
        {
            _gmsh = gmsh;
        }

        [Fact]
        public void ThreeSidedFaceIsMeshedByQuads()
        {
            // A right triangle with four elements on each side
            _gmsh.OpenGeo("three_sided",
                "SetFactory(\"OpenCASCADE\");\n" +
                "Point(1) = {0, 0, 0}; Point(2) = {2, 0, 0}; Point(3) = {0, 2, 0};\n" +
                "Line(1) = {1, 2}; Line(2) = {2, 3}; Line(3) = {3, 1};\n" +
                "Curve Loop(1) = {1, 2, 3}; Plane Surface(1) = {1};\n" +
                "Transfinite Curve{1, 2, 3} = 5;\n");
            Gmsh.Model.Mesh.Generate(2);
            // The angles 90, 45 and 45 are the triangle's corner angles at points 1 (the origin),
            // 2 and 3, and each side is made of one curve.
            TransfiniteFace face = new TransfiniteFace(1, new[] { 1, 2, 3 }, new double[] { 90, 45, 45 },
                                                       new[] { new[] { 1 }, new[] { 2 }, new[] { 3 } });
            //
            GmshThreeBlockMesher.Mesh(face, true, out ThreeBlockGrid grid);
            //
            Gmsh.Model.Mesh.GetElements(out int[] types, out IntPtr[][] tags, out IntPtr[][] nodeTags, 2, 1);
            // In gmsh, element type 3 is the 4-node quadrangle, so a single entry means the
            // surface holds nothing else.
            Assert.Equal(new[] { 3 }, types);                      // quads only
            Assert.Equal(grid.Quads.Length, tags[0].Length);
            // Each side has 5 nodes, so 4 segments; each block takes half of two sides, so it is 2
            // x 2 quads, and 3 x 4 gives 12.
            Assert.Equal(12, tags[0].Length);                      // three blocks of 2 x 2 quads
            // Coordinates come back as one flat array of x, y, z triples, so node i starts at
            // index 3 * i.
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] allTags, out double[] coor, -1, -1);
            Dictionary<IntPtr, double[]> tagCoor = new Dictionary<IntPtr, double[]>();
            // Only x and y are kept because the triangle lies in the plane z = 0.
            for (int i = 0; i < allTags.Length; i++) tagCoor[allTags[i]] = new[] { coor[3 * i], coor[3 * i + 1] };
            // all quads turn the same way, none is folded, and together they cover the triangle
            double area = 0;
            int numPositive = 0;
            for (int i = 0; i < tags[0].Length; i++)
            {
                double quadArea = 0;
                for (int j = 0; j < 4; j++)
                {
                    double[] a = tagCoor[nodeTags[0][4 * i + j]];
                    double[] b = tagCoor[nodeTags[0][4 * i + (j + 1) % 4]];
                    // Shoelace formula: this gives the signed area, positive for counterclockwise
                    // nodes; the square (0,0),(1,0),(1,1),(0,1) gives +1.
                    quadArea += 0.5 * (a[0] * b[1] - b[0] * a[1]);
                }
                if (quadArea > 0) numPositive++;
                area += quadArea;
            }
            // Either every quad is positive or none is, so no quad is turned the other way.
            Assert.True(numPositive == 0 || numPositive == tags[0].Length);
            // The triangle's area is 0.5 * 2 * 2 = 2; the absolute value accepts either winding,
            // compared to 6 decimal places.
            Assert.Equal(2.0, Math.Abs(area), 6);
        }
    }
}
