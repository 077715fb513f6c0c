/*
 * Each test builds nodes and elements in dictionaries, hands them to FeMesh, which sorts them into
 * parts, and then checks what the mesh derives from them. The tests cover the faces, edges and
 * vertices of a part's visualization, face and edge types, mass properties, shared surfaces, node
 * and part merging, model edges, deep cloning and shell thickening. Parts are found by the label
 * of one of their elements, because AddHexaBox starts the ids at a given value.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CaeMesh.Tests
{
    // The mesh core: parts, their visualization topology, shared items, merging and mass properties.
    public class FeMeshTests
    {
        [Fact]
        public void BoxOfHexahedraHasTheTopologyOfABox()
        {
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // The box is 2 x 1 x 1, divided 4 x 2 x 2, with ids starting at 1.
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 0 }, new double[] { 2, 1, 1 }, 4, 2, 2, 1, 1);
            //
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            BasePart part = mesh.Parts.Values.Single();
            VisualizationData visualization = part.Visualization;
            mesh.DetectPartFaceTypes(part, true);
            mesh.DetectPartEdgeTypes(part, true);
            //
            Assert.Equal(PartType.Solid, part.PartType);
            // The subdivisions do not show in the topology: a box has 6 faces, 12 edges and 8
            // vertices.
            Assert.Equal(6, visualization.FaceCount);
            Assert.Equal(12, visualization.EdgeCount);
            Assert.Equal(8, visualization.VertexNodeIds.Length);
            Assert.All(visualization.FaceEdgeIds, edgeIds => Assert.Equal(4, edgeIds.Length));
            Assert.All(visualization.FaceTypes, type => Assert.Equal(GeomFaceType.Plane, type));
            Assert.All(visualization.EdgeTypes, type => Assert.Equal(GeomCurveType.Line, type));
            // Face areas: 2 x (2 x 1) + 2 x (2 x 1) + 2 x (1 x 1) = 10; edge lengths: 4 x 2 + 4 x
            // 1 + 4 x 1 = 16.
            Assert.Equal(10, visualization.FaceAreas.Sum(), 9);
            Assert.Equal(16, visualization.EdgeLengths.Sum(), 9);
            // A box 2 x 1 x 1 of unit density
            Assert.Equal(2, part.MassProperties.Volume, 9);
            // Ixx about the centre of gravity is m(b² + c²) / 12, with m = 2 and b = c = 1, which
            // gives 1/3.
            Assert.Equal(2 * (1 + 1) / 12.0, part.MassProperties.InertiaMatrixCG[0][0], 9);
            Assert.Equal("C3D8", part.GetElementTypeName(typeof(LinearHexaElement)));
        }

        [Fact]
        public void StackedBoxesShareAFaceAndMergeIntoOneBox()
        {
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 0 }, new double[] { 1, 1, 1 }, 2, 2, 2, 1, 1);
            // The second unit cube starts at z = 1, on top of the first, with ids starting at 101.
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 1 }, new double[] { 1, 1, 1 }, 2, 2, 2, 101, 101);
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            BasePart lower = mesh.Parts.Values.First(part => part.Labels.Contains(1));
            BasePart upper = mesh.Parts.Values.First(part => part.Labels.Contains(101));
            //
            Dictionary<int, int> shared = mesh.GetSharedSurfaceIds(mesh.Parts.Values, true);
            var entry = shared.Single();
            Assert.Equal(upper.PartId, FeMesh.GetPartIdFromGmshTopologyId(entry.Key));
            Assert.Equal(lower.PartId, FeMesh.GetPartIdFromGmshTopologyId(entry.Value));
            // The shared face is the top of the lower box
            int[] faceNodeIds = lower.Visualization.GetNodeIdsForFaceId(FeMesh.GetItemIdFromGmshTopologyId(entry.Value));
            Assert.All(faceNodeIds, nodeId => Assert.Equal(1, mesh.Nodes[nodeId].Z));
            //
            Assert.Equal(9, mesh.MergeCoincidentNodes(mesh.Nodes.Keys.ToArray(), 1e-6, NodesToKeepEnum.SmallerID));
            BasePart merged = mesh.MergeParts(new[] { lower.Name, upper.Name });
            Assert.Single(mesh.Parts);
            // After merging, the inner face is gone and the merged part shows the 6 faces of a 1 x
            // 1 x 2 box.
            Assert.Equal(6, merged.Visualization.FaceCount);
            Assert.Equal(2, merged.MassProperties.Volume, 9);
        }

        [Fact]
        public void ModelEdgesSplitTheCellsIntoFaces()
        {
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 0 }, new double[] { 1, 1, 1 }, 2, 2, 2, 1, 1);
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            BasePart part = mesh.Parts.Values.Single();
            VisualizationData visualization = part.Visualization;
            Dictionary<int, List<int[]>> edgeIdEdgeCells = new Dictionary<int, List<int[]>>();
            // Starting at 1 leaves edge 0 out of the model edges; every other edge keeps its own
            // edge cells.
            for (int edgeId = 1; edgeId < visualization.EdgeCount; edgeId++)
                edgeIdEdgeCells.Add(edgeId, visualization.EdgeCellIdsByEdge[edgeId].Select(id => visualization.EdgeCells[id]).ToList());
            // Without its first edge the two faces of that edge become one
            mesh.SetPartVisualizationModelEdges(part, edgeIdEdgeCells);
            // Dropping one edge joins its two faces, so there are 6 - 1 = 5 faces and 12 - 1 = 11
            // edges.
            Assert.Equal(5, part.Visualization.FaceCount);
            Assert.Equal(11, part.Visualization.EdgeCount);
            // An edge cell across a face is not an edge of the cells
            edgeIdEdgeCells[1] = new List<int[]> { new[] { 1, 27 } };
            Assert.Throws<CaeException>(() => mesh.SetPartVisualizationModelEdges(part, edgeIdEdgeCells));
        }

        [Fact]
        public void ClosedTriangulatedCylinderIsASolidGeometryPart()
        {
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            int numOfSegments = 48;
            int elementId = 0;
            for (int k = 0; k < 2; k++)
            {
                for (int i = 0; i < numOfSegments; i++)
                {
                    double angle = 2 * Math.PI * i / numOfSegments;
                    // Ring 0 lies at z = 0 and ring 1 at z = 3, each with 48 nodes on the unit
                    // circle; nodes 1000 and 1001 are the centres of the caps.
                    nodes.Add(k * numOfSegments + i + 1, new FeNode(k * numOfSegments + i + 1, Math.Cos(angle), Math.Sin(angle), 3 * k));
                }
            }
            nodes.Add(1000, new FeNode(1000, 0, 0, 0));
            nodes.Add(1001, new FeNode(1001, 0, 0, 3));
            for (int i = 0; i < numOfSegments; i++)
            {
                int a = i + 1;
                int b = (i + 1) % numOfSegments + 1;
                // Per segment there are two side triangles and one triangle in each cap; the
                // bottom triangle lists b before a, so every triangle is wound with its normal
                // pointing out of the solid.
                elements.Add(++elementId, new LinearTriangleElement(elementId, new[] { a, b, b + numOfSegments }));
                elements.Add(++elementId, new LinearTriangleElement(elementId, new[] { a, b + numOfSegments, a + numOfSegments }));
                elements.Add(++elementId, new LinearTriangleElement(elementId, new[] { 1000, b, a }));
                elements.Add(++elementId, new LinearTriangleElement(elementId, new[] { 1001, a + numOfSegments, b + numOfSegments }));
            }
            //
            FeMesh geometry = new FeMesh(nodes, elements, MeshRepresentation.Geometry);
            BasePart part = geometry.Parts.Values.Single();
            geometry.DetectPartFaceTypes(part, true);
            geometry.DetectPartEdgeTypes(part, true);
            //
            Assert.IsType<GeometryPart>(part);
            Assert.Equal(PartType.Solid, part.PartType);
            // There are three faces, the side and two caps, and their edges are the two rims, both
            // circles.
            Assert.Equal(3, part.Visualization.FaceCount);
            Assert.Equal(1, part.Visualization.FaceTypes.Count(type => type == GeomFaceType.Cylinder));
            Assert.Equal(2, part.Visualization.FaceTypes.Count(type => type == GeomFaceType.Plane));
            Assert.All(part.Visualization.EdgeTypes, type => Assert.Equal(GeomCurveType.Circle, type));
            // The solid is a 48-sided prism, so its volume is the area of the inscribed polygon,
            // 0.5 x 48 x sin(7.5°) ≈ 3.133, times the height of 3, not π x 3.
            double polygonArea = 0.5 * numOfSegments * Math.Sin(2 * Math.PI / numOfSegments);
            Assert.Equal(3 * polygonArea, part.MassProperties.Volume, 9);
        }

        [Fact]
        public void MeshWithSetsAndSurfacesSurvivesDeepClone()
        {
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // Three unit hexahedra lie in a row along x, with ids starting at 1.
            TestMeshes.AddHexaBox(nodes, elements, new double[] { 0, 0, 0 }, new double[] { 3, 1, 1 }, 3, 1, 1, 1, 1);
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            BasePart part = mesh.Parts.Values.Single();
            PartProperties properties = part.GetProperties();
            properties.LinearHexaType = FeElementTypeLinearHexa.C3D8I;
            // The linear hexahedron type is changed to C3D8I through the part properties, and the
            // clone must keep that change.
            part.SetProperties(properties);
            // The end at x = 3 is the 2 x 2 nodes of one element face, which is why the clone's
            // set holds 4 labels.
            mesh.NodeSets.Add("End", new FeNodeSet("End", nodes.Values.Where(node => node.X == 3).Select(node => node.Id).ToArray()));
            mesh.ElementSets.Add("First", new FeElementSet("First", new[] { 1 }, false));
            FeSurface surface = new FeSurface("Bottom");
            // The clone's checks show that S1 of element 1 is the bottom face of that unit cube:
            // area 1, with its nodes at z = 0.
            surface.AddElementFace(FeFaceName.S1, "First");
            mesh.Surfaces.Add(surface.Name, surface);
            mesh.UpdateSurface(surface);
            //
            FeMesh clone = mesh.DeepClone();
            //
            Assert.Equal(4, clone.NodeSets["End"].Labels.Length);
            Assert.Equal(new[] { FeSurface.GetFaceId(1, FeFaceName.S1) }, clone.Surfaces["Bottom"].FaceIds);
            Assert.Equal(1, clone.Surfaces["Bottom"].Area, 9);
            Assert.All(clone.GetSurfaceNodeIds(clone.Surfaces["Bottom"]), nodeId => Assert.Equal(0, clone.Nodes[nodeId].Z));
            Assert.Equal("C3D8I", clone.Parts[part.Name].GetElementTypeName(typeof(LinearHexaElement)));
            Assert.Equal(6, clone.Parts[part.Name].Visualization.FaceCount);
        }

        [Fact]
        public void ThickenedBentPlateKeepsItsModelEdge()
        {
            // A plate of 2 x 2 quadrilaterals bent up along x = 2 into a flange 1 high
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            for (int j = 0; j <= 2; j++)
            {
                // Nodes 1 to 9 form a 3 x 3 grid at z = 0 with id 1 + i + 3j; nodes 10 to 12 stand
                // at (2, j, 1) above the line x = 2.
                for (int i = 0; i <= 2; i++) nodes.Add(1 + i + 3 * j, new FeNode(1 + i + 3 * j, i, j, 0));
                nodes.Add(10 + j, new FeNode(10 + j, 2, j, 1));
            }
            int elementId = 0;
            for (int j = 0; j < 2; j++)
            {
                for (int i = 0; i < 2; i++)
                {
                    int n = 1 + i + 3 * j;
                    elements.Add(++elementId, new LinearQuadrilateralElement(elementId, new[] { n, n + 1, n + 4, n + 3 }));
                }
                // The flange quadrilateral joins the nodes 3 + 3j and 6 + 3j on the line x = 2 to
                // the raised nodes, giving 4 plate and 2 flange elements.
                elements.Add(++elementId, new LinearQuadrilateralElement(elementId, new[] { 3 + 3 * j, 10 + j, 11 + j, 6 + 3 * j }));
            }
            FeMesh mesh = new FeMesh(nodes, elements, MeshRepresentation.Mesh);
            BasePart part = mesh.Parts.Values.Single();
            Assert.Equal(PartType.Shell, part.PartType);
            // A null result means that the thickening reports no orientation error for this part.
            Assert.Null(FeMesh.GetThickenShellMeshOrientationError(part));
            //
            Dictionary<int, Vec3D> normals = mesh.GetNodeNormals(new[] { part.Name }, mesh, true, null);
            // A thickness of 0.2 in 2 layers turns the 6 quadrilaterals into 12 hexahedra, with 3
            // layers of node coordinates.
            string[] warnings = mesh.ThickenShellMesh(new[] { part.Name }, normals, 0.2, 2, 0, false, out double[][][] layerCoor);
            //
            Assert.Empty(warnings);
            Assert.Equal(3, layerCoor.Length);
            Assert.Equal(PartType.Solid, part.PartType);
            Assert.Equal(12, part.Labels.Length);
            Assert.All(part.Labels, id => Assert.IsType<LinearHexaElement>(mesh.Elements[id]));
            // The plate 2 x 2 and the flange 2 x 1, both 0.2 thick, meet at a sharp edge
            Assert.Equal(1.2, part.MassProperties.Volume, 9);
        }
    }
}
