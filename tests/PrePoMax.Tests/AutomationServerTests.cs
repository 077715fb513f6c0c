/*
 * Drives a program session without a window in two ways: JSON-RPC messages over its pipe through
 * Send, and HTTP POSTs to its MCP endpoint, whose url and bearer token each test reads from the
 * session. Replies are checked as substrings of the raw JSON text and are not parsed. Each test
 * ends its session with a pipe call or a tool call, then asserts that the process exits with code
 * 0. The using blocks dispose each Session even when an assertion fails first. Post is the HTTP
 * helper shared by the MCP tests.
 */
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace PrePoMax.Tests
{
    // Starts bin/PrePoMax.exe with mono as a session without a window serving the automation server (-g No --rpc)
    // and drives it through the pipe and through the MCP endpoint.
    public class AutomationServerTests
    {
        [Fact]
        public void PipeAnswersPingRunsPythonOnPmxAndExits()
        {
            using (Session session = new Session())
            {
                string ping = session.Send("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}");
                // The ping reply must carry the process id of this session's process, which ties
                // the pipe to that process.
                Assert.Contains("\"processId\":" + session.ProcessId, ping);
                //
                string exec = session.Send("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"exec\",\"params\":" +
                                           "{\"source\":\"print(type(pmx.view).__name__, 6 * 7)\",\"timeout\":120}}");
                Assert.Contains("\"id\":2", exec);
                // The \\n in the C# literal matches the two characters backslash and n that JSON
                // uses for the newline print writes; ViewAPI is the type name of pmx.view and 42
                // is 6 * 7.
                Assert.Contains("\"output\":\"ViewAPI 42\\n\"", exec);
                Assert.Contains("\"failed\":false", exec);
                //
                string eval = session.Send("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"eval\",\"params\":{\"expression\":\"1/0\"}}");
                Assert.Contains("ZeroDivisionError", eval);
                Assert.Contains("\"failed\":true", eval);
                //
                Assert.Contains("\"exiting\":true", session.Send("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"exit\"}"));
                // The exit reply comes before the process ends, so the test waits for the end
                // before it reads the exit code.
                session.AssertExits();
                Assert.Equal(0, session.ExitCode);
            }
        }

        [Fact]
        public void McpEndpointRunsPythonOnPmxAndExitsSession()
        {
            using (Session session = new Session())
            {
                // The url and token are read from the running session rather than fixed in the
                // test.
                string url = session.GetString("url");
                string token = session.GetString("token");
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
                session.AssertExits();
                Assert.Equal(0, session.ExitCode);
            }
        }

        [Fact]
        public void SessionsSeeEachOtherAndShutdownAnswersAndEndsEach()
        {
            using (Session first = new Session())
            using (Session second = new Session())
            {
                // list_sessions returns its JSON as a string inside the reply, so its quotes
                // arrive as \" (hence \\\" in the literal). The trailing comma keeps an id such as
                // 12 from matching 123.
                Assert.Contains("\\\"processId\\\":" + second.ProcessId + ",", Post(first.GetString("url"), first.GetString("token"),
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"list_sessions\",\"arguments\":{}}}"));
                foreach (Session session in new[] { first, second })
                {
                    // Each session is shut down in turn over its own pipe, and each must answer
                    // before its process ends.
                    Assert.Contains("\"stopping\":true", session.Send("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"shutdown\"}"));
                    session.AssertExits();
                    Assert.Equal(0, session.ExitCode);
                }
            }
        }

        [Fact]
        public void McpReadTopologyListsTheFacesOfABox()
        {
            // The "N" format gives the Guid as 32 hex digits without hyphens, so every run gets a
            // fresh folder.
            string folder = Path.Combine(Path.GetTempPath(), "pmx-topology-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using (Session session = new Session(folder))
                {
                    // The file path sits inside r'...' so Python does not read the backslashes of
                    // a Windows path as escapes; the six-sided box gives the face count checked
                    // below.
                    Assert.Contains("\"failed\":false", session.Send(Session.Exec(1, "pmx.new_model('ThreeD', 'MM_TON_S_C')\npmx.import_file(r'" +
                        Session.WriteBrep(folder, "box", "Box(1) = {0, 0, 0, 2, 1, 1};") + "')")));
                    string topology = Post(session.GetString("url"), session.GetString("token"),
                        "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"read_topology\",\"arguments\":{}}}");
                    // The topology comes back as JSON text embedded in the reply, so its quotes
                    // are escaped and a space follows the colon.
                    Assert.Contains("\\\"face_count\\\": 6", topology);
                    Assert.Contains("\"isError\":false", topology);
                    session.Exit(3);
                }
            }
            finally
            {
                // Deleting recursively in finally removes the folder after the session is
                // disposed, even when an assertion failed.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Posts one JSON-RPC body with the token as a Bearer header and returns the response body
        /// decoded as UTF-8; a non-success status makes GetResponse throw instead of returning.
        /// </summary>
        private static string Post(string url, string token, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["Authorization"] = "Bearer " + token;
            // 180000 ms is 180 s, longer than the 120 s Python timeout the tests pass to
            // run_python.
            request.Timeout = 180000;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
