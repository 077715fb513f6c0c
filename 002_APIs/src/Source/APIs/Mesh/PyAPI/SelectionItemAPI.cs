/*
 * Immutable record of one step of a Python selection: an ID list, a part-to-item-ID map, a pick, a
 * select-all or an invert. Each constructor fixes the kind and copies the arrays it receives, so
 * later changes to the caller's arrays do not reach the item. DeepCopy rebuilds the same kind
 * through the matching constructor. Source identifies the kind: the given source name for ID
 * items, "pick" or "area" for picks, and "all" or "invert" otherwise.
 */
using CaeGlobals;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python {
    internal class SelectionItemAPI {
        private readonly string _source;
        private readonly int[] _ids;
        private readonly SortedDictionary<int, int[]> _partIdItemIds;
        private readonly SelectionPickAPI _pick;
        private readonly bool _invert;
        private readonly bool _selectAll;
        /// <summary>
        /// Null when no operation was given. The select-all constructor always sets it.
        /// </summary>
        private readonly vtkSelectOperation? _operation;
        /// <summary>
        /// Set only by the two ID constructors; the other kinds leave it at the enum's default
        /// value.
        /// </summary>
        private readonly GeometrySelectModeEnum _geometryMode;

        public string Source { get { return _source; } }

        public int[] Ids { get { return _ids; } }

        public SortedDictionary<int, int[]> PartIdItemIds { get { return _partIdItemIds; } }

        public SelectionPickAPI Pick { get { return _pick; } }

        public bool IsPick { get { return _pick != null; } }

        public bool IsInvert { get { return _invert; } }

        public bool SelectAll { get { return _selectAll; } }

        public vtkSelectOperation? Operation { get { return _operation; } }

        public GeometrySelectModeEnum GeometryMode { get { return _geometryMode; } }

        /// <summary>
        /// Picks, inverts and select-alls count as 1 regardless of how much they resolve to. An ID
        /// list counts its length, and a part map counts the sum of its lists. Example: {1: [3, 4],
        /// 2: [7]} gives 3.
        /// </summary>
        public int Count {
            get {
                if (_pick != null || _invert || _selectAll) {
                    return 1;
                }
                if (_ids != null) {
                    return _ids.Length;
                }
                return _partIdItemIds.Values.Sum(ids => ids.Length);
            }
        }

        public SelectionItemAPI(string source, int[] ids, vtkSelectOperation? operation = null,
            GeometrySelectModeEnum geometryMode = GeometrySelectModeEnum.SelectId) {
            _geometryMode = geometryMode;
            _operation = operation;
            _source = source;
            // Copies the array; a null ids argument throws here.
            _ids = ids.ToArray();
            _partIdItemIds = null;
        }

        public SelectionItemAPI(string source, SortedDictionary<int, int[]> partIdItemIds, vtkSelectOperation? operation = null,
            GeometrySelectModeEnum geometryMode = GeometrySelectModeEnum.SelectId) {
            _geometryMode = geometryMode;
            _operation = operation;
            _source = source;
            _ids = null;
            // Copies each part's array into a new dictionary kept sorted by part ID.
            _partIdItemIds = new SortedDictionary<int, int[]>();
            foreach (KeyValuePair<int, int[]> pair in partIdItemIds) {
                _partIdItemIds.Add(pair.Key, pair.Value.ToArray());
            }
        }

        // A pick, gesture based or positional.
        public SelectionItemAPI(SelectionPickAPI pick, vtkSelectOperation? operation = null) {
            _operation = operation;
            // A pick without a point is an area pick.
            _source = pick.IsArea ? "area" : "pick";
            _ids = null;
            _partIdItemIds = null;
            _pick = pick;
        }

        /// <summary>
        /// The operation is required here, so a select-all item always has one; DeepCopy relies on
        /// this when it reads _operation.Value.
        /// </summary>
        public SelectionItemAPI(vtkSelectOperation operation) {
            _source = "all";
            _selectAll = true;
            _operation = operation;
        }

        public SelectionItemAPI() {
            _source = "invert";
            _ids = null;
            _partIdItemIds = null;
            _invert = true;
        }

        /// <summary>
        /// Checks the kinds in a fixed order and recreates each through its own constructor. The
        /// pick object itself is shared between the original and the copy.
        /// </summary>
        public SelectionItemAPI DeepCopy() {
            if (_invert) {
                return new SelectionItemAPI();
            }
            if (_selectAll) {
                return new SelectionItemAPI(_operation.Value);
            }
            if (_pick != null) {
                return new SelectionItemAPI(_pick, _operation);
            }
            if (_ids != null) {
                // The constructor copies the arrays again, so the two items share no ID arrays.
                return new SelectionItemAPI(_source, _ids, _operation, _geometryMode);
            }
            return new SelectionItemAPI(_source, _partIdItemIds, _operation, _geometryMode);
        }
    }
}
