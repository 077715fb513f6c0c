using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // A gmsh rectangle meshed through pmx with a ShellQuadWild item: the program runs quadwild.exe and
    // quad_from_patches.exe beside it (the stand-in, with Debian's gmsh) and reads the quadrilaterals back.
    public class QuadWildMeshingTests
    {
        [Fact]
        public void ShellRectangleIsMeshedWithQuadrilateralsByQuadWild()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-quadwild-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A 2 x 1 rectangle written with -0, geometry only, so every element comes from the
            // QuadWild item.
            string brepFileName = Session.WriteBrep(folder, "rect", "Rectangle(1) = {0, 0, 0, 2, 1};\n");
            try
            {
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + brepFileName + "')",
                    "part = pmx.create.selection_by_ids('geometry', 'parts', 'parts', [1])",
                    "pmx.model.mesh.setup_items.add_shell_quad_wild('Shell_QuadWild-1', part)",
                    "pmx.model.mesh.generate('rect')",
                    "print(dict(pmx.model.parts.get_element_types('rect')), round(pmx.model.parts['rect'].surface_area, 6))");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // Quadrilaterals only, covering the 2 x 1 rectangle
                    Assert.Contains("\"failed\":false", exec);
                    // The rounded area of 2 * 1 = 2.0 leaves no part of the rectangle uncovered.
                    Assert.Contains("{'parabolic_quad': 'S8'} 2.0", exec);
                    //
                    session.Exit(2);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
