/*
 * Holds a history output's name, region and up to two filters on the Python side until CreateBase
 * turns them into a CaeResults.ResultHistoryOutput for a named result. Each subclass builds its
 * own typed output in CreateHistoryOutput and names the selection target in GetRequiredTarget, and
 * CreateBase then fills in the region data and the filters. A selection region is deep-copied at
 * construction, so later edits to the caller's selection do not reach the draft. CreateBase
 * handles the region by its type: it compiles selections against the result, checks mesh regions
 * against it, copies named regions by name and leaves a None region alone.
 */
#pragma warning disable CS1591
//
// Base of the deferred history output types. A draft is not yet part of a result, so
// it has no repository and no Resolve; CreateBase builds the history output from it.
//

using System;

namespace APIs.Python
{
    public abstract class ResultHistoryOutputDraftAPI : BaseAPI
    {
        readonly string _name;
        readonly object _region;
        ResultHistoryOutputFilterAPI _filter1;
        ResultHistoryOutputFilterAPI _filter2;

        [PythonAPI("The result history output name.", Returns = "str")]
        public string name
        {
            get { return _name; }
        }

        [PythonAPI("The selection, named region or read-only result mesh region used by the history output, or None for an output without a region.", Returns = "Selection, Region, NodeSet, ElementSet, Surface, or None")]
        public object region
        {
            get { return _region; }
        }

        [PythonAPI("The optional first history-output filter.", Returns = "HistoryOutputFilter or None")]
        public object filter1
        {
            get { return _filter1; }
            // Setting replaces the whole filter object. CreateBase converts the stored filter
            // afresh on each call, so the draft keeps no link to any output it has already built.
            set { _filter1 = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(value, "filter1", true); }
        }

        [PythonAPI("The optional second history-output filter.", Returns = "HistoryOutputFilter or None")]
        public object filter2
        {
            get { return _filter2; }
            set { _filter2 = PythonValueConverter.ToApiObject<ResultHistoryOutputFilterAPI>(value, "filter2", true); }
        }

        protected ResultHistoryOutputDraftAPI(string name, object region)
        {
            _name = name;
            // Only selections are deep-copied; named and mesh regions are kept as the same object.
            SelectionAPI regionSelection = region as SelectionAPI;
            _region = regionSelection != null ? regionSelection.DeepCopy() : region;
        }

        internal CaeResults.ResultHistoryOutput CreateBase(SelectionService selectionService, string resultName)
        {
            // Checked before anything is built, so a draft with only filter2 fails without
            // creating a partial output.
            if (_filter1 == null && _filter2 != null)
            {
                throw new PythonAPIException("The draft filter2 cannot be used without filter1.");
            }

            CaeResults.ResultHistoryOutput historyOutput = CreateHistoryOutput();
            SelectionAPI selection = _region as SelectionAPI;
            if (selection != null)
            {
                // The target comes from the subclass, for example "nodes" for a From Field draft,
                // and the compilation is tied to this result name.
                SelectionCompilation compilation = selectionService.CompileForResult(selection, resultName, GetRequiredTarget());
                historyOutput.RegionType = CaeGlobals.RegionTypeEnum.Selection;
                // The region lives in CreationData and CreationIds rather than under a name, so
                // the name is blanked.
                historyOutput.RegionName = String.Empty;
                historyOutput.CreationData = compilation.Selection;
                historyOutput.CreationIds = compilation.Ids;
            }
            else
            {
                ResultMeshRegionAPI meshRegion = _region as ResultMeshRegionAPI;
                if (meshRegion != null)
                {
                    // The mesh region is checked against this result first, so an error is raised
                    // before its type and name are copied.
                    meshRegion.ValidateForResult(resultName);
                    historyOutput.RegionType = meshRegion.RegionType;
                    historyOutput.RegionName = meshRegion.name;
                }
                else
                {
                    RegionAPI namedRegion = _region as RegionAPI;
                    if (namedRegion != null)
                    {
                        historyOutput.RegionType = namedRegion.RegionType;
                        historyOutput.RegionName = namedRegion.name;
                    }
                    else if (_region != null)
                    {
                        throw new PythonAPIException("The history output region type '" + _region.GetType().Name + "' is not supported.");
                    }
                }
            }
            // Each filter becomes a new CaeResults filter, so two outputs built from one draft
            // never share a filter instance.
            if (_filter1 != null)
            {
                historyOutput.Filter1 = _filter1.CreateBase();
            }
            if (_filter2 != null)
            {
                historyOutput.Filter2 = _filter2.CreateBase();
            }
            return historyOutput;
        }

        /// <summary>
        /// Returns a new output that holds only the subclass's own settings; CreateBase sets the
        /// region and filters on it afterwards.
        /// </summary>
        protected abstract CaeResults.ResultHistoryOutput CreateHistoryOutput();

        /// <summary>
        /// Only consulted when the region is a SelectionAPI; drafts without a region can return
        /// null.
        /// </summary>
        protected abstract string GetRequiredTarget();

        public override string ToString()
        {
            return "HistoryOutputDraft(name=" + StringListAPI.ToDisplayString(_name) + ")";
        }
    }
}
