/*
 * Two Python wrappers for XY history outputs. The draft holds its X and Y source components until
 * the base class asks it to build a ResultHistoryOutputXY from them. The live wrapper keeps only
 * names and looks up the stored output on every access. Both present a source as the three-name
 * list that ToSourceNames produces, and both print sources by their display names.
 */
using CaeGlobals;
using CaeJob;
using CaeResults;

namespace APIs.Python {
    public class ResultHistoryOutputXYDraftAPI : ResultHistoryOutputDraftAPI {
        /// <summary>
        /// The two components the draft was created with. They are read only when the output is
        /// built or shown.
        /// </summary>
        private readonly HistoryResultData _xSource;
        private readonly HistoryResultData _ySource;

        [PythonAPI("The X history component as [history_output_name, field_name, component_name], the form the x_source argument takes.", Returns = "StringList")]
        public StringListAPI x_source => ResultHistoryOutputAPI.ToSourceNames(_xSource);

        [PythonAPI("The Y history component as [history_output_name, field_name, component_name], the form the y_source argument takes.", Returns = "StringList")]
        public StringListAPI y_source => ResultHistoryOutputAPI.ToSourceNames(_ySource);

        internal ResultHistoryOutputXYDraftAPI(string name, HistoryResultData xSource,
            HistoryResultData ySource) : base(name, null) {
            _xSource = xSource;
            _ySource = ySource;
        }

        /// <summary>
        /// Override that the base draft calls to build the real output from the draft name and its
        /// two sources.
        /// </summary>
        protected override ResultHistoryOutput CreateHistoryOutput() {
            return new ResultHistoryOutputXY(name, _xSource, _ySource);
        }

        /// <summary>
        /// The XY draft names no required target; its two sources alone define it.
        /// </summary>
        protected override string GetRequiredTarget() {
            return null;
        }

        /// <summary>
        /// Shows the sources by their display names rather than as the three-name lists that
        /// x_source and y_source return.
        /// </summary>
        public override string ToString() {
            return "HistoryOutputXYDraft(name=" + StringListAPI.ToDisplayString(name) +
                   ", x_source=" + StringListAPI.ToDisplayString(_xSource.GetDisplayName()) +
                   ", y_source=" + StringListAPI.ToDisplayString(_ySource.GetDisplayName()) + ")";
        }
    }

    public class ResultHistoryOutputXYAPI : ResultHistoryOutputAPI {
        [PythonAPI("The X history component as [history_output_name, field_name, component_name], the form the x_source argument takes.", Returns = "StringList")]
        public StringListAPI x_source => ResultHistoryOutputAPI.ToSourceNames(ResolveXY().XSource);

        [PythonAPI("The Y history component as [history_output_name, field_name, component_name], the form the y_source argument takes.", Returns = "StringList")]
        public StringListAPI y_source => ResultHistoryOutputAPI.ToSourceNames(ResolveXY().YSource);

        internal ResultHistoryOutputXYAPI(string resultName, string historyOutputName,
            ResultHistoryOutputDataService resultHistoryService) : base(resultName, historyOutputName,
            resultHistoryService) { }

        /// <summary>
        /// Looks the output up again on every call, so x_source, y_source and ToString follow the
        /// current stored state. If the name now refers to a history output of another kind, the
        /// cast gives null, and the error names the output instead of failing later on a null
        /// reference.
        /// </summary>
        private ResultHistoryOutputXY ResolveXY() {
            ResultHistoryOutputXY xy = Resolve() as ResultHistoryOutputXY;
            if (xy == null) {
                throw new PythonAPIException("The history output '" + _historyOutputName +
                                             "' is not an XY history output.");
            }
            return xy;
        }

        public override string ToString() {
            // Resolved once, so both sources in the text come from the same output object.
            ResultHistoryOutputXY xy = ResolveXY();
            return "HistoryOutputXY(name=" + StringListAPI.ToDisplayString(_historyOutputName) +
                   ", x_source=" + StringListAPI.ToDisplayString(xy.XSource.GetDisplayName()) +
                   ", y_source=" + StringListAPI.ToDisplayString(xy.YSource.GetDisplayName()) + ")";
        }
    }
}
