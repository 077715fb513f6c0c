/*
 * Maps the scripting side's view names and selections onto the Controller. A view name becomes a
 * ViewGeometryModelResults value and from that a mesh. Selection ids are resolved by the
 * Controller, with CaeException turned into PythonAPIException. Highlighting goes through the main
 * form when one exists.
 */
using APIs.Python;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Python
{
    // Connects the selections of the pmx scripting facade to the views and the meshes of the Controller
    internal class ControllerPythonSelectionGateway : IPythonSelectionGateway
    {
        private readonly Controller _controller;

        public ControllerPythonSelectionGateway(Controller controller)
        {
            _controller = controller;
        }

        // The view ids are those of ViewGeometryModelResults: 'geometry', 'femodel' and 'results'
        public int GetViewId(string view)
        {
            // The match is exact and case-sensitive. Any other string, null included, falls
            // through to the exception.
            if (view == "geometry") return (int)ViewGeometryModelResults.Geometry;
            if (view == "femodel") return (int)ViewGeometryModelResults.Model;
            if (view == "results") return (int)ViewGeometryModelResults.Results;
            throw new PythonAPIException("The view '" + view + "' is not known; the views are 'geometry', 'femodel' and 'results'.");
        }
        public FeMesh GetMesh(string view)
        {
            // An unknown view name throws from GetViewId before the Controller is asked.
            return _controller.GetViewMesh((ViewGeometryModelResults)GetViewId(view));
        }
        public int[] ResolveSelectionIds(Selection selection)
        {
            try
            {
                return _controller.ResolveSelectionItemIds(selection);
            }
            catch (CaeException ex)
            {
                throw new PythonAPIException(ex.Message);
            }
        }
        public void Highlight(Selection selection)
        {
            // With no form, the ?. skips the call, so highlighting does nothing.
            _controller.Form?.InvokeIfRequired(() => _controller.HighlightSelection(selection));
        }
        public void ClearHighlight()
        {
            _controller.Form?.InvokeIfRequired(() => _controller.Form.Clear3DSelection());
        }
    }
}
