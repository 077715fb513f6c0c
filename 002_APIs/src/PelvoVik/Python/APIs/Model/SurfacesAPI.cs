/*
 * Python-facing surface collection, in which add and replace each come in a selection form and a
 * node set form. Every method converts its Python arguments to text or a selection object and
 * leaves surface type parsing, name checks and internal refusals to the surface service. It then
 * returns the wrapper found by the resulting name. The protected overrides supply names, items and
 * wrappers to the base collection and forward its duplicate, remove and rename to the same
 * service.
 */
using System;
using System.Linq;
using CaeMesh;
using CaeGlobals;

namespace APIs.Python.Model
{
    /// <summary>
    /// Exposes model.surfaces: adding and replacing surfaces from a selection or a node set using
    /// command history. Duplicate, remove and rename are shared across the item collections.
    /// </summary>
    public class SurfacesAPI : ModelItemsAPI<FeSurface, SurfaceAPI>
    {
        private readonly SurfaceService _service;

        internal SurfacesAPI(SurfaceService service) : base("surface")
        {
            _service = service;
        }

        [PythonAPI("Creates a surface from a selection and adds it to the model using command history. " +
            "The surface_type is Element, a surface of element faces, or Node, a surface of the nodes " +
            "on those faces; it is Element when not given. A load acts on an Element surface only.",
            Arguments = "name: str, selection: Selection, surface_type: str = None",
            Returns = "Surface")]
        public SurfaceAPI add(object name, object selection, object surface_type = null)
        {
            // name and selection are converted with the flag false, and surface_type with true to
            // match its null default. A null surface_type becomes Element in the service.
            string surfaceName = PythonValueConverter.ToText(name, nameof(name), false);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(
                selection, nameof(selection), false);
            string surfaceType = PythonValueConverter.ToText(surface_type, nameof(surface_type), true);
            _service.Add(surfaceName, selectionAPI, surfaceType);
            // The lookup runs after the service call, by the name that was just given.
            return this[surfaceName];
        }

        [PythonAPI("Creates a surface from an existing node set using command history. The surface_type " +
            "is taken as add takes it. An internal node set, which the dialog does not list, is refused.",
            Arguments = "name: str, node_set_name: str, surface_type: str = None",
            Returns = "Surface")]
        public SurfaceAPI add_from_node_set(object name, object node_set_name, object surface_type = null)
        {
            string surfaceName = PythonValueConverter.ToText(name, nameof(name), false);
            // node_set_name is converted with false here but with true in replace_from_node_set,
            // where leaving it out lets the service reuse the surface's own node set.
            string nodeSetName = PythonValueConverter.ToText(node_set_name, nameof(node_set_name), false);
            string surfaceType = PythonValueConverter.ToText(surface_type, nameof(surface_type), true);
            _service.AddFromNodeSet(surfaceName, nodeSetName, surfaceType);
            return this[surfaceName];
        }

        [PythonAPI("Replaces an existing surface using command history. A value that is not given is " +
            "kept, the surface_type included.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, " +
                        "surface_type: str = None",
            Returns = "Surface")]
        public SurfaceAPI replace(object old_name, object name = null, object selection = null,
            object surface_type = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, nameof(old_name), false);
            string newName = PythonValueConverter.ToText(name, nameof(name), true);
            // selection may be None. The service then reuses the surface's own selection, which it
            // allows only for a surface created from a selection.
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(
                selection, nameof(selection), true);
            // A null surface_type keeps the current type here, not Element as it would in add.
            string surfaceType = PythonValueConverter.ToText(surface_type, nameof(surface_type), true);
            _service.Replace(oldName, newName, selectionAPI, surfaceType);
            // Looked up by old_name when no new name is given, since the surface then keeps that
            // name.
            return this[newName == null ? oldName : newName];
        }

        [PythonAPI("Replaces an existing surface from a node set using command history. A value that is " +
            "not given is kept, the surface_type included. A node set a rename or a remove took away is " +
            "kept when it is not given or is given by the name the surface holds, and the surface stays " +
            "invalid.",
            Arguments = "old_name: str, name: str = None, node_set_name: str = None, " +
                        "surface_type: str = None",
            Returns = "Surface")]
        public SurfaceAPI replace_from_node_set(object old_name, object name = null,
            object node_set_name = null, object surface_type = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, nameof(old_name), false);
            string newName = PythonValueConverter.ToText(name, nameof(name), true);
            // A null node_set_name asks the service to reuse the node set the surface was created
            // from, and it fails if there is none.
            string nodeSetName = PythonValueConverter.ToText(node_set_name, nameof(node_set_name), true);
            string surfaceType = PythonValueConverter.ToText(surface_type, nameof(surface_type), true);
            _service.ReplaceFromNodeSet(oldName, newName, nodeSetName, surfaceType);
            return this[newName == null ? oldName : newName];
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override FeSurface GetItem(string name)
        {
            return _service.GetSurface(name);
        }

        protected override SurfaceAPI CreateItemAPI(string name)
        {
            // Only the name and the service are passed, and the wrapper resolves the surface again
            // on every access.
            return new SurfaceAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            // The internal check for the whole batch runs in the service before anything is
            // changed.
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(FeSurface item, string newName)
        {
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            string[] names = GetItemNames();
            // One GetItemNames call serves both the count and the names, so the two always agree.
            return "Surfaces(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
