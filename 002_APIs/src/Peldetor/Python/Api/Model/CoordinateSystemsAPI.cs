/*
 * Exposes the model's coordinate systems to Python scripts. Each command converts its Python
 * arguments to text or SelectionAPI objects, hands them to CoordinateSystemService, and then
 * returns a CoordinateSystemAPI found by the resulting name through the inherited indexer. Point
 * lists and name_visible are passed on unconverted, because the service converts them. The
 * protected overrides give the generic ModelItemsAPI base its names, items, per-item wrappers and
 * the duplicate, remove and rename commands. Each of them forwards to the same service instance
 * that every wrapper receives.
 */
using System;

namespace APIs.Python.Model
{
    /// <summary>
    /// Provides access and commands for model coordinate systems.
    /// </summary>
    public class CoordinateSystemsAPI : ModelItemsAPI<CaeMesh.CoordinateSystem, CoordinateSystemAPI>
    {
        /// <summary>
        /// Shared with each CoordinateSystemAPI this collection creates, so the wrappers resolve
        /// their item through this same service.
        /// </summary>
        private readonly CoordinateSystemService _service;

        /// <summary>
        /// Internal, so only code in this assembly builds the collection and chooses the service it
        /// shares.
        /// </summary>
        internal CoordinateSystemsAPI(CoordinateSystemService service)
            : base("coordinate system")
        {
            _service = service;
        }

        [PythonAPI("Creates a coordinate system from three points using command history. The type is Rectangular or Cylindrical.", Arguments = "name: str, origin: list[float], point_on_x: list[float], point_in_xy: list[float], coordinate_system_type: str = None, name_visible: bool = None", Returns = "CoordinateSystem", Example = "pmx.model.coordinate_systems.add('CS-1', [0,0,0], [1,0,0], [0,1,0])")]
        public CoordinateSystemAPI add(object name, object origin, object point_on_x, object point_in_xy, object coordinate_system_type = null, object name_visible = null)
        {
            // The required name is converted with the flag false, and each optional argument with
            // true. An omitted optional argument therefore reaches the service as null, which the
            // service reads as keeping the default.
            string resolvedName = PythonValueConverter.ToText(name, "name", false);
            string resolvedType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type", true);
            _service.Add(resolvedName, resolvedType, origin, point_on_x, point_in_xy, name_visible);
            // The wrapper is fetched by name after the command has run, so it refers to the item
            // the command just added.
            return this[resolvedName];
        }

        [PythonAPI(
            "Creates a coordinate system whose points come from selected mesh points, using command history. Every mode is OnPoint, BetweenTwoPoints or CircleCenter, needing 1, 2 or 3 selected points, and every mode is given together with its selection. A point may instead be given as coordinates, so that one point is picked and another typed. A point that is not given keeps the default coordinates.",
            Arguments = "name: str, origin_created_from: str = None, origin_selection: Selection = None, point_on_x_created_from: str = None, point_on_x_selection: Selection = None, point_in_xy_created_from: str = None, point_in_xy_selection: Selection = None, origin: list[float] = None, point_on_x: list[float] = None, point_in_xy: list[float] = None, coordinate_system_type: str = None, name_visible: bool = None",
            Returns = "CoordinateSystem",
            Example = "pmx.model.coordinate_systems.add_from_selections('CS-1', 'OnPoint', selection, point_on_x=[1, 0, 0], point_in_xy=[0, 1, 0])")]
        public CoordinateSystemAPI add_from_selections(
            object name,
            object origin_created_from = null,
            object origin_selection = null,
            object point_on_x_created_from = null,
            object point_on_x_selection = null,
            object point_in_xy_created_from = null,
            object point_in_xy_selection = null,
            object origin = null,
            object point_on_x = null,
            object point_in_xy = null,
            object coordinate_system_type = null,
            object name_visible = null)
        {
            // Each selection is converted to a SelectionAPI and may be None. The service checks
            // that a mode comes with its selection and that a point is given by either a selection
            // or coordinates, not both.
            string resolvedName = PythonValueConverter.ToText(name, "name", false);
            string resolvedOriginCreatedFrom = PythonValueConverter.ToText(origin_created_from, "origin_created_from", true);
            SelectionAPI resolvedOriginSelection = PythonValueConverter.ToApiObject<SelectionAPI>(origin_selection, "origin_selection", true);
            string resolvedPointOnXCreatedFrom = PythonValueConverter.ToText(point_on_x_created_from, "point_on_x_created_from", true);
            SelectionAPI resolvedPointOnXSelection = PythonValueConverter.ToApiObject<SelectionAPI>(point_on_x_selection, "point_on_x_selection", true);
            string resolvedPointInXYCreatedFrom = PythonValueConverter.ToText(point_in_xy_created_from, "point_in_xy_created_from", true);
            SelectionAPI resolvedPointInXYSelection = PythonValueConverter.ToApiObject<SelectionAPI>(point_in_xy_selection, "point_in_xy_selection", true);
            string resolvedType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type", true);
            _service.AddFromSelections(
                resolvedName,
                resolvedType,
                resolvedOriginCreatedFrom,
                resolvedOriginSelection,
                resolvedPointOnXCreatedFrom,
                resolvedPointOnXSelection,
                resolvedPointInXYCreatedFrom,
                resolvedPointInXYSelection,
                origin,
                point_on_x,
                point_in_xy,
                name_visible);
            return this[resolvedName];
        }

