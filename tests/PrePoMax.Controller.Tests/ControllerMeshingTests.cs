/*
 * Checks that the Controller imports CAD parts written by gmsh as .brep files, keeps their CAD
 * face data, meshes them, and moves parts in exploded and disassembly views. WriteBrep is the
 * shared helper: it turns a few lines of OpenCASCADE .geo into a .brep in a fresh temporary
 * directory. The other test classes in this folder call it too. Each test opens its own FrmMain,
 * imports through form.Controller and checks the geometry, the mesh or the part offsets. The part
 * takes its name from the file name given to WriteBrep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CaeMesh;
using PrePoMax;
using Xunit;

namespace PrePoMax.ControllerTests
{
    // The Controller imports a CAD part through gmsh and meshes it with gmsh; run under xvfb-run, with Debian's gmsh installed
    public class ControllerMeshingTests
    {
        // A 2 x 1 x 1 box written by gmsh as a .brep file; the sweep mesh tests use it too
        internal static string WriteBoxBrep()
        {
            // The box spans 0..2 in x and 0..1 in y and z. The sweep tests derive their element
            // counts from these sizes with an element size of 0.5.
            return WriteBrep("box", "Box(1) = {0, 0, 0, 2, 1, 1};\n");
        }
        internal static string WriteBrep(string name, string geometry)
        {
            // A new directory named with a GUID in "N" format (32 hex digits, no dashes) is used
            // for every call. Files with the same name, such as several "box.brep", never
            // overwrite each other.
            string directory = Path.Combine(Path.GetTempPath(), "PrePoMax.Controller.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string geoFileName = Path.Combine(directory, name + ".geo");
            string brepFileName = Path.Combine(directory, name + ".brep");
            // The OpenCASCADE factory line is prepended so Box, Cylinder, Rectangle and the
            // Boolean operations in the given text are understood.
            File.WriteAllText(geoFileName, "SetFactory(\"OpenCASCADE\");\n" + geometry);
            // -0 makes gmsh stop after building the geometry, without meshing, and export it as
            // brep to the given file. Paths are quoted in case the temporary path has spaces.
            using (Process process = Process.Start(new ProcessStartInfo("gmsh", "\"" + geoFileName + "\" -0 -format brep -o \"" +
                                                                        brepFileName + "\"") { UseShellExecute = false }))
            {
                // Waiting for gmsh to exit ensures the .brep is fully written before it is
                // returned. The exit code is not read.
                process.WaitForExit();
            }
            return brepFileName;
        }

        [Fact]
        public void BrepBoxIsImportedWithItsCadFacesAndMeshedByGmsh()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(WriteBoxBrep());
                //
                Assert.Equal(new[] { "box" }, partNames);
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                Assert.True(part.IsCADPart);
                Assert.Equal(PartType.Solid, part.PartType);
                Assert.Equal(6, part.Visualization.FaceCount);
                Assert.Equal(12, part.Visualization.EdgeCount);
                // The kernel's face ids 1 to 6 must all be present, in whatever order the
                // visualization stores them.
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, part.Visualization.FaceKernelIds.OrderBy(id => id).ToArray());
                Assert.All(part.Visualization.FaceTypes, type => Assert.Equal(GeomFaceType.Plane, type));
                //
                TetrahedralGmsh tetrahedralGmsh = new TetrahedralGmsh("Tetrahedral_Gmsh-1");
                // The item is attached to the whole part through a geometry id of type Part, with
                // item id 0.
                tetrahedralGmsh.CreationIds = new int[] { FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) };
                controller.AddMeshSetupItem(tetrahedralGmsh);
                string[] meshedPartNames;
                Assert.True(controller.CreateMeshes(partNames, out meshedPartNames), string.Join(" ", controller.LastMeshingErrors));
                Assert.Equal(new[] { "box" }, meshedPartNames);
                BasePart meshPart = controller.Model.Mesh.Parts["box"];
                // The mesh part keeps the PartId of the geometry part it was meshed from.
                Assert.Equal(part.PartId, meshPart.PartId);
                // Every element of the mesh part must be a second-order tetrahedron.
                Assert.All(meshPart.Labels, id => Assert.IsType<ParabolicTetraElement>(controller.Model.Mesh.Elements[id]));
            }
        }

        [Fact]
        public void BodiesOfOneBrepAreImportedAsPartsWithTheirOwnCadDataAndMeshed()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(WriteBrep("bodies", "Box(1) = {0, 0, 0, 1, 1, 1};\n" +
                                                                                   "Box(2) = {3, 0, 0, 2, 1, 1};\n"));
                // One file with two disjoint boxes gives two parts.
                Assert.Equal(2, partNames.Length);
                string[] meshedPartNames;
                Assert.True(controller.CreateMeshes(partNames, out meshedPartNames), string.Join(" ", controller.LastMeshingErrors));
                // Each part is meshed from its own body
                foreach (string partName in partNames)
                {
                    GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts[partName];
                    BasePart meshPart = controller.Model.Mesh.Parts[partName];
                    Assert.True(part.IsCADPart);
                    // The boxes span 0..1 and 3..5 in x. Matching x bounds to 6 decimals shows
                    // each mesh part came from its own body and not from the other or from both.
                    Assert.Equal(part.BoundingBox.MinX, meshPart.BoundingBox.MinX, 6);
                    Assert.Equal(part.BoundingBox.MaxX, meshPart.BoundingBox.MaxX, 6);
                }
            }
        }

        [Fact]
        public void NetgenMeshWithTransfiniteFacesGivesAStructuredPlate()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(WriteBrep("plate", "Rectangle(1) = {0, 0, 0, 2, 1};\n"));
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["plate"];
                int[] partIds = new int[] { FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) };
                MeshingParameters meshingParameters = new MeshingParameters("Meshing_Parameters-1");
                // RelativeSize = false makes MaxH an absolute length of 0.25 on the 2 x 1 plate.
                meshingParameters.RelativeSize = false;
                meshingParameters.MaxH = 0.25;
                meshingParameters.SecondOrder = false;
                meshingParameters.CreationIds = partIds;
                controller.AddMeshSetupItem(meshingParameters);
                NetgenMesh netgenMesh = new NetgenMesh("Netgen_Mesh-1");
                // TransfiniteFourSided makes Netgen mesh the four-sided face as a structured grid.
                netgenMesh.TransfiniteFourSided = true;
                netgenMesh.CreationIds = partIds;
                controller.AddMeshSetupItem(netgenMesh);
                string[] meshedPartNames;
                Assert.True(controller.CreateMeshes(partNames, out meshedPartNames), string.Join(" ", controller.LastMeshingErrors));
                // 8 x 4 squares, each of two triangles
                BasePart meshPart = controller.Model.Mesh.Parts["plate"];
                // 2/0.25 = 8 and 1/0.25 = 4 give 8 x 4 squares, which split into 64 triangles on
                // first-order nodes.
                Assert.Equal(64, meshPart.Labels.Length);
                // A grid of 8 x 4 cells has 9 x 5 = 45 nodes.
                Assert.Equal(45, meshPart.NodeLabels.Length);
            }
        }

        [Fact]
        public void ExplodedViewMovesThePartsAndPutsThemBack()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                controller.ImportCadFile(WriteBoxBrep());
                // The Geometry view is made current so the exploded view moves the geometry parts,
                // whose nodes are checked below.
                controller.CurrentView = ViewGeometryModelResults.Geometry;
                FeMesh geometry = controller.Model.Geometry;
                // Node coordinates are stored in node id order so they can be compared one by one
                // after the view is removed.
                double[][] before = geometry.Nodes.Values.OrderBy(node => node.Id).Select(node => node.Coor).ToArray();
                //
                ExplodedViewParameters parameters = new ExplodedViewParameters();
                // With the center at x = -1 and the box center at x = 1, the box is pushed along
                // +x only. Magnification 2 and ScaleFactor 1 give an offset of (2, 0, 0).
                parameters.Method = ExplodedViewMethodEnum.CenterPoint;
                parameters.Center = new double[] { -1, 0.5, 0.5 };
                parameters.ScaleFactor = 1;
                parameters.Magnification = 2;
                controller.ApplyExplodedView(parameters, null, true);
                //
                Assert.True(controller.IsExplodedViewActive());
                // The offset is checked to 9 decimals: 2 along x and 0 along y and z.
                for (int j = 0; j < 3; j++) Assert.Equal(j == 0 ? 2 : 0, geometry.Parts["box"].Offset[j], 9);
                // The node with the lowest id moves by the same 2 along x.
                Assert.Equal(before[0][0] + 2, geometry.Nodes.Values.OrderBy(node => node.Id).First().X, 9);
                //
                controller.RemoveExplodedView(true, null);
                Assert.False(controller.IsExplodedViewActive());
                double[][] after = geometry.Nodes.Values.OrderBy(node => node.Id).Select(node => node.Coor).ToArray();
                for (int i = 0; i < before.Length; i++)
                    for (int j = 0; j < 3; j++) Assert.Equal(before[i][j], after[i][j], 9);
                // Mesh parts that share nodes move them once: the meshed compound of two boxes is pulled off a larger base
                controller.ImportCadFile(WriteBrep("a", "Box(1) = {0, 0, 0, 1, 1, 1};\n"));
                controller.ImportCadFile(WriteBrep("b", "Box(1) = {1, 0, 0, 1, 1, 1};\n"));
                controller.ImportCadFile(WriteBrep("base", "Box(1) = {-1, -1, -2, 4, 3, 2};\n"));
                // The Python API groups parts a and b into a compound named "Compound", which is
                // then meshed together with the base.
                controller.PythonApi.model.geometry.parts.add_compound(new[] { "a", "b" });
                Assert.True(controller.CreateMeshes(new[] { "Compound", "base" }, out _), string.Join(" ", controller.LastMeshingErrors));
                // The Model view is made current so the disassembly below moves the mesh parts,
                // not the geometry.
                controller.CurrentView = ViewGeometryModelResults.Model;
                FeMesh mesh = controller.Model.Mesh;
                // Node heights are recorded before the disassembly to measure how far each node
                // moved.
                Dictionary<int, double> heights = mesh.Nodes.ToDictionary(node => node.Key, node => node.Value.Z);
                parameters.Method = ExplodedViewMethodEnum.Disassembly;
                controller.ApplyExplodedView(parameters, null, true);
                // Every node of a and b, shared ones included, must be raised by a's z offset
                // exactly once. So the cells move together and no shared node is moved twice.
                foreach (int nodeId in mesh.Parts["a"].NodeLabels.Concat(mesh.Parts["b"].NodeLabels))
                    Assert.Equal(heights[nodeId] + mesh.Parts["a"].Offset[2], mesh.Nodes[nodeId].Z, 9);
            }
        }

        [Fact]
        public void DisassemblyPullsTheStackedBoxesOffOneAfterAnother()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(WriteBrep("stack", "Box(1) = {0, 0, 0, 2, 2, 1};\n" +
                                                                                 "Box(2) = {0.5, 0.5, 1, 1, 1, 1};\n" +
                                                                                 "Box(3) = {0.75, 0.75, 2, 0.5, 0.5, 0.5};\n"));
                controller.CurrentView = ViewGeometryModelResults.Geometry;
                FeMesh geometry = controller.Model.Geometry;
                // Sorting by the lowest z gives the base, the middle box and the top box, in that
                // order.
                string[] names = partNames.OrderBy(name => geometry.Parts[name].BoundingBox.MinZ).ToArray();
                // The base stays; the top box leaves the middle one first, then the middle one leaves the base carrying it
                ExplodedViewParameters parameters = new ExplodedViewParameters();
                parameters.Sequential = true;
                parameters.ScaleFactor = 0.5;
                parameters.Magnification = 2;
                controller.ApplyExplodedView(parameters, null, true);
                // The base gets no offset at all, so Offset stays null.
                Assert.Null(geometry.Parts[names[0]].Offset);
                // At ScaleFactor 0.5 the middle box has not moved yet, while the top box is
                // already 0.5 above the middle.
                Assert.Equal(new double[] { 0, 0, 0 }, geometry.Parts[names[1]].Offset.Select(x => Math.Round(x, 6)));
                Assert.Equal(new double[] { 0, 0, 0.5 }, geometry.Parts[names[2]].Offset.Select(x => Math.Round(x, 6)));
                //
                parameters.ScaleFactor = 1;
                controller.ApplyExplodedView(parameters, null, true);
                // At ScaleFactor 1 the middle box is off the base by 1 and carries the top box,
                // whose total offset is 1.5.
                Assert.Equal(new double[] { 0, 0, 1 }, geometry.Parts[names[1]].Offset.Select(x => Math.Round(x, 6)));
                Assert.Equal(new double[] { 0, 0, 1.5 }, geometry.Parts[names[2]].Offset.Select(x => Math.Round(x, 6)));
                // The top box started at z = 2, so its offset of 1.5 puts its lowest z at 3.5.
                Assert.Equal(3.5, geometry.Parts[names[2]].BoundingBox.MinZ, 6);
            }
        }
    }
}
