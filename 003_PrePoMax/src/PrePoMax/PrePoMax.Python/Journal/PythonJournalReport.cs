using System.Collections.Generic;

namespace PrePoMax.Python.Journal
{
    // What a journal export did: the commands written as Python and those refused, each with its reason.
    public class PythonJournalReport
    {
        // Properties                                                                                                               
        public string FileName { get; }
        public int EmittedCommandCount { get; }
        public int RefusedCommandCount { get { return Refusals.Count; } }
        public List<string> Refusals { get; }


        // Constructors                                                                                                             
        public PythonJournalReport(string fileName, int emittedCommandCount, List<string> refusals)
        {
            FileName = fileName;
            EmittedCommandCount = emittedCommandCount;
            Refusals = refusals;
        }
    }
}
