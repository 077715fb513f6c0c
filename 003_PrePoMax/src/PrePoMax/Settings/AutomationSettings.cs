using System;

namespace PrePoMax
{
    // The settings of the automation server (named pipe JSON-RPC and MCP)
    [Serializable]
    public class AutomationSettings
    {
        public bool IsReadOnly { get; set; }            // calls that change the model are refused
        public int RequestTimeout { get; set; }         // seconds a call is waited for before it is answered as running
        public bool EchoToPythonPanel { get; set; }     // automation calls are written to the Python panel
        public int Port { get; set; }                   // the HTTP port of MCP; 0 for a free one

        public AutomationSettings()
        {
            IsReadOnly = false;
            RequestTimeout = 60;
            EchoToPythonPanel = true;
            Port = 0;
        }
    }
}
