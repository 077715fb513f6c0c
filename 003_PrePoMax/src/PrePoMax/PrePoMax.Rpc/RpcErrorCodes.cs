namespace PrePoMax.Rpc
{
    // The JSON-RPC error codes of the automation server: the standard ones and those of PrePoMax.
    public static class RpcErrorCodes
    {
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;
        public const int Busy = -32001;
        public const int PromptRefused = -32003;
        public const int PythonError = -32004;
        public const int Refused = -32005;
    }

    // The short names of the error codes the callers use.
    public static class ErrorCode
    {
        public const int Internal = RpcErrorCodes.InternalError;
    }

    public static class RpcErrorCode
    {
        // The name a refusal is reported with to an MCP client.
        public static string GetName(int code)
        {
            switch (code)
            {
                case RpcErrorCodes.ParseError: return "Parse error";
                case RpcErrorCodes.InvalidRequest: return "Invalid request";
                case RpcErrorCodes.MethodNotFound: return "Method not found";
                case RpcErrorCodes.InvalidParams: return "Invalid arguments";
                case RpcErrorCodes.InternalError: return "Internal error";
                case RpcErrorCodes.Busy: return "Busy";
                case RpcErrorCodes.PromptRefused: return "Prompt refused";
                case RpcErrorCodes.PythonError: return "Python API error";
                case RpcErrorCodes.Refused: return "Refused";
                default: return "Error " + code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
