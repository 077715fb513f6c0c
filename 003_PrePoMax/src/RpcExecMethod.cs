/*
 * Runs a Python source for the exec request in one of two record modes and builds the JSON reply;
 * the public helpers are shared with RpcEvalMethod. Before running, it notes
 * CommandsCollection.LastSequenceNumber and HistoryGeneration and clears reported messages.
 * Afterwards, commands with a higher sequence number count as recorded and a changed generation
 * means the history was replaced. The collected messages are then cleared again, echoed and
 * written out. A call already cancelled through RpcRunningCall.Current is answered with
 * CancelledBeforeStartError, and nothing is run.
 */
using CaeGlobals;
using PrePoMax.Commands;
using PrePoMax.Python;
using System;
using System.Collections.Generic;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Runs a piece of Python and returns what it printed, together with the commands it recorded in the history.
    /// </summary>
    public static class RpcExecMethod
    {
        public static readonly string[] Parameters = new[] { "source", "record", "timeout" };

        /// <summary>
        /// The error a call is answered with when it was cancelled before its Python started.
        /// </summary>
        public const string CancelledBeforeStartError = "KeyboardInterrupt: the call was cancelled before its Python started, so nothing was run.\n";

        /// <summary>
        /// "commands", the first mode, is used when record is absent; "script" runs the source
        /// through RunPythonScriptCommand.
        /// </summary>
        private static readonly string[] RecordModes = new[] { "commands", "script" };

        public static string Execute(RpcRequest request, RpcServer server)
        {
            string source = request.RequireString("source");
            // record is validated only when it is present, and RequireOneOf rejects any value
            // outside RecordModes.
            string record = request.Has("record")
                ? request.RequireOneOf("record", RecordModes)
                : RecordModes[0];

            Controller controller = server.Controller;
            if (controller == null) throw new RpcException(-32603, "There is no open model.");

            server.Form.PrepareAutomationPythonEngine();

            DateTime started = DateTime.Now;
            long sequenceNumberBefore = CommandsCollection.LastSequenceNumber;
            int historyGenerationBefore = CommandsCollection.HistoryGeneration;

            CaeGlobals.MessageBoxes.ClearReportedMessages();

            // A call cancelled before it started is answered without running the source.
            PythonEngineResult result;
            if (IsCancelledBeforeStart())
            {
                result = new PythonEngineResult();
                result.Error = CancelledBeforeStartError;
            }
            else if (record == RecordModes[1])
            {
                result = controller.RunPythonScriptCommand(source, null, null);
            }
            else
            {
                // In the default mode the source runs through ExecutePythonWithKeywordStateReport,
                // which wraps ExecuteScript.
                result = controller.ExecutePythonWithKeywordStateReport(() => PythonEngineManager.ExecuteScript(source));
            }

            double elapsed = (DateTime.Now - started).TotalSeconds;

            List<Command> recorded = GetRecordedCommands(controller, sequenceNumberBefore);
            bool historyReplaced = IsHistoryReplaced(historyGenerationBefore);
            string[] messages = CaeGlobals.MessageBoxes.GetReportedMessages();
            CaeGlobals.MessageBoxes.ClearReportedMessages();

            server.Form.EchoAutomationExecution("Automation server - exec", source, result.Output, result.GetErrorText());
            WriteMessagesToOutput(server, messages);

            JsonWriter writer = new JsonWriter();

            writer.BeginObject();

            writer.WriteValue("record", record);
            // Null output, stderr and error are written as empty strings, so these text fields
            // always hold a string.
            writer.WriteValue("output", result.Output == null ? "" : result.Output);
            writer.WriteValue("stderr", result.ErrorOutput == null ? "" : result.ErrorOutput);
            writer.WriteValue("error", result.Error == null ? "" : result.Error);
            writer.WriteValue("failed", !string.IsNullOrEmpty(result.Error));
            writer.WriteValue("elapsed", elapsed);

            WriteMessages(writer, messages);

            WriteRecordedCommands(writer, recorded, historyReplaced);
            WriteCancellation(writer, !string.IsNullOrEmpty(result.Error));

            writer.EndObject();

            return writer.ToString();
        }

        public static bool IsCancelledBeforeStart()
        {
            RpcRunningCall call = RpcRunningCall.Current;
            // True only while a running call exists and has a cancel request; with no current
            // call, nothing counts as cancelled.
            return call != null && call.IsCancelRequested;
        }

        /// <summary>
        /// Reports whether the running call was cancelled and what that left behind.
        /// </summary>
        public static void WriteCancellation(JsonWriter writer, bool failed)
        {
            RpcRunningCall call = RpcRunningCall.Current;
            if (call == null || !call.IsCancelRequested) return;

            writer.WriteValue("cancelled", true);

            // Writes nothing when there is no cancel request. An error text means the Python
            // stopped where it was interrupted; no error means it ran to the end.
            if (failed)
            {
                writer.WriteValue("message", "The call was cancelled and stopped where it was interrupted. The commands it recorded before that are kept in the command history and listed in recordedCommands; the user can remove them in Edit - Edit History.");
            }
            else
            {
                writer.WriteValue("message", "The call was cancelled after its Python had already finished, so it completed normally.");
            }
        }

        /// <summary>
        /// The commands in the history whose sequence number is above the one taken before the call, in history order.
        /// </summary>
        public static List<Command> GetRecordedCommands(Controller controller, long sequenceNumberBefore)
        {
            // Returns an empty list when the controller has no commands, and skips null entries.
            // With 41 noted before the call and commands numbered 40, 42 and 43, the result is 42
            // and 43.
            List<Command> recorded = new List<Command>();

            List<Command> commands = controller.GetCommands();
            if (commands == null) return recorded;

            foreach (Command command in commands)
            {
                if (command != null && command.SequenceNumber > sequenceNumberBefore) recorded.Add(command);
            }

            return recorded;
        }

        /// <summary>
        /// True when the history generation changed since the call started, which means the history was replaced.
        /// </summary>
        public static bool IsHistoryReplaced(int historyGenerationBefore)
        {
            return CommandsCollection.HistoryGeneration != historyGenerationBefore;
        }

        public static void WriteMessages(JsonWriter writer, string[] messages)
        {
            // The messages array is left out entirely when there are no messages.
            if (messages == null || messages.Length == 0) return;

            writer.BeginArray("messages");
            foreach (string message in messages)
            {
                writer.WriteValue(message);
            }
            writer.EndArray();
        }

        /// <summary>
        /// Writes the reported messages to the output pane when no output writer is set.
        /// </summary>
        public static void WriteMessagesToOutput(RpcServer server, string[] messages)
        {
            if (messages == null || messages.Length == 0) return;
            if (CaeGlobals.MessageBoxes.WriteDataToOutput != null) return;

            foreach (string message in messages)
            {
                server.Form.WriteDataToOutput(message);
            }
        }

        public static void WriteRecordedCommands(JsonWriter writer, List<Command> recorded, bool historyReplaced)
        {
            // The history fields come before the array, and recordedCommands is always written,
            // empty when nothing was recorded.
            if (historyReplaced)
            {
                writer.WriteValue("historyReplaced", true);
                writer.WriteValue("historyMessage", "The call replaced the command history - it opened a file or started a new model - so the history it found is gone. The history an opened file brings is not listed in recordedCommands; get_history shows the whole history.");
            }

            writer.BeginArray("recordedCommands");

            for (int i = 0; i < recorded.Count; i++)
            {
                Command command = recorded[i];

                writer.BeginObject();

                // type is the runtime class name of the command.
                writer.WriteValue("type", command == null ? "" : command.GetType().Name);
                writer.WriteValue("description", GetDescription(command));

                writer.EndObject();
            }

            writer.EndArray();
        }

        /// <summary>
        /// The command string, starting at the command's name when the name is found in it.
        /// </summary>
        public static string GetDescription(Command command)
        {
            if (command == null) return "";

            string commandString = command.GetCommandString();
            if (commandString == null) return "";

            if (command.Name == null || command.Name.Length == 0) return commandString.Trim();

            // The first ordinal occurrence of the name is used: for "x = Create(a)" with the name
            // "Create" the description is "Create(a)". If the name is not found, the whole string
            // is trimmed and returned.
            int start = commandString.IndexOf(command.Name, StringComparison.Ordinal);
            return (start < 0 ? commandString : commandString.Substring(start)).Trim();
        }
    }
}
