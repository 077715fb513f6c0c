/*
 * Meshes a 20 x 10 rectangle twice in one windowless session through the pmx script gateway. gmsh
 * first writes the rectangle as an .stl triangulation. The script imports it and meshes it with a
 * ShellMmg setup item, then swaps that item for a ShellQuadWild item whose triangulation mesher is
 * Mmg and meshes again. Each mesh prints its element types and rounded surface area, so one answer
 * line carries both results.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // A 20 x 10 plate written by gmsh as .stl, meshed through pmx by the Mmg stand-in (mmgs.exe beside the program): with
    // a ShellMmg item and as the triangulation of a QuadWild item
    public class MmgMeshingTests
    {
        [Fact]
        public void StlPlateIsRemeshedByMmgAndByQuadWildOnMmgTriangles()
        {
            // The GUID in N format gives each run its own temporary folder.
            string folder = Path.Combine(Path.GetTempPath(), "pmx-mmg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string geoFileName = Path.Combine(folder, "plate.geo");
            string stlFileName = Path.Combine(folder, "plate.stl");
            // Mesh.MeshSizeMax = 2 keeps the gmsh triangles at most 2 long on the 20 x 10 face,
            // and both remeshes must keep its area of 200.
            File.WriteAllText(geoFileName, "SetFactory(\"OpenCASCADE\");\nRectangle(1) = {0, 0, 0, 20, 10};\nMesh.MeshSizeMax = 2;\n");
            using (Process gmsh = Process.Start(new ProcessStartInfo("gmsh", "\"" + geoFileName + "\" -2 -format stl -o \"" +
                                                                     stlFileName + "\"") { UseShellExecute = false }))
            {
                gmsh.WaitForExit();
            }
            try
            {
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + stlFileName + "')",
                    "part = pmx.create.selection_by_ids('geometry', 'parts', 'parts', [1])",
                    "pmx.model.mesh.setup_items.add_shell_mmg('Shell_Mmg-1', part)",
                    "pmx.model.mesh.generate('plate')",
                    "print(dict(pmx.model.parts.get_element_types('plate')), round(pmx.model.parts['plate'].surface_area, 6))",
                    "pmx.model.mesh.setup_items.remove('Shell_Mmg-1')",
                    "pmx.model.mesh.setup_items.add_shell_quad_wild('Shell_QuadWild-1', part, triangulation_mesher='Mmg')",
                    "pmx.model.mesh.generate('plate')",
                    "print(dict(pmx.model.parts.get_element_types('plate')), round(pmx.model.parts['plate'].surface_area, 6))");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // The printed lines come back escaped inside the JSON answer, hence the
                    // literal backslash-n between the Mmg result (six-node triangles) and the
                    // QuadWild result (eight-node quadrilaterals).
                    Assert.Contains("{'parabolic_tria': 'S6'} 200.0\\n{'parabolic_quad': 'S8'} 200.0", exec);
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
