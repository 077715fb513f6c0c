/*
 * Pairs a built Selection with the integer IDs resolved from it; both are set only in the
 * constructor.
 */
using CaeGlobals;

namespace APIs.Python {
    internal class SelectionCompilation {
        public Selection Selection { get; private set; }

        public int[] Ids { get; private set; }

        public SelectionCompilation(Selection selection, int[] ids) {
            Selection = selection;
            Ids = ids;
        }
    }
}
