/*
 * Checks the sweep, transfinite and other meshers on CAD parts: element types, layer counts,
 * volumes, mirrored cells and repeatable meshes. Each test imports .geo text written through
 * ControllerMeshingTests.WriteBrep, then calls Mesh. Mesh adds a MeshingParameters item with an
 * absolute size of 0.5 plus the given mesher item, and meshes the named parts. Some tests open
 * their own gmsh session through GmshCommon to find surface tags by position and fill the
 * SweepMesh blocks themselves. Each such session is finalized before meshing. Results are checked
 * through node coordinates taken from each element with GetCoor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeMesh;
using GmshCommon;
using PrePoMax;
using Xunit;

// The forms and the gmsh session are one per process: the tests run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrePoMax.ControllerTests
{
    // The Controller sweeps a CAD part with a sweep mesh item in an in-process gmsh session; run under xvfb-run,
    // with Debian's gmsh and libgmsh installed
    public class ControllerSweepMeshTests
    {
        // A box 4 x 4 x 2 with a through hole of radius 1 along z
        private const string HoledBlock = "Box(1) = {0, 0, 0, 4, 4, 2};\nCylinder(2) = {2, 2, -1, 0, 0, 4, 1};\n" +
                                          "BooleanDifference{ Volume{1}; Delete; }{ Volume{2}; Delete; }\n";
        // The part meshed with elements of the size 0.5, first order unless asked, by the mesher setup item
        private static FeElement[] Mesh(Controller controller, string[] partNames, MeshSetupItem meshSetupItem,
                                        bool secondOrder = false, bool midsideNodesOnGeometry = false)
        {
            // The MeshingParameters item is attached to the first named part only.
            GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts[partNames[0]];
            int[] partIds = new int[] { FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) };
            // RelativeSize = false makes MaxH 0.5 an absolute length, which the layer and grid
            // counts in these tests rely on.
            controller.AddMeshSetupItem(new MeshingParameters("Meshing_Parameters-1") { MaxH = 0.5, RelativeSize = false,
                                                                                          SecondOrder = secondOrder,
                                                                                          MidsideNodesOnGeometry = midsideNodesOnGeometry,
                                                                                          CreationIds = partIds });
            // An item that already names a source face or blocks keeps its CreationIds. Otherwise
            // it covers the whole part.
            if (meshSetupItem.CreationIds == null) meshSetupItem.CreationIds = partIds;
            controller.AddMeshSetupItem(meshSetupItem);
            string[] meshedPartNames;
            Assert.True(controller.CreateMeshes(partNames, out meshedPartNames), string.Join(" ", controller.LastMeshingErrors));
            // Returns every element in the model's mesh, not only those of the first part. For
            // compounds this includes all their cells.
            return controller.Model.Mesh.Elements.Values.ToArray();
        }
        private static double[][] GetCoor(Controller controller, FeElement element)
        {
            // Coordinates come in the element's node order, which the signed volume check of the
            // revolved test depends on.
            return element.NodeIds.Select(id => controller.Model.Mesh.Nodes[id]).Select(node => new[] { node.X, node.Y, node.Z })
                                  .ToArray();
        }
        private static string WriteBrep(string name, string geo)
        {
            return ControllerMeshingTests.WriteBrep(name, geo);
        }

        [Fact]
        public void BrepBoxIsSweptIntoHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(ControllerMeshingTests.WriteBoxBrep());
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                // The source is the face x = 0: the kernel's face 1 of the box; the sweep along x has 5 element layers
                int faceId = Array.IndexOf(part.Visualization.FaceKernelIds, 1);
                SweepMesh sweepMesh = new SweepMesh("Sweep_Mesh-1");
                sweepMesh.CreationIds = new int[] { FeMesh.GetGeometryId(faceId, (int)GeometryType.SolidSurface, part.PartId) };
                sweepMesh.NumOfElementsPerLayer = new int[] { 5 };
                // Five layers along x over a length of 2 are set by NumOfElementsPerLayer, not by
                // the element size.
                FeElement[] elements = Mesh(controller, partNames, sweepMesh);
                //
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                // An element with a node at x = 0 lies in the first layer, so this counts the
                // quadrilaterals of the source face.
                int numOfSourceQuads = elements.Count(element => GetCoor(controller, element).Min(coor => coor[0]) < 1e-6);
                Assert.True(numOfSourceQuads > 1);
                // Each source quadrilateral is swept into 5 hexahedra, one per layer.
                Assert.Equal(5 * numOfSourceQuads, elements.Length);
            }
        }

        [Fact]
        public void SweptAndStructuredMeshesAreSecondOrderWhenAsked()
        {
            foreach (MeshSetupItem meshSetupItem in new MeshSetupItem[] { new SweepMesh("Sweep_Mesh-1"),
                                                                          new TransfiniteMesh("Transfinite_Mesh-1") })
            {
                using (FrmMain form = new FrmMain())
                {
                    string[] partNames = form.Controller.ImportCadFile(ControllerMeshingTests.WriteBoxBrep());
                    // The fourth argument asks for second order, so every hexahedron must be a
                    // ParabolicHexaElement.
                    FeElement[] elements = Mesh(form.Controller, partNames, meshSetupItem, true);
                    //
                    Assert.NotEmpty(elements);
                    Assert.All(elements, element => Assert.IsType<ParabolicHexaElement>(element));
                }
            }
        }

        [Fact]
        public void MidsideNodesOnTheGeometryBringTheVolumeOfACylinderCloserInEveryMesher()
        {
            foreach (MeshSetupItem meshSetupItem in new MeshSetupItem[] { new SweepMesh("Sweep_Mesh-1"),
                                                                          new TransfiniteMesh("Transfinite_Mesh-1"),
                                                                          new TetrahedralGmsh("Tetrahedral_Gmsh-1"),
                                                                          new NetgenMesh("Netgen_Mesh-1") })
            {
                using (FrmMain form = new FrmMain())
                {
                    // The about 38 segments of the circles of the cylinder r 3, h 1 leave the chords 0.45 % short of 9 pi, the
                    // midside nodes on the circles less than 0.3 %
                    string[] partNames = form.Controller.ImportCadFile(WriteBrep("cylinder", "Cylinder(1) = {0, 0, 0, 0, 0, 1, 3};\n"));
                    // Both flags are on, so the midside nodes of the second-order elements are
                    // placed on the curved geometry.
                    Mesh(form.Controller, partNames, meshSetupItem, true, true);
                    //
                    Assert.InRange(form.Controller.Model.Mesh.Parts[partNames[0]].MassProperties.Volume, 0.997 * 9 * Math.PI, 9 * Math.PI);
                }
            }
        }

        [Fact]
        public void BrepBoxIsSweptFromAQuadWildSourceIntoHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(ControllerMeshingTests.WriteBoxBrep());
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                int faceId = Array.IndexOf(part.Visualization.FaceKernelIds, 1);
                SweepMesh sweepMesh = new SweepMesh("Sweep_Mesh-1");
                sweepMesh.CreationIds = new int[] { FeMesh.GetGeometryId(faceId, (int)GeometryType.SolidSurface, part.PartId) };
                sweepMesh.NumOfElementsPerLayer = new int[] { 5 };
                // QuadWild meshes the source face, and with the fallback off a QuadWild failure is
                // not covered by gmsh.
                sweepMesh.SweepAlgorithmMesh2D = SweepAlgorithmMesh2DEnum.QuadWild;
                sweepMesh.QuadWildFallbackToGmsh = false;
                FeElement[] elements = Mesh(controller, partNames, sweepMesh);
                // QuadWild's stand-in splits each of gmsh's 3 segments of a source edge 1 long in two
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                double[][] coor = elements.SelectMany(element => GetCoor(controller, element)).ToArray();
                // Nodes on the edge x = 0, y = 0 of length 1 along z are gathered by their
                // distinct z. 3 gmsh segments split in two give 6 segments and 7 positions.
                Assert.Equal(7, coor.Where(c => c[0] < 1e-6 && c[1] < 1e-6).Select(c => Math.Round(c[2], 6)).Distinct().Count());
                // As in the gmsh source case, each source quadrilateral at x = 0 gives 5
                // hexahedra.
                int numOfSourceQuads = elements.Count(element => GetCoor(controller, element).Min(c => c[0]) < 1e-6);
                Assert.Equal(5 * numOfSourceQuads, elements.Length);
            }
        }

        [Fact]
        public void CylinderIsSweptAroundTheSeamOfItsSideByASweepAndATransfiniteMesh()
        {
            foreach (MeshSetupItem meshSetupItem in new MeshSetupItem[] { new SweepMesh("Sweep_Mesh-1"),
                                                                          new TransfiniteMesh("Transfinite_Mesh-1") })
            {
                using (FrmMain form = new FrmMain())
                {
                    var controller = form.Controller;
                    // The side of the cylinder r 3, h 1 is one face closed about its seam; the even number of segments of
                    // the circles gives a source of quadrilaterals only, whose hexahedra are less than 1 % short of 9 pi
                    string[] partNames = controller.ImportCadFile(WriteBrep("cylinder", "Cylinder(1) = {0, 0, 0, 0, 0, 1, 3};\n"));
                    FeElement[] elements = Mesh(controller, partNames, meshSetupItem);
                    //
                    Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                    // Linear hexahedra on the polygon of the circles stay below 9 pi, by less than
                    // 1 %.
                    Assert.InRange(controller.Model.Mesh.Parts[partNames[0]].MassProperties.Volume, 0.99 * 9 * Math.PI, 9 * Math.PI);
                }
            }
        }

        [Fact]
        public void CompoundOfMirrorImagesIsSweptOneCellAndMirrored()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // Two pentagonal prisms, mirror images across x = 0, are the cells of a compound made from their fragments
                string prism = "Point(1) = {0, 0, 0}; Point(2) = {1.2, 0, 0}; Point(3) = {1.6, 0.6, 0}; Point(4) = {1, 1.4, 0}; " +
                               "Point(5) = {0, 1.4, 0};\nLine(1) = {1, 2}; Line(2) = {2, 3}; Line(3) = {3, 4}; Line(4) = {4, 5}; " +
                               "Line(5) = {5, 1};\nCurve Loop(1) = {1, 2, 3, 4, 5}; Plane Surface(1) = {1};\n" +
                               "Extrude {0, 0, 1} { Surface{1}; }\n";
                // The right and left prisms are imported alone first; their part names become the
                // cell names of the compound.
                string[] cellNames = controller.ImportCadFile(WriteBrep("right", prism))
                                               .Concat(controller.ImportCadFile(WriteBrep("left", prism +
                                                                                 "Symmetry {1, 0, 0, 0} { Volume{1}; }\n")))
                                               .ToArray();
                // The fragmented pair is imported as one part, whose first part name is used.
                GeometryPart whole = (GeometryPart)controller.Model.Geometry.Parts[controller.ImportCadFile(WriteBrep("prisms",
                    prism + "Symmetry {1, 0, 0, 0} { Duplicata { Volume{1}; } }\n" +
                    "BooleanFragments{ Volume{1}; Delete; }{ Volume{2}; Delete; }\n"))[0]];
                // A compound part is built from the whole part's ids, labels and element types,
                // with the two cells. It reuses the whole part's visualization, bounding box and
                // CAD data.
                CompoundGeometryPart compound = new CompoundGeometryPart(whole.Name, whole.PartId, whole.NodeLabels, whole.Labels,
                                                                         whole.ElementTypes, cellNames)
                {
                    Visualization = whole.Visualization, BoundingBox = whole.BoundingBox, CADFileData = whole.CADFileData
                };
                // The compound replaces the imported whole part under the same name, so Mesh
                // meshes it by that name.
                controller.Model.Geometry.Parts.Replace(whole.Name, whole.Name, compound);
                FeElement[] elements = Mesh(controller, new[] { whole.Name }, new SweepMesh("Sweep_Mesh-1"));
                // The right cell is swept, the left one gets its mirror image; they meet at shared nodes
                Assert.Equal(cellNames, controller.Model.Mesh.Parts.Keys.OrderByDescending(name => name).ToArray());
                // Both cells have the same number of elements, the mirrored one copying the swept
                // one.
                Assert.Equal(elements.Length, 2 * controller.Model.Mesh.Parts[cellNames[0]].Labels.Length);
                // Adding 0.0 turns a rounded -0 into +0, so points on x = 0 give the same key as
                // their mirror.
                Func<double, double, double, string> key = (x, y, z) => (Math.Round(x, 6) + 0.0) + " " + Math.Round(y, 6) + " " +
                                                                        Math.Round(z, 6);
                double[][] coor = elements.SelectMany(element => GetCoor(controller, element)).ToArray();
                HashSet<string> keys = new HashSet<string>(coor.Select(c => key(c[0], c[1], c[2])));
                // Every node position must have its mirror across x = 0 among the positions.
                Assert.All(coor, c => Assert.Contains(key(-c[0], c[1], c[2]), keys));
                // Distinct node ids equal distinct positions, so no two nodes sit at the same
                // place. The cells share their nodes on x = 0 instead of doubling them.
                Assert.Equal(keys.Count, elements.SelectMany(element => element.NodeIds).Distinct().Count());
            }
        }

        [Fact]
        public void HalvesOfABlockWithAHoleAreSweptOneAndMirrored()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // create is the Python API's factory for selections and split tools.
                var create = controller.PythonApi.create;
                // The block split through its hole at y = 2: each half triangulates the faces they share inside in its own way
                controller.ImportCadFile(WriteBrep("holed", HoledBlock));
                // The plane through (2, 2, 1) with normal along y cuts the block and its hole in
                // half. The split part becomes the compound named "Compound".
                controller.PythonApi.model.geometry.parts.split_solid(create.selection_by_ids("geometry", "parts", "parts",
                    new[] { controller.Model.Geometry.Parts["holed"].PartId }),
                    create.split_tool_plane_by_point_and_normal(new[] { 2.0, 2, 1 }, new[] { 0.0, 1, 0 }));
                FeElement[] elements = Mesh(controller, new[] { "Compound" }, new SweepMesh("Sweep_Mesh-1"));
                //
                Func<double, double, double, string> key = (x, y, z) => Math.Round(x, 6) + " " + (Math.Round(y, 6) + 0.0) + " " +
                                                                        Math.Round(z, 6);
                double[][] coor = elements.SelectMany(element => GetCoor(controller, element)).ToArray();
                HashSet<string> keys = new HashSet<string>(coor.Select(c => key(c[0], c[1], c[2])));
                // Every node position must have its mirror across y = 2.
                Assert.All(coor, c => Assert.Contains(key(c[0], 4 - c[1], c[2]), keys));
            }
        }

        [Fact]
        public void HoledBlockIsSweptWithTheItemsDefaults()
        {
            using (FrmMain form = new FrmMain())
            {
                // The walls of the box and the side of the hole, closed about its seam, get one number of element layers
                string[] partNames = form.Controller.ImportCadFile(WriteBrep("holed", HoledBlock));
                FeElement[] elements = Mesh(form.Controller, partNames, new SweepMesh("Sweep_Mesh-1"));
                //
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                // The box 4 x 4 x 2 minus the hole pi x 1^2 x 2 leaves 32 - 2 pi. The chords of
                // the hole make the hexahedra somewhat larger, allowed up to 1 %.
                Assert.InRange(form.Controller.Model.Mesh.Parts[partNames[0]].MassProperties.Volume, 32 - 2 * Math.PI,
                               1.01 * (32 - 2 * Math.PI));
            }
        }

        [Fact]
        public void CylinderIsSweptIntoTheSameMeshEachTime()
        {
            // The caps meshed by gmsh's Frontal-Delaunay for quads, the item's default, changed from run to run
            string[] meshes = new string[3];
            // Three fresh forms mesh the same cylinder; each run records its node coordinates in
            // node id order.
            for (int i = 0; i < meshes.Length; i++)
            {
                using (FrmMain form = new FrmMain())
                {
                    string[] partNames = form.Controller.ImportCadFile(WriteBrep("cylinder", "Cylinder(1) = {0, 0, 0, 0, 0, 1, 3};\n"));
                    Mesh(form.Controller, partNames, new SweepMesh("Sweep_Mesh-1"));
                    // The "R" format writes each double so it reads back to the same value, so
                    // only identical coordinates give equal strings.
                    meshes[i] = string.Join(" ", form.Controller.Model.Mesh.Nodes.Values.OrderBy(node => node.Id)
                                                                              .SelectMany(node => node.Coor).Select(value => value.ToString("R")));
                }
            }
            // Every run must match the first one exactly.
            Assert.All(meshes, mesh => Assert.Equal(meshes[0], mesh));
        }

        [Fact]
        public void TwoSweepBlocksOfTheItemAreSweptIntoHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // Two boxes side by side that share a face, swept from z = 0 to z = 1 in 3 element layers
                string brepFileName = WriteBrep("boxes", "Box(1) = {0, 0, 0, 2, 1, 1};\nBox(2) = {2, 0, 0, 1, 1, 1};\n" +
                                                        "BooleanFragments{ Volume{1}; Delete; }{ Volume{2}; Delete; }\n");
                string[] partNames = controller.ImportCadFile(brepFileName);
                // The blocks by gmsh tags: a volume each, as the sweep block detection gives them
                int[][][] blockSurfaceIds;
                // A separate gmsh session opens the same .brep to read the surface tags of each
                // volume. This session is not the one the Controller meshes with.
                Gmsh.Initialize();
                try
                {
                    Gmsh.Open(brepFileName);
                    Gmsh.Model.GetEntities(out Tuple<int, int>[] volumes, 3);
                    blockSurfaceIds = volumes.Select(volume =>
                    {
                        // The surfaces adjacent to each volume are its boundary. Math.Abs below
                        // keeps their tags positive whatever sign they come with.
                        Gmsh.Model.GetAdjacencies(3, volume.Item2, out _, out int[] surfaceIds);
                        int[] zs = surfaceIds.Select(id =>
                        {
                            Gmsh.Model.GetBoundingBox(2, Math.Abs(id), out _, out _, out double zMin, out _, out _, out double zMax);
                            // A surface entirely at z = 0 gets group 0, one entirely at z = 1 gets
                            // group 2, and any other surface gets group 1.
                            return zMax < 1e-6 ? 0 : zMin > 1 - 1e-6 ? 2 : 1;
                        }).ToArray();
                        // Each volume yields three tag arrays: bottom, sides and top.
                        return Enumerable.Range(0, 3).Select(i => surfaceIds.Where((id, j) => zs[j] == i).Select(Math.Abs).ToArray())
                                                     .ToArray();
                    }).ToArray();
                }
                finally
                {
                    // The session is finalized even if reading fails, and before the Controller
                    // meshes.
                    Gmsh.Finalize();
                }
                Assert.Equal(2, blockSurfaceIds.Length);
                SweepMesh sweepMesh = new SweepMesh("Sweep_Mesh-1");
                // The bottom, side and top groups of both volumes are passed in that order. The
                // other arguments are empty arrays, one entry per block. CopyToSweepMesh writes
                // the blocks into the item.
                new SweepBlocks(blockSurfaceIds.Select(ids => ids[0]).ToArray(), blockSurfaceIds.Select(ids => ids[1]).ToArray(),
                                blockSurfaceIds.Select(ids => ids[2]).ToArray(), new int[2][][], new double[2][],
                                new double[2][]).CopyToSweepMesh(sweepMesh);
                sweepMesh.NumOfElementsPerLayer = new int[] { 3 };
                FeElement[] elements = Mesh(controller, partNames, sweepMesh);
                //
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                double[][][] coor = elements.Select(element => GetCoor(controller, element)).ToArray();
                // Elements with a node at z = 0 are the source quadrilaterals of both blocks.
                int numOfSourceQuads = coor.Count(c => c.Min(xyz => xyz[2]) < 1e-6);
                // Three layers per source quadrilateral, with no extra elements.
                Assert.Equal(3 * numOfSourceQuads, elements.Length);
                // Hexahedra must appear in both boxes, so both blocks were swept.
                Assert.Contains(coor, c => c.Max(xyz => xyz[0]) < 2 + 1e-6);         // the block x < 2
                Assert.Contains(coor, c => c.Min(xyz => xyz[0]) > 2 - 1e-6);         // the block x > 2
            }
        }

        [Fact]
        public void TwoBoxesSelectedAsAPartAreBothSweptIntoHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // The two cells of TwoSweepBlocksOfTheItemAreSweptIntoHexahedra: lp_solve picks their directions
                string[] partNames = controller.ImportCadFile(WriteBrep("boxes", "Box(1) = {0, 0, 0, 2, 1, 1};\n" +
                                                                                 "Box(2) = {2, 0, 0, 1, 1, 1};\n" +
                                                                                 "BooleanFragments{ Volume{1}; Delete; }" +
                                                                                 "{ Volume{2}; Delete; }\n"));
                // No blocks are given, so the item must find the sweep of both cells itself.
                FeElement[] elements = Mesh(controller, partNames, new SweepMesh("Sweep_Mesh-1"));
                //
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                double[][][] coor = elements.Select(element => GetCoor(controller, element)).ToArray();
                Assert.Contains(coor, c => c.Max(xyz => xyz[0]) < 2 + 1e-6);         // the cell x < 2
                Assert.Contains(coor, c => c.Min(xyz => xyz[0]) > 2 - 1e-6);         // the cell x > 2
            }
        }

        [Fact]
        public void LShapeSelectedAsAPartIsSweptBetweenItsPlaneEnds()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // The source of a side face would have a bent target of two faces: the L-shaped faces score higher
                string[] partNames = controller.ImportCadFile(WriteBrep("lshape", "Box(1) = {0, 0, 0, 2, 1, 1};\n" +
                                                                                  "Box(2) = {0, 0, 0, 1, 2, 1};\n" +
                                                                                  "BooleanUnion{ Volume{1}; Delete; }" +
                                                                                  "{ Volume{2}; Delete; }\n"));
                FeElement[] elements = Mesh(controller, partNames, new SweepMesh("Sweep_Mesh-1"));
                //
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                // Each hexahedron spans exactly two z levels, so the sweep runs along z between
                // the L-shaped top and bottom.
                Assert.All(elements, element => Assert.Equal(2, GetCoor(controller, element).Select(c => Math.Round(c[2], 6))
                                                                                                   .Distinct().Count()));
            }
        }

        [Fact]
        public void CellTheSweepCannotReachIsRefused()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // A cone on a box: no source of the cone has a target
                string[] partNames = controller.ImportCadFile(WriteBrep("boxcone", "Box(1) = {0, 0, 0, 1, 1, 1};\n" +
                                                                                   "Cone(2) = {1, 0.5, 0.5, 1, 0, 0, 0.3, 0};\n" +
                                                                                   "BooleanFragments{ Volume{1}; Delete; }" +
                                                                                   "{ Volume{2}; Delete; }\n"));
                // Mesh asserts that CreateMeshes succeeded, so a refused sweep makes it throw
                // TrueException.
                Assert.Throws<Xunit.Sdk.TrueException>(() => Mesh(controller, partNames, new SweepMesh("Sweep_Mesh-1")));
                // The meshing errors must name the unsweepable volume 2, the cone.
                Assert.Contains(controller.LastMeshingErrors, error => error.Contains("cannot sweep the volume/s 2"));
            }
            // gmsh's error of a full-quad recombination of the side of a cylinder, which the seam wall mesher meshes again,
            // ends neither the meshing nor the program
            using (FrmMain form = new FrmMain())
            {
                // The second form meshes a cylinder with a full-quad recombination of its side.
                // The mesh must still come out as linear hexahedra.
                string[] partNames = form.Controller.ImportCadFile(WriteBrep("cylinder", "Cylinder(1) = {0, 0, 0, 0, 0, 1, 3};\n"));
                Assert.All(Mesh(form.Controller, partNames, new SweepMesh("Sweep_Mesh-1")
                    { AlgorithmRecombine = GmshAlgorithmRecombineEnum.BLOSSOM_FULL_QUAD }), element => Assert.IsType<LinearHexaElement>(element));
            }
        }

        [Fact]
        public void BlockWithABlindHoleIsNotSweptIntoPartOfItsVolume()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // A hole from the top to half the height: no source sweeps onto its target as one extrusion
                string blindBlock = HoledBlock.Replace("2, 2, -1, 0, 0, 4", "2, 2, 1, 0, 0, 2");
                string[] partNames = controller.ImportCadFile(WriteBrep("blind", blindBlock));
                // The Python API reports the mesh type of the imported part as Tetrahedral.
                Assert.Equal("Tetrahedral", controller.PythonApi.model.geometry.parts["blind"].mesh_type);
                Assert.Throws<Xunit.Sdk.TrueException>(() => Mesh(controller, partNames, new SweepMesh("Sweep_Mesh-1")));
                // The error names volume 1 of the part blind.
                Assert.Contains(controller.LastMeshingErrors, error => error.Contains("cannot sweep the volume/s 1 of the part blind"));
            }
        }

        [Fact]
        public void RevolvedSweepBlockIsTurnedIntoHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                // The rectangle 1 < x < 2, 0 < z < 1 in the plane y = 0 revolved by 90° about the z axis
                string brepFileName = WriteBrep("ring", "Rectangle(1) = {1, 0, 0, 1, 1};\n" +
                                                        "Rotate {{1, 0, 0}, {0, 0, 0}, Pi/2} { Surface{1}; }\n" +
                                                        "Extrude {{0, 0, 1}, {0, 0, 0}, Pi/2} { Surface{1}; }\n");
                string[] partNames = controller.ImportCadFile(brepFileName);
                // The block by gmsh tags: the source at y = 0, the target at x = 0 and the walls the rest
                int[][] blockSurfaceIds;
                Gmsh.Initialize();
                try
                {
                    Gmsh.Open(brepFileName);
                    Gmsh.Model.GetEntities(out Tuple<int, int>[] surfaces, 2);
                    // Surfaces with yMax near 0 lie on y = 0 and get group 0. Those with xMax near
                    // 0 lie on x = 0 and get group 2. All others get group 1, within a tolerance
                    // of 1e-4.
                    int[] sides = surfaces.Select(surface =>
                    {
                        Gmsh.Model.GetBoundingBox(2, surface.Item2, out _, out _, out _, out double xMax, out double yMax, out _);
                        return Math.Abs(yMax) < 1e-4 ? 0 : Math.Abs(xMax) < 1e-4 ? 2 : 1;
                    }).ToArray();
                    // Grouping by side gives the source, wall and target tags in that order.
                    blockSurfaceIds = Enumerable.Range(0, 3).Select(i => surfaces.Where((surface, j) => sides[j] == i)
                                                                                 .Select(surface => surface.Item2).ToArray()).ToArray();
                }
                finally
                {
                    Gmsh.Finalize();
                }
                SweepMesh sweepMesh = new SweepMesh("Sweep_Mesh-1");
                // One block is built from the three groups. The last argument carries its
                // revolution, matching the quarter-turn Extrude of the geometry about the z axis.
                new SweepBlocks(new[] { blockSurfaceIds[0] }, new[] { blockSurfaceIds[1] }, new[] { blockSurfaceIds[2] },
                                new int[1][][], new double[1][], new double[1][],
                                new[] { new double[] { 0, 0, 0, 0, 0, 1, 90 } }).CopyToSweepMesh(sweepMesh);
                FeElement[] elements = Mesh(controller, partNames, sweepMesh);
                // The arc at the radius 2 over the element size 0.5: 6 layers; the volume of the hexahedra is that of
                // the revolved rectangle, 3/4 pi, less the chords of the arcs
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                double[][][] coor = elements.Select(element => GetCoor(controller, element)).ToArray();
                // An element with exactly 4 nodes on y = 0 has a face on the source, so it counts
                // as one source quadrilateral.
                int numOfSourceQuads = coor.Count(c => c.Count(xyz => Math.Abs(xyz[1]) < 1e-6) == 4);
                Assert.True(numOfSourceQuads > 1);
                // Each source quadrilateral is turned into 6 hexahedra around the quarter turn.
                Assert.Equal(6 * numOfSourceQuads, elements.Length);
                // The signed volume of each hexahedron by six tetrahedra about its diagonal 0-6: an inverted one counts less
                Func<double[], double[], double[], double[], double> tetra = (a, b, c, d) =>
                    ((b[0] - a[0]) * ((c[1] - a[1]) * (d[2] - a[2]) - (c[2] - a[2]) * (d[1] - a[1])) -
                     (b[1] - a[1]) * ((c[0] - a[0]) * (d[2] - a[2]) - (c[2] - a[2]) * (d[0] - a[0])) +
                     (b[2] - a[2]) * ((c[0] - a[0]) * (d[1] - a[1]) - (c[1] - a[1]) * (d[0] - a[0]))) / 6;
                // Nodes 1, 2, 3, 7, 4 and 5 circle the diagonal from node 0 to node 6. Consecutive
                // pairs with 0 and 6 give six tetrahedra that fill the hexahedron.
                int[] ring = { 1, 2, 3, 7, 4, 5, 1 };
                double volume = coor.Sum(c => Enumerable.Range(0, 6).Sum(i => tetra(c[0], c[ring[i]], c[ring[i + 1]], c[6])));
                // The rectangle has area 1 and its center at radius 1.5, so a quarter turn gives 1
                // x 1.5 x pi/2 = 0.75 pi. The hexahedra must come within 2 % below that.
                Assert.InRange(volume, 0.98 * 0.75 * Math.PI, 0.75 * Math.PI);
            }
        }

        [Fact]
        public void BrepBoxIsMeshedByATransfiniteMeshIntoAGridOfHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(ControllerMeshingTests.WriteBoxBrep());
                // The 2 x 1 x 1 box with the element size 0.5: 4 x 2 x 2 hexahedra on a grid of 5 x 3 x 3 nodes
                FeElement[] elements = Mesh(controller, partNames, new TransfiniteMesh("Transfinite_Mesh-1"));
                //
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
                // 2/0.5 = 4, 1/0.5 = 2 and 1/0.5 = 2 give 4 x 2 x 2 = 16 hexahedra.
                Assert.Equal(16, elements.Length);
                double[][] coor = elements.SelectMany(element => GetCoor(controller, element)).ToArray();
                // Distinct rounded x, y and z values give a grid of 5, 3 and 3 node positions.
                Assert.Equal(new[] { 5, 3, 3 }, Enumerable.Range(0, 3).Select(i => coor.Select(c => Math.Round(c[i], 6)).Distinct()
                                                                                          .Count()).ToArray());
            }
        }

        [Fact]
        public void TriangularPrismIsMeshedByATransfiniteMeshWithThreeBlocksOfHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(WriteBrep("prism", "Point(1) = {0, 0, 0}; Point(2) = {2, 0, 0}; " +
                    "Point(3) = {0, 2, 0};\nLine(1) = {1, 2}; Line(2) = {2, 3}; Line(3) = {3, 1};\nCurve Loop(1) = {1, 2, 3}; " +
                    "Plane Surface(1) = {1};\nExtrude {0, 0, 1} { Surface{1}; }\n"));
                TransfiniteMesh transfiniteMesh = new TransfiniteMesh("Transfinite_Mesh-1");
                // The Triangular setting makes the three-sided prism be meshed with hexahedra
                // only.
                transfiniteMesh.TransfiniteThreeSided = TransfiniteThreeSidedEnum.Triangular;
                FeElement[] elements = Mesh(controller, partNames, transfiniteMesh);
                //
                Assert.NotEmpty(elements);
                Assert.All(elements, element => Assert.IsType<LinearHexaElement>(element));
            }
        }
    }
}
