/*
 * Checks geometry export round trips. gmsh writes a 10 by 20 by 30 box as BREP and as an STL
 * surface mesh. A pmx script in one session imports the box, exports it to BREP, to STEP and to a
 * .txt file in STEP format, then imports the results into a fresh model. It prints the changes to
 * the folder, the volumes and the areas, which the assertions match against exact values.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // A gmsh box exported through pmx to .brep (its own BREP) and .step (written by gmsh), and its stl tessellation to
    // .stl, each imported back; the export leaves the user's files in the work directory as they were and adds only its own
    public class GeometryExportTests
    {
        [Fact]
        public void BrepStepAndStlExportsImportBackWithTheSameVolumeAndArea()
        {
            // A fresh folder per run, named by a Guid in the "N" form of 32 hex digits, keeps
            // parallel or repeated runs apart.
            string folder = Path.Combine(Path.GetTempPath(), "pmx-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string geoFileName = Path.Combine(folder, "box.geo");
            File.WriteAllText(geoFileName, "SetFactory(\"OpenCASCADE\");\nBox(1) = {0, 0, 0, 10, 20, 30};\n");
            foreach (string format in new[] { "brep", "stl" })
            {
                // The dimension flag is -0 for brep, which writes the geometry without meshing,
                // and -2 for stl, which needs a surface mesh to write triangles.
                using (Process gmsh = Process.Start(new ProcessStartInfo("gmsh", "\"" + geoFileName + "\" -" + (format == "stl" ? 2 : 0) +
                                                                         " -format " + format + " -o \"" + Path.Combine(folder, "box." + format) +
                                                                         "\"") { UseShellExecute = false }))
                {
                    // Waiting for exit makes sure both files are complete before the script
                    // imports them.
                    gmsh.WaitForExit();
                }
            }
            try
            {
                // Writing 'mine' into box.brep after the folder listing shows whether an export
                // touches a user file named like the part. The set difference must then hold only
                // the three outputs, so no scratch file may remain. In the second model the names
                // clash, so out.step becomes part out-1 and the re-imported out.stl becomes out-2.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + Path.Combine(folder, "box.brep") + "')",
                    "import os",
                    "before = os.listdir(r'" + folder + "')",
                    "open(r'" + Path.Combine(folder, "box.brep") + "', 'w').write('mine')",
                    "pmx.export_geometry('box', r'" + Path.Combine(folder, "out.brep") + "')",
                    "pmx.export_geometry('box', r'" + Path.Combine(folder, "out.step") + "')",
                    "pmx.export_geometry('box', r'" + Path.Combine(folder, "out.txt") + "', format='stp')",
                    "print(sorted(set(os.listdir(r'" + folder + "')) - set(before)), open(r'" + Path.Combine(folder, "box.brep") + "').read())",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + Path.Combine(folder, "out.brep") + "')",
                    "pmx.import_file(r'" + Path.Combine(folder, "out.step") + "')",
                    "pmx.import_file(r'" + Path.Combine(folder, "box.stl") + "')",
                    "pmx.export_geometry('box', r'" + Path.Combine(folder, "out.stl") + "')",
                    "pmx.import_file(r'" + Path.Combine(folder, "out.stl") + "')",
                    "parts = pmx.model.geometry.parts",
                    "print([round(parts[n].volume, 6) for n in ('out', 'out-1')], [round(parts[n].surface_area, 6) for n in ('box', 'out-2')])");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // The printed text arrives escaped inside the answer, hence the literal
                    // backslash-n after 'mine'.
                    Assert.Contains("['out.brep', 'out.step', 'out.txt'] mine\\n", exec);
                    // A 10 x 20 x 30 box has volume 6000 and area 2 * (200 + 600 + 300) = 2200.
                    // The STL parts are compared by area only.
                    Assert.Contains("[6000.0, 6000.0] [2200.0, 2200.0]", exec);
                    // The STEP header in out.txt shows that the format argument, not the
                    // extension, chose the writer.
                    Assert.StartsWith("ISO-10303-21", File.ReadAllText(Path.Combine(folder, "out.txt")));
                    session.Exit(2);
                }
            }
            finally
            {
                // The recursive delete removes the geo, brep, stl and every exported file
                // together.
                Directory.Delete(folder, true);
            }
        }
    }
}
