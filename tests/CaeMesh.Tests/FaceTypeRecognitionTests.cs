/*
 * Triangulates the side surface of a cylinder into a single visualization face and checks that
 * FaceTypeRecognition classifies it as a convex cylinder. The radius, the axis direction and a
 * point on the axis must come out close to the values used to build it.
 */
using CaeMesh;
using System;
using System.Collections.Generic;
using Xunit;

namespace CaeMesh.Tests
{
    public class FaceTypeRecognitionTests
    {
        [Fact]
        public void TessellatedCylinderIsRecognized()
        {
            // A cylinder of radius 2 about the axis through (1, -1, 0) along z, 24 nodes around and 5 rings
            const double radius = 2;
            const int numAround = 24;
            const int numRings = 5;
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            for (int k = 0; k < numRings; k++)
                for (int i = 0; i < numAround; i++)
                {
                    double angle = 2 * Math.PI * i / numAround;
                    // Node ids run from 1 ring by ring, and ring k lies at z = 1.5k.
                    int id = k * numAround + i + 1;
                    nodes.Add(id, new FeNode(id, 1 + radius * Math.Cos(angle), -1 + radius * Math.Sin(angle), 1.5 * k));
                }
            List<int[]> cells = new List<int[]>();
            for (int k = 0; k < numRings - 1; k++)
                for (int i = 0; i < numAround; i++)
                {
                    int a = k * numAround + i + 1;
                    // The modulo closes each ring: for k = 0 and i = 23, a = 24 and b = 1, giving
                    // the triangles (24, 1, 25) and (24, 25, 48).
                    int b = k * numAround + (i + 1) % numAround + 1;
                    cells.Add(new[] { a, b, b + numAround });
                    // Each quadrilateral between two rings is split into two triangles, which
                    // gives 4 x 24 x 2 = 192 cells.
                    cells.Add(new[] { a, b + numAround, a + numAround });
                }
            int[] cellIds = new int[cells.Count];
            for (int i = 0; i < cellIds.Length; i++) cellIds[i] = i;
            VisualizationData visualization = new VisualizationData();
            visualization.Cells = cells.ToArray();
            // All cells belong to face 0, the face index passed to GetFaceData.
            visualization.CellIdsByFace = new[] { cellIds };
            //
            GeomFaceData faceData = FaceTypeRecognition.GetFaceData(visualization, nodes, 0);
            //
            Assert.Equal(GeomFaceType.Cylinder, faceData.Type);
            Assert.True(faceData.Convex);
            // The 2 % band allows for the fit of a faceted surface whose vertices lie on the
            // circle.
            Assert.InRange(faceData.Radius, 0.98 * radius, 1.02 * radius);
            Assert.InRange(Math.Abs(faceData.Axis[2]), 0.999, 1.0);
            // the axis point lies on the cylinder axis
            Assert.InRange(faceData.Point[0], 0.98, 1.02);
            Assert.InRange(faceData.Point[1], -1.02, -0.98);
        }
    }
}
