using CaeGlobals;
using System.Windows.Forms;

namespace PrePoMax.Rpc
{
    public static class RpcShutdownMethod
    {
        public static string Execute(RpcRequest request, RpcServer server)
        {
            // The session stops the server once this answer is written, because stopping closes its pipe.
            JsonWriter result = new JsonWriter();
            result.BeginObject();
            result.WriteValue("stopping", true);
            result.EndObject();
            return result.ToString();
        }
        /// <summary>
        /// An empty list: the dispatcher checks the request's arguments against it, so shutdown
        /// takes none.
        /// </summary>
        public static readonly string[] Parameters = new string[0];
    }
}
