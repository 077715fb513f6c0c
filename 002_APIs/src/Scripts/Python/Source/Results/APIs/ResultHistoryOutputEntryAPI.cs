/*
 * A handle for one named entry in a history component: it stores the path of names and the data
 * service, and holds no values itself. Each get_data call goes back to the service for the time
 * and value arrays.
 */
#pragma warning disable CS1591
//
// Python-facing representation of one selectable entry within a result history component.
//

using CaeResults;

namespace APIs.Python
{
    public class ResultHistoryOutputEntryAPI : BaseAPI
    {
        readonly string _resultName;
        readonly string _historyOutputName;
        readonly string _fieldName;
        readonly string _componentName;
        readonly string _entryName;
        readonly ResultHistoryOutputDataService _resultHistoryService;

        [PythonAPI("The history entry name.", Returns = "str")]
        public string name => _entryName;

        /// <summary>
        /// The entry's existence is not checked here; ResultHistoryOutputEntriesAPI checks it
        /// before creating the handle.
        /// </summary>
        internal ResultHistoryOutputEntryAPI(string resultName, string historyOutputName, string fieldName, string componentName, string entryName, ResultHistoryOutputDataService resultHistoryService)
        {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _fieldName = fieldName;
            _componentName = componentName;
            _entryName = entryName;
            _resultHistoryService = resultHistoryService;
        }

        [PythonAPI("Returns time and values for this history entry.", Returns = "HistoryEntryData")]
        public ResultHistoryOutputEntryDataAPI get_data()
        {
            // The service builds the data object from the full name path.
            return _resultHistoryService.GetEntryData(_resultName, _historyOutputName, _fieldName, _componentName, _entryName);
        }

        public override string ToString() => "HistoryEntry(name='" + _entryName + "')";
    }
}
