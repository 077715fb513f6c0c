/*
 * Navigates the history data of a result for the Python wrappers, which hold only names and call
 * back here on every access. Lookups run as a chain from result to history, set, field, component
 * and entry. Each Resolve* method calls the level above and raises a PythonAPIException naming the
 * absent piece, so nothing is cached and every call sees the current result. History output names
 * go through GetStoredHistoryOutputName, which accepts a definition name, the exact set name or a
 * unique PythonNameComparer match. The service also shapes component data into arrays and picks
 * the wrapper class for a history output in CreateAPI.
 */
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python {
    internal class ResultHistoryOutputDataService {
        private readonly ResultResolver _resolver;

        public ResultHistoryOutputDataService(ResultResolver resolver) {
            _resolver = resolver;
        }

        public string[] GetHistoryOutputNames(string resultName) {
            // Keys come in the order of the Sets dictionary. A result without history raises
            // PythonAPIException.
            return ResolveHistory(resultName).Sets.Keys.ToArray();
        }

        public string[] GetFieldNames(string resultName, string historyOutputName) {
            return ResolveHistoryOutput(resultName, historyOutputName).Fields.Keys.ToArray();
        }

        public string[] GetComponentNames(string resultName, string historyOutputName, string fieldName) {
            return ResolveField(resultName, historyOutputName, fieldName).Components.Keys.ToArray();
        }

        public string[] GetEntryNames(string resultName, string historyOutputName, string fieldName, string componentName) {
            return ResolveComponent(resultName, historyOutputName, fieldName, componentName).Entries.Keys.ToArray();
        }

        public ResultHistoryOutputComponentDataAPI GetComponentData(string resultName, string historyOutputName, string fieldName, string componentName) {
            CaeResults.HistoryResultComponent component = ResolveComponent(resultName, historyOutputName, fieldName, componentName);
            // No entries: empty time and values with the component unit, so count is 0.
            if (component.Entries.Count == 0) return new ResultHistoryOutputComponentDataAPI(new double[0], new double[0], component.Unit, new string[0]);
            // One entry: 1-D arrays, with the entry unit when it has one and the component unit
            // otherwise.
            if (component.Entries.Count == 1) {
                CaeResults.HistoryResultEntries entry = component.Entries.First().Value;
                return new ResultHistoryOutputComponentDataAPI(entry.Time.ToArray(), entry.Values.ToArray(), GetUnit(component, entry), new[] { entry.Name });
            }

            // Several entries: entry names and matrix columns both follow the dictionary's order,
            // so column i belongs to entryNames[i].
            List<string> entryNames = component.Entries.Keys.ToList();
            List<double> time = component.Entries.First().Value.Time;
            foreach (KeyValuePair<string, CaeResults.HistoryResultEntries> entry in component.Entries) {
                // Every entry must share the first entry's time values exactly. Otherwise the
                // caller has to read the entries one by one.
                if (!AreTimesEqual(time, entry.Value.Time)) {
                    throw new PythonAPIException("The history component '" + componentName + "' contains entries with different time arrays. Select an entry explicitly.");
                }
            }

            // Rows are time steps and columns are entries, so two entries over times 0, 0.5 and 1
            // give a 3-by-2 matrix.
            double[,] values = new double[time.Count, component.Entries.Count];
            int columnIndex = 0;
            foreach (KeyValuePair<string, CaeResults.HistoryResultEntries> entry in component.Entries) {
                for (int rowIndex = 0; rowIndex < entry.Value.Values.Count; rowIndex++) {
                    values[rowIndex, columnIndex] = entry.Value.Values[rowIndex];
                }

                columnIndex++;
            }

            // The multi-entry case reports component.Unit only and does not consult per-entry
            // units.
            return new ResultHistoryOutputComponentDataAPI(time.ToArray(), values, component.Unit, entryNames.ToArray());
        }

        public ResultHistoryOutputEntryDataAPI GetEntryData(string resultName, string historyOutputName, string fieldName, string componentName, string entryName) {
            CaeResults.HistoryResultComponent component = ResolveComponent(resultName, historyOutputName, fieldName, componentName);
            // The component is resolved separately so GetUnit can fall back to its unit.
            CaeResults.HistoryResultEntries entry = ResolveEntry(resultName, historyOutputName, fieldName, componentName, entryName);
            return new ResultHistoryOutputEntryDataAPI(entry.Name, entry.Time.ToArray(), entry.Values.ToArray(), GetUnit(component, entry));
        }

        public ResultHistoryOutputAPI CreateAPI(string resultName, string historyOutputName) {
            // Solver-generated outputs give null here and fall through to the base wrapper.
            // Definitions without a branch, such as ResultHistoryOutputFromAffineFit, do the same.
            CaeResults.ResultHistoryOutput historyOutput = ResolveDefinitionOrNull(resultName, historyOutputName);
            if (historyOutput is CaeResults.ResultHistoryOutputFromField) return new ResultHistoryOutputFromFieldAPI(resultName, historyOutputName, this);
            if (historyOutput is CaeResults.ResultHistoryOutputFromEquation) return new ResultHistoryOutputFromEquationAPI(resultName, historyOutputName, this);
            if (historyOutput is CaeResults.ResultHistoryOutputFromIntegration) return new ResultHistoryOutputFromIntegrationAPI(resultName, historyOutputName, this);
            if (historyOutput is CaeResults.ResultHistoryOutputFromMergedHistories) return new ResultHistoryOutputFromMergedHistoriesAPI(resultName, historyOutputName, this);
            if (historyOutput is CaeResults.ResultHistoryOutputFromExtractedEntry) return new ResultHistoryOutputFromExtractedEntryAPI(resultName, historyOutputName, this);
            if (historyOutput is CaeResults.ResultHistoryOutputXY) return new ResultHistoryOutputXYAPI(resultName, historyOutputName, this);
            if (historyOutput is CaeResults.ResultHistoryOutputFromTable) return new ResultHistoryOutputFromTableAPI(resultName, historyOutputName, this);
            return new ResultHistoryOutputAPI(resultName, historyOutputName, this);
        }

        public CaeResults.ResultHistoryOutput ResolveDefinitionOrNull(string resultName, string historyOutputName) {
            // Looks the definition up by the name as given, without the stored-name mapping used
            // for history sets.
            return _resolver.ResolveResult(resultName).GetResultHistoryOutputOrNull(historyOutputName);
        }

        public CaeResults.HistoryResults ResolveHistory(string resultName) {
            CaeResults.HistoryResults history = _resolver.ResolveResult(resultName).GetHistory();
            if (history == null) {
                throw new PythonAPIException("The result '" + resultName + "' does not contain history results.");
            }

            return history;
        }

        public CaeResults.HistoryResultSet ResolveHistoryOutput(string resultName, string historyOutputName) {
            // The stored name comes from ResolveHistoryOutputName, which returns only names found
            // as keys in Sets and throws otherwise.
            return ResolveHistory(resultName).Sets[ResolveHistoryOutputName(resultName, historyOutputName)];
        }

        public string ResolveHistoryOutputName(string resultName, string historyOutputName) {
            // Runs first, so a result with no history gets that message instead of an unknown-name
            // one.
            ResolveHistory(resultName);
            string storedName = GetStoredHistoryOutputName(_resolver.ResolveResult(resultName), historyOutputName);
            if (storedName == null) {
                throw new PythonAPIException("The history output '" + historyOutputName + "' does not exist in result '" + resultName + "'.");
            }

            return storedName;
        }

        public bool ContainsHistoryOutput(string resultName, string historyOutputName) {
            // A result without history raises PythonAPIException rather than answering false.
            ResolveHistory(resultName);
            return GetStoredHistoryOutputName(_resolver.ResolveResult(resultName), historyOutputName) != null;
        }

        public static string GetStoredHistoryOutputName(CaeResults.FeResults result, string historyOutputName) {
            CaeResults.HistoryResults history = result.GetHistory();
            // A null name, or a result without history, gives null rather than an exception.
            if (historyOutputName == null || history == null) return null;

            CaeResults.ResultHistoryOutput historyOutput = result.GetResultHistoryOutputOrNull(historyOutputName);
            // First choice: a definition with this name whose own Name is a set key.
            if (historyOutput != null && history.Sets.ContainsKey(historyOutput.Name)) {
                return historyOutput.Name;
            }

            if (history.Sets.ContainsKey(historyOutputName)) {
                return historyOutputName;
            }

            // Last choice: a PythonNameComparer match, accepted only when exactly one set name
            // matches. No match or several matches give null, which callers report as an unknown
            // output.
            string[] matchingNames = history.Sets.Keys.Where(name => PythonNameComparer.AreSame(name, historyOutputName)).ToArray();
            return matchingNames.Length == 1 ? matchingNames[0] : null;
        }

        public CaeResults.HistoryResultField ResolveField(string resultName, string historyOutputName, string fieldName) {
            CaeResults.HistoryResultField field;
            // ResolveHistoryOutput already throws when the output is unknown, so this message only
            // covers an absent field. It quotes the output name as the caller gave it.
            if (!ResolveHistoryOutput(resultName, historyOutputName).Fields.TryGetValue(fieldName, out field)) {
                throw new PythonAPIException("The history field '" + fieldName + "' does not exist in history output '" + historyOutputName + "'.");
            }

            return field;
        }

        public CaeResults.HistoryResultComponent ResolveComponent(string resultName, string historyOutputName, string fieldName, string componentName) {
            CaeResults.HistoryResultComponent component;
            if (!ResolveField(resultName, historyOutputName, fieldName).Components.TryGetValue(componentName, out component)) {
                throw new PythonAPIException("The history component '" + componentName + "' does not exist in field '" + fieldName + "'.");
            }

            return component;
        }

        public CaeResults.HistoryResultEntries ResolveEntry(string resultName, string historyOutputName, string fieldName, string componentName, string entryName) {
            CaeResults.HistoryResultEntries entry;
            if (!ResolveComponent(resultName, historyOutputName, fieldName, componentName).Entries.TryGetValue(entryName, out entry)) {
                throw new PythonAPIException("The history entry '" + entryName + "' does not exist in component '" + componentName + "'.");
            }

            return entry;
        }

        /// <summary>
        /// Compares element by element with exact double equality and no tolerance. A length
        /// mismatch fails at once.
        /// </summary>
        private static bool AreTimesEqual(List<double> first, List<double> second) {
            if (first.Count != second.Count) return false;
            for (int i = 0; i < first.Count; i++) {
                if (first[i] != second[i]) return false;
            }

            return true;
        }

        private static string GetUnit(CaeResults.HistoryResultComponent component, CaeResults.HistoryResultEntries entry) {
            // A non-empty entry unit overrides the component unit.
            if (!string.IsNullOrEmpty(entry.Unit)) return entry.Unit;
            return component.Unit;
        }
    }
}
