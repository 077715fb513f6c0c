/*
 * Python-facing reference point collection. Its add and replace methods each come in three forms:
 * by coordinates, by selected mesh points and by a named region. Each method converts only the
 * names, mode, region type and selection it needs from Python values. It passes the coordinates,
 * name visibility, colour and node ids on to the reference point service unconverted, then returns
 * the wrapper looked up by the resulting name. Hide and show resolve one or many names through the
 * base collection before calling the service.
 */
using System;
using System.Linq;
using CaeMesh;
using CaeGlobals;

namespace APIs.Python.Model
{
    // Exposes model.reference_points: adding, replacing, hiding and showing reference points using
    // command history. Duplicate, remove and rename are shared across the item collections.
    //
    // Maintenance: The example for the PythonAPI is kept in sync with add.
    public class ReferencePointsAPI : ModelItemsAPI<FeReferencePoint, ReferencePointAPI>
    {
        /// <summary>
        /// Help text on how name visibility and colour default; it is joined into the description
        /// of add only.
        /// </summary>
        private const string DisplayNote =
            "The name visibility and the symbol colour are part of the stored definition and keep their " +
            "defaults when they are not given.";

        /// <summary>
        /// Help text on the fixed node ids, also joined only into add's description. The other add
        /// and replace methods list node_id and rotation_node_id in Arguments without this note.
        /// </summary>
        private const string NodeIdsNote =
            "node_id and rotation_node_id are the fixed ids of the reference and the rotation node " +
            "written to the input file, which user keywords can refer to; the ones not given are the " +
            "next free ids above the mesh and the other reference points, and a replace keeps them.";

        private readonly ReferencePointService _service;

        internal ReferencePointsAPI(ReferencePointService service) : base("reference point")
        {
            _service = service;
        }

        /// <summary>
        /// The description is built by concatenating const strings, which keeps the attribute
        /// argument a compile-time constant as C# requires.
        /// </summary>
        [PythonAPI(
            "Creates a reference point at the given coordinates using command history. " +
            DisplayNote + " " + NodeIdsNote,
            Arguments = "name: str, coordinates: list[float], name_visible: bool = None, " +
                        "color: list[int] or str = None, node_id: int = None, " +
                        "rotation_node_id: int = None",
            Returns = "ReferencePoint",
            Example = "pmx.model.reference_points.add('RP-1', [0, 0, 100])")]
        public ReferencePointAPI add(object name, object coordinates, object name_visible = null,
            object color = null, object node_id = null, object rotation_node_id = null)
        {
            string referencePointName = PythonValueConverter.ToText(name, nameof(name), false);
            // Only the name is converted here, because it is also needed for the lookup that
            // follows. coordinates, name_visible, color and both node ids reach the service as the
            // raw Python objects.
            _service.Add(referencePointName, coordinates, name_visible, color, node_id,
                rotation_node_id);
            return this[referencePointName];
        }

        [PythonAPI(
            "Creates a reference point from selected mesh points using command history. " +
            "The mode is OnPoint, BetweenTwoPoints or CircleCenter, " +
            "needing 1, 2 or 3 selected points. The coordinates are computed by the model.",
            Arguments = "name: str, created_from: str, selection: Selection, " +
                        "name_visible: bool = None, color: list[int] or str = None, " +
                        "node_id: int = None, rotation_node_id: int = None",
            Returns = "ReferencePoint",
            Example = "pmx.model.reference_points.add_from_selection('RP-1', 'CircleCenter', selection)")]
        public ReferencePointAPI add_from_selection(object name, object created_from, object selection,
            object name_visible = null, object color = null, object node_id = null,
            object rotation_node_id = null)
        {
            // The mode text and the selection are converted with the flag false, as in add. The
            // visibility, colour and node id arguments pass through unconverted for the service to
            // interpret.
            string referencePointName = PythonValueConverter.ToText(name, nameof(name), false);
            string createdFrom = PythonValueConverter.ToText(created_from, nameof(created_from), false);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(
                selection, nameof(selection), false);
            _service.AddFromSelection(referencePointName, createdFrom, selectionAPI, name_visible,
                color, node_id, rotation_node_id);
            return this[referencePointName];
        }

        [PythonAPI(
            "Creates a reference point from a named region using command history. " +
            "The mode is CenterOfGravity or BoundingBoxCenter, and the region type is NodeSetName or " +
            "SurfaceName, which is what the dialog offers. An internal node set or surface, which the " +
            "dialog does not list, is refused.",
            Arguments = "name: str, created_from: str, region_type: str, region_name: str, " +
                        "name_visible: bool = None, color: list[int] or str = None, " +
                        "node_id: int = None, rotation_node_id: int = None",
            Returns = "ReferencePoint")]
        public ReferencePointAPI add_from_region(object name, object created_from, object region_type,
            object region_name, object name_visible = null, object color = null, object node_id = null,
            object rotation_node_id = null)
        {
            // All four strings are converted with the flag false. Whether the mode and region type
            // are valid, and whether the region is internal, is not checked here; the strings go
            // to the service as given.
            string referencePointName = PythonValueConverter.ToText(name, nameof(name), false);
            string createdFrom = PythonValueConverter.ToText(created_from, nameof(created_from), false);
            string regionType = PythonValueConverter.ToText(region_type, nameof(region_type), false);
            string regionName = PythonValueConverter.ToText(region_name, nameof(region_name), false);
            _service.AddFromRegion(referencePointName, createdFrom, regionType, regionName, name_visible,
                color, node_id, rotation_node_id);
            return this[referencePointName];
        }

