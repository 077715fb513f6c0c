/*
 * Serves MCP requests as JSON-RPC over HTTP POST on the loopback address. Start picks a port,
 * makes a new access token and starts a background thread. That thread accepts each request and
 * hands it to the thread pool. Serve checks the path and the bearer token before it looks at the
 * HTTP method, then passes the body to Handle. Handle turns one JSON-RPC message into its answer
 * text, and Answer writes that text with a status code. Tools are listed and run by
 * McpToolCatalog, which is given the RPC server's dispatcher. The running flag, the token and the
 * session id are shared between the caller of Start and Stop, the listening thread and the pool
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PrePoMax.Rpc;

namespace PrePoMax.Mcp
{
    // The MCP transport of the automation server: JSON-RPC over HTTP POST (streamable HTTP without streams) on
    // 127.0.0.1, at /mcp, for the client that holds the access token of the session file.
    public class McpHttpServer
    {
        // Variables                                                                                                                
        private const string Path = "/mcp";
        /// <summary>
        /// Answered to initialize only when the client's params carry no protocolVersion; otherwise
        /// the client's own value is echoed back.
        /// </summary>
        private const string ProtocolVersion = "2025-06-18";
        private readonly RpcServer _server;
        private HttpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop clears it on the caller's thread while the listening thread tests
        /// it on every pass of its loop.
        /// </summary>
        private volatile bool _isRunning;
        private int _port;
        private string _accessToken;
        /// <summary>
        /// Only one id is held: each initialize overwrites it, and a DELETE or Stop sets it to
        /// null, from whichever thread serves them.
        /// </summary>
        private volatile string _sessionId;


        // Properties                                                                                                               
        public string EndpointUrl { get { return _isRunning ? "http://127.0.0.1:" + _port + Path : ""; } }
        public int Port { get { return _isRunning ? _port : 0; } }
        public string AccessToken { get { return _accessToken; } }
        // True while a client has a session: from its initialize until it ends it or the server stops.
        public bool IsClientActive { get { return _sessionId != null; } }


        // Constructors                                                                                                             
        public McpHttpServer(RpcServer server)
        {
            _server = server;
        }


        // Methods                                                                                                                  
        public void Start()
        {
            if (_isRunning) return;
            //
            _port = _server.RequestedPort > 0 ? _server.RequestedPort : GetFreePort();
            // A new token on each Start, so a token from an earlier run no longer matches.
            _accessToken = McpAccessToken.Generate();
            _listener = new HttpListener();
            // HttpListener prefixes must end with a slash; Serve trims trailing slashes from the
            // request path, so both /mcp and /mcp/ pass the path check.
            _listener.Prefixes.Add("http://127.0.0.1:" + _port + Path + "/");
            _listener.Start();
            // Set before the thread starts, since Listen leaves its loop at once if it reads
            // false.
            _isRunning = true;
            //
            _thread = new Thread(Listen);
            _thread.IsBackground = true;
            _thread.Name = "PrePoMax MCP server";
            _thread.Start();
        }
        public void Stop()
        {
            if (!_isRunning) return;
            //
            _isRunning = false;
            _sessionId = null;
            try { _listener.Close(); }
            catch { }
            _listener = null;
        }
        private static int GetFreePort()
        {
            // Port 0 lets the system choose a free loopback port; the probe is stopped again so
            // the HttpListener can bind that number.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
        private void Listen()
        {
            // A local copy, since Stop sets the field to null while this loop may still be
            // running.
            HttpListener listener = _listener;
            while (_isRunning)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { break; }
                // Each request on a thread of its own, so get_status answers while a long call runs.
                ThreadPool.QueueUserWorkItem(state => Serve(context));
            }
        }
        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath.TrimEnd('/');
                // Order of checks: a wrong path gives 404 before the token is looked at, and a
                // missing or wrong token gives 401 before the method is, so a DELETE without the
                // token never ends a session.
                if (path != Path) Answer(response, 404, null);
                else if (!McpAccessToken.IsMatch(_accessToken, GetBearerToken(request))) Answer(response, 401, null);
                else if (request.HttpMethod == "DELETE")
                {
                    // Ends the session whatever Mcp-Session-Id header the request carries.
                    _sessionId = null;
                    Answer(response, 200, null);
                }
                else if (request.HttpMethod != "POST") Answer(response, 405, null);
                else
                {
                    string body;
                    // The body is read as UTF-8 whatever charset the request declares.
                    using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    string answer = Handle(body, response);
                    // A null answer means a notification, which gets 202 Accepted and no body.
                    Answer(response, answer == null ? 202 : 200, answer);
                }
            }
            catch (Exception ex)
            {
                // The failure becomes a JSON-RPC internal error with a null id; if even that
                // cannot be written, for instance because the client has gone, it is dropped.
                try { Answer(response, 500, RpcResponse.FromError("null", RpcErrorCodes.InternalError, ex.Message).Line); }
                catch { }
            }
        }
        private static string GetBearerToken(HttpListenerRequest request)
        {
            string authorization = request.Headers["Authorization"];
            const string prefix = "Bearer ";
            // The scheme matches in any letter case, so "bearer x" also works; any other scheme,
            // or no header, gives null.
            if (authorization == null || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            return authorization.Substring(prefix.Length).Trim();
        }
        private static void Answer(HttpListenerResponse response, int statusCode, string json)
        {
            response.StatusCode = statusCode;
            if (json != null)
            {
                // UTF8Encoding(false) writes no byte order mark, and the length is counted in
                // bytes, so ContentLength64 matches what is written even for non-ASCII text.
                byte[] bytes = new UTF8Encoding(false).GetBytes(json);
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }
        // The JSON answer of one message; null for a notification, which gets none.
        private string Handle(string body, HttpListenerResponse response)
        {
            // Text that cannot be parsed gets a parse error with a null id, since no id can be
            // read from it.
            if (!JsonReader.TryParse(body, out object message, out string error))
                return RpcResponse.FromError("null", RpcErrorCodes.ParseError, "The request is not valid JSON: " + error).Line;
            string method = JsonReader.GetString(message, "method", null);
            // A message without an id is a notification: it gets no answer, whatever its method.
            if (!JsonReader.HasItem(message, "id")) return null;
            //
            JsonWriter idWriter = new JsonWriter();
            idWriter.BeginArray();
            idWriter.WriteObject(null, JsonReader.GetItem(message, "id"));
            idWriter.EndArray();
            string id = idWriter.ToString();
            id = id.Substring(1, id.Length - 2);
            object parameters = JsonReader.GetItem(message, "params");
            //
            JsonWriter result = new JsonWriter();
            if (method == "initialize")
            {
                // Each initialize starts a new session that replaces any earlier client's; the
                // header is set on the response here, before Answer writes the body.
                _sessionId = Guid.NewGuid().ToString("N");
                response.AddHeader("Mcp-Session-Id", _sessionId);
                string version = JsonReader.GetString(parameters, "protocolVersion", ProtocolVersion);
                result.BeginObject();
                result.WriteValue("protocolVersion", version);
                result.BeginObject("capabilities");
                result.BeginObject("tools");
                result.WriteValue("listChanged", false);
                result.EndObject();
                result.EndObject();
                result.BeginObject("serverInfo");
                result.WriteValue("name", Globals.ProgramName);
                result.WriteValue("version", System.Windows.Forms.Application.ProductVersion);
                result.EndObject();
                result.WriteValue("instructions", McpToolCatalog.GetInstructions());
                result.EndObject();
            }
            else if (method == "ping")
            {
                result.BeginObject();
                result.EndObject();
            }
            else if (method == "tools/list")
            {
                result.BeginObject();
                result.BeginArray("tools");
                foreach (McpTool tool in McpToolCatalog.GetTools())
                {
                    result.BeginObject();
                    result.WriteValue("name", tool.Name);
                    result.WriteValue("title", tool.Title);
                    result.WriteValue("description", tool.Description);
                    // InputSchema is already JSON text, so it is inserted as is rather than quoted
                    // as a string.
                    result.WriteRawValue("inputSchema", tool.InputSchema);
                    result.BeginObject("annotations");
                    result.WriteValue("readOnlyHint", tool.IsReadOnly);
                    result.EndObject();
                    result.EndObject();
                }
                result.EndArray();
                result.EndObject();
            }
            else if (method == "tools/call")
            {
                string name = JsonReader.GetString(parameters, "name", null);
                // A call without arguments passes an empty dictionary rather than null.
                object arguments = JsonReader.GetItem(parameters, "arguments") ?? new Dictionary<string, object>();
                string text;
                bool isError = false;
                try
                {
                    // The dispatcher is passed only while the RPC server runs, and null otherwise.
                    // An McpException becomes a tool result flagged isError, while any other
                    // exception reaches Serve and gives HTTP 500.
                    text = McpToolCatalog.Execute(name, arguments, _server.IsRunning ? _server.GetDispatcher() : null);
                }
                catch (McpException ex)
                {
                    text = ex.Message;
                    isError = true;
                }
                result.BeginObject();
                result.BeginArray("content");
                result.BeginObject();
                result.WriteValue("type", "text");
                result.WriteValue("text", text);
                result.EndObject();
                result.EndArray();
                result.WriteValue("isError", isError);
                result.EndObject();
            }
            else return RpcResponse.FromError(id, RpcErrorCodes.MethodNotFound, "The method " + method + " does not exist.").Line;
            //
            return RpcResponse.FromResult(id, result.ToString()).Line;
        }
    }
}
