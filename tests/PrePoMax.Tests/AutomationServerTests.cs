using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace PrePoMax.Tests
{
    // Starts bin/PrePoMax.exe with mono as a session without a window serving the automation server (-g No --rpc)
    // and drives it through the pipe and through the MCP endpoint.
    public class AutomationServerTests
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

        private static Process StartSession()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(OutputDirectory, "PrePoMax.exe") + "\" -g No --rpc");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = Process.Start(info);
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        // The session file the server writes, once it is there: it names the pipe, the URL and the access token.
        private static string ReadSessionFile(Process process)
        {
            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                           "PrePoMax", "sessions", process.Id + ".json");
            for (int i = 0; i < 600 && !process.HasExited; i++)
            {
                if (File.Exists(fileName))
                {
                    try { return File.ReadAllText(fileName); }
                    catch (IOException) { }
                }
                Thread.Sleep(100);
            }
            throw new Exception("The session file " + fileName + " was not written. Exited: " + process.HasExited);
        }

        private static string GetString(string json, string name)
        {
            Match match = Regex.Match(json, "\"" + name + "\":\"([^\"]*)\"");
            Assert.True(match.Success, name + " is missing in " + json);
            return match.Groups[1].Value;
        }

        private static void AssertExits(Process process)
        {
            Assert.True(process.WaitForExit(30000), "The session did not exit.");
            Assert.Equal(0, process.ExitCode);
        }

        private static void Kill(Process process)
        {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }

        [Fact]
        public void PipeAnswersPingRunsPythonOnPmxAndExits()
        {
            Process process = StartSession();
            try
            {
                string pipeName = GetString(ReadSessionFile(process), "pipeName");
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(10000);
                    StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false));
                    StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false));
                    writer.AutoFlush = true;
                    writer.NewLine = "\n";
                    //
                    writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}");
                    string ping = reader.ReadLine();
                    Assert.Contains("\"processId\":" + process.Id, ping);
                    //
                    writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"exec\",\"params\":" +
                                     "{\"source\":\"print(type(pmx.view).__name__, 6 * 7)\",\"timeout\":120}}");
                    string exec = reader.ReadLine();
                    Assert.Contains("\"id\":2", exec);
                    Assert.Contains("\"output\":\"ViewAPI 42\\n\"", exec);
                    Assert.Contains("\"failed\":false", exec);
                    //
                    writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"eval\",\"params\":{\"expression\":\"1/0\"}}");
                    string eval = reader.ReadLine();
                    Assert.Contains("ZeroDivisionError", eval);
                    Assert.Contains("\"failed\":true", eval);
                    //
                    writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"exit\"}");
                    Assert.Contains("\"exiting\":true", reader.ReadLine());
                }
                AssertExits(process);
            }
            finally
            {
                Kill(process);
            }
        }

        [Fact]
        public void McpEndpointRunsPythonOnPmxAndExitsSession()
        {
            Process process = StartSession();
            try
            {
                string session = ReadSessionFile(process);
                string url = GetString(session, "url");
                string token = GetString(session, "token");
                //
                string initialize = Post(url, token, "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"," +
                                                     "\"params\":{\"protocolVersion\":\"2025-06-18\"}}");
                Assert.Contains("\"serverInfo\":{\"name\":\"PrePoMax\"", initialize);
                Assert.Contains("run_python", Post(url, token, "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}"));
                //
                string run = Post(url, token, "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":" +
                                              "{\"name\":\"run_python\",\"arguments\":{\"source\":\"print(pmx)\",\"timeout\":120}}}");
                Assert.Contains("PrePoMaxAPI(", run);
                Assert.Contains("\"isError\":false", run);
                // Without the token the endpoint refuses
                WebException refused = Assert.Throws<WebException>(() => Post(url, "wrong", "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"ping\"}"));
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
                //
                string exit = Post(url, token, "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":" +
                                               "{\"name\":\"exit_session\",\"arguments\":{}}}");
                Assert.Contains("exiting", exit);
                AssertExits(process);
            }
            finally
            {
                Kill(process);
            }
        }

        private static string Post(string url, string token, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + token;
            request.Timeout = 180000;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
