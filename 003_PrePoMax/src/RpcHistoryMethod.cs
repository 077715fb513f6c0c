/*
 * Handles the history request: it lists the active commands of the controller in history order,
 * optionally trimmed to the last limit entries, and optionally adds a Python journal. All
 * arguments are checked before any output or file is produced. PythonJournalExporter writes the
 * journal either to a requested file or to a temporary file that is read back, returned inline and
 * deleted when small enough. Temporary files and relative requested files both go under a PrePoMax
 * folder in the system temporary directory.
 */
using CaeGlobals;
using CaeModel;
using PrePoMax.Commands;
using PrePoMax.Python.Journal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Lists the active commands of the history and, when asked, exports them as a Python journal, returned inline or
    /// written to a file.
    /// </summary>
    public static class RpcHistoryMethod
    {
        public static readonly string[] Parameters = new[] { "limit", "include_journal", "journal_file" };

        /// <summary>
        /// Number of commands listed when limit is absent.
        /// </summary>
        private const int DefaultLimit = 200;
        /// <summary>
        /// Largest journal, in characters, that is returned inline instead of by file name.
        /// </summary>
        private const int InlineJournalLimit = 200000;

        public static string Execute(RpcRequest request, RpcServer server)
        {
            Controller controller = server.Controller;
            if (controller == null) throw new RpcException(-32603, "There is no open model.");

            List<Command> commands = controller.GetActiveCommands();
            if (commands == null) commands = new List<Command>();

            int limit = request.GetInt("limit", DefaultLimit);
            if (limit < 0) throw new RpcException(-32602, "The argument limit must be 0 or more: 0 lists every command.");

            // Keeps the last limit commands: with 500 commands and a limit of 200, listing starts
            // at 300. A limit of 0, or one at least the command count, starts at 0. The written
            // indexes stay those of the whole list.
            int first = limit == 0 || limit >= commands.Count ? 0 : commands.Count - limit;

            bool includeJournal = request.GetBool("include_journal", false);
            string journalFile = request.GetString("journal_file", null);
            // Checked before anything is written, so a bad argument leaves neither output nor
            // file.
            if (journalFile != null && !includeJournal)
                throw new RpcException(-32602, "The argument journal_file is only used with include_journal set to true.");
            if (journalFile != null) AssertJournalFileName(journalFile);

            JsonWriter writer = new JsonWriter();

            writer.BeginObject();

            writer.WriteValue("commandCount", commands.Count);
            writer.WriteValue("firstIndex", first);

            writer.BeginArray("commands");

            for (int i = first; i < commands.Count; i++)
            {
                Command command = commands[i];

                writer.BeginObject();
                writer.WriteValue("index", i);
                writer.WriteValue("type", command == null ? "" : command.GetType().Name);
                writer.WriteValue("name", command == null || command.Name == null ? "" : command.Name);
                writer.WriteValue("description", RpcExecMethod.GetDescription(command));
                writer.EndObject();
            }

            writer.EndArray();

            if (includeJournal)
            {
                // The settings of mesh setup items are read through the API, which needs the engine
                server.Form.PrepareAutomationPythonEngine();
                WriteJournal(writer, journalFile, commands, controller.OpenedFileName, controller.Settings.General.NumOfSplitFaces,
                    controller.Settings.GetWorkDirectory(), controller.Model);
            }

            writer.EndObject();

            return writer.ToString();
        }

        /// <summary>
        /// Requires the journal file name to be non-empty, valid and to end in .py.
        /// </summary>
        private static void AssertJournalFileName(string journalFile)
        {
            if (journalFile.Trim().Length == 0)
                throw new RpcException(-32602, "The argument journal_file is empty. " +
                    "Name the .py file to write the journal to, or leave it out to have the journal returned inline. Nothing was done.");

            string extension;
            try
            {
                // Path.GetExtension can throw ArgumentException for characters that are invalid in
                // a path, and that becomes an argument error.
                extension = Path.GetExtension(journalFile);
            }
            catch (ArgumentException exception)
            {
                throw new RpcException(-32602, "The argument journal_file is not a valid file name: " +
                    exception.Message + " Nothing was done.");
            }

            // The extension check is case-insensitive, so "run.PY" is accepted.
            if (extension == null || extension.ToLower() != ".py")
                throw new RpcException(-32602, "The argument journal_file must name a .py file, because the journal " +
                    "is a Python script. Nothing was done.");
        }

        private static void WriteJournal(JsonWriter writer, string requestedFile, List<Command> commands, string openedFileName,
            int numOfLegacySplitFaces, string workDirectory, FeModel model)
        {
            // A temporary name carries a new GUID, so calls never share a file.
            string file = requestedFile == null ? GetTemporaryFileName() : GetRequestedFileName(requestedFile);
            PythonJournalReport report = PythonJournalExporter.Export(commands, file, openedFileName, numOfLegacySplitFaces,
                workDirectory, model);

            writer.BeginObject("journal");
            writer.WriteValue("emittedCommandCount", report.EmittedCommandCount);
            writer.WriteValue("refusedCommandCount", report.RefusedCommandCount);

            writer.BeginArray("refusals");
            foreach (string refusal in report.Refusals) { writer.WriteValue(refusal); }
            writer.EndArray();

            // Only a temporary file is read back. The journal is reported by file name when a file
            // was requested, when reading fails, or when the text exceeds InlineJournalLimit; in
            // that last case ReadAndRemove leaves the file in place.
            string source = requestedFile == null ? ReadAndRemove(file) : null;
            if (requestedFile != null || source == null || source.Length > InlineJournalLimit)
            {
                writer.WriteValue("fileName", file);
                writer.WriteValue("isInline", false);
            }
            else
            {
                writer.WriteValue("source", source);
                writer.WriteValue("isInline", true);
            }

            writer.EndObject();
        }

        private static string GetTemporaryFileName()
        {
            string directory = GetTemporaryDirectory();
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

            return Path.Combine(directory, "journal_" + Guid.NewGuid().ToString("N") + ".py");
        }

        /// <summary>
        /// A relative name is resolved against the temporary directory; a rooted name is used as it is. The directory is
        /// created if it does not exist yet.
        /// </summary>
        private static string GetRequestedFileName(string requestedFile)
        {
            // "out/j.py" becomes PrePoMax/out/j.py under the temporary directory. A directory that
            // cannot be created becomes an argument error.
            string file = Path.IsPathRooted(requestedFile) ? requestedFile : Path.Combine(GetTemporaryDirectory(), requestedFile);
            string directory = Path.GetDirectoryName(file);

            try
            {
                if (directory != null && directory.Length > 0 && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
            }
            catch (Exception exception)
            {
                throw new RpcException(-32602, "The directory " + directory +
                    " does not exist and could not be created: " + exception.Message);
            }

            return file;
        }

        private static string GetTemporaryDirectory()
        {
            return Path.Combine(Path.GetTempPath(), "PrePoMax");
        }

        private static string ReadAndRemove(string fileName)
        {
            // Returns null when the file is missing or cannot be read, and swallows any exception.
            // The file is deleted only when its text is short enough to go inline, the same limit
            // WriteJournal checks.
            try
            {
                if (!File.Exists(fileName)) return null;

                string text = File.ReadAllText(fileName);
                if (text.Length <= InlineJournalLimit) File.Delete(fileName);
                return text;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
