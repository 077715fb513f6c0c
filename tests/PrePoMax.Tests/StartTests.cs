/*
 * Starts bin/PrePoMax.exe, in sessions and in runs to completion, to check its start-up paths.
 * Regenerating a saved .pmx, or opening its serialized history, without a window rewrites the same
 * CalculiX export. A regeneration whose geometry can no longer be meshed exits with 1. A saved and
 * reopened model is named in the session file, and a model that cannot be opened is reported in
 * the window. A settings file with read only set makes the server refuse scripts.
 */
using System;
using System.IO;
using Xunit;

namespace PrePoMax.Tests
{
    // The start of bin/PrePoMax.exe: its switches, the model file it opens and the settings file it reads.
    public class StartTests
    {
        [Fact]
        public void RegenerationAndOpenedHistoryWriteTheExportAgainAndRegenerationFailsWhenTheMeshingFails()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-regenerate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // A 2 x 1 x 1 box can be swept; the last step of the test overwrites this same .brep
            // file with a sphere.
            string brepFileName = Session.WriteBrep(folder, "box", "Box(1) = {0, 0, 0, 2, 1, 1};");
            string inpFileName = Path.Combine(folder, "model.inp");
            string pmxFileName = Path.Combine(folder, "saved.pmx");
            string pmhFileName = Path.Combine(folder, "saved.pmh");
            try
            {
                // The script loads FileInOut through clr inside the server, reads the saved .pmx
                // back into its model and history, and serializes the history alone to the .pmh
                // file.
                using (Session session = new Session(folder))
                {
                    // The .pmh file is the history of the saved model written by the BinaryFormatter
                    Assert.Contains("\"failed\":false", session.Send(Session.Exec(1, string.Join("\n",
                        "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                        "pmx.import_file(r'" + brepFileName + "')",
                        "part = pmx.create.selection_by_ids('geometry', 'parts', 'parts', [1])",
                        "pmx.model.mesh.setup_items.add_sweep_mesh('Sweep-1', part)",
                        "pmx.model.mesh.generate('box')",
                        "pmx.export_to_calculix(r'" + inpFileName + "')",
                        "pmx.save(r'" + pmxFileName + "')",
                        "import clr",
                        "clr.AddReference('FileInOut')",
                        "from FileInOut.Input import PmxFileReader",
                        "from System.IO import File",
                        "from System.Runtime.Serialization.Formatters.Binary import BinaryFormatter",
                        "model, history = PmxFileReader.Read(r'" + pmxFileName + "', None)",
                        "stream = File.Create(r'" + pmhFileName + "')",
                        "BinaryFormatter().Serialize(stream, history)",
                        "stream.Close()"))));
                    session.Exit(2);
                }
                // The first export is kept as the reference, and the file is deleted before each
                // run, so each comparison reads only what that run wrote.
                string exported = File.ReadAllText(inpFileName);
                File.Delete(inpFileName);
                string error;
                // -g No runs without a window, -f names the file to open and -w sets the folder
                // where model.inp is written again; exit code 0 is expected.
                Assert.Equal(0, Session.Run("-g No -r -f \"" + pmxFileName + "\" -w \"" + folder + "\"", out error));
                Assert.Equal(exported, File.ReadAllText(inpFileName));
                // The history opened without a window meshes and exports again too
                File.Delete(inpFileName);
                Assert.Equal(0, Session.Run("-g No -f \"" + pmhFileName + "\" -w \"" + folder + "\"", out error));
                Assert.Equal(exported, File.ReadAllText(inpFileName));
                // A sphere in place of the box cannot be swept
                File.Copy(Session.WriteBrep(folder, "sphere", "Sphere(1) = {0, 0, 0, 1};"), brepFileName, true);
                // The sphere .brep has replaced box.brep, so regenerating the saved model cannot
                // sweep its part and the run exits with 1, naming the part box in its error
                // output.
                Assert.Equal(1, Session.Run("-g No -r -f \"" + pmxFileName + "\" -w \"" + folder + "\"", out error));
                Assert.Contains("box: ", error);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SavedModelIsNamedInTheSessionFileAndOpensWithItsHistory()
        {
            string pmxFileName = Path.Combine(Path.GetTempPath(), "pmx-open-" + Guid.NewGuid().ToString("N") + ".pmx");
            try
            {
                // No work directory is given, so the saved file sits directly in the temporary
                // folder and is deleted on its own.
                using (Session session = new Session())
                {
                    Assert.Contains("\"failed\":false", session.Send(Session.Exec(1, string.Join("\n",
                        "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                        "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])",
                        "pmx.save(r'" + pmxFileName + "')",
                        "pmx.open(r'" + pmxFileName + "', discard_changes=True)"))));
                    // After pmx.open the session file names the opened model, and the history
                    // request reports two commands for it.
                    Assert.Contains("\"modelFileName\":\"" + pmxFileName + "\"", File.ReadAllText(session.SessionFileName));
                    Assert.Contains("\"commandCount\":2", session.Send("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"history\"}"));
                    session.Exit(3);
                }
            }
            finally
            {
                File.Delete(pmxFileName);
            }
        }

        [Fact]
        public void WindowShowsTheFileItCannotOpen()
        {
            // Without -g No the window is shown. The exec script reads the text of outputTextBox
            // on the first open form, where the failed open of missing.pmx is reported. The
            // session ends through Dispose, which kills it.
            using (Session session = new Session(null, "--rpc -f missing.pmx"))
            {
                Assert.Matches("Error: [^\\n]*missing.pmx", session.Send(Session.Exec(1, string.Join("\n",
                    "from System.Windows.Forms import Application",
                    "print(Application.OpenForms[0].Controls.Find('outputTextBox', True)[0].Text)"))));
            }
        }

        [Fact]
        public void SettingsFileWithReadOnlyStartsReadOnlyServer()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-settings-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string fileName = Path.Combine(folder, "PrePoMax", "settings.xml");
            try
            {
                // The first start writes the file with the defaults
                using (Session session = new Session(null, "-g No --rpc", folder)) session.Exit(1);
                // Flips the stored IsReadOnly value from false to true. The second session,
                // reading the same folder through XDG_CONFIG_HOME, then answers the exec with the
                // read-only message.
                File.WriteAllText(fileName, File.ReadAllText(fileName).Replace("IsReadOnly_x003E_k__BackingField>false<",
                                                                               "IsReadOnly_x003E_k__BackingField>true<"));
                using (Session session = new Session(null, "-g No --rpc", folder))
                {
                    Assert.Contains("Read only is set in Tools - Settings - Automation", session.Send(Session.Exec(1,
                        "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)")));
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
