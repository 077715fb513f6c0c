using System;
using System.Linq;
using CaeMesh;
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
        [Fact]
        public void BrepBoxIsSweptIntoHexahedra()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(ControllerMeshingTests.WriteBoxBrep());
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["box"];
                // The source is the face x = 0: the kernel's face 1 of the box
                int faceId = Array.IndexOf(part.Visualization.FaceKernelIds, 1);
                SweepMesh sweepMesh = new SweepMesh("Sweep_Mesh-1");
                sweepMesh.CreationIds = new int[] { FeMesh.GetGeometryId(faceId, (int)GeometryType.SolidSurface, part.PartId) };
                controller.AddMeshSetupItem(sweepMesh);
                string[] meshedPartNames;
                Assert.True(controller.CreateMeshes(partNames, out meshedPartNames), string.Join(" ", controller.LastMeshingErrors));
                //
                BasePart meshPart = controller.Model.Mesh.Parts["box"];
                Assert.True(meshPart.Labels.Length > 1);
                Assert.All(meshPart.Labels, id => Assert.True(controller.Model.Mesh.Elements[id] is LinearHexaElement ||
                                                              controller.Model.Mesh.Elements[id] is ParabolicHexaElement));
            }
        }
    }
}
