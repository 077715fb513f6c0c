using CaeGlobals;
using System.Windows.Forms;

namespace PrePoMax.Rpc
{
    public static class RpcShutdownMethod
    {
        public static string Execute(RpcRequest request, RpcServer server)
        {
            server.RequestStop();
            JsonWriter result = new JsonWriter();
            result.BeginObject();
            result.WriteValue("stopping", true);
            result.EndObject();
            return result.ToString();
        }
        public static readonly string[] Parameters = new string[0];
    }
}
