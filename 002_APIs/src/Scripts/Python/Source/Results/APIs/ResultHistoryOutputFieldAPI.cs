/*
 * A named handle on one field of one history output. It keeps the result, output and field names
 * with the data service, and builds its components collection once in the constructor. Every read
 * of components returns that same object.
 */
#pragma warning disable CS1591
//
// Python-facing history field, its components and each component's selectable entries.
//

using CaeResults;

namespace APIs.Python
{
    public class ResultHistoryOutputFieldAPI : BaseAPI
    {
        readonly string _resultName;
        readonly string _historyOutputName;
        readonly string _fieldName;
        readonly ResultHistoryOutputDataService _resultHistoryService;
        readonly ResultHistoryOutputComponentsAPI _components;

        [PythonAPI("The history field name.", Returns = "str")]
        public string name => _fieldName;

        [PythonAPI("The components in this history field.", Returns = "HistoryComponents")]
        public ResultHistoryOutputComponentsAPI components => _components;

        internal ResultHistoryOutputFieldAPI(string resultName, string historyOutputName, string fieldName, ResultHistoryOutputDataService resultHistoryService)
        {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _fieldName = fieldName;
            _resultHistoryService = resultHistoryService;
            // The same three names and service are passed on, so the components refer to this
            // field.
            _components = new ResultHistoryOutputComponentsAPI(_resultName, _historyOutputName, _fieldName, _resultHistoryService);
        }

        /// <summary>
        /// The component count is asked from the service at each call, not cached.
        /// </summary>
        public override string ToString() => "HistoryField(name='" + _fieldName + "', components=" + _resultHistoryService.GetComponentNames(_resultName, _historyOutputName, _fieldName).Length + ")";
    }
}
