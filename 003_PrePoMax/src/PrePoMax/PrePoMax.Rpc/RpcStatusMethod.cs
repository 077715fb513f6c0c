/*
 * Builds the status answer. It covers the server and connection state, timeouts, the list of
 * calls, whether the session is idle and why it is not, a summary of the model, and the names of
 * the methods served. The busy reason comes from the running call when there is one. Otherwise the
 * UI thread is asked, within the request timeout. The Methods list is kept by hand and must name
 * the same methods as the dispatcher's GetParameters.
 */
using CaeGlobals;
using PrePoMax.Python;
using System.Globalization;

namespace PrePoMax.Rpc
{
    public static class RpcStatusMethod
    {	// The answer is built without waiting for the turn: a pipe client waiting behind a long
        // call gets an answer at once with the reason written down.
        public static string Execute(RpcRequest request, RpcServer server)
        {
            AutomationSettings settings = server.Settings;
            RpcRunningCall running = server.GetDispatcher().GetRunningCall();
            // A running call takes precedence, so the UI thread is not asked at all while one
            // runs.
            string busyReason = running != null ? running.GetBusyReason() : GetWindowBusyReason(server);
            if (busyReason != null && busyReason.Length == 0) busyReason = null;    // "" means idle over the wire

            JsonWriter result = new JsonWriter();
            result.BeginObject();
            result.WriteValue("protocolVersion", RpcSessionInfoWriter.ProtocolVersion);
            result.WriteValue("isRunning", server.IsRunning);
            result.WriteValue("pipeName", server.PipeName == null ? "" : server.PipeName);
            result.WriteValue("endpointUrl", server.EndpointUrl);
            result.WriteValue("endpointPort", server.EndpointPort);
            result.WriteValue("startTime", server.StartTime.ToString("s", CultureInfo.InvariantCulture));
            result.WriteValue("connectionCount", server.ConnectionCount);
            result.WriteValue("pipeConnectionCount", server.PipeConnectionCount);
            result.WriteValue("isMcpClientActive", server.HttpServer.IsClientActive);
            result.WriteValue("isWindowHidden", server.Form != null && server.Form.IsWindowHidden);
            result.WriteValue("lastError", server.LastError == null ? "" : server.LastError);
            result.WriteValue("isReadOnly", server.IsReadOnly);
            result.WriteValue("echoToPythonPanel", settings.EchoToPythonPanel);
            result.WriteValue("requestTimeout", server.RequestTimeout);
            result.WriteValue("maximumCallTimeout", RpcDispatcher.MaximumWaitSeconds);
            WriteCalls(result, server);
            // Idle only when no reason was found, either from the running call or from the window.
            result.WriteValue("isIdle", busyReason == null);
            bool isReplayingHistory = server.Controller != null && server.Controller.IsReplayingHistory;
            result.WriteValue("isRegenerating", isReplayingHistory);
            // Reported false while history is replaying, so isRegenerating and this flag are never
            // true together.
            result.WriteValue("isCommandRecordingSuppressed", server.Controller != null && !isReplayingHistory && server.Controller.IsCommandRecordingSuppressed);
            result.WriteValue("busyReason", busyReason == null ? "" : busyReason);
            WriteModel(result, server);
            result.BeginArray("methods");
            for (int i = 0; i < Methods.Length; i++) result.WriteValue(Methods[i]);
            result.EndArray();
            result.EndObject();
            return result.ToString();
        }

        private static string GetWindowBusyReason(RpcServer server)
        {
            // With no form there is no window to ask, so the session counts as idle.
            if (server.Form == null) return null;
            try
            {
                return server.GetUiThread().GetBusyReason(server.RequestTimeout);
            }
            catch (RpcException ex)
            {
                // The busy state stretching past the asked timeout is an answer of its own,
                // not a reason to fail the status of a session that is up and waiting.
                if (ex.Code != -32001) throw;
                return "The window is not responding: PrePoMax is inside something that does not release the user interface, such as a mesher or a dialog waiting for the user.";
            }
        }

        private static void WriteCalls(JsonWriter writer, RpcServer server)
        {
            // GetCalls prunes old answers first. The list holds running calls and finished ones
            // still waiting to be collected, told apart by isFinished.
            writer.BeginArray("calls");
            foreach (RpcRunningCall call in server.GetDispatcher().GetCalls())
            {
                writer.BeginObject();
                writer.WriteValue("callId", call.Id);
                writer.WriteValue("method", call.Method);
                writer.WriteValue("isFinished", call.IsFinished);
                writer.WriteValue("elapsed", call.Elapsed);
                writer.EndObject();
            }
            writer.EndArray();
        }

        private static void WriteModel(JsonWriter writer, RpcServer server)
        {
            Controller controller = server.Controller;
            writer.BeginObject("model");
            // Without a controller, the model object holds only isOpen set to false.
            if (controller == null)
            {
                writer.WriteValue("isOpen", false);
                writer.EndObject();
                return;
            }
            CaeModel.FeModel model = controller.Model;
            writer.WriteValue("isOpen", model != null);
            writer.WriteValue("name", model == null || model.Name == null ? "" : model.Name);

            string modelFileName = server.ModelFileName;
            writer.WriteValue("fileName", modelFileName == null ? "" : modelFileName);
            writer.WriteValue("hasUnsavedChanges", controller.ModelChanged);
            writer.WriteValue("currentView", PrePoMax.Python.ControllerPythonViewGateway.ToViewName(controller.CurrentView));
            // modelSpace and unitSystem are left out when missing, rather than written empty.
            if (model != null && model.Properties != null)
                writer.WriteValue("modelSpace", model.Properties.ModelSpace.ToString());
            if (model != null && model.UnitSystem != null)
                writer.WriteValue("unitSystem", model.UnitSystem.UnitSystemType.ToString());
            writer.WriteValue("commandCount", controller.GetActiveCommandCount());
            writer.EndObject();
        }
        public static readonly string[] Parameters = new string[0];

        /// <summary>
        /// The same eleven names that GetParameters accepts, in a different order.
        /// </summary>
        private static readonly string[] Methods = new string[]
            {
            "ping", "status", "describe", "eval",
            "exec", "wait", "cancel", "history", "screenshot",
            "shutdown", "exit"
            };
    }
}
