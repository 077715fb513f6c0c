namespace PrePoMax.Rpc
{
    /// <summary>
    /// Waits for the result of a call that is still running, identified by its call id.
    /// </summary>
    public static class RpcWaitMethod
    {
        public static readonly string[] Parameters = new[] { "call_id", "timeout" };

        public static string Execute(RpcRequest request, RpcServer server)
        {
            // Checked separately so a missing argument gets its own message instead of the range
            // error the default 0 would cause.
            if (!request.Has("call_id"))
                throw new RpcException(-32602, "The argument call_id is required: the callId a still running call was answered with.");

            int callId = request.GetInt("call_id", 0);
            if (callId < 1)
                throw new RpcException(-32602, "The argument call_id must be at least 1: the callId a still running call was answered with.");

            // The wait falls back to the server's request timeout when timeout is not given.
            int wait = RpcDispatcher.GetWaitSeconds(request, "timeout", server.RequestTimeout);

            return server.GetDispatcher().Collect(callId, wait);
        }
    }
}
