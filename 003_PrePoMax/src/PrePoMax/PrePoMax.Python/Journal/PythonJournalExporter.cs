using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PrePoMax.Commands;

namespace PrePoMax.Python.Journal
{
    // Writes the command history as a Python journal: a script that, run with pmx, makes the same model again.
    public static class PythonJournalExporter
    {
        // Methods                                                                                                                  
        public static PythonJournalReport Export(List<Command> commands, string fileName, string openedFileName,
                                                 int numOfLegacySplitFaces, string workDirectory)
        {
            PythonJournalWriter writer = new PythonJournalWriter();
            writer.NumOfLegacySplitFaces = numOfLegacySplitFaces;
            writer.WorkDirectory = workDirectory;
            writer.SessionStartFileName = openedFileName;
            // The session starts from the file the history was opened with.
            if (!string.IsNullOrEmpty(openedFileName))
            {
                writer.Statement(writer.Call("pmx", "open", writer.Path(openedFileName), "discard_changes=True"));
                writer.CountSessionStartCommand();
            }
            //
            for (int i = 0; i < commands.Count; i++)
            {
                writer.BeginCommand(i);
                try
                {
                    Emit(writer, commands[i]);
                }
                catch (NotSupportedException ex)
                {
                    writer.Unsupported(commands[i], ex.Message);
                }
            }
            //
            StringBuilder journal = new StringBuilder();
            journal.AppendLine("# " + Globals.ProgramName + " journal, written " + DateTime.Now.ToString("s") + ".");
            journal.AppendLine("# Run it with pmx: it makes the model of the command history again.");
            journal.AppendLine("import os");
            if (writer.WritesToWorkDirectory)
            {
                // A first run does not write over a file of the work directory it did not write itself.
                journal.AppendLine("_written = set()");
                journal.AppendLine("def _output(name):");
                journal.AppendLine("    path = os.path.join(pmx.work_directory, name)");
                journal.AppendLine("    if os.path.exists(path) and not pmx.is_rerun and path not in _written:");
                journal.AppendLine("        raise FileExistsError('the journal does not write over ' + path)");
                journal.AppendLine("    _written.add(path)");
                journal.AppendLine("    return path");
            }
            journal.AppendLine();
            journal.Append(writer.GetText());
            File.WriteAllText(fileName, journal.ToString(), new UTF8Encoding(false));
            //
            return new PythonJournalReport(fileName, writer.EmittedCommandCount, writer.Refusals);
        }
        // Writes one command; a command without a Python form throws NotSupportedException with the reason.
        private static void Emit(PythonJournalWriter writer, Command command)
        {
            // A recorded script is written as it was run.
            if (command is CRunPythonScript script)
            {
                writer.Comment(command.Name);
                writer.Block(script.Source.TrimEnd());
                writer.CountEmittedCommand();
                return;
            }
            throw new NotSupportedException("the command has no Python form in the journal");
        }
    }
}
