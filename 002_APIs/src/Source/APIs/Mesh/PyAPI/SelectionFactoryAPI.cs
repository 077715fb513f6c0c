/*
 * Python entry point for showing selections. highlight converts its argument to a SelectionAPI and
 * passes it to the shared SelectionService, and clear_highlight asks the service to drop the
 * interactive selection. ToString returns fixed text naming the three views.
 */
using APIs.Python.Model;
using CaeGlobals;
using Python.Runtime;

namespace APIs.Python {
    public class SelectionFactoryAPI : BaseAPI {
        private readonly SelectionService _service;

        internal SelectionFactoryAPI(SelectionService service) {
            _service = service;
        }

        [PythonAPI("Highlights a Python selection in its stored view. This replaces the current interactive selection.", Arguments = "selection: Selection", Returns = "None")]
        public void highlight(object selection) {
            // None is refused here, before the service is called.
            SelectionAPI selectionApi = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", allowNone: false);
            _service.Highlight(selectionApi);
        }

        [PythonAPI("Clears the current interactive selection and its highlight.", Returns = "None")]
        public void clear_highlight() {
            _service.ClearHighlight();
        }

        public override string ToString() {
            return "SelectionFactory(views=['geometry', 'femodel', 'results'])";
        }
    }
}
