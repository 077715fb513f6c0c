/*
 * Adds one mesh setup item of each of eleven kinds to an imported 10 by 20 by 30 box through a pmx
 * script. It then reads every item's settings back in a single session, checking their count and
 * two stored values.
 */
using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // get_settings() of a mesh setup item of every kind answers through pmx in a session of the program
    public class MeshSetupItemSettingsTests
    {
        [Fact]
        public void SettingsOfEveryItemKindAreReadBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-mesh-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The box's BREP file name is returned for the import in the script.
            string brepFileName = Session.WriteBrep(folder, "box", "Box(1) = {0, 0, 0, 10, 20, 30};\n");
            try
            {
                // Both selections use id 1, the imported part and its geometry. LS1 sets an
                // element size and LS2 a number of elements, so the value read back from LS2 shows
                // that its own setting was stored.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + brepFileName + "')",
                    "part = pmx.create.selection_by_ids('geometry', 'parts', 'parts', [1])",
                    "si = pmx.model.mesh.setup_items",
                    "si.add_meshing_parameters('MP', part)",
                    "faces = pmx.create.selection_by_ids('geometry', 'geometry', 'parts', [1])",
                    "si.add_local_mesh_size('LS1', faces, element_size=2)",
                    "si.add_local_mesh_size('LS2', faces, number_of_elements=10)",
                    "si.add_shell_mmg('MMG', part)",
                    "si.add_thicken_shell_mesh('TH', part, thickness=1)",
                    "si.add_netgen_mesh('NG', part)",
                    "si.add_tetrahedral_gmsh('TG', part)",
                    "si.add_shell_gmsh('SG', part)",
                    "si.add_transfinite_mesh('TM', part)",
                    "si.add_sweep_mesh('SW', part, elements_per_layer=[4])",
                    "si.add_shell_quad_wild('QW', part)",
                    "print(len([si[n].get_settings() for n in si.get_names()]), si['LS2'].get_settings()['number_of_elements'],",
                    "      list(si['SW'].get_settings()['elements_per_layer']))");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    // No add or get_settings call may raise.
                    Assert.Contains("\"failed\":false", exec);
                    // 11 is the number of items added, 10 is LS2's number_of_elements, and [4] is
                    // SW's elements_per_layer, turned into a list so it prints in list form.
                    Assert.Contains("11 10 [4]", exec);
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
