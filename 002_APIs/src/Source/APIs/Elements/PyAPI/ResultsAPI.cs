/*
 * Exposes the loaded results to Python as a read-only list of names, together with operations that
 * open, remove, clear and select results. All reads go through the ResultResolver. Changes go
 * through the command gateway, or through the document service for opening files. Each access to
 * current builds a fresh ResultAPI from the current name, so history_outputs and field_outputs
 * always follow whichever result is current at that moment. The gateway and the document service
 * may be null; the operations that need them then throw, while reading still works.
 */
using System.Collections;
using System.Collections.Generic;
using APIs.Python.Model;
using CaeGlobals;

namespace APIs.Python {
    public class ResultsAPI : BaseAPI, IReadOnlyList<string> {
        private readonly ResultResolver _resolver;
        private readonly ResultFieldOutputService _resultFieldOutputService;
        private readonly ResultHistoryOutputService _resultHistoryOutputService;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// May be null; remove_current, clear and setting current then raise a PythonAPIException.
        /// </summary>
        private readonly IPythonCommandGateway _commandGateway;
        /// <summary>
        /// May be null; open then raises a PythonAPIException.
        /// </summary>
        private readonly DocumentService _documentService;

        /// <summary>
        /// Typed as object so that the setter accepts either a name string or a Result.
        /// </summary>
        [PythonAPI("The currently selected result. Setting it to the loaded path name of a result, or to a Result, selects that result the way the results list of the toolbar does; the result that is already current records nothing.", Returns = "Result")]
        public object current {
            get => GetCurrent();
            set => SetCurrent(value);
        }

        [PythonAPI("Result history outputs for the currently selected result.", Returns = "HistoryOutputs")]
        public ResultHistoryOutputsAPI history_outputs => GetCurrent().history_outputs;

        [PythonAPI("User-defined field outputs for the currently selected result.", Returns = "FieldOutputs")]
        public ResultFieldOutputsAPI field_outputs => GetCurrent().field_outputs;

        internal ResultsAPI(ResultResolver resolver, ResultFieldOutputService resultFieldOutputService,
            ResultHistoryOutputService resultHistoryOutputService, SelectionService selectionService,
            IPythonCommandGateway commandGateway, DocumentService documentService) {
            _resolver = resolver;
            _resultFieldOutputService = resultFieldOutputService;
            _resultHistoryOutputService = resultHistoryOutputService;
            _selectionService = selectionService;
            _commandGateway = commandGateway;
            _documentService = documentService;
        }

        /// <summary>
        /// Python length protocol; Count forwards to it.
        /// </summary>
        public int __len__() {
            return _resolver.GetResultNames().Length;
        }

        public int Count => __len__();

        /// <summary>
        /// Supports Python negative indices against a fresh snapshot of the names. With three
        /// names, index -1 maps to 2, while -4 maps to -1 and is refused, as is 3.
        /// </summary>
        string IReadOnlyList<string>.this[int index] {
            get {
                string[] names = get_names().ToArray();
                int normalizedIndex = index < 0 ? names.Length + index : index;
                if (normalizedIndex < 0 || normalizedIndex >= names.Length) {
                    throw new PythonAPIException("The index " + index + " is out of range.");
                }
                return names[normalizedIndex];
            }
        }

