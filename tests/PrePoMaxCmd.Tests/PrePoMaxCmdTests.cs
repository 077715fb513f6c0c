using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PrePoMaxCmd.Tests
{
    public class PrePoMaxCmdTests
    {
        // The shared output folder bin/ at the root of the checkout
        private static string OutputDirectory
        {
            get
            {
                // The tests must run inside a checkout that contains PrePoMax.sln. Otherwise
                // Parent eventually becomes null and this throws.
                DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "PrePoMax.sln"))) directory = directory.Parent;
                return Path.Combine(directory.FullName, "bin");
            }
        }

        private static int Run(string exePath, string arguments, out string error)
        {
            // PrePoMaxCmd.exe is a .NET program, so it is started through mono.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exePath + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Standard error is read to the end before waiting. Otherwise a child that fills
                // the pipe would block and WaitForExit would never return.
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ForwardsArgumentsAndExitCodeOfPrePoMax()
        {
            string cmd = Path.Combine(OutputDirectory, "PrePoMaxCmd.exe");
            string error;
            //
            Assert.Equal(0, Run(cmd, "-g No", out error));
            // PrePoMax itself refuses the value, so the quoted argument reached it whole
            Assert.Equal(1, Run(cmd, "-f \"a model.pmx\" -g Maybe", out error));
            Assert.Contains("'Maybe'", error);
        }

        // Runs PrePoMaxCmd -g No --rpc, sends the Python source (when given) through the pipe and, once it has started, a
        // Ctrl+C to the terminal; the exit code of PrePoMaxCmd. PrePoMaxCmd itself terminates PrePoMax 30 s after the Ctrl+C, so
        // a cancel that stops PrePoMax ends well before
        private static int CancelInTerminal(string source)
        {
            // script gives the command a terminal of its own, whose Ctrl+C reaches its whole process group; exec leaves no shell
            // in the group that a SIGINT would stop (dash dies of it)
            ProcessStartInfo info = new ProcessStartInfo("script", "-qfec \"exec mono '" +
                Path.Combine(OutputDirectory, "PrePoMaxCmd.exe") + "' -g No --rpc\" /dev/null");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process script = Process.Start(info))
            {
                string output = "";
                while (!output.Contains("automation server")) output += (char)script.StandardOutput.Read();
                // Because of exec, script's only child is mono running PrePoMaxCmd, and this reads
                // that child's pid.
                string cmd = File.ReadAllText("/proc/" + script.Id + "/task/" + script.Id + "/children").Trim();
                if (source != null)
                {
                    string started = Path.Combine(Path.GetTempPath(), "PrePoMaxCmd." + Guid.NewGuid().ToString("N"));
                    string pipeName = Regex.Match(script.StandardOutput.ReadLine(), @"pipe (\S+),").Groups[1].Value;
                    NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                    pipe.Connect(10000);
                    StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
                    // The first line of the script creates the marker file. Its appearance
                    // therefore means the source has begun running.
                    writer.Write("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"exec\",\"params\":{\"source\":\"open(r'" + started +
                                 "', 'w').close()\\n" + source + "\"}}\n");
                    while (!File.Exists(started)) Thread.Sleep(100);
                    File.Delete(started);
                }
                Stopwatch stopwatch = Stopwatch.StartNew();
                // A negative pid makes kill signal the whole process group led by cmd, which is
                // what a Ctrl+C in the terminal does.
                using (Process kill = Process.Start("sh", "-c \"kill -INT -" + cmd + "\"")) kill.WaitForExit();
                output += script.StandardOutput.ReadToEnd();
                script.WaitForExit();
                // The limit of 20 s is below the 30 s after which PrePoMaxCmd forces PrePoMax to
                // end. A pass therefore means the cancel itself stopped PrePoMax.
                Assert.True(stopwatch.Elapsed.TotalSeconds < 20, "The cancel took " + stopwatch.Elapsed.TotalSeconds + " s.");
                Assert.Contains("Cancelling", output);
                Assert.DoesNotContain("Fatal", output);
                return script.ExitCode;
            }
        }

        [Fact]
        public void CtrlCInTerminalCancelsPrePoMaxAndReturnsSeven()
        {
            Assert.Equal(7, CancelInTerminal(null));
        }

        [Fact]
        public void CtrlCInTerminalStopsARunningPythonSleepAndReturnsSeven()
        {
            // The \\n reaches the JSON as an escaped newline, so the source is two lines.
            Assert.Equal(7, CancelInTerminal("import time\\ntime.sleep(100)"));
        }

        [Fact]
        public void ReturnsSixWithoutPrePoMaxBesideIt()
        {
            // An empty folder, so the copied PrePoMaxCmd.exe has no PrePoMax.exe beside it.
            string directory = Path.Combine(Path.GetTempPath(), "PrePoMaxCmd." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                string cmd = Path.Combine(directory, "PrePoMaxCmd.exe");
                File.Copy(Path.Combine(OutputDirectory, "PrePoMaxCmd.exe"), cmd);
                string error;
                Assert.Equal(6, Run(cmd, "-g No", out error));
                Assert.Contains("PrePoMax.exe", error);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
