/*
 * Builds a model through one pmx script in a session, covering an .inp import, material, section,
 * step, output, boundary condition, load, renames, tree layouts and a meshed compound, and exports
 * it to CalculiX. A history request then writes the session's journal, which a second session runs
 * in a subfolder. The layouts and model.inp of the replay must match the first run. RunSession
 * handles each session's start, the script run, one extra request and the exit.
 */
using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // A history of model commands made through the pipe of a session without a window is exported as a Python
    // journal; the journal run in a fresh session makes a model that exports to the same CalculiX .inp and tree.
    public class JournalTests
    {
        /// <summary>
        /// A single C3D8 hexahedron on the unit cube. Nodes 1-4 at z = 0 form set Fixed and nodes
        /// 5-8 at z = 1 form set Tip, so the load acts on the face opposite the fixed one.
        /// </summary>
        private const string BarInp =
            "*NODE\n" +
            "1, 0, 0, 0\n2, 1, 0, 0\n3, 1, 1, 0\n4, 0, 1, 0\n5, 0, 0, 1\n6, 1, 0, 1\n7, 1, 1, 1\n8, 0, 1, 1\n" +
            "*ELEMENT, TYPE=C3D8, ELSET=Bar\n" +
            "1, 1, 2, 3, 4, 5, 6, 7, 8\n" +
            "*NSET, NSET=Fixed\n1, 2, 3, 4\n" +
            "*NSET, NSET=Tip\n5, 6, 7, 8\n";

        [Fact]
        public void ExportedJournalReplaysToTheSameCalculixInput()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-journal-" + Guid.NewGuid().ToString("N"));
            // The replay folder sits inside folder, so the one delete in finally removes both, and
            // CreateDirectory makes both levels at once.
            string replayFolder = Path.Combine(folder, "replay");
            Directory.CreateDirectory(replayFolder);
            string inpFileName = Path.Combine(folder, "bar.inp");
            string journalFileName = Path.Combine(folder, "journal.py");
            File.WriteAllText(inpFileName, BarInp);
            try
            {
                // The material rename and the set_layout calls add commands whose effect must
                // survive the replay. Parts a and b are unit cubes touching at x = 1, beside the
                // bar. The parts layout is read back, its last group's items are reversed and
                // written again, so the replay must keep an order different from the one the parts
                // were made in.
                string script = string.Join("\n",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + inpFileName + "')",
                    "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])",
                    "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                    "pmx.model.steps.add_static('Step-1')",
                    "step = pmx.model.steps['Step-1']",
                    "step.field_outputs.add_nodal('NF-Output-1', ['U', 'RF'])",
                    "step.bcs.add_fixed('Fix-1', pmx.create.region('NodeSetName', 'Fixed'))",
                    "step.loads.add_concentrated_force('Force-1', pmx.create.region('NodeSetName', 'Tip'), f3=-1000)",
                    "pmx.model.materials.rename('Steel', 'S235')",
                    "pmx.model.tree.set_layout('femodel', 'node_sets', [{'group_name': 'Ends', 'items': ['Fixed', 'Tip']}])",
                    // The group of a compound part's mesh parts gets a new id in the replay
                    "pmx.import_file(r'" + Session.WriteBrep(folder, "a", "Box(1) = {0, 2, 0, 1, 1, 1};") + "')",
                    "pmx.import_file(r'" + Session.WriteBrep(folder, "b", "Box(1) = {1, 2, 0, 1, 1, 1};") + "')",
                    "pmx.model.geometry.parts.add_compound(['a', 'b'])",
                    "compound = pmx.create.selection_by_ids('geometry', 'parts', 'parts', [pmx.model.geometry.parts['Compound'].id])",
                    "pmx.model.mesh.setup_items.add_sweep_mesh('Sweep', compound, elements_per_layer=[3])",
                    "pmx.model.mesh.setup_items.rename('Sweep', 'Sweep-1')",
                    "pmx.model.mesh.generate(['Compound'])",
                    "layout = pmx.model.tree.get_layout('femodel', 'parts')",
                    "layout[-1]['items'].reverse()",
                    "pmx.model.tree.set_layout('femodel', 'parts', layout)",
                    "pmx.export_to_calculix(r'" + Path.Combine(folder, "model.inp") + "')");
                // The history request, with id 2 after the exec with id 1, asks for the journal to
                // be written to journalFileName and returns its answer for the check.
                string history = RunSession(folder, script,
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"history\",\"params\":{\"include_journal\":true," +
                    "\"journal_file\":\"" + journalFileName + "\"}}");
                Assert.Contains("\"refusedCommandCount\":0", history);
                // The journal writes model.inp into the work directory of the session that runs it.
                string layout = RunSession(replayFolder, File.ReadAllText(journalFileName), "{\"jsonrpc\":\"2.0\",\"id\":2," +
                    "\"method\":\"eval\",\"params\":{\"expression\":\"(pmx.model.tree.get_layout('femodel', 'node_sets'), " +
                    "pmx.model.tree.get_layout('femodel', 'parts'))\"}}");
                // 'Ends' is the node set group made by set_layout and 'Compound' is the parts
                // group.
                Assert.Contains("'group_name': 'Ends'", layout);
                Assert.Contains("'group_name': 'Compound'", layout);
                // ['b', 'a'] is the reversed order written before the export.
                Assert.Contains("'items': ['b', 'a']", layout);
                // The two .inp files are compared as whole texts, so any difference in names,
                // values or order fails the test.
                Assert.Equal(File.ReadAllText(Path.Combine(folder, "model.inp")),
                             File.ReadAllText(Path.Combine(replayFolder, "model.inp")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // Runs the script in a new session, sends the request after it and returns the answer to the request.
        private static string RunSession(string workDirectory, string script, string request)
        {
            using (Session session = new Session(workDirectory))
            {
                // The script must finish without failure before the request is sent, so a journal
                // that stops part way fails here instead of in the later comparison.
                Assert.Contains("\"failed\":false", session.Send(Session.Exec(1, script)));
                // A null request sends nothing and yields null.
                string answer = request == null ? null : session.Send(request);
                //
                session.Exit(3);
                // The answer is kept across Exit and returned after the using block disposes the
                // session.
                return answer;
            }
        }
    }
}
