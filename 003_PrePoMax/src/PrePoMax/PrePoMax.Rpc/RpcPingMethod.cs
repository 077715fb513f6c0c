/*
 * Answers ping with the protocol and application versions, process id, pipe name and endpoint of
 * this session. It runs without the dispatcher's turn, so it answers even while another call is
 * running.
 */
using CaeGlobals;
using System.Diagnostics;
using System.Windows.Forms;

namespace PrePoMax.Rpc
{
    public static class RpcPingMethod
    {	// Asks whether a known session is still alive.
        public static string Execute(RpcRequest request, RpcServer server)
        {
            JsonWriter result = new JsonWriter();
            result.BeginObject();
            result.WriteValue("protocolVersion", RpcSessionInfoWriter.ProtocolVersion);
            result.WriteValue("applicationVersion", Application.ProductVersion);
            result.WriteValue("applicationName", Globals.ProgramName);
            result.WriteValue("processId", Process.GetCurrentProcess().Id);
            // A null pipe name is written as "", so the field is always a string.
            result.WriteValue("pipeName", server.PipeName == null ? "" : server.PipeName);
            result.WriteValue("endpointUrl", server.EndpointUrl);
            result.EndObject();
            return result.ToString();
        }
        public static readonly string[] Parameters = new string[0];
    }
}
