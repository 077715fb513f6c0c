using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CaeMesh;
using PrePoMax;
using Xunit;

namespace PrePoMax.ControllerTests
{
    // The QuadWild mesher of the Controller: the gmsh triangulation goes through quadwild.exe and quad_from_patches.exe
    // (the stand-in in bin/) and comes back as quadrilaterals; run under xvfb-run, with Debian's gmsh installed
    public class ControllerQuadWildTests
    {
        // The program finds quadwild.exe in Application.StartupPath, which under dotnet test is the folder of the test host:
        // the names are pointed from there to the bin/ folder of the repository that holds the stand-in and its config/
        private static void UseQuadWildOfRepositoryBin()
        {
            string testDirectory = Path.GetDirectoryName(new Uri(typeof(ControllerQuadWildTests).Assembly.CodeBase).LocalPath);
            string binDirectory = Path.GetFullPath(Path.Combine(testDirectory, "..", "..", "..", "bin"));
            string up = string.Concat(System.Windows.Forms.Application.StartupPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                                                                                  .Select(name => "/.."));
            foreach (string name in new[] { "QuadWildMesher", "QuadWildPatchMesher" })
            {
                FieldInfo field = typeof(Globals).GetField(name, BindingFlags.Public | BindingFlags.Static);
                field.SetValue(null, up + binDirectory + "/" + Path.GetFileName((string)field.GetValue(null)));
            }
        }

        [Fact]
        public void ShellRectangleIsMeshedWithQuadrilateralsByQuadWild()
        {
            UseQuadWildOfRepositoryBin();
            using (FrmMain form = new FrmMain())
            {
                var controller = form.Controller;
                string[] partNames = controller.ImportCadFile(ControllerMeshingTests.WriteBrep("rectangle", "Rectangle(1) = {0, 0, 0, 2, 1};\n"));
                GeometryPart part = (GeometryPart)controller.Model.Geometry.Parts[partNames[0]];
                Assert.Equal(PartType.Shell, part.PartType);
                //
                ShellQuadWild shellQuadWild = new ShellQuadWild("Shell_QuadWild-1");
                shellQuadWild.CreationIds = new int[] { FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) };
                controller.AddMeshSetupItem(shellQuadWild);
                Assert.True(controller.CreateMeshes(partNames, out string[] meshedPartNames), string.Join(" ", controller.LastMeshingErrors));
                // All quadrilaterals, covering the 2 x 1 rectangle
                FeMesh mesh = controller.Model.Mesh;
                FeElement[] elements = mesh.Parts[meshedPartNames[0]].Labels.Select(id => mesh.Elements[id]).ToArray();
                Assert.NotEmpty(elements);
                Assert.All(elements, element => Assert.True(element is LinearQuadrilateralElement || element is ParabolicQuadrilateralElement,
                                                            element.GetType().Name));
                double area = 0;
                foreach (FeElement element in elements)
                {
                    double[][] p = element.NodeIds.Take(4).Select(id => mesh.Nodes[id].Coor).ToArray();
                    area += 0.5 * Math.Abs((p[2][0] - p[0][0]) * (p[3][1] - p[1][1]) - (p[2][1] - p[0][1]) * (p[3][0] - p[1][0]));
                }
                Assert.Equal(2, area, 9);
            }
        }
    }
}