        [PythonAPI(
            "Replaces an existing reference point using command history. " +
            "The coordinates that are not given are kept, and giving them turns the point back into a " +
            "coordinate point.",
            Arguments = "old_name: str, name: str = None, coordinates: list[float] = None, " +
                        "name_visible: bool = None, color: list[int] or str = None, " +
                        "node_id: int = None, rotation_node_id: int = None",
            Returns = "ReferencePoint")]
        public ReferencePointAPI replace(object old_name, object name = null, object coordinates = null,
            object name_visible = null, object color = null, object node_id = null,
            object rotation_node_id = null)
        {
            // Only old_name and name are converted. coordinates defaults to null and is handed to
            // the service as it is, together with the other optional values.
            string oldName = PythonValueConverter.ToText(old_name, nameof(old_name), false);
            string newName = PythonValueConverter.ToText(name, nameof(name), true);
            _service.Replace(oldName, newName, coordinates, name_visible, color, node_id,
                rotation_node_id);
            // The returned wrapper follows a rename; with no new name it is looked up by old_name.
            return this[newName == null ? oldName : newName];
        }

        [PythonAPI(
            "Replaces a reference point by mesh points selected the way add_from_selection does.",
            Arguments = "old_name: str, name: str = None, created_from: str = None, " +
                        "selection: Selection = None, name_visible: bool = None, " +
                        "color: list[int] or str = None, node_id: int = None, " +
                        "rotation_node_id: int = None",
            Returns = "ReferencePoint")]
        public ReferencePointAPI replace_from_selection(object old_name, object name = null,
            object created_from = null, object selection = null, object name_visible = null,
            object color = null, object node_id = null, object rotation_node_id = null)
        {
            // Unlike add_from_selection, name, created_from and selection are converted with the
            // flag true here, since each of them defaults to null in this method.
            string oldName = PythonValueConverter.ToText(old_name, nameof(old_name), false);
            string newName = PythonValueConverter.ToText(name, nameof(name), true);
            string createdFrom = PythonValueConverter.ToText(created_from, nameof(created_from), true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(
                selection, nameof(selection), true);
            _service.ReplaceFromSelection(oldName, newName, createdFrom, selectionAPI, name_visible,
                color, node_id, rotation_node_id);
            return this[newName == null ? oldName : newName];
        }

        [PythonAPI(
            "Replaces a reference point by a named region the way add_from_region does. A region a " +
            "rename or a remove took away is kept when it is not given or is given by the type and the " +
            "name the point holds, and the point stays invalid.",
            Arguments = "old_name: str, name: str = None, created_from: str = None, " +
                        "region_type: str = None, region_name: str = None, " +
                        "name_visible: bool = None, color: list[int] or str = None, " +
                        "node_id: int = None, rotation_node_id: int = None",
            Returns = "ReferencePoint")]
        public ReferencePointAPI replace_from_region(object old_name, object name = null,
            object created_from = null, object region_type = null, object region_name = null,
            object name_visible = null, object color = null, object node_id = null,
            object rotation_node_id = null)
        {
            // old_name stays converted with false, while every other text, the region type and
            // region name included, uses true because each defaults to null here.
            string oldName = PythonValueConverter.ToText(old_name, nameof(old_name), false);
            string newName = PythonValueConverter.ToText(name, nameof(name), true);
            string createdFrom = PythonValueConverter.ToText(created_from, nameof(created_from), true);
            string regionType = PythonValueConverter.ToText(region_type, nameof(region_type), true);
            string regionName = PythonValueConverter.ToText(region_name, nameof(region_name), true);
            _service.ReplaceFromRegion(oldName, newName, createdFrom, regionType, regionName,
                name_visible, color, node_id, rotation_node_id);
            return this[newName == null ? oldName : newName];
        }

        [PythonAPI(
            "Hides the named reference points using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void hide(object names)
        {
            // ResolveNames accepts either one name or a list and is given the argument name for
            // its messages. The resolved names then go to the service in one call.
            _service.Hide(ResolveNames(names, nameof(names)));
        }

        [PythonAPI(
            "Shows the named reference points using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void show(object names)
        {
            // Mirrors hide; the two differ only in which service method receives the resolved
            // names.
            _service.Show(ResolveNames(names, nameof(names)));
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override FeReferencePoint GetItem(string name)
        {
            return _service.GetReferencePoint(name);
        }

        protected override ReferencePointAPI CreateItemAPI(string name)
        {
            // Only the name and the service are passed to the wrapper, not the FeReferencePoint
            // itself.
            return new ReferencePointAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            // Duplicate, remove and rename are forwarded unchanged; any checks on them happen in
            // the service.
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(FeReferencePoint item, string newName)
        {
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            string[] names = GetItemNames();
            // Count and names come from one GetItemNames call, so they always agree within the
            // returned string.
            return "ReferencePoints(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
