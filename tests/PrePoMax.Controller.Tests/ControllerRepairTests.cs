using System;
using System.Linq;
using CaeMesh;
using PrePoMax;
using Xunit;

namespace PrePoMax.ControllerTests
{
    // The Controller repairs a CAD part with the NetGen stand-in, which heals it with gmsh; run under xvfb-run
    public class ControllerRepairTests
    {
        // A 2 x 1 x 1 box whose right half is 1e-5 higher: the step is a strip face 1e-5 high
        private static string WriteSteppedBoxBrep()
        {
            // The union keeps one solid, but the step turns the box's 6 faces into 8: the top is
            // split into two halves plus the strip.
            return ControllerMeshingTests.WriteBrep("step", "Box(1) = {0, 0, 0, 2, 1, 1};\n" +
                                                            "Box(2) = {1, 0, 0, 1, 1, 1.00001};\n" +
                                                            "BooleanUnion{ Volume{1}; Delete; }{ Volume{2}; Delete; }\n");
        }

        [Fact]
        public void RepairPreviewShowsTheStripFaceAndTheRepairRemovesIt()
        {
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                controller.ImportCadFile(WriteSteppedBoxBrep());
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts["step"];
                Assert.Equal(8, part.Visualization.FaceCount);
                string[] partNames = new[] { "step" };
                // The preview shows the edges and vertices the strip face takes away; removing only the small edges breaks the
                // shape in gmsh and is refused
                GeometryRepair removeSmallFaces = new GeometryRepair() { RemoveSmallFaces = true };
                // A preview is per part name, and Refused marks a repair gmsh cannot carry out.
                GeometryRepairPreview preview = controller.GetRepairGeometryPreview(partNames, removeSmallFaces)["step"];
                Assert.False(preview.Refused);
                Assert.Equal(3, preview.Edges.Length);
                Assert.Equal(2, preview.Points.Length);
                GeometryRepair removeSmallEdges = new GeometryRepair() { RemoveSmallEdges = true };
                Assert.True(controller.GetRepairGeometryPreview(partNames, removeSmallEdges)["step"].Refused);
                // Neither preview replaces the geometry part, the refused one included.
                Assert.Same(part, controller.Model.Geometry.Parts["step"]);
                // The repair of pmx with all its repairs on
                var removed = controller.PythonApi.model.geometry.parts.repair("step");
                //
                Assert.Equal(1, removed["step"]);
                // The repair is recorded as the last command, under the name "Repair geometry".
                Assert.Equal("Repair geometry", controller.GetCommands().Last().Name);
                // The part is read again, since the repair puts a new part object in its place.
                part = (GeometryPart)controller.Model.Geometry.Parts["step"];
                Assert.True(part.IsCADPart);
                Assert.Equal(7, part.Visualization.FaceCount);
                Assert.Equal(15, part.Visualization.EdgeCount);
            }
        }
    }
}