        /// <summary>
        /// Iterates over an array snapshot, so results loaded or removed during iteration do not
        /// disturb the loop.
        /// </summary>
        public IEnumerator<string> GetEnumerator() {
            foreach (string name in get_names().ToArray()) {
                yield return name;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        [PythonAPI("Returns the loaded result names.", Returns = "StringList")]
        public StringListAPI get_names() {
            return new StringListAPI(_resolver.GetResultNames());
        }

        [PythonAPI("Opens a .frd, .dat, .odb or .foam result file beside the current model using command history. The model and its command history are kept; a .pmx or .pmh file is refused, because pmx.open opens it. The results of an axisymmetric model are given for the full revolution whichever model is open, since the heading of the .frd file names the model space; a .dat file opened alone takes it from the .frd file beside it. With 3D output the result mesh is the 2 degree segment CalculiX computes, and its fields are those of the segment.", Arguments = "file_name: str", Returns = "None", Example = "pmx.results.open('Analysis-1.frd')")]
        public void open(object file_name) {
            // The file name is converted and None is refused before the service check, so an
            // argument error is reported first.
            string fileName = PythonValueConverter.ToText(file_name, "file_name", allowNone: false);
            if (_documentService == null) {
                throw new PythonAPIException("Opening a result file is not available in this Python API context.");
            }
            _documentService.OpenResultFile(fileName);
        }

        [PythonAPI("Removes the current result using command history. As Close Current Result does, the first remaining result becomes the current one, and removing the only result clears the results.", Returns = "None")]
        public void remove_current() {
            // Checked before the gateway, so the missing selection is reported even in a context
            // without commands.
            if (_resolver.GetCurrentResultName() == null) {
                throw new PythonAPIException("No current result is selected.");
            }
            EnsureCommandsAvailable();
            // A current result exists, so at least one name is loaded. Removing the only result is
            // done by clearing the results.
            if (_resolver.GetResultNames().Length <= 1) {
                _commandGateway.ClearResults();
                return;
            }
            // After removal, the first remaining result is selected unless it is already current.
            // Example: with A, B and C loaded and B current, removing B leaves [A, C] and selects
            // A if needed.
            _commandGateway.RemoveCurrentResults();
            string[] remaining = _resolver.GetResultNames();
            if (remaining.Length > 0 && !_resolver.IsCurrentResult(remaining[0])) {
                _commandGateway.SetCurrentResults(remaining[0]);
            }
        }

        [PythonAPI("Removes every loaded result using command history.", Returns = "None")]
        public void clear() {
            EnsureCommandsAvailable();
            _commandGateway.ClearResults();
        }

        [PythonAPI("Returns true if a result with the specified name is loaded.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name) {
            // None is accepted and gives false, because the resolver treats a null name as not
            // loaded.
            string resultName = PythonValueConverter.ToText(name, "name", allowNone: true);
            return _resolver.ContainsResult(resultName);
        }

        private ResultAPI GetCurrent() {
            string name = _resolver.GetCurrentResultName();
            if (name == null) {
                throw new PythonAPIException("No current result is selected.");
            }
            // Builds a new wrapper on every call. The wrapper holds the result name and shares the
            // services.
            return new ResultAPI(_resolver, name, _resultFieldOutputService, _resultHistoryOutputService,
                _selectionService, _commandGateway);
        }

        private void SetCurrent(object value) {
            ResultAPI result = value as ResultAPI;
            // A Result contributes its name; any value that is neither a Result nor a string gives
            // null and is refused.
            string name = result != null ? result.name : value as string;
            if (name == null) {
                throw new PythonAPIException("The current result is set to the name of a loaded result or to a Result.");
            }
            // The loaded-name check comes before the gateway check, so an unknown name is reported
            // even where selection is unavailable.
            if (!_resolver.ContainsResult(name)) {
                throw new PythonAPIException("The result '" + name + "' is not loaded.");
            }
            // Replaces the typed spelling with the stored one, which is the name given to the
            // gateway and compared below.
            name = _resolver.GetStoredResultName(name);
            if (_commandGateway == null) {
                throw new PythonAPIException("Result selection is not available in this Python API context.");
            }
            // Selecting the result that is already current returns without issuing a command.
            if (_resolver.IsCurrentResult(name)) {
                return;
            }
            _commandGateway.SetCurrentResults(name);
            // Verifies after the command that the result actually became current.
            if (!_resolver.IsCurrentResult(name)) {
                throw new PythonAPIException("The result '" + name + "' could not be selected.");
            }
        }

        private void EnsureCommandsAvailable() {
            if (_commandGateway == null) {
                throw new PythonAPIException("Result changes are not available in this Python API context.");
            }
        }

        public override string ToString() {
            string[] names = _resolver.GetResultNames();
            return "Results(count=" + names.Length + ", current=" + StringListAPI.ToDisplayString(_resolver.GetCurrentResultName()) +
                ", names=" + new StringListAPI(names).ToString() + ")";
        }

        /// <summary>
        /// Same text as ToString, except that the names are rendered with GetFullDisplayString.
        /// </summary>
        protected override string ToFullString() {
            string[] names = _resolver.GetResultNames();
            return "Results(count=" + names.Length + ", current=" + StringListAPI.ToDisplayString(_resolver.GetCurrentResultName()) +
                ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }
}
