using System;
using System.Diagnostics;
using System.IO;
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
                DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "PrePoMax.sln"))) directory = directory.Parent;
                return Path.Combine(directory.FullName, "bin");
            }
        }

        private static int Run(string exePath, string arguments, out string error)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exePath + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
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

        [Fact]
        public void CtrlCInTerminalCancelsPrePoMaxAndReturnsSeven()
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
                string cmd = File.ReadAllText("/proc/" + script.Id + "/task/" + script.Id + "/children").Trim();
                using (Process kill = Process.Start("sh", "-c \"kill -INT -" + cmd + "\"")) kill.WaitForExit();
                output += script.StandardOutput.ReadToEnd();
                script.WaitForExit();
                Assert.Contains("Cancelling", output);
                Assert.Equal(7, script.ExitCode);
            }
        }

        [Fact]
        public void ReturnsSixWithoutPrePoMaxBesideIt()
        {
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
