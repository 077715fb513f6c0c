/*
 * Exposes the field names of one history output as a read-only list that Python can index. Only
 * the result name, the output name and the data service are stored, and every call asks the
 * service for the current field names. Name lookup, integer indexing, enumeration, first and last
 * all go through the string indexer, which calls ResolveField on the service before it builds a
 * ResultHistoryOutputFieldAPI handle.
 */
#pragma warning disable CS1591
//
// Python-facing collection of result history fields available in one history output.
//

using CaeResults;
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python
{
    public class ResultHistoryOutputFieldsAPI : BaseAPI, IReadOnlyList<ResultHistoryOutputFieldAPI>
    {
        readonly string _resultName;
        readonly string _historyOutputName;
        readonly ResultHistoryOutputDataService _resultHistoryService;

        internal ResultHistoryOutputFieldsAPI(string resultName, string historyOutputName, ResultHistoryOutputDataService resultHistoryService)
        {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _resultHistoryService = resultHistoryService;
        }

        public ResultHistoryOutputFieldAPI __getitem__(object fieldName)
        {
            // The key is converted to text and handed to the string indexer, so Python
            // subscription and C# lookup act the same.
            string name = PythonValueConverter.ToText(fieldName, "name");
            return this[name];
        }

        public ResultHistoryOutputFieldAPI this[string fieldName]
        {
            get
            {
                // The value ResolveField returns is not kept; the handle carries only names, so
                // each later read goes back to the service.
                _resultHistoryService.ResolveField(_resultName, _historyOutputName, fieldName);
                return new ResultHistoryOutputFieldAPI(_resultName, _historyOutputName, fieldName, _resultHistoryService);
            }
        }

        /// <summary>
        /// Every call queries the service; Count uses it too.
        /// </summary>
        public int __len__() => _resultHistoryService.GetFieldNames(_resultName, _historyOutputName).Length;

        public int Count => __len__();

        /// <summary>
        /// Python-style negative indexing. With four fields, -1 maps to 3 and -4 to 0, while -5 and
        /// 4 raise. The chosen name is then looked up through the string indexer.
        /// </summary>
        ResultHistoryOutputFieldAPI IReadOnlyList<ResultHistoryOutputFieldAPI>.this[int index]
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

        public IEnumerator<ResultHistoryOutputFieldAPI> GetEnumerator()
        {
            // The name list is copied before the loop, and each item is built through the indexer,
            // so a field removed during iteration raises at that item.
            foreach (string name in get_names().ToArray())
            {
                yield return this[name];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        [PythonAPI("Returns history field names.", Returns = "StringList")]
        public StringListAPI get_names()
        {
            return new StringListAPI(_resultHistoryService.GetFieldNames(_resultName, _historyOutputName));
        }

        [PythonAPI("Returns the first field in this history output.", Returns = "HistoryField")]
        public ResultHistoryOutputFieldAPI first()
        {
            // An empty history output raises instead of returning None.
            string[] names = _resultHistoryService.GetFieldNames(_resultName, _historyOutputName);
            if (names.Length == 0)
            {
                throw new PythonAPIException("The history fields collection is empty.");
            }
            return this[names[0]];
        }

        [PythonAPI("Returns the last field in this history output.", Returns = "HistoryField")]
        public ResultHistoryOutputFieldAPI last()
        {
            string[] names = _resultHistoryService.GetFieldNames(_resultName, _historyOutputName);
            if (names.Length == 0)
            {
                throw new PythonAPIException("The history fields collection is empty.");
            }
            return this[names[names.Length - 1]];
        }

        [PythonAPI("Returns true if the history field exists in this history output.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name)
        {
            string fieldName = PythonValueConverter.ToText(name, "name", true);
            // The match uses the default string comparer, so it is exact and case-sensitive.
            return _resultHistoryService.GetFieldNames(_resultName, _historyOutputName).Contains(fieldName);
        }

        public override string ToString()
        {
            string[] names = _resultHistoryService.GetFieldNames(_resultName, _historyOutputName);
            return "HistoryFields(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        protected override string ToFullString()
        {
            string[] names = _resultHistoryService.GetFieldNames(_resultName, _historyOutputName);
            // Differs from ToString only in using GetFullDisplayString for the names.
            return "HistoryFields(count=" + names.Length + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
