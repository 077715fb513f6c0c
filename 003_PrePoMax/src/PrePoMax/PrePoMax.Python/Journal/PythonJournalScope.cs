using System.Collections.Generic;

namespace PrePoMax.Python.Journal
{
    // The variables a journal has assigned: a value emitted once under a key is reused by its variable name.
    public class PythonJournalScope
    {
        // Variables                                                                                                                
        private readonly Dictionary<string, string> _variableNames;
        private readonly Dictionary<string, int> _counts;


        // Constructors                                                                                                             
        public PythonJournalScope()
        {
            _variableNames = new Dictionary<string, string>();
            _counts = new Dictionary<string, int>();
        }


        // Methods                                                                                                                  
        // The variable already holding the value of the key; null when there is none.
        public string GetVariableName(string key)
        {
            return _variableNames.TryGetValue(key, out string name) ? name : null;
        }
        // A new variable name for the key: the stem numbered from 1.
        public string CreateVariableName(string stem, string key)
        {
            _counts.TryGetValue(stem, out int count);
            count++;
            _counts[stem] = count;
            string name = stem + "_" + count;
            _variableNames[key] = name;
            return name;
        }
    }
}
