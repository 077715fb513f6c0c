using System;

namespace PrePoMax.Mcp
{
    // A tool call that failed: its message is answered to the client as the tool's error.
    public class McpException : Exception
    {
        // Constructors                                                                                                             
        public McpException(string message)
            : base(message)
        {
        }
    }
}
