/*
 * Checks that SweepMethods.CreateSweepMesh fills a gmsh box with hexahedra by sweeping the bottom
 * mesh. Gmsh builds a 1 x 1 x 2 box and meshes its surfaces in 2D. Each surface is sorted into
 * source, target or side by its z range, and its bounding curves are recorded. The target mesh is
 * cleared, and the source quads and the layers along a vertical edge are counted. After the sweep,
 * the test checks the hexahedron count, the quads copied onto the target and the minimum scaled
 * Jacobian that the sweep reports. It runs in the shared gmsh session under its own model.
 */
using CaeMesh;
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace CaeMesh.Tests
{
    [Collection("gmsh")]
    public class SweepMethodsTests
    {
        [Fact]
        public void GmshBoxIsSweptIntoHexahedra()
        {
            // A 1 x 1 x 2 box: the bottom is the source, the top the target and the rest the side walls,
            // all but the target meshed by structured quads
            Gmsh.Model.Add("sweep_box");
            // Corner (0,0,0) with extents 1, 1 and 2.
            int volumeId = Gmsh.Model.OCC.AddBox(0, 0, 0, 1, 1, 2);
            // Synchronize moves the OpenCASCADE entities into the gmsh model; without it the
            // meshing and queries below would find no surfaces.
            Gmsh.Model.OCC.Synchronize();
            // Equal minimum and maximum sizes fix the mesh size at 0.5 on every curve.
            Gmsh.Option.SetNumber("Mesh.MeshSizeMin", 0.5);
            Gmsh.Option.SetNumber("Mesh.MeshSizeMax", 0.5);
            Gmsh.Model.Mesh.SetTransfiniteAutomatic();
            Gmsh.Model.Mesh.Generate(2);
            HashSet<int> source = new HashSet<int>();
            HashSet<int> sides = new HashSet<int>();
            HashSet<int> target = new HashSet<int>();
            Dictionary<int, int[]> surfaceIdEdgeIds = new Dictionary<int, int[]>();
            Gmsh.Model.GetEntities(out Tuple<int, int>[] surfaces, 2);
            foreach (var surface in surfaces)
            {
                Gmsh.Model.GetBoundingBox(2, surface.Item2, out _, out _, out double zMin, out _, out _, out double zMax);
                // A 1e-6 tolerance: zMax near 0 is the bottom, zMin near 2 is the top, and
                // anything else is a side wall.
                if (zMax < 1e-6) source.Add(surface.Item2);
                else if (zMin > 2 - 1e-6) target.Add(surface.Item2);
                else sides.Add(surface.Item2);
                // The downward adjacencies of a surface are its bounding curves; Math.Abs keeps
                // the tags nonnegative.
                Gmsh.Model.GetAdjacencies(2, surface.Item2, out _, out int[] edgeIds);
                surfaceIdEdgeIds.Add(surface.Item2, edgeIds.Select(Math.Abs).ToArray());
            }
            // Only the target mesh is removed, so the sweep has to create its quads.
            Gmsh.Model.Mesh.Clear(new[] { new Tuple<int, int>(2, target.Single()) });
            Gmsh.Model.Mesh.GetElements(out _, out IntPtr[][] sourceTags, out _, 2, source.Single());
            int numOfSourceQuads = sourceTags[0].Length;
            // The vertical edge is a curve spanning the full height of 2, taken from the bounding
            // curves of any surface.
            int verticalEdgeId = surfaceIdEdgeIds.Values.SelectMany(ids => ids).First(id =>
            {
                Gmsh.Model.GetBoundingBox(1, id, out _, out _, out double zMin, out _, out _, out double zMax);
                return zMax - zMin > 2 - 1e-6;
            });
            // The end nodes are included, so for example 5 nodes would give 4 layers.
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] verticalNodeTags, out _, 1, verticalEdgeId, true, false);
            int numOfLayers = verticalNodeTags.Length - 1;
            List<string> output = new List<string>();
            //
            SweepMethods.CreateSweepMesh(source, sides, target, 2, surfaceIdEdgeIds, volumeId, output.Add);
            //
            Gmsh.Model.Mesh.GetElements(out int[] types, out IntPtr[][] tags, out _, 3, volumeId);
            // In gmsh, element type 5 is the 8-node hexahedron.
            Assert.Equal(new[] { 5 }, types);                      // linear hexahedra only
            // Both counts must exceed 1, so the product check below is not met by a trivial
            // one-element sweep.
            Assert.True(numOfSourceQuads > 1 && numOfLayers > 1);
            Assert.Equal(numOfSourceQuads * numOfLayers, tags[0].Length);
            Gmsh.Model.Mesh.GetElements(out int[] capTypes, out IntPtr[][] capTags, out _, 2, target.Single());
            Assert.Equal(new[] { 3 }, capTypes);                   // the target got the quads of the source
            Assert.Equal(numOfSourceQuads, capTags[0].Length);
            string quality = output.Single(line => line.StartsWith("Scaled Jacobian: min "));
            // From a line such as "Scaled Jacobian: min 1.0, ...", field 3 is the value with its
            // trailing comma, parsed in the invariant culture.
            double minQuality = double.Parse(quality.Split(' ')[3].TrimEnd(','), CultureInfo.InvariantCulture);
            Assert.True(minQuality > 0.99, quality);
        }
    }
}
