/*
 * Chooses which mesh a Python call works on. The results view is answered from a result, either
 * named or the current one, through ResultResolver. Every other view name is passed to the
 * selection gateway, which may be absent in some contexts.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;

namespace APIs.Python
{
    // Resolves a mesh for a view.
    internal class MeshResolver : IMeshResolver
    {
        private readonly ResultResolver _resultResolver;
        private readonly IPythonSelectionGateway _selectionGateway;

        public MeshResolver(ResultResolver resultResolver, IPythonSelectionGateway selectionGateway)
        {
            _resultResolver = resultResolver;
            _selectionGateway = selectionGateway;
        }

        /// <summary>
        /// The view name is compared exactly, so only the lower-case "results" takes the result
        /// path.
        /// </summary>
        public FeMesh GetMesh(string view, string resultName)
        {
            if (view == "results")
                return GetResultMesh(resultName);

            // Without a gateway, every view other than results fails with an error that names the
            // view.
            if (_selectionGateway == null)
                throw new PythonAPIException($"The '{view}' view is not available in this Python API context.");

            return _selectionGateway.GetMesh(view);
        }

        private FeMesh GetResultMesh(string resultName)
        {
            // A given name is used as is. Without one, the current result name is asked for, and a
            // null answer means nothing is selected.
            var resolvedResultName = resultName ?? _resultResolver.GetCurrentResultName();
            if (resolvedResultName == null)
                throw new PythonAPIException("No current result is selected.");

            var results = _resultResolver.ResolveResult(resolvedResultName);
            // After resolving, an implicit request is refused again if the resolved name is not
            // the current result, so a mesh is returned for an unnamed request only when it
            // belongs to the current result.
            if (resultName == null && !_resultResolver.IsCurrentResult(resolvedResultName))
                throw new PythonAPIException("No current result is selected.");
            return results.Mesh;
        }
    }
}
