/*
 * Presents the components of one history field as a Python-style collection keyed by component
 * name, also usable from C# as an IReadOnlyList. It stores only the result, history output and
 * field names plus the service. Each call fetches the component names again, so length, membership
 * and iteration follow the current result. Item access checks the name through the service before
 * building a fresh ResultHistoryOutputComponentAPI, and lookup failures surface as
 * PythonAPIException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python {
    public class ResultHistoryOutputComponentsAPI : BaseAPI, IReadOnlyList<ResultHistoryOutputComponentAPI> {
        private readonly string _resultName;
        private readonly string _historyOutputName;
        private readonly string _fieldName;
        private readonly ResultHistoryOutputDataService _resultHistoryService;

        internal ResultHistoryOutputComponentsAPI(string resultName, string historyOutputName, string fieldName,
            ResultHistoryOutputDataService resultHistoryService) {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _fieldName = fieldName;
            _resultHistoryService = resultHistoryService;
        }

        public ResultHistoryOutputComponentAPI __getitem__(object componentName) {
            // Converts the Python key to text and defers to the string indexer, so both paths
            // share its check.
            string name = PythonValueConverter.ToText(componentName, "name", false);
            return this[name];
        }

        public ResultHistoryOutputComponentAPI this[string componentName] {
            get {
                // Called only for its exception: an unknown component raises PythonAPIException
                // before a wrapper is built. Each access returns a new wrapper, so two lookups of
                // one name give distinct objects.
                _resultHistoryService.ResolveComponent(_resultName, _historyOutputName, _fieldName, componentName);
                return new ResultHistoryOutputComponentAPI(_resultName, _historyOutputName, _fieldName, componentName, _resultHistoryService);
            }
        }

        public int __len__() {
            return _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName).Length;
        }

        public int Count {
            get { return __len__(); }
        }

        ResultHistoryOutputComponentAPI IReadOnlyList<ResultHistoryOutputComponentAPI>.this[int index] {
            get {
                string[] names = get_names().ToArray();
                // Negative indices count from the end as in Python. With three names, -1 gives 2,
                // while -4 gives -1, which fails the range check below.
                int itemIndex = index < 0 ? names.Length + index : index;
                if (itemIndex < 0 || itemIndex >= names.Length) {
                    throw new PythonAPIException("The index " + index + " is out of range.");
                }

                return this[names[itemIndex]];
            }
        }

        public IEnumerator<ResultHistoryOutputComponentAPI> GetEnumerator() {
            // The names are copied before the loop, so iteration walks a fixed list. A component
            // that disappears meanwhile makes the indexer throw for that name.
            foreach (string name in get_names().ToArray()) {
                yield return this[name];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        [PythonAPI("Returns history component names.", Returns="StringList")]
        public StringListAPI get_names() {
            return new StringListAPI(_resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName));
        }

        [PythonAPI("Returns the first component in this history field.", Returns="HistoryComponent")]
        public ResultHistoryOutputComponentAPI first() {
            // Throws on an empty field instead of returning null, and last does the same.
            string[] names = _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName);
            if (names.Length == 0) throw new PythonAPIException("The history components collection is empty.");
            return this[names[0]];
        }

        [PythonAPI("Returns the last component in this history field.", Returns="HistoryComponent")]
        public ResultHistoryOutputComponentAPI last() {
            string[] names = _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName);
            if (names.Length == 0) throw new PythonAPIException("The history components collection is empty.");
            return this[names[names.Length - 1]];
        }

        [PythonAPI("Returns true if the history component exists in this field.", Arguments="name: str", Returns="bool")]
        public bool contains(object name) {
            string componentName = PythonValueConverter.ToText(name, "name", true);
            // Exact string match on the fetched name array, whereas item access goes through the
            // service's dictionary lookup.
            return _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName).Contains(componentName);
        }

        public override string ToString() {
            string[] names = _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName);
            return "HistoryComponents(count=" + names.Length + ", names=" + (new StringListAPI(names)) + ")";
        }

        /// <summary>
        /// Same text as ToString, except that the names use GetFullDisplayString instead of the
        /// list's ToString.
        /// </summary>
        protected override string ToFullString() {
            string[] names = _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName);
            return "HistoryComponents(count=" + names.Length + ", names=" + (new StringListAPI(names)).GetFullDisplayString() + ")";
        }
    }
}
