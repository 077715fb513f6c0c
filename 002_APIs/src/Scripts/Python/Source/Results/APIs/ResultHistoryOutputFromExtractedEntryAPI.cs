/*
 * The draft keeps a source component and an entry name and passes a null region to the base, so
 * CreateBase adds only filters to the output it creates. Both the source and the entry are fixed
 * at construction. The bound API resolves the model output on every property read and converts its
 * source back to the three-name list form through ResultHistoryOutputAPI.ToSourceNames.
 */
#pragma warning disable CS1591
//
// Python APIs for a From Extracted Entry history output: the deferred draft and the
// bound model state. One source component and one entry, both fixed once created.
//

using CaeResults;

namespace APIs.Python
{
    public class ResultHistoryOutputFromExtractedEntryDraftAPI : ResultHistoryOutputDraftAPI
    {
        readonly CaeResults.HistoryResultData _source;
        readonly string _entryName;

        [PythonAPI("The source history component as [history_output_name, field_name, component_name], the form the source argument takes.", Returns = "StringList")]
        public StringListAPI source => ResultHistoryOutputAPI.ToSourceNames(_source);

        [PythonAPI("The name of the extracted history entry.", Returns = "str")]
        public string entry_name => _entryName;

        internal ResultHistoryOutputFromExtractedEntryDraftAPI(string name, CaeResults.HistoryResultData source, string entryName)
            : base(name, null)
        {
            _source = source;
            _entryName = entryName;
        }

        protected override CaeResults.ResultHistoryOutput CreateHistoryOutput()
        {
            // The source and entry name go straight to the model constructor; this method adds no
            // checks of its own.
            return new ResultHistoryOutputFromExtractedEntry(name, _source, _entryName);
        }

        protected override string GetRequiredTarget()
        {
            // Never used, since this draft has no region to compile.
            return null;
        }

        /// <summary>
        /// Reads the source's display name, so the stored source must be non-null for this to work.
        /// </summary>
        public override string ToString() => "HistoryOutputFromExtractedEntryDraft(name=" + StringListAPI.ToDisplayString(name) + ", source=" + StringListAPI.ToDisplayString(_source.GetDisplayName()) + ", entry_name=" + StringListAPI.ToDisplayString(_entryName) + ")";
    }

    public class ResultHistoryOutputFromExtractedEntryAPI : ResultHistoryOutputAPI
    {
        [PythonAPI("The source history component as [history_output_name, field_name, component_name], the form the source argument takes.", Returns = "StringList")]
        public StringListAPI source => ResultHistoryOutputAPI.ToSourceNames(ResolveFromExtractedEntry().Source);

        [PythonAPI("The name of the extracted history entry.", Returns = "str")]
        public string entry_name => ResolveFromExtractedEntry().EntryName;

        internal ResultHistoryOutputFromExtractedEntryAPI(string resultName, string historyOutputName, ResultHistoryOutputDataService resultHistoryService)
            : base(resultName, historyOutputName, resultHistoryService)
        {
        }

        ResultHistoryOutputFromExtractedEntry ResolveFromExtractedEntry()
        {
            // A resolved output of any other kind raises, naming this history output.
            ResultHistoryOutputFromExtractedEntry fromExtractedEntry = Resolve() as ResultHistoryOutputFromExtractedEntry;
            if (fromExtractedEntry == null)
            {
                throw new PythonAPIException("The history output '" + _historyOutputName + "' is not a From Extracted Entry history output.");
            }
            return fromExtractedEntry;
        }

        public override string ToString()
        {
            // A single resolve serves both the source and the entry name in the text.
            ResultHistoryOutputFromExtractedEntry fromExtractedEntry = ResolveFromExtractedEntry();
            return "HistoryOutputFromExtractedEntry(name=" + StringListAPI.ToDisplayString(_historyOutputName) + ", source=" + StringListAPI.ToDisplayString(fromExtractedEntry.Source.GetDisplayName()) + ", entry_name=" + StringListAPI.ToDisplayString(fromExtractedEntry.EntryName) + ")";
        }
    }
}
