/*
 * Exposes to Python history outputs that merge components of other history outputs into one curve.
 * It comes as a draft that holds the source descriptors and as a view of an existing output looked
 * up by name. Both report their sources through `ResultHistoryOutputAPI.ToSourceNames`. The draft
 * builds the `CaeResults` object by passing its sources in order.
 */
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// The Python API for a history output defined by merging result components
    /// from other history outputs into one curve.
    /// </summary>
    public class ResultHistoryOutputFromMergedHistoriesDraftAPI : ResultHistoryOutputDraftAPI
    {
        private readonly HistoryResultData[] _sources;

        [PythonAPI("The merged history source components, each as [history_output_name, field_name, component_name], the form the source1 to source4 arguments take.", Returns = "list[StringList]")]
        public object sources { get { return ResultHistoryOutputAPI.ToSourceNames(_sources); } }

        internal ResultHistoryOutputFromMergedHistoriesDraftAPI(string name, HistoryResultData[] sources)
            : base(name, null)
        {
            _sources = sources;
        }

        protected override ResultHistoryOutput CreateHistoryOutput()
        {
            // The first two sources are indexed without a check, so the array must hold at least
            // two entries. A missing third or fourth source is passed as null; for example, three
            // sources give (s0, s1, s2, null). Entries past the fourth are not used.
            return new ResultHistoryOutputFromMergedHistories(name,
                _sources[0], _sources[1], _sources.Length > 2 ? _sources[2] : null, _sources.Length > 3 ? _sources[3] : null);
        }

        protected override string GetRequiredTarget() { return null; }

        public override string ToString()
        {
            return "HistoryOutputFromMergedHistoriesDraft(name=" + StringListAPI.ToDisplayString(name) + ", sources=" + _sources.Length + ")";
        }
    }

    /// <summary>
    /// The Python API for an opened history output defined by merging result
    /// components from other history outputs into one curve.
    /// </summary>
    public class ResultHistoryOutputFromMergedHistoriesAPI : ResultHistoryOutputAPI
    {
        [PythonAPI("The merged history source components, each as [history_output_name, field_name, component_name], the form the source1 to source4 arguments take.", Returns = "list[StringList]")]
        public object sources { get { return ResultHistoryOutputAPI.ToSourceNames(ResolveFromMergedHistories().GetSources()); } }

        internal ResultHistoryOutputFromMergedHistoriesAPI(string resultName, string historyOutputName,
            ResultHistoryOutputDataService resultHistoryService) : base(resultName, historyOutputName, resultHistoryService) { }

        private ResultHistoryOutputFromMergedHistories ResolveFromMergedHistories()
        {
            // Like the other opened views, a null result and an output of another type both raise
            // `PythonAPIException`.
            ResultHistoryOutputFromMergedHistories historyOutput = Resolve() as ResultHistoryOutputFromMergedHistories;
            if (historyOutput == null) throw new PythonAPIException("The history output '" + _historyOutputName + "' is not a From Merged Histories history output.");
            return historyOutput;
        }

        public override string ToString()
        {
            return "HistoryOutputFromMergedHistories(name=" + StringListAPI.ToDisplayString(_historyOutputName)
                + ", sources=" + ResolveFromMergedHistories().GetSources().Length + ")";
        }
    }
}
