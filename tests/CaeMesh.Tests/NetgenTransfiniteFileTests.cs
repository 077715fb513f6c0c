/*
 * Checks that NetgenTransfiniteFile.Write balances conflicting edge counts on a box. One
 * hexahedron forms a geometry mesh, and each edge of its single part gets a count equal to its
 * rounded length. One x edge is then raised to 5, the file is written, and its text is parsed to
 * check the face and side records and the final count of each edge. Counts are keyed by
 * FeMesh.GmshTopologyId, but the file's edge numbers map back to visualization edge ids.
 */
using CaeMesh;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CaeMesh.Tests
{
    public class NetgenTransfiniteFileTests
    {
        [Fact]
        public void BoxFacesAreWrittenWithBalancedEdgeCounts()
        {
            // A 4 x 3 x 2 box; the element size 1 asks for 4, 3 and 2 elements along x, y and z, but one
            // x edge asks for 5
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // With 1 element per direction this is a single hexahedron with 8 nodes, 12 edges and
            // 6 faces, its nodes and element numbered from 1.
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 0 }, new double[] { 4, 3, 2 }, 1, 1, 1, 1, 1);
            FeMesh geometry = new FeMesh(nodes, elements, MeshRepresentation.Geometry);
            BasePart part = geometry.Parts.Values.Single();
            VisualizationData visualization = part.Visualization;
            Dictionary<int, int> sizedEdgeCounts = new Dictionary<int, int>();
            Dictionary<int, int> edgeIdLength = new Dictionary<int, int>();
            // The length of each edge is the distance from the first node of its first edge cell
            // to that cell's last node, rounded, so the box edges give 4, 3 or 2.
            for (int edgeId = 0; edgeId < visualization.EdgeCount; edgeId++)
            {
                int[] cell = visualization.EdgeCells[visualization.EdgeCellIdsByEdge[edgeId][0]];
                double[] a = nodes[cell[0]].Coor;
                double[] b = nodes[cell[cell.Length - 1]].Coor;
                int length = (int)Math.Round(Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (b[i] - a[i]) * (b[i] - a[i]))));
                edgeIdLength.Add(edgeId, length);
                // The wanted counts are keyed by GmshTopologyId, while edgeIdLength keeps the
                // plain visualization edge id used for checking later.
                sizedEdgeCounts.Add(FeMesh.GmshTopologyId(edgeId, part.PartId), length);
            }
            // The first edge of length 4, so one of the four edges along x.
            int longEdgeId = edgeIdLength.First(entry => entry.Value == 4).Key;
            sizedEdgeCounts[FeMesh.GmshTopologyId(longEdgeId, part.PartId)] = 5;
            string fileName = Path.Combine(Path.GetTempPath(), "CaeMesh.Tests.box.transfinite");
            //
            bool written = NetgenTransfiniteFile.Write(fileName, geometry, new[] { part }, TransfiniteThreeSidedEnum.No,
                                                       true, 135, null, sizedEdgeCounts);
            //
            Assert.True(written);
            string[] lines = File.ReadAllLines(fileName);
            // One record per box face, each with 4 in its third field.
            Assert.Equal("faces 6", lines[0]);
            Assert.Equal(6, lines.Count(line => line.StartsWith("face ") && line.Split(' ')[2] == "4"));
            // 24 equals 6 faces times 4.
            Assert.Equal(24, lines.Count(line => line.StartsWith("side 1 ")));
            Assert.Contains("edges 12", lines);
            // every edge of the box keeps its count, except the x edges, which all get 4 or all get 5
            Dictionary<int, int> counts = lines.Where(line => line.StartsWith("edge "))
                                               .ToDictionary(line => int.Parse(line.Split(' ')[1]) - 1,
                                                             line => int.Parse(line.Split(' ')[2]));
            Assert.Equal(12, counts.Count);
            // The raised edge sets the x count, which may stay at 4 or become 5.
            int xCount = counts[longEdgeId];
            Assert.InRange(xCount, 4, 5);
            // Length-4 edges must all share the x count, while the 3 and 2 edges keep their own
            // length as their count.
            foreach (var entry in edgeIdLength)
                Assert.Equal(entry.Value == 4 ? xCount : entry.Value, counts[entry.Key]);
        }
    }
}
