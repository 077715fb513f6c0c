/*
 * Builds a Python selection for one view and one target type. Every add_* call, invert and add_all
 * converts the simple text arguments, hands the object itself and the raw remaining arguments to
 * the shared SelectionService, and returns this object so that calls can chain. The object stores
 * only an ordered list of SelectionItemAPI steps, added through AddItem, and a Selection that
 * serves as the option template. Resolution for get_ids and preview happens in the service, which
 * reads GetItems and CreateSelection. configure works on a copy of the options and swaps it in
 * only after every argument has converted, so a bad argument leaves the options unchanged.
 */
using CaeGlobals;
using Python.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python {
    public class SelectionAPI : BaseAPI {
        /// <summary>
        /// Shared service that converts raw arguments into items and resolves selections.
        /// </summary>
        private readonly SelectionService _service;
        private readonly string _view;
        private readonly string _target;
        /// <summary>
        /// Steps kept in the order they were added; GetItems and DeepCopy preserve that order.
        /// </summary>
        private readonly List<SelectionItemAPI> _items;
        /// <summary>
        /// Not readonly, because configure replaces the whole object rather than editing it in
        /// place.
        /// </summary>
        private Selection _options;

        [PythonAPI("The selection view. Possible values are 'geometry', 'femodel', and 'results'.", Returns = "str")]
        public string view { get { return _view; } }

        [PythonAPI("The selected target item type.", Returns = "str")]
        public string target { get { return _target; } }

        /// <summary>
        /// Sums the Count of each item. Picks, inverts and select-alls count 1 each, so this counts
        /// recorded IDs and steps, not resolved entities. Example: ids [4, 5, 6] plus one pick give
        /// 4.
        /// </summary>
        [PythonAPI("The number of source IDs in the selection.", Returns = "int")]
        public int count { get { return _items.Sum(item => item.Count); } }

        internal SelectionAPI(SelectionService service, string view, string target) {
            _service = service;
            _view = view;
            _target = target;
            _items = new List<SelectionItemAPI>();
            _options = new Selection();
        }

        [PythonAPI("Adds IDs to the selection. Edges and surfaces use dict[part_id, list[item_id]], an item ID counting from 1 on its part; nodes, elements, vertices, parts, geometry, and element_faces use list[int]. The 'geometry' source takes recorded geometry IDs unchanged; one naming a part that does not exist, no geometry type, or an item its part does not have is refused naming 'ids' when the selection is used. The 'element_faces' source takes the element face IDs a 'surfaces' selection resolves to.", Arguments = "source: str, ids: list[int] or dict[int, list[int]], operation: str = None, geometry_select_mode: str = 'SelectId'", Returns = "Selection")]
        public SelectionAPI add_by_ids(object source, object ids,
            object operation = null, object geometry_select_mode = null) {
            // The source is required and the operation may be None. The geometry mode falls back
            // to "SelectId" when it is not given.
            string sourceName = PythonValueConverter.ToText(source, "source", allowNone: false);
            string operationName = PythonValueConverter.ToText(operation, "operation", allowNone: true);
            string modeName = PythonValueConverter.ToTextOrDefault(geometry_select_mode, "SelectId",
                "geometry_select_mode");
            // The ids are passed unconverted; the service checks whether they form a list or a
            // part dictionary.
            _service.AddByIds(this, sourceName, ids, operationName, modeName);
            return this;
        }

        [PythonAPI("Adds a pick to the selection. The point is a location in space, and the application selects what lies under it, the same way a mouse pick does. Possible select_by values are Node, Element, Edge, Surface, EdgeAngle, SurfaceAngle, Part, Geometry, GeometryVertex, GeometryEdge, GeometrySurface, GeometryEdgeAngle, GeometrySurfaceAngle and GeometryPart. The angle_deg applies to the angle based modes. The nearest entity is picked, so a point that does not lie on the model still resolves. A point pick given one part in part_ids stays on that part, and takes only its faces and elements where it shares nodes with another part. A results pick names a point of the undeformed, unexploded geometry. A pick without a precision keeps the one of the view it is first resolved in.", Arguments = "point: list[float], select_by: str, angle_deg: float = None, direction: list[float] = None, part_ids: list[int] = None, completely_inside: bool = False, operation: str = None, precision: float = None, part_offsets: list[list[float]] = None", Returns = "Selection", Example = "selection.add_by_pick([0.5, 0.5, 1.0], 'Surface')")]
        public SelectionAPI add_by_pick(object point, object select_by, object angle_deg = null,
            object direction = null, object part_ids = null, object completely_inside = null,
            object operation = null, object precision = null, object part_offsets = null) {
            // Only select_by and operation are converted here. The point, angle, direction, parts,
            // flags, precision and offsets go to the service as raw values.
            string selectByName = PythonValueConverter.ToText(select_by, "select_by", allowNone: false);
            string operationName = PythonValueConverter.ToText(operation, "operation", allowNone: true);
            _service.AddByPick(this, point, selectByName, angle_deg, direction, part_ids, completely_inside,
                operationName, precision, part_offsets);
            return this;
        }

        [PythonAPI("Adds an area pick to the selection. The planes bound the volume that is selected, every row being [ox, oy, oz, nx, ny, nz] of one plane, and a normal points out of the volume. It is what a rubber band records, whose planes are the frustum it swept. A 'results' area pick is resolved on the display when the item it defines is added and kept as the IDs it selected there.", Arguments = "planes: list[list[float]], select_by: str, angle_deg: float = None, part_ids: list[int] = None, completely_inside: bool = False, operation: str = None, part_offsets: list[list[float]] = None", Returns = "Selection")]
        public SelectionAPI add_by_area(object planes, object select_by, object angle_deg = null,
            object part_ids = null, object completely_inside = null, object operation = null,
            object part_offsets = null) {
            // Same conversion as add_by_pick; the planes go to the service unconverted.
            string selectByName = PythonValueConverter.ToText(select_by, "select_by", allowNone: false);
            string operationName = PythonValueConverter.ToText(operation, "operation", allowNone: true);
            _service.AddByArea(this, planes, selectByName, angle_deg, part_ids, completely_inside, operationName,
                part_offsets);
            return this;
        }

        [PythonAPI("Adds an axis aligned box to the selection, which is the six plane form of add_by_area. The box is given by its two opposite corners. A 'results' box is resolved on the display when the item it defines is added and kept as the IDs it selected there.", Arguments = "corner1: list[float], corner2: list[float], select_by: str, part_ids: list[int] = None, completely_inside: bool = False, operation: str = None, part_offsets: list[list[float]] = None", Returns = "Selection", Example = "selection.add_by_box([0, 0, 0.9], [1, 1, 1.1], 'Node', operation='Subtract')")]
        public SelectionAPI add_by_box(object corner1, object corner2, object select_by,
            object part_ids = null, object completely_inside = null, object operation = null,
            object part_offsets = null) {
            string selectByName = PythonValueConverter.ToText(select_by, "select_by", allowNone: false);
            string operationName = PythonValueConverter.ToText(operation, "operation", allowNone: true);
            // The service receives the two corners, which the add_by_box description calls the
            // six-plane form of add_by_area.
            _service.AddByBox(this, corner1, corner2, selectByName, part_ids, completely_inside, operationName,
                part_offsets);
            return this;
        }

        [PythonAPI("Inverts what the selection has selected so far. Everything of the target type on the active parts, hidden parts included, that is not selected becomes selected, and the other way round.", Returns = "Selection")]
        public SelectionAPI invert() {
            // Appends an invert step through the service; it counts as one item.
            _service.AddInvert(this);
            return this;
        }

        [PythonAPI("Adds every node, element or surface of the active parts, hidden parts included. Operation is None, Add, Subtract or Intersect.", Arguments = "operation: str = 'Add'", Returns = "Selection")]
        public SelectionAPI add_all(object operation = null) {
            // Unlike the add_by_* methods, a missing operation becomes "Add" rather than None.
            string operationName = PythonValueConverter.ToTextOrDefault(operation, "Add", "operation");
            _service.AddAll(this, operationName);
            return this;
        }

        [PythonAPI("Resolves this selection against the current mesh without creating a model item.", Returns = "IntList")]
        public IntListAPI get_ids() {
            // Resolves through the service without adding an item to this selection.
            return new IntListAPI(_service.ResolveIds(this));
        }

        [PythonAPI("Resolves this selection and reports what it found - the count, the IDs, the parts, the bounding box and the centroid - without creating a model item and without recording anything. A count of zero and a centroid in the wrong place are how a wrong pick is caught before it becomes a boundary condition.", Returns = "SelectionPreview", Example = "pmx.create.selection_by_pick('femodel', 'nodes', [0, 0, 1], 'Surface').preview()")]
        public SelectionPreviewAPI preview() {
            return _service.Preview(this);
        }

        [PythonAPI("Returns the source item types used by this selection.", Returns = "StringList")]
        public StringListAPI get_sources() {
            // Each source name appears once, however many items use it.
            return new StringListAPI(_items.Select(item => item.Source).Distinct().ToArray());
        }

        [PythonAPI("Sets the persisted selection-construction options the application applies to every pick and ID item of this selection, in the order they were added, as it applies them to the clicks of a dialog, and returns the selection. An item a limit refuses is left out of the selection and of the item it creates. max_geometry_ids and max_item_ids cap the number of geometry ids and of target items the selection holds: an item that would exceed the cap is dropped, a cap of 1 makes each item replace the previous one, and -1, the default of a new selection, means unlimited. limit_to keeps every pick on the parts of the first one: None (the default) takes any part, FirstPart only the first part, FirstGeometryType only parts of its part type, such as solid or shell, and FirstMesherType only parts meshed by its mesher. shell_edges_only limits a pick to shell edge faces and enable_shell_edge_faces lets a pick take them; both are off by default. A value that is not given keeps the current option.", Arguments = "max_geometry_ids: int = None, max_item_ids: int = None, limit_to: str = None, shell_edges_only: bool = None, enable_shell_edge_faces: bool = None", Returns = "Selection")]
        public SelectionAPI configure(object max_geometry_ids = null, object max_item_ids = null,
            object limit_to = null, object shell_edges_only = null, object enable_shell_edge_faces = null) {
            // limit_to is converted before the copy, so a wrong type fails before any option work.
            string limitTo = PythonValueConverter.ToText(limit_to, "limit_to", allowNone: true);
            // All edits go to this copy. _options is replaced only at the end, so an exception in
            // any later conversion leaves the stored options as they were.
            Selection options = _options.DeepCopy(false, false);
            if (max_geometry_ids != null) {
                options.MaxNumberOfGeometryIds = ToLimit(max_geometry_ids, "max_geometry_ids");
            }
            if (max_item_ids != null) {
                options.MaxNumberOfItemIds = ToLimit(max_item_ids, "max_item_ids");
            }
            if (limitTo != null) {
                SelectionLimitToEnum limit =
                    PythonValueConverter.ToEnum<SelectionLimitToEnum>(limitTo, "limit_to");
                // At most one of the three flags ends up true. Any other parsed value clears all
                // three, which get_options reports as "None".
                options.LimitSelectionToFirstPart = limit == SelectionLimitToEnum.FirstPart;
                options.LimitSelectionToFirstGeometryType = limit == SelectionLimitToEnum.FirstGeometryType;
                options.LimitSelectionToFirstMesherType = limit == SelectionLimitToEnum.FirstMesherType;
            }
            // Python None, the default, keeps the current value; only a given value is converted
            // and stored.
            if (shell_edges_only != null) {
                options.LimitSelectionToShellEdges =
                    PythonValueConverter.ToBool(shell_edges_only, "shell_edges_only");
            }
            if (enable_shell_edge_faces != null) {
                options.EnableShellEdgeFaceSelection =
                    PythonValueConverter.ToBool(enable_shell_edge_faces, "enable_shell_edge_faces");
            }
            _options = options;
            return this;
        }

        [PythonAPI("Returns a copy of the persisted selection-construction options.", Returns = "dict[str, Any]")]
        public Dictionary<string, object> get_options() {
            // Built fresh on each call, so editing the returned dictionary does not change the
            // options. limit_to is derived from the flags with priority FirstPart, then
            // FirstGeometryType, then FirstMesherType.
            return new Dictionary<string, object> {
                { "max_geometry_ids", _options.MaxNumberOfGeometryIds },
                { "max_item_ids", _options.MaxNumberOfItemIds },
                { "limit_to", _options.LimitSelectionToFirstPart ? "FirstPart" :
                    _options.LimitSelectionToFirstGeometryType ? "FirstGeometryType" :
                    _options.LimitSelectionToFirstMesherType ? "FirstMesherType" : "None" },
                { "shell_edges_only", _options.LimitSelectionToShellEdges },
                { "enable_shell_edge_faces", _options.EnableShellEdgeFaceSelection }
            };
        }

        /// <summary>
        /// Accepts -1 or any value of 1 and above. For example, 0 and -2 are refused, while -1 and
        /// 5 pass unchanged.
        /// </summary>
        private static int ToLimit(object value, string name) {
            int limit = PythonValueConverter.ToInt(value, name);
            if (limit != -1 && limit < 1) {
                throw new PythonAPIException("The argument '" + name + "' must be -1 (unlimited) or positive.");
            }
            return limit;
        }

        internal Selection CreateSelection() {
            // Hands out a fresh copy each time, so filling the returned Selection does not alter
            // the stored options.
            return _options.DeepCopy(false, false);
        }

        internal void AddItem(SelectionItemAPI item) {
            _items.Add(item);
        }

        internal SelectionItemAPI[] GetItems() {
            // Returns an array copy, so callers cannot add to or reorder the stored list.
            return _items.ToArray();
        }

        /// <summary>
        /// The copy shares the service and copies the options and each item, so later edits to
        /// either selection do not affect the other.
        /// </summary>
        internal SelectionAPI DeepCopy() {
            SelectionAPI copy = new SelectionAPI(_service, _view, _target);
            copy._options = _options.DeepCopy(false, false);
            foreach (SelectionItemAPI item in _items) {
                copy.AddItem(item.DeepCopy());
            }
            return copy;
        }

        public override string ToString() {
            StringListAPI sources = new StringListAPI(_items.Select(item => item.Source).Distinct().ToArray());
            // The count shown is the item-based count property, not a number of resolved IDs.
            return "Selection(view=" + StringListAPI.ToDisplayString(_view) + ", target=" + StringListAPI.ToDisplayString(_target) +
                ", sources=" + sources.ToString() + ", count=" + count + ")";
        }
    }
}
