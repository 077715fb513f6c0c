/*
 * Wraps a ResultsCollection, which may be null, for the Python API. When it is null, the query
 * methods return an empty array, null or false, while ResolveResult throws a PythonAPIException.
 * Name checks made here ignore case, so a name typed in another casing can be mapped back to the
 * spelling the collection stores.
 */
using CaeMesh;
using CaeResults;

namespace APIs.Python {
    internal class ResultResolver {
        /// <summary>
        /// May be null; every method checks it before use.
        /// </summary>
        private readonly ResultsCollection _results;

        public ResultResolver(ResultsCollection results) {
            _results = results;
        }

        public string[] GetResultNames() {
            if (_results == null)
                return new string[0];
            return _results.GetResultNames();
        }

        public string GetCurrentResultName() {
            if (_results == null)
                return null;
            return _results.GetCurrentResultName();
        }

        public bool IsCurrentResult(string resultName) {
            string current = GetCurrentResultName();
            // A null current name gives false. Example: current "Analysis-1.frd" and argument
            // "analysis-1.FRD" give true.
            return current != null && string.Equals(current, resultName, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the collection's own spelling of a loaded name. ContainsResult decides first
        /// whether the name is loaded; the loop then finds the stored name case-insensitively. If
        /// no stored name matches even so, null is returned.
        /// </summary>
        public string GetStoredResultName(string resultName) {
            if (!ContainsResult(resultName)) {
                return null;
            }
            foreach (string loadedName in _results.GetResultNames()) {
                if (string.Equals(loadedName, resultName, System.StringComparison.OrdinalIgnoreCase)) {
                    return loadedName;
                }
            }
            return null;
        }

        public bool ContainsResult(string resultName) {
            // A null name gives false without asking the collection.
            return _results != null && resultName != null && _results.ContainsResult(resultName);
        }

        public string FindResultName(string resultName) {
            if (_results == null) {
                return null;
            }
            return _results.FindResultName(resultName);
        }

        public FeMesh GetCurrentResultMeshOrNull() {
            string resultName = GetCurrentResultName();
            // A current name that the collection no longer contains yields null rather than a
            // lookup of a missing result.
            if (resultName == null || !ContainsResult(resultName)) {
                return null;
            }
            FeResults result = _results.GetResult(resultName);
            return result == null ? null : result.Mesh;
        }

        public FeResults ResolveResult(string resultName) {
            if (resultName == null) {
                throw new PythonAPIException("The result name must not be None.");
            }
            // A null collection, a missing name and, below, a null stored result all produce the
            // same "no longer loaded" error.
            if (_results == null || !_results.ContainsResult(resultName)) {
                throw new PythonAPIException("The result '" + resultName + "' is no longer loaded.");
            }
            FeResults result = _results.GetResult(resultName);
            if (result == null) {
                throw new PythonAPIException("The result '" + resultName + "' is no longer loaded.");
            }
            return result;
        }
    }
}
