/*
 * Builds two boxes of hexahedra, a smaller box standing on the top of a larger one, and puts each
 * in a group of its own. It then checks that the contact graph finds a single interface between
 * them, with an upward pull direction, the contact area and the volume of the lower cluster.
 */
using CaeGlobals;
using CaeMesh;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CaeMesh.Tests
{
    public class DisassemblyTests
    {
        [Fact]
        public void UpperOfTwoStackedBoxesIsPulledUp()
        {
            // Two boxes of hexahedra, the second one standing on the first one; the 64 cells of the top of the
            // first one are searched through a grid
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // The last two arguments start the ids at 1 for the lower box and at 1001 for the
            // upper box, so each part can be found by a label.
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 0 }, new double[] { 2, 2, 1 }, 8, 8, 1, 1, 1);
            // The upper box, 1 x 1 x 1, stands on the middle of the 2 x 2 top face, so the contact
            // area is 1.
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0.5, 0.5, 1 }, new double[] { 1, 1, 1 }, 1, 1, 2, 1001, 1001);
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            BasePart lower = mesh.Parts.Values.First(part => part.Labels.Contains(1));
            BasePart upper = mesh.Parts.Values.First(part => part.Labels.Contains(1001));
            List<List<BasePart>> connectedParts = new List<List<BasePart>>
            {
                new List<BasePart> { lower },
                new List<BasePart> { upper }
            };
            // The tolerance comes from the bounding box of the first part of each group.
            double tolerance = DisassemblyContactGraph.GetDefaultTolerance(connectedParts.Select(parts => parts[0].BoundingBox));
            //
            DisassemblyContactGraph graph = DisassemblyContactGraph.Create(mesh, connectedParts, tolerance);
            //
            ExplodedViewInterface contact = Assert.Single(graph.Interfaces);
            // Groups are indexed in the order of connectedParts: the lower box is 0 and the upper
            // box is 1.
            Assert.Same(contact, graph.GetInterface(0, 1));
            Assert.True(contact.HasDirection);
            Assert.False(contact.IsAxialDirection);
            Assert.Equal(1.0, contact.DirectionConfidence, 6);
            Assert.Equal(new double[] { 0, 0, 1 }, contact.Direction.CoorRounded(6));
            Assert.Equal(1.0, contact.Area, 6);
            // Cluster 0 is the lower box: 2 x 2 x 1 gives 4.
            Assert.Equal(4.0, graph.Clusters[0].Volume, 6);
        }
    }
}
