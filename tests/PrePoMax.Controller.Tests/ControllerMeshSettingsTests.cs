/*
 * Checks that the settings on mesh setup items change what the Netgen and Gmsh meshers produce.
 * Each test opens a fresh FrmMain, imports a box 10 x 20 x 30 (or a cylinder or a plate) written
 * as a .brep, adds setup items and meshes through the form's Controller. The helper Add attaches
 * each item to the whole part unless it already names its own geometry. The helper Mesh fails the
 * test with the Controller's meshing errors when meshing fails. The tests keep the item objects
 * they added and change their properties between calls to Mesh, so each new mesh reflects the
 * changed settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CaeMesh;
using PrePoMax;
using Xunit;

namespace PrePoMax.ControllerTests
{
    // The settings of the mesh setup items reach the meshers: Gmsh and the NetGen stand-in (with Debian's gmsh) mesh a
    // box 10 x 20 x 30 and a plate 20 x 10; run under xvfb-run
    public class ControllerMeshSettingsTests
    {
        /// <summary>
        /// The box is 10 x 20 x 30, so it has four edges of each length and a volume of 6000; later
        /// assertions count nodes and check the volume against these numbers.
        /// </summary>
        private static string WriteBox()
        {
            return ControllerMeshingTests.WriteBrep("box", "Box(1) = {0, 0, 0, 10, 20, 30};\n");
        }
        /// <summary>
        /// Returns the same item it received, typed as given, so a test can keep it and change its
        /// properties before the next Mesh call.
        /// </summary>
        private static T Add<T>(Controller controller, GeometryPart part, T item) where T : MeshSetupItem
        {
            // An item without CreationIds gets the geometry id of the whole part, made from item
            // id 0 and GeometryType.Part. An item that already names an edge or face keeps that
            // selection.
            if (item.CreationIds == null) item.CreationIds = new int[] { FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) };
            controller.AddMeshSetupItem(item);
            return item;
        }
        /// <summary>
        /// Meshes only the named part and returns only that part's elements, read through its
        /// Labels. Parts meshed earlier in the same model are not counted.
        /// </summary>
        private static FeElement[] Mesh(Controller controller, GeometryPart part)
        {
            string[] meshedPartNames;
            // If CreateMeshes returns false, the assertion message is the Controller's last
            // meshing errors joined by spaces.
            Assert.True(controller.CreateMeshes(new string[] { part.Name }, out meshedPartNames),
                        string.Join(" ", controller.LastMeshingErrors));
            return controller.Model.Mesh.Parts[part.Name].Labels.Select(id => controller.Model.Mesh.Elements[id]).ToArray();
        }
        // The first edge 30 long selected by a local size of 10 elements
        private static int AddLocalSizeOn30Edge(Controller controller, GeometryPart part)
        {
            // The index into EdgeLengths is used as the edge id. The box has four edges 30 long,
            // and FindIndex picks the lowest index among them. The length is compared within 1e-6
            // rather than exactly.
            int edgeId = Array.FindIndex(part.Visualization.EdgeLengths, length => Math.Abs(length - 30) < 1e-6);
            // Ten elements on an edge 30 long give elements 3 long, which is finer than any MaxH
            // these tests use with it.
            Add(controller, part, new LocalMeshSize("Local_Mesh_Size-1")
            {
                Type = LocalMeshSizeTypeEnum.NUM_OF_ELEMENTS, NumOfElements = 10,
                CreationIds = new int[] { FeMesh.GetGeometryId(edgeId, (int)GeometryType.Edge, part.PartId) }
            });
            return edgeId;
        }

        [Fact]
        public void MaxSizeAloneAndTheElementsPerCurveAndEdgeSizeTheNetgenAndGmshMeshes()
        {
            // The first pass leaves the part on the default mesher, which is Netgen. The second
            // pass adds a TetrahedralGmsh item first, so the same settings are checked with Gmsh.
            foreach (bool gmsh in new[] { false, true })
            {
                using (FrmMain form = new FrmMain())
                {
                    var controller = form.Controller;
                    controller.ImportCadFile(WriteBox());
                    GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                    if (gmsh) Add(controller, part, new TetrahedralGmsh("Tetrahedral_Gmsh-1"));
                    // The element count with no MeshingParameters item is the baseline for the
                    // comparisons below.
                    int numOfDefaultElements = Mesh(controller, part).Length;
                    // MaxH 20 is larger than every edge except the 30 long ones, so the mesh must
                    // get coarser than the default.
                    MeshingParameters meshingParameters = Add(controller, part, new MeshingParameters("Meshing_Parameters-1") { MaxH = 20 });
                    int numOfElements = Mesh(controller, part).Length;
                    Assert.True(numOfElements < numOfDefaultElements);
                    // Netgen gives each edge at least its elements per edge: the 10 long edges 5 instead of 1
                    meshingParameters.ElementsPerEdge = 5;
                    // Only the Netgen pass checks the effect of ElementsPerEdge; the Gmsh pass
                    // sets the value but asserts nothing about it.
                    if (!gmsh) Assert.True(Mesh(controller, part).Length > numOfElements);
                    // MaxH 2 splits even the 10 long edges into 5 elements, so the mesh must be
                    // finer than the default one.
                    meshingParameters.MaxH = 2;
                    Assert.True(Mesh(controller, part).Length > numOfDefaultElements);
                    // More elements per radius of curvature refine a cylinder below the max size
                    controller.ImportCadFile(ControllerMeshingTests.WriteBrep("cyl", "Cylinder(1) = {0, 0, 0, 0, 0, 20, 5};\n"));
                    // The cylinder is a second part in the same model. It gets its own items with
                    // new names (-2), and Mesh counts only its elements.
                    part = (GeometryPart)controller.Model.Geometry.Parts["cyl"];
                    if (gmsh) Add(controller, part, new TetrahedralGmsh("Tetrahedral_Gmsh-2"));
                    meshingParameters = Add(controller, part, new MeshingParameters("Meshing_Parameters-2") { ElementsPerCurve = 1 });
                    numOfElements = Mesh(controller, part).Length;
                    // Raising ElementsPerCurve from 1 to 4 refines the curved edges of the
                    // cylinder. The element count must grow even though MaxH is unchanged.
                    meshingParameters.ElementsPerCurve = 4;
                    Assert.True(Mesh(controller, part).Length > numOfElements);
                }
            }
        }

        [Fact]
        public void GmshAndNetgenItemSettingsChangeTheMesh()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                controller.ImportCadFile(WriteBox());
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                TetrahedralGmsh tetrahedralGmsh = Add(controller, part, new TetrahedralGmsh("Tetrahedral_Gmsh-1"));
                // Node coordinates are joined as strings and sorted, so two meshes compare equal
                // only when they have the same set of node positions, whatever their node
                // numbering.
                Func<string> getCoor = () => string.Join(" ", controller.Model.Mesh.Nodes.Values.Select(node => node.X + "," + node.Y + "," + node.Z)
                                                                                        .OrderBy(coor => coor));
                Mesh(controller, part);
                // The first mesh uses the item's default 3D algorithm; its coordinates are kept to
                // compare with the HXT mesh.
                string delaunay = getCoor();
                tetrahedralGmsh.AlgorithmMesh3D = GmshAlgorithmMesh3DEnum.HXT;
                Mesh(controller, part);
                Assert.NotEqual(delaunay, getCoor());
                // Recombined shells are quadrilaterals
                controller.ImportCadFile(ControllerMeshingTests.WriteBrep("plate", "Rectangle(1) = {0, 0, 0, 20, 10};\n"));
                part = (GeometryPart)controller.Model.Geometry.Parts["plate"];
                ShellGmsh shellGmsh = Add(controller, part, new ShellGmsh("Shell_Gmsh-1") { AlgorithmRecombine = GmshAlgorithmRecombineEnum.BLOSSOM_FULL_QUAD });
                // BLOSSOM_FULL_QUAD recombination must leave no triangles: every element is a
                // ParabolicQuadrilateralElement, second order by default.
                Assert.All(Mesh(controller, part), element => Assert.IsType<ParabolicQuadrilateralElement>(element));
                // The Gmsh shell item is switched off and stays in the model, so the Netgen item
                // added next is the one that meshes the plate.
                shellGmsh.Active = false;
                Add(controller, part, new NetgenMesh("Netgen_Mesh-1") { QuadDominated = true });
                // Quad-dominated Netgen only has to produce some quadrilaterals, so the test
                // checks for at least one instead of all.
                Assert.Contains(Mesh(controller, part), element => element is ParabolicQuadrilateralElement);
            }
        }

        [Fact]
        public void LocalSizeOf10ElementsOnAnEdgeGives10ElementEdgesAlongIt()
        {
            // A null entry means no mesher item is added and the part keeps the default mesher.
            // Each other entry is tried in its own form with the same box and settings.
            foreach (MeshSetupItem mesherSetupItem in new MeshSetupItem[] { null, new TetrahedralGmsh("Tetrahedral_Gmsh-1"),
                                                                            new TransfiniteMesh("Transfinite_Mesh-1"), new SweepMesh("Sweep_Mesh-1") })
            {
                using (FrmMain form = new FrmMain())
                {
                    var controller = form.Controller;
                    controller.ImportCadFile(WriteBox());
                    GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                    // SecondOrder = false leaves only corner nodes on the edge, so 10 elements
                    // along it give exactly 11 nodes.
                    Add(controller, part, new MeshingParameters("Meshing_Parameters-1") { MaxH = 5, SecondOrder = false });
                    if (mesherSetupItem != null) Add(controller, part, mesherSetupItem);
                    // The local size is added after the mesher item, so it acts on top of
                    // whichever mesher the loop selected.
                    int edgeId = AddLocalSizeOn30Edge(controller, part);
                    FeElement[] elements = Mesh(controller, part);
                    // The nodes on the line of the edge along z
                    FeNode vertex = controller.Model.Geometry.Nodes[part.Visualization.GetVertexNodeIdsForEdgeId(edgeId)[0]];
                    // Distinct node ids are taken so nodes shared by several elements are counted
                    // once.
                    int numOfEdgeNodes = elements.SelectMany(element => element.NodeIds).Distinct()
                                                 .Select(id => controller.Model.Mesh.Nodes[id])
                                                 .Count(node => Math.Abs(node.X - vertex.X) < 1e-6 && Math.Abs(node.Y - vertex.Y) < 1e-6);
                    Assert.Equal(11, numOfEdgeNodes);
                    // The transfinite box has 2 x 4 x 6 hexahedra without the local size
                    if (mesherSetupItem is TransfiniteMesh) Assert.Equal(2 * 4 * 10, elements.Length);
                }
            }
        }

        [Fact]
        public void EdgeMeshPreviewOfTheItemsShowsTheLocalSize()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                controller.ImportCadFile(WriteBox());
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                MeshingParameters meshingParameters = Add(controller, part, new MeshingParameters("Meshing_Parameters-1") { MaxH = 5 });
                // The Netgen edge mesh: 8 vertices and the inner nodes of 4 edges of each length, 2, 4 and 6 elements long
                string volFileName = Path.Combine(controller.Settings.GetWorkDirectory(), "geometry.vol");
                Func<int> getNumOfPoints = () =>
                {
                    string[] lines = File.ReadAllLines(volFileName);
                    // The number of points is the line right after the line that reads exactly
                    // "points".
                    return int.Parse(lines[Array.IndexOf(lines, "points") + 1]);
                };
                Assert.True(controller.PreviewEdgeMesh(meshingParameters));
                // MaxH 5 splits the 10, 20 and 30 long edges into 2, 4 and 6 segments, which leave
                // 1, 3 and 5 inner nodes each. With 8 vertices that is 8 + 4 x 9 = 44 points.
                Assert.Equal(8 + 4 * (1 + 3 + 5), getNumOfPoints());
                AddLocalSizeOn30Edge(controller, part);
                Assert.True(controller.PreviewEdgeMesh(meshingParameters));
                // The local size takes one 30 long edge from 6 to 10 segments, adding 4 inner
                // nodes to the count.
                Assert.Equal(8 + 4 * (1 + 3 + 5) + 4, getNumOfPoints());
                // QuadWild previews the edge nodes of its triangulation
                controller.ImportCadFile(ControllerMeshingTests.WriteBrep("plate", "Rectangle(1) = {0, 0, 0, 20, 10};\n"));
                part = (GeometryPart)controller.Model.Geometry.Parts["plate"];
                // Add returns the ShellQuadWild item it attached, so the item attached to the
                // plate is the one previewed.
                Assert.True(controller.PreviewEdgeMesh(Add(controller, part, new ShellQuadWild("Shell_QuadWild-1"))));
            }
        }

        [Fact]
        public void ClosedStlBoxIsMeshedWithTetrahedra()
        {
            string brepFileName = WriteBox();
            string stlFileName = Path.ChangeExtension(brepFileName, ".stl");
            // gmsh meshes the box surface alone (-2) with elements at most 5 and writes an STL
            // beside the .brep, so the part name stays "box". The exit code is not checked; the
            // import below fails if the file is missing.
            using (Process process = Process.Start(new ProcessStartInfo("gmsh", "\"" + brepFileName + "\" -2 -clmax 5 -format stl -o \"" +
                                                                        stlFileName + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // The STL import gives a closed triangulated shell, which must still be meshed
                // with tetrahedra by the default mesher and by Gmsh.
                controller.ImportStlFile(stlFileName);
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                Assert.All(Mesh(controller, part), element => Assert.IsType<ParabolicTetraElement>(element));
                TetrahedralGmsh tetrahedralGmsh = Add(controller, part, new TetrahedralGmsh("Tetrahedral_Gmsh-1"));
                Assert.All(Mesh(controller, part), element => Assert.IsType<ParabolicTetraElement>(element));
                // The tetrahedra must fill the 10 x 20 x 30 box, 6000, to 3 decimal places.
                Assert.Equal(6000, controller.Model.Mesh.Parts["box"].MassProperties.Volume, 3);
                // The edges of the stl triangles are their ridges
                Assert.True(controller.PreviewEdgeMesh(tetrahedralGmsh));
            }
        }
    }
}
