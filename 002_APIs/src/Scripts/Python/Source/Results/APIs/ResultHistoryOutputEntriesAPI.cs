/*
 * Exposes the entry names of one component of one history field as a read-only list that Python
 * can index. It stores only the four names and the data service, and every call asks the service
 * for the current entry names, so it keeps no snapshot between calls. Each item is built on demand
 * as a ResultHistoryOutputEntryAPI that carries the same four names plus the entry name. Name
 * lookup, integer indexing, enumeration, first and last all end in the string indexer, so they
 * share its existence check and error message.
 */
#pragma warning disable CS1591
//
// Python-facing collection of selectable entries available for one history component.
//

using CaeResults;
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python
{
    public class ResultHistoryOutputEntriesAPI : BaseAPI, IReadOnlyList<ResultHistoryOutputEntryAPI>
    {
        readonly string _resultName;
        readonly string _historyOutputName;
        readonly string _fieldName;
        readonly string _componentName;
        readonly ResultHistoryOutputDataService _resultHistoryService;

        internal ResultHistoryOutputEntriesAPI(string resultName, string historyOutputName, string fieldName, string componentName, ResultHistoryOutputDataService resultHistoryService)
        {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _fieldName = fieldName;
            _componentName = componentName;
            _resultHistoryService = resultHistoryService;
        }

        /// <summary>
        /// Python subscription converts the key to text and then uses the string indexer, so a
        /// missing name raises the same component-specific error.
        /// </summary>
        public ResultHistoryOutputEntryAPI __getitem__(object entryName)
        {
            string name = PythonValueConverter.ToText(entryName, "name");
            return this[name];
        }

        public ResultHistoryOutputEntryAPI this[string entryName]
        {
            get
            {
                // Existence is checked against a fresh name list. The returned entry is only a
                // handle, and its data is fetched later through get_data.
                if (!contains(entryName))
                {
                    throw new PythonAPIException("The history entry '" + entryName + "' does not exist in component '" + _componentName + "'.");
                }
                return new ResultHistoryOutputEntryAPI(_resultName, _historyOutputName, _fieldName, _componentName, entryName, _resultHistoryService);
            }
        }

        /// <summary>
        /// Every call queries the service again; Count goes through here as well.
        /// </summary>
        public int __len__() => _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName).Length;

        public int Count => __len__();

        /// <summary>
        /// Supports negative indices like Python. With three names, -1 maps to 2 and -3 to 0, while
        /// -4 (giving -1) and 3 are out of range. The name list is read here and again in the
        /// string indexer.
        /// </summary>
        ResultHistoryOutputEntryAPI IReadOnlyList<ResultHistoryOutputEntryAPI>.this[int index]
        {
            get
            {
                string[] names = get_names().ToArray();
                int actual = index < 0 ? names.Length + index : index;
                if (actual < 0 || actual >= names.Length)
                {
                    throw new PythonAPIException("The index " + index + " is out of range.");
                }
                return this[names[actual]];
            }
        }

        public IEnumerator<ResultHistoryOutputEntryAPI> GetEnumerator()
        {
            // The names are copied to an array before the loop starts. Each item still goes
            // through the indexer, so an entry that disappears during iteration raises instead of
            // being skipped.
            foreach (string name in get_names().ToArray())
            {
                yield return this[name];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        [PythonAPI("Returns history entry names.", Returns = "StringList")]
        public StringListAPI get_names()
        {
            return new StringListAPI(_resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName));
        }

        [PythonAPI("Returns the first entry in this history component.", Returns = "HistoryEntry")]
        public ResultHistoryOutputEntryAPI first()
        {
            // An empty component raises here rather than returning None.
            string[] names = _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName);
            if (names.Length == 0)
            {
                throw new PythonAPIException("The history entries collection is empty.");
            }
            return this[names[0]];
        }

        [PythonAPI("Returns the last entry in this history component.", Returns = "HistoryEntry")]
        public ResultHistoryOutputEntryAPI last()
        {
            string[] names = _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName);
            if (names.Length == 0)
            {
                throw new PythonAPIException("The history entries collection is empty.");
            }
            return this[names[names.Length - 1]];
        }

        [PythonAPI("Returns true if the history entry exists in this component.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name)
        {
            string entryName = PythonValueConverter.ToText(name, "name", true);
            // String Contains with the default comparer, so a name matches only when it is exactly
            // equal, including case.
            return _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName).Contains(entryName);
        }

        public override string ToString()
        {
            string[] names = _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName);
            return "HistoryEntries(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        protected override string ToFullString()
        {
            string[] names = _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName);
            // Differs from ToString only in using GetFullDisplayString for the name list.
            return "HistoryEntries(count=" + names.Length + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
