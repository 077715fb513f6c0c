/*
 * Evaluates one Python expression for the eval request and reports its value in several forms.
 * Before evaluating, it notes the last command sequence number and the history generation and
 * clears reported messages. Afterwards the helpers of RpcExecMethod use these to find which
 * commands were recorded, whether the history was replaced, and which messages were raised. The
 * result is echoed to the form and messages go to the output pane. The JSON reply carries the
 * value, output, error, timing and recorded commands, a warning when the history changed, and any
 * cancellation.
 */
using CaeGlobals;
using PrePoMax.Commands;
using PrePoMax.Python;
using System;
using System.Collections.Generic;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Evaluates a Python expression, and returns its value as well as its rendered text.
    /// </summary>
    public static class RpcEvalMethod
    {
        public static readonly string[] Parameters = new[] { "expression", "timeout" };

        public static string Execute(RpcRequest request, RpcServer server)
        {
            string expression = request.RequireString("expression");

            Controller controller = server.Controller;
            if (controller == null) throw new RpcException(-32603, "There is no open model.");

            server.Form.PrepareAutomationPythonEngine();

            DateTime started = DateTime.Now;
            long sequenceNumberBefore = CommandsCollection.LastSequenceNumber;
            int historyGenerationBefore = CommandsCollection.HistoryGeneration;

            // Messages are cleared before the evaluation and again after it, so each call reports
            // only the messages it raised itself.
            CaeGlobals.MessageBoxes.ClearReportedMessages();

            // A call cancelled before it started is answered without evaluating the expression.
            PythonEvalResult result;
            if (RpcExecMethod.IsCancelledBeforeStart())
            {
                result = new PythonEvalResult();
                result.Error = RpcExecMethod.CancelledBeforeStartError;
            }
            else
                result = PythonEngineManager.Evaluate(expression);

            // Wall-clock seconds around the evaluation alone, taken before the history and
            // messages are gathered.
            double elapsed = (DateTime.Now - started).TotalSeconds;

            List<Command> recorded = RpcExecMethod.GetRecordedCommands(controller, sequenceNumberBefore);
            bool historyReplaced = RpcExecMethod.IsHistoryReplaced(historyGenerationBefore);
            string[] messages = CaeGlobals.MessageBoxes.GetReportedMessages();
            CaeGlobals.MessageBoxes.ClearReportedMessages();

            server.Form.EchoAutomationExecution("Automation server - eval", expression, result.Output, result.GetErrorText());
            RpcExecMethod.WriteMessagesToOutput(server, messages);

            JsonWriter writer = new JsonWriter();

            writer.BeginObject();

            writer.WriteValue("expression", expression);
            writer.WriteValue("repr", result.Repr);
            writer.WriteValue("text", result.Text);
            writer.WriteValue("type", result.TypeName);
            // The value is inserted as raw JSON; hasValue is true only when the result carries
            // JSON.
            writer.WriteRawValue("value", result.Json);
            writer.WriteValue("hasValue", result.Json != null);

            writer.WriteValue("output", result.Output);
            writer.WriteValue("stderr", result.ErrorOutput);
            writer.WriteValue("error", result.Error);
            writer.WriteValue("failed", !string.IsNullOrEmpty(result.Error));
            writer.WriteValue("elapsed", elapsed);

            RpcExecMethod.WriteMessages(writer, messages);

            RpcExecMethod.WriteRecordedCommands(writer, recorded, historyReplaced);

            // An expression that changed the history is reported with a warning.
            if (recorded.Count > 0 || historyReplaced)
            {
                writer.WriteValue("warning", (recorded.Count > 0 ? "The expression recorded a command. " :
                    "The expression replaced the command history. ") + "eval_expression (eval on the pipe) is meant for reading; " +
                    "use run_python (exec on the pipe) for anything that changes the model.");
            }

            // Whether an error text is present decides which cancellation message is written.
            RpcExecMethod.WriteCancellation(writer, !string.IsNullOrEmpty(result.Error));

            writer.EndObject();

            return writer.ToString();
        }
    }
}
