using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PrePoMax.Tests
{
    // Drives pmx.model through the pipe of a session without a window: a bar .inp is imported and a material,
    // a section, a step, a boundary condition and a load are added, read back and exported to CalculiX.
    public class ModelGatewayTests
    {
        private const string BarInp =
            "*NODE\n" +
            "1, 0, 0, 0\n2, 1, 0, 0\n3, 1, 1, 0\n4, 0, 1, 0\n5, 0, 0, 1\n6, 1, 0, 1\n7, 1, 1, 1\n8, 0, 1, 1\n" +
            "9, 0, 0, 2\n10, 1, 0, 2\n11, 1, 1, 2\n12, 0, 1, 2\n" +
            "*ELEMENT, TYPE=C3D8, ELSET=Bar\n" +
            "1, 1, 2, 3, 4, 5, 6, 7, 8\n2, 5, 6, 7, 8, 9, 10, 11, 12\n" +
            "*NSET, NSET=Fixed\n1, 2, 3, 4\n" +
            "*NSET, NSET=Tip\n9, 10, 11, 12\n";

        private static string OutputDirectory
        {
            get
            {
                DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "PrePoMax.sln"))) directory = directory.Parent;
                return Path.Combine(directory.FullName, "bin");
            }
        }

        [Fact]
        public void ImportedBarGetsMaterialSectionStepBoundaryConditionAndLoad()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pmx-model-gateway-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string inpFileName = Path.Combine(folder, "bar.inp");
            string exportFileName = Path.Combine(folder, "export.inp");
            File.WriteAllText(inpFileName, BarInp);
            //
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(OutputDirectory, "PrePoMax.exe") +
                                                                 "\" -g No --rpc -w \"" + folder + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                string sessionFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                      "PrePoMax", "sessions", process.Id + ".json");
                for (int i = 0; i < 600 && !File.Exists(sessionFileName) && !process.HasExited; i++) Thread.Sleep(100);
                Thread.Sleep(200);
                string pipeName = Regex.Match(File.ReadAllText(sessionFileName), "\"pipeName\":\"([^\"]*)\"").Groups[1].Value;
                //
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
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(10000);
                    StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false));
                    StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false));
                    writer.AutoFlush = true;
                    writer.NewLine = "\n";
                    //
                    writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"exec\",\"params\":{\"source\":\"" +
                                     script.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") +
                                     "\",\"timeout\":120}}");
                    string exec = reader.ReadLine();
                    Assert.Contains("\"failed\":false", exec);
                    Assert.Contains("['S235'] ['Sec-1'] ['Step-1'] ['Fix-1'] ['Force-1']", exec);
                    //
                    writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"exit\",\"params\":{\"discard_changes\":true}}");
                    Assert.Contains("\"exiting\":true", reader.ReadLine());
                }
                Assert.True(process.WaitForExit(30000), "The session did not exit.");
                //
                string exported = File.ReadAllText(exportFileName).ToUpperInvariant();
                Assert.Contains("*MATERIAL, NAME=S235", exported);
                Assert.Contains("*STEP", exported);
            }
            finally
            {
                if (!process.HasExited) process.Kill();
                process.Dispose();
                Directory.Delete(folder, true);
            }
        }
    }
}
