using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python
{
    /// <summary>
    /// Centralizes the remaining GUI level logic of the Python API. The command
    /// classes only parse the command arguments and call it, so the same logic can
    /// be used by the version specific API implementations.
    /// </summary>
    public interface IPythonSelectionGateway
    {
        int GetViewId(string view);

        /// <summary>
        /// Takes only the view, while the internal IMeshResolver also takes a result name.
        /// </summary>
        FeMesh GetMesh(string view);

        /// <summary>
        /// Resolves a selection for its validation without running the ending.
        /// </summary>
        int[] ResolveSelectionIds(Selection selection);

        void Highlight(Selection selection);

        /// <summary>
        /// Takes no argument, so it clears whatever is highlighted.
        /// </summary>
        void ClearHighlight();
    }
}
