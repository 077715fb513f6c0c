/*
 * Wraps one history output of a result for Python by name only. It keeps the result name, the
 * output name and the shared ResultHistoryOutputDataService, and every property asks the service
 * again. A history output is either backed by a user-defined definition or solver-generated, and
 * ResolveOrNull tells the two apart. When it returns null, the definition-based properties fall
 * back to False, True or None. Subclasses use Resolve when a definition is required, along with
 * the static helpers that format regions and source triples. fields is the way down to fields,
 * components and entries.
 */
using System.Collections.Generic;

namespace APIs.Python {
    public class ResultHistoryOutputAPI : BaseAPI {
        /// <summary>
        /// Keyed by exact runtime type, so a subclass of a listed type finds no entry and
        /// GetItemType throws for it. from_affine_fit is listed even though no add_* method makes
        /// it, so item_type can still name such outputs.
        /// </summary>
        private static readonly Dictionary<System.Type, string> ItemTypes=new Dictionary<System.Type, string>{
            {typeof(CaeResults.ResultHistoryOutputFromField),"from_field"},
            {typeof(CaeResults.ResultHistoryOutputFromEquation),"from_equation"},
            {typeof(CaeResults.ResultHistoryOutputFromAffineFit),"from_affine_fit"},
            {typeof(CaeResults.ResultHistoryOutputFromIntegration),"from_integration"},
            {typeof(CaeResults.ResultHistoryOutputFromMergedHistories),"from_merged_histories"},
            {typeof(CaeResults.ResultHistoryOutputFromExtractedEntry),"from_extracted_entry"},
            {typeof(CaeResults.ResultHistoryOutputXY),"xy"},
            {typeof(CaeResults.ResultHistoryOutputFromTable),"from_table"}
        };

        /// <summary>
        /// Kept as the caller gave it. Service calls such as GetFieldNames map it to the stored set
        /// name where needed.
        /// </summary>
        protected readonly string _resultName;
        protected readonly string _historyOutputName;
        private readonly ResultHistoryOutputDataService _resultHistoryService;
        private readonly ResultHistoryOutputFieldsAPI _fields;

        [PythonAPI("The history output name.", Returns="str")]
        public string name {
            get { return _historyOutputName; }
        }

        [PythonAPI("The fields in this history output.", Returns="HistoryFields")]
        public ResultHistoryOutputFieldsAPI fields {
            get { return _fields; }
        }

        [PythonAPI("Whether the history output was defined by the user instead of produced by the solver.", Returns="bool")]
        public bool is_user_defined {
            // True exactly when the result holds a definition under this name. The history data
            // itself is not consulted.
            get { return ResolveOrNull() != null; }
        }

        [PythonAPI("True when a user-defined history output resolved during the last result update: the region and the history outputs or fields it is computed from. " +
            "Always True for a solver-generated history output.", Returns="bool")]
        public bool valid {
            get {
                CaeResults.ResultHistoryOutput historyOutput = ResolveOrNull();
                // A null definition counts as valid, so only a user-defined output can report
                // False.
                return historyOutput == null || historyOutput.Valid;
            }
        }

        [PythonAPI("The history output type, named after the add_* method that makes it without the add_ prefix, for example from_field or from_table, " +
            "from_affine_fit for an output made in the user interface, which no add_* method makes, or None for a solver-generated history output.", Returns="str or None")]
        public string item_type {
            get {
                CaeResults.ResultHistoryOutput historyOutput = ResolveOrNull();
                if (historyOutput == null) return null;
                return GetItemType(historyOutput);
            }
        }

        [PythonAPI("The first history-output filter, or None when it is disabled or the output is solver-generated.", Returns="HistoryOutputFilter or None")]
        public ResultHistoryOutputFilterAPI filter1 {
            get {
                CaeResults.ResultHistoryOutput historyOutput = ResolveOrNull();
                return historyOutput == null ? null : ResultHistoryOutputFilterAPI.FromBase(historyOutput.Filter1);
            }
        }

        [PythonAPI("The second history-output filter, or None when it is disabled or the output is solver-generated.", Returns="HistoryOutputFilter or None")]
        public ResultHistoryOutputFilterAPI filter2 {
            get {
                CaeResults.ResultHistoryOutput historyOutput = ResolveOrNull();
                return historyOutput == null ? null : ResultHistoryOutputFilterAPI.FromBase(historyOutput.Filter2);
            }
        }

        internal ResultHistoryOutputAPI(string resultName, string historyOutputName, ResultHistoryOutputDataService resultHistoryService) {
            _resultName = resultName;
            _historyOutputName = historyOutputName;
            _resultHistoryService = resultHistoryService;
            // Built once here with the same names and service, so the fields collection follows
            // the same lookups.
            _fields = new ResultHistoryOutputFieldsAPI(_resultName, _historyOutputName, _resultHistoryService);
        }

        internal static string GetItemType(CaeResults.ResultHistoryOutput historyOutput) {
            string itemType;
            // For example, a ResultHistoryOutputFromTable gives from_table. A type absent from
            // ItemTypes raises PythonAPIException naming the C# type.
            if (ItemTypes.TryGetValue(historyOutput.GetType(), out itemType)) return itemType;
            throw new PythonAPIException("The history output '" + historyOutput.Name + "' is a " + historyOutput.GetType().Name +
                ", which no add_* method of the Python API makes.");
        }

        protected CaeResults.ResultHistoryOutput ResolveOrNull() {
            return _resultHistoryService.ResolveDefinitionOrNull(_resultName, _historyOutputName);
        }

        /// <summary>
        /// For members that only exist for user-defined outputs. A solver-generated output raises
        /// PythonAPIException here instead of yielding null.
        /// </summary>
        protected CaeResults.ResultHistoryOutput Resolve() {
            CaeResults.ResultHistoryOutput historyOutput = ResolveOrNull();
            if (historyOutput == null) {
                throw new PythonAPIException("The history output '" + _historyOutputName + "' is not a user-defined history output.");
            }

            return historyOutput;
        }

        protected static string FormatRegionName(CaeResults.ResultHistoryOutput historyOutput) {
            // Maps both null and an empty region name to null, so callers see one value for no
            // region.
            if (string.IsNullOrEmpty(historyOutput.RegionName)) return null;
            return historyOutput.RegionName;
        }

        internal static StringListAPI ToSourceNames(CaeResults.HistoryResultData source) {
            // The order is set, field, component, matching the levels of the history data.
            return new StringListAPI(new string[] { source.SetName, source.FieldName, source.ComponentName });
        }

        /// <summary>
        /// Each source becomes its own three-name StringList, and the outer array is converted to a
        /// Python list. An empty array gives an empty list.
        /// </summary>
        internal static object ToSourceNames(CaeResults.HistoryResultData[] sources) {
            object[] values = new object[sources.Length];
            for (int i = 0; i < sources.Length; i++) {
                values[i] = ToSourceNames(sources[i]);
            }

            return PythonListConverter.ToPythonList(values);
        }

        public override string ToString() {
            // Goes through GetFieldNames, so it raises PythonAPIException when the result has no
            // history or the name no longer resolves.
            return "HistoryOutput(name='" + _historyOutputName + "', fields=" + _resultHistoryService.GetFieldNames(_resultName, _historyOutputName).Length + ")";
        }
    }
}
