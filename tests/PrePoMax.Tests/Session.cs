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
    // A session of bin/PrePoMax.exe started with mono without a window serving the automation server (-g No --rpc),
    // its session file and the JSON-RPC lines sent through its pipe; disposing it kills the session.
    internal sealed class Session : IDisposable
    {
        private readonly Process _process;
        private readonly string _sessionJson;
        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;

        public int ProcessId { get { return _process.Id; } }
        // bin/PrePoMax.exe in the shared output folder at the root of the checkout
        public static string ExeFileName
        {
            get
            {
                DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(directory.FullName, "PrePoMax.sln"))) directory = directory.Parent;
                return Path.Combine(directory.FullName, "bin", "PrePoMax.exe");
            }
        }
        public string SessionFileName
        {
            get
            {
                // Named by the id of the mono process, which runs the program inside that same
                // process.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "PrePoMax", "sessions", _process.Id + ".json");
            }
        }
        public int ExitCode { get { return _process.ExitCode; } }

        // The switches after -w; the settings file is read from configDirectory/PrePoMax when it is given
        public Session(string workDirectory = null, string switches = "-g No --rpc", string configDirectory = null)
        {
            string arguments = "\"" + ExeFileName + "\" " + switches;
            if (workDirectory != null) arguments += " -w \"" + workDirectory + "\"";
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments);
            // Under mono the per-user configuration folder is taken from XDG_CONFIG_HOME.
            if (configDirectory != null) info.EnvironmentVariables["XDG_CONFIG_HOME"] = configDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            _process = Process.Start(info);
            // Both redirected streams are drained with empty handlers, so a full output buffer
            // cannot block the program.
            _process.OutputDataReceived += (sender, e) => { };
            _process.ErrorDataReceived += (sender, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The session file the server writes names the pipe, the URL and the access token
            string fileName = SessionFileName;
            // Waits up to 600 * 100 ms = 60 s and stops early when the program exits.
            for (int i = 0; i < 600 && !File.Exists(fileName) && !_process.HasExited; i++) Thread.Sleep(100);
            if (!File.Exists(fileName))
            {
                Dispose();
                throw new Exception("The session file " + fileName + " was not written. Exited: " + _process.HasExited);
            }
            // A short pause, so the file is not read while it is still being written.
            Thread.Sleep(200);
            _sessionJson = File.ReadAllText(fileName);
        }

        // Runs bin/PrePoMax.exe to its end and returns its exit code
        public static int Run(string arguments, out string error)
        {
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + ExeFileName + "\" " + arguments)
                                                   { UseShellExecute = false, RedirectStandardError = true }))
            {
                // stderr is read to its end before WaitForExit, so a full stderr pipe cannot stall
                // the program while it is waited on.
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
        // Writes the OpenCASCADE shape of the gmsh lines to a .brep file with Debian's gmsh
        public static string WriteBrep(string folder, string name, string shape)
        {
            string geoFileName = Path.Combine(folder, name + ".geo");
            string brepFileName = Path.Combine(folder, name + ".brep");
            File.WriteAllText(geoFileName, "SetFactory(\"OpenCASCADE\");\n" + shape + "\n");
            using (Process gmsh = Process.Start(new ProcessStartInfo("gmsh", "\"" + geoFileName + "\" -0 -format brep -o \"" +
                                                                     brepFileName + "\"") { UseShellExecute = false }))
            {
                gmsh.WaitForExit();
            }
            return brepFileName;
        }
        public string GetString(string name)
        {
            // Only string values without escaped quotes match; a missing name fails the test.
            Match match = Regex.Match(_sessionJson, "\"" + name + "\":\"([^\"]*)\"");
            Assert.True(match.Success, name + " is missing in " + _sessionJson);
            return match.Groups[1].Value;
        }
        // Sends one JSON-RPC line through the pipe and returns the answer line
        public string Send(string request)
        {
            if (_pipe == null)
            {
                _pipe = new NamedPipeClientStream(".", GetString("pipeName"), PipeDirection.InOut);
                // The pipe is connected on the first Send only, with a wait of at most 10 s.
                _pipe.Connect(10000);
                // UTF-8 without a byte order mark, so no mark comes before the first JSON line.
                // NewLine is a single line feed on every platform.
                _reader = new StreamReader(_pipe, new UTF8Encoding(false));
                _writer = new StreamWriter(_pipe, new UTF8Encoding(false));
                _writer.AutoFlush = true;
                _writer.NewLine = "\n";
            }
            //
            _writer.WriteLine(request);
            // One request gets one answer line, so neither may hold a raw line break.
            return _reader.ReadLine();
        }
        // The exec request that runs the Python script
        public static string Exec(int id, string script)
        {
            // Backslashes are doubled first; doing it later would also double the backslashes
            // added by the quote and newline escapes. The timeout of 120 is passed to the server.
            return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"exec\",\"params\":{\"source\":\"" +
                   script.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") +
                   "\",\"timeout\":120}}";
        }
        // Ends the session through the pipe, discarding the model changes
        public void Exit(int id)
        {
            Assert.Contains("\"exiting\":true", Send("{\"jsonrpc\":\"2.0\",\"id\":" + id +
                                                     ",\"method\":\"exit\",\"params\":{\"discard_changes\":true}}"));
            AssertExits();
        }
        public void AssertExits()
        {
            if (_pipe != null) _pipe.Dispose();
            // Waits at most 30 s for the program to end after the exit request.
            Assert.True(_process.WaitForExit(30000), "The session did not exit.");
        }
        public void Dispose()
        {
            if (_pipe != null) _pipe.Dispose();
            // Kills the program only while it still runs. The constructor also calls Dispose when
            // the session file never appears.
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
