/*
 * Keeps the loaded result sets by name, in the order they were added, and tracks which one is
 * current. Add, SetCurrentResult and Remove all store the current name as it is spelled among the
 * keys, which they look up through FindResultName. When the current set is removed, the last
 * remaining key becomes current, or none when the collection is empty.
 */
using CaeGlobals;
using System;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// The results opened beside the model, by name, and the current one.
    /// </summary>
    [Serializable]
    public class ResultsCollection
    {
        // Variables                                                                                                                
        private OrderedDictionary<string, FeResults> _results;
        private string _currentResultName;


        // Constructors                                                                                                             
        public ResultsCollection()
        {
            // The ignore-case comparer is what lets ContainsKey, the indexer and TryGetValue below
            // find a name whatever its case.
            _results = new OrderedDictionary<string, FeResults>("Results", StringComparer.OrdinalIgnoreCase);
            _currentResultName = null;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Adds the results, or replaces those of the same name, and makes them current.
        /// </summary>
        public void Add(string name, FeResults results)
        {
            if (_results.ContainsKey(name)) _results[name] = results;
            else _results.Add(name, results);
            // The current name comes from the keys, not from the argument, so it has the spelling
            // under which the entry is stored.
            _currentResultName = FindResultName(name);
        }
        public void SetCurrentResult(string name)
        {
            // An unknown name throws, so the current name is left unchanged.
            if (!_results.ContainsKey(name)) throw new CaeException("The result '" + name + "' is not loaded.");
            _currentResultName = FindResultName(name);
        }
        public void Remove(string name)
        {
            // Remove first resolves the stored spelling. A null or unknown name returns without
            // changing anything.
            string storedName = FindResultName(name);
            if (storedName == null) return;
            _results.Remove(storedName);
            // Both strings come from the keys, so plain equality is enough here. For example,
            // removing the current C from A, B, C makes B current, and removing the only set
            // leaves null.
            if (_currentResultName == storedName) _currentResultName = _results.Count > 0 ? _results.Keys.Last() : null;
        }
        public void Clear()
        {
            _results.Clear();
            _currentResultName = null;
        }
        public string[] GetResultNames()
        {
            return _results.Keys.ToArray();
        }
        public string GetCurrentResultName()
        {
            return _currentResultName;
        }
        public bool ContainsResult(string name)
        {
            // A null name answers false without reaching the dictionary.
            return name != null && _results.ContainsKey(name);
        }
        /// <summary>
        /// The name the result is stored with, found regardless of case, or null.
        /// </summary>
        public string FindResultName(string name)
        {
            if (name == null) return null;
            // This is a linear scan of the keys that returns the first one equal to the name when
            // case is ignored.
            return _results.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
        }
        public FeResults GetResult(string name)
        {
            FeResults results;
            // A null or unknown name gives null rather than throwing.
            return name != null && _results.TryGetValue(name, out results) ? results : null;
        }
    }
}
