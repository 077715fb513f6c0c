/*
 * Represents one component of a history field, addressed by result, history output, field and
 * component name. Every data request goes to ResultHistoryOutputDataService with that four-part
 * key. Nothing is cached, so get_data, get_entry_names and ToString reflect the result at the time
 * of the call. They raise PythonAPIException once any part of the key stops resolving.
 */
namespace APIs.Python {
    public class ResultHistoryOutputComponentAPI : BaseAPI {
        private readonly string _resultName;
        private readonly string _historyOutputName;
        private readonly string _fieldName;
        private readonly string _componentName;
        private readonly ResultHistoryOutputDataService _resultHistoryService;
        private readonly ResultHistoryOutputEntriesAPI _entries;

        [PythonAPI("The history component name.", Returns="str")]
        public string name {
            get { return _componentName; }
        }

        [PythonAPI("The named entries in this history component. Integration point entries use elementId_intPointId names.", Returns="HistoryEntries")]
        public ResultHistoryOutputEntriesAPI entries {
            get { return _entries; }
        }

        /// <summary>
        /// These internal accessors expose the key parts to other API classes. The result name has
        /// no accessor.
        /// </summary>
        internal string HistoryOutputName {
            get { return _historyOutputName; }
        }

        internal string FieldName {
            get { return _fieldName; }
        }

        internal string ComponentName {
            get { return _componentName; }
        }

        internal ResultHistoryOutputComponentAPI(string resultName, string historyOutputName, string fieldName, string componentName,
            ResultHistoryOutputDataService resultHistoryService) {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _fieldName = fieldName;
            _componentName = componentName;
            _resultHistoryService = resultHistoryService;
            // The entries collection receives the same key and service, so it addresses the same
            // component.
            _entries = new ResultHistoryOutputEntriesAPI(_resultName, _historyOutputName, _fieldName, _componentName, _resultHistoryService);
        }

        [PythonAPI("Returns all compatible history entries for this component.", Returns="HistoryComponentData")]
        public ResultHistoryOutputComponentDataAPI get_data() {
            // Returns a 1-D array for a single entry and a time-by-entry matrix for several.
            // Entries with differing time arrays raise PythonAPIException.
            return _resultHistoryService.GetComponentData(_resultName, _historyOutputName, _fieldName, _componentName);
        }

        [PythonAPI("Returns entry names for this component.", Returns="StringList")]
        public StringListAPI get_entry_names() {
            return new StringListAPI(_resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName));
        }

        public override string ToString() {
            return "HistoryComponent(name='" + _componentName + "', entries=" + _resultHistoryService.GetEntryNames(_resultName, _historyOutputName, _fieldName, _componentName).Length + ")";
        }
    }
}
