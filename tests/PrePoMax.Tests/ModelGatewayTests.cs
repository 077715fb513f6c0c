/*
 * Imports the bar from its .inp text into a new model. One exec script then adds a material, a
 * solid section on the bar's element set, and a static step with a fixed support and a tip force.
 * It then renames the material and exports the model to CalculiX. The printed names and the
 * exported file show that each item was kept and that the rename reaches the export.
 */
using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // Drives pmx.model through the pipe of a session without a window: a bar .inp is imported and a material,
    // a section, a step, a boundary condition and a load are added, read back and exported to CalculiX.
    public class ModelGatewayTests
    {
        /// <summary>
        /// Two C3D8 hexahedra stacked along z make a 1 x 1 x 2 bar, with Fixed holding the four
        /// nodes at z = 0 and Tip the four at z = 2. RegionTests reuses the text, hence internal.
        /// </summary>
        internal const string BarInp =
            "*NODE\n" +
            "1, 0, 0, 0\n2, 1, 0, 0\n3, 1, 1, 0\n4, 0, 1, 0\n5, 0, 0, 1\n6, 1, 0, 1\n7, 1, 1, 1\n8, 0, 1, 1\n" +
            "9, 0, 0, 2\n10, 1, 0, 2\n11, 1, 1, 2\n12, 0, 1, 2\n" +
            "*ELEMENT, TYPE=C3D8, ELSET=Bar\n" +
            "1, 1, 2, 3, 4, 5, 6, 7, 8\n2, 5, 6, 7, 8, 9, 10, 11, 12\n" +
            "*NSET, NSET=Fixed\n1, 2, 3, 4\n" +
            "*NSET, NSET=Tip\n9, 10, 11, 12\n";

        [Fact]
        public void ImportedBarGetsMaterialSectionStepBoundaryConditionAndLoad()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-model-gateway-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string inpFileName = Path.Combine(folder, "bar.inp");
            string exportFileName = Path.Combine(folder, "export.inp");
            File.WriteAllText(inpFileName, BarInp);
            try
            {
                // The rename comes after the section has referred to Steel, and both the printed
                // names and the *MATERIAL line of the export expect S235. The final print spans
                // two script lines, which is valid Python because its parenthesis is still open.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + inpFileName + "')",
                    "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])",
                    "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                    "pmx.model.steps.add_static('Step-1')",
                    "step = pmx.model.steps['Step-1']",
                    "step.bcs.add_fixed('Fix-1', pmx.create.region('NodeSetName', 'Fixed'))",
                    "step.loads.add_concentrated_force('Force-1', pmx.create.region('NodeSetName', 'Tip'), f3=-1000)",
                    "pmx.model.materials.rename('Steel', 'S235')",
                    "pmx.export_to_calculix(r'" + exportFileName + "')",
                    "print(list(pmx.model.materials.get_names()), list(pmx.model.sections.get_names()),",
                    "      list(pmx.model.steps.get_names()), list(step.bcs.get_names()), list(step.loads.get_names()))");
                using (Session session = new Session(folder))
                {
                    string exec = session.Send(Session.Exec(1, script));
                    Assert.Contains("\"failed\":false", exec);
                    Assert.Contains("['S235'] ['Sec-1'] ['Step-1'] ['Fix-1'] ['Force-1']", exec);
                    //
                    session.Exit(2);
                }
                //
                string exported = File.ReadAllText(exportFileName).ToUpperInvariant();
                // Uppercasing the export makes these keyword checks independent of the letter case
                // the writer uses.
                Assert.Contains("*MATERIAL, NAME=S235", exported);
                Assert.Contains("*STEP", exported);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