        [PythonAPI("Replaces an existing coordinate system using command history, keeping every value that is not given.", Arguments = "old_name: str, name: str = None, origin: list[float] = None, point_on_x: list[float] = None, point_in_xy: list[float] = None, coordinate_system_type: str = None, name_visible: bool = None", Returns = "CoordinateSystem")]
        public CoordinateSystemAPI replace(object old_name, object name = null, object origin = null, object point_on_x = null, object point_in_xy = null, object coordinate_system_type = null, object name_visible = null)
        {
            // old_name is required. name is optional, and when it is None the item keeps its
            // current name.
            string resolvedOldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string resolvedName = PythonValueConverter.ToText(name, "name", true);
            string resolvedType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type", true);
            _service.Replace(resolvedOldName, resolvedName, resolvedType, origin, point_on_x, point_in_xy, name_visible);
            // With no new name the item keeps its old one, so the lookup falls back to old_name.
            // For example, replace('CS-1', 'CS-2') returns the wrapper for 'CS-2', and
            // replace('CS-1', origin=[1, 0, 0]) returns the one for 'CS-1'.
            return this[resolvedName ?? resolvedOldName];
        }

        [PythonAPI(
            "Replaces a coordinate system while retaining omitted point definitions. A point is given either by its mode and selection or by its coordinates.",
            Arguments = "old_name: str, name: str = None, origin_created_from: str = None, origin_selection: Selection = None, point_on_x_created_from: str = None, point_on_x_selection: Selection = None, point_in_xy_created_from: str = None, point_in_xy_selection: Selection = None, origin: list[float] = None, point_on_x: list[float] = None, point_in_xy: list[float] = None, coordinate_system_type: str = None, name_visible: bool = None",
            Returns = "CoordinateSystem")]
        public CoordinateSystemAPI replace_from_selections(
            object old_name,
            object name = null,
            object origin_created_from = null,
            object origin_selection = null,
            object point_on_x_created_from = null,
            object point_on_x_selection = null,
            object point_in_xy_created_from = null,
            object point_in_xy_selection = null,
            object origin = null,
            object point_on_x = null,
            object point_in_xy = null,
            object coordinate_system_type = null,
            object name_visible = null)
        {
            // The conversion is the same as in add_from_selections, plus the optional new name. A
            // point given by none of its mode, selection or coordinates keeps the definition the
            // replaced item already has.
            string resolvedOldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string resolvedName = PythonValueConverter.ToText(name, "name", true);
            string resolvedOriginCreatedFrom = PythonValueConverter.ToText(origin_created_from, "origin_created_from", true);
            SelectionAPI resolvedOriginSelection = PythonValueConverter.ToApiObject<SelectionAPI>(origin_selection, "origin_selection", true);
            string resolvedPointOnXCreatedFrom = PythonValueConverter.ToText(point_on_x_created_from, "point_on_x_created_from", true);
            SelectionAPI resolvedPointOnXSelection = PythonValueConverter.ToApiObject<SelectionAPI>(point_on_x_selection, "point_on_x_selection", true);
            string resolvedPointInXYCreatedFrom = PythonValueConverter.ToText(point_in_xy_created_from, "point_in_xy_created_from", true);
            SelectionAPI resolvedPointInXYSelection = PythonValueConverter.ToApiObject<SelectionAPI>(point_in_xy_selection, "point_in_xy_selection", true);
            string resolvedType = PythonValueConverter.ToText(coordinate_system_type, "coordinate_system_type", true);
            _service.ReplaceFromSelections(
                resolvedOldName,
                resolvedName,
                resolvedType,
                resolvedOriginCreatedFrom,
                resolvedOriginSelection,
                resolvedPointOnXCreatedFrom,
                resolvedPointOnXSelection,
                resolvedPointInXYCreatedFrom,
                resolvedPointInXYSelection,
                origin,
                point_on_x,
                point_in_xy,
                name_visible);
            // Falls back to old_name when no new name was given, as in replace.
            return this[resolvedName ?? resolvedOldName];
        }

        [PythonAPI("Hides the named coordinate systems using command history.", Arguments = "names: list[str] or str", Returns = "None")]
        public void hide(object names)
        {
            // ResolveNames comes from the base and takes one name or a list, as the signature
            // allows. It yields the array the service passes to the gateway in a single call.
            _service.Hide(ResolveNames(names, "names"));
        }

        [PythonAPI("Shows the named coordinate systems using command history.", Arguments = "names: list[str] or str", Returns = "None")]
        public void show(object names)
        {
            // Names are handled the same way as in hide.
            _service.Show(ResolveNames(names, "names"));
        }

        /// <summary>
        /// Comes back empty rather than failing when no mesh is loaded.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override CaeMesh.CoordinateSystem GetItem(string name)
        {
            // Returns null rather than throwing when the name is unknown or there is no mesh.
            return _service.GetCoordinateSystem(name);
        }

        protected override CoordinateSystemAPI CreateItemAPI(string name)
        {
            // The wrapper keeps only the name and the service, and it resolves the item on every
            // access. It therefore sees later replacements, but it throws once no item has that
            // name, for example after a rename.
            return new CoordinateSystemAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(CaeMesh.CoordinateSystem item, string newName)
        {
            // The service checks the new name against the existing names before issuing the
            // command, and it accepts the item's own current name.
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            // The names are read once, so the count and the listed names come from the same
            // snapshot.
            string[] names = GetItemNames();
            return "CoordinateSystems(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
