/*
 * Turns selection requests from Python scripts into ordered selection items and then compiles them
 * into one application selection with resolved ids. The Create methods check the view and target
 * names, build a SelectionAPI, and add a first item. The Add methods check their arguments and
 * append further items. Each item is an id list, a point pick, a plane area or box, a select all,
 * or an invert. Compile replays the items in order against the mesh from the resolver. It either
 * computes the ids itself or, for picks, select all, invert and pick limits, asks the selection
 * gateway to resolve them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python
{
    internal class SelectionService
    {
        /// <summary>
        /// Canonical lowercase names. ValidateName matches input against these without regard to
        /// case or surrounding spaces and returns the entry from the array. Later string
        /// comparisons in this class therefore only see these exact spellings.
        /// </summary>
        public static readonly string[] ViewNames = { "geometry", "femodel", "results" };
        public static readonly string[] TargetNames = {
            "nodes", "elements", "surfaces", "edges", "parts", "geometry", "geometry_surfaces" };
        /// <summary>
        /// The targets for which AddAll and AddInvert are accepted. It is a subset of TargetNames.
        /// </summary>
        public static readonly string[] AllTargetNames = { "nodes", "elements", "surfaces" };
        /// <summary>
        /// Allowed id sources for AddByIds. ValidateCombination then limits which of them may feed
        /// each target.
        /// </summary>
        public static readonly string[] SourceNames = {
            "nodes", "elements", "vertices", "edges", "surfaces", "parts", "geometry", "element_faces" };

        /// <summary>
        /// Supplies the mesh of a view, or of a named result, that ids are checked against and
        /// compiled on.
        /// </summary>
        private readonly IMeshResolver _meshResolver;
        /// <summary>
        /// May be null. Then highlighting, view id lookup and application-side resolution throw a
        /// PythonAPIException instead of running.
        /// </summary>
        private readonly IPythonSelectionGateway _selectionGateway;

        public SelectionService(IMeshResolver meshResolver, IPythonSelectionGateway selectionGateway)
        {
            _meshResolver = meshResolver;
            _selectionGateway = selectionGateway;
        }

        public SelectionAPI CreateByIds(string view, string target, string source, object ids,
            string geometrySelectMode = "SelectId")
        {
            // Both names are replaced by their canonical spelling before the SelectionAPI stores
            // them, so a target given as " Nodes " is stored as "nodes".
            view = ValidateView(view);
            target = ValidateTarget(target);
            var selection = new SelectionAPI(this, view, target);
            // The first item gets a null operation. Compile then treats it as None because no node
            // has been compiled before it.
            AddByIds(selection, source, ids, null, geometrySelectMode);
            return selection;
        }

        public SelectionAPI CreateByPick(string view, string target, object point, string selectBy, object angle,
            object direction, object partIds, object completelyInside, object precision = null,
            object partOffsets = null)
        {
            view = ValidateView(view);
            target = ValidateTarget(target);
            var selection = new SelectionAPI(this, view, target);
            AddByPick(selection, point, selectBy, angle, direction, partIds, completelyInside, null,
                precision, partOffsets);
            return selection;
        }

        public void AddByPick(SelectionAPI selection, object point, string selectBy, object angle, object direction,
            object partIds, object completelyInside, string operation = null, object precision = null,
            object partOffsets = null)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            // ValidatePickMode also range-checks the angle, so the conversion of angle a few lines
            // below cannot meet an out-of-range value.
            vtkSelectBy mode = ValidatePickMode(selectBy, angle);
            // The pick point and the optional view direction must each be exactly three finite
            // numbers.
            double[] point3 = ToVector(point, "point");
            double[] direction3 = direction == null ? null : ToVector(direction, "direction");
            int[] ids = partIds == null ? null : PythonIntListConverter.ToIntArray(partIds, "part_ids");
            double angleDeg = angle == null ? 0d : PythonValueConverter.ToFiniteDouble(angle, "angle_deg");
            // A missing completely_inside means false rather than an error.
            bool inside = completelyInside != null && PythonValueConverter.ToBool(completelyInside, "completely_inside");
            // Point picks forward the validated precision, or -1 when none was given. Offsets are
            // checked with pointPick set, which demands exactly one part id.
            selection.AddItem(new SelectionItemAPI(new SelectionPickAPI(point3, direction3, null, mode, angleDeg,
                ids, inside, ValidatePrecision(precision), ToPartOffsets(partOffsets, ids, true)),
                ParseOperation(operation)));
        }

        public SelectionAPI CreateByArea(string view, string target, object planes, string selectBy, object angle,
            object partIds, object completelyInside, object partOffsets = null)
        {
            view = ValidateView(view);
            target = ValidateTarget(target);
            var selection = new SelectionAPI(this, view, target);
            AddByArea(selection, planes, selectBy, angle, partIds, completelyInside, null, partOffsets);
            return selection;
        }

        /// <summary>
        /// Selects what lies inside a convex region bounded by planes. Each plane
        /// is 3 point values and 3 normal direction values. Exactly 6 planes are
        /// required, matching the application's frustum format.
        /// </summary>
        public void AddByArea(SelectionAPI selection, object planes, string selectBy, object angle, object partIds,
            object completelyInside, string operation = null, object partOffsets = null)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            vtkSelectBy mode = ValidatePickMode(selectBy, angle);
            // Each row must have 6 values. Values 0 to 2 are a point on the plane and values 3 to
            // 5 are its normal.
            double[][] table = PythonTableConverter.ToTable(planes, "planes", 6);
            if (table.Length != 6)
            {
                throw new PythonAPIException("The argument 'planes' must contain exactly 6 planes to match the " +
                    "application frustum format.");
            }
            // Every value must be finite. An all-zero normal is rejected because it defines no
            // plane.
            foreach (double[] plane in table)
            {
                foreach (double v in plane)
                {
                    PythonValueConverter.ToFiniteDouble(v, "planes");
                }
                if (plane[3] == 0d && plane[4] == 0d && plane[5] == 0d)
                {
                    throw new PythonAPIException("Plane normals must not be zero.");
                }
            }
            int[] ids = partIds == null ? null : PythonIntListConverter.ToIntArray(partIds, "part_ids");
            double angleDeg = angle == null ? 0d : PythonValueConverter.ToFiniteDouble(angle, "angle_deg");
            bool inside = completelyInside != null && PythonValueConverter.ToBool(completelyInside, "completely_inside");
            // Area items carry no point or direction, and precision is fixed at -1. Offsets are
            // checked without the one-part rule that point picks have.
            selection.AddItem(new SelectionItemAPI(new SelectionPickAPI(null, null, table, mode, angleDeg,
                ids, inside, -1, ToPartOffsets(partOffsets, ids, false)), ParseOperation(operation)));
        }

        /// <summary>
        /// Selects what lies inside an axis aligned box given by two arbitrary
        /// corners, consisting of 6 frustum planes.
        /// </summary>
        public SelectionAPI CreateByBox(string view, string target, object corner1, object corner2, string selectBy,
            object partIds, object completelyInside, object partOffsets)
        {
            // The box is converted to six planes and then validated exactly like any other area.
            // The angle is always null, so angle-based modes are rejected for boxes by
            // ValidatePickMode.
            return CreateByArea(view, target, ToBoxPlanes(corner1, corner2), selectBy, null, partIds,
                completelyInside, partOffsets);
        }

        public void AddByBox(SelectionAPI selection, object corner1, object corner2, string selectBy, object partIds,
            object completelyInside, string operation, object partOffsets)
        {
            AddByArea(selection, ToBoxPlanes(corner1, corner2), selectBy, null, partIds, completelyInside,
                operation, partOffsets);
        }

        /// <summary>
        /// Builds two planes per axis: one at the lower bound with an inward-facing negative
        /// normal, and one at the upper bound with a positive normal. Only the axis component of
        /// each plane point is set, which is enough to place a plane. Example: corners (2,0,3) and
        /// (0,1,0) give an x plane at 0 with normal (-1,0,0) and an x plane at 2 with normal
        /// (1,0,0), then the same for y over 0..1 and z over 0..3.
        /// </summary>
        private static double[][] ToBoxPlanes(object corner1, object corner2)
        {
            double[] c1 = ToVector(corner1, "corner1");
            double[] c2 = ToVector(corner2, "corner2");
            var planes = new double[6][];
            for (int axis = 0; axis < 3; axis++)
            {
                double lower = Math.Min(c1[axis], c2[axis]);
                double upper = Math.Max(c1[axis], c2[axis]);
                // A box that is flat along any axis is refused, because its two planes for that
                // axis would coincide.
                if (upper - lower <= 0)
                {
                    throw new PythonAPIException("The two corners must differ along every axis.");
                }
                var belowLower = new double[6];
                var aboveUpper = new double[6];
                belowLower[axis] = lower;
                belowLower[3 + axis] = -1d;
                aboveUpper[axis] = upper;
                aboveUpper[3 + axis] = 1d;
                // Planes are ordered x-low, x-high, y-low, y-high, z-low, z-high.
                planes[2 * axis] = belowLower;
                planes[2 * axis + 1] = aboveUpper;
            }
            return planes;
        }

        /// <summary>
        /// Adds the complement of the current selection. It cannot be the first
        /// item of a selection, because there would be nothing to invert.
        /// </summary>
        public void AddInvert(SelectionAPI selection)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            // Invert is limited to the nodes, elements and surfaces targets, like select all.
            ValidateAllTarget(selection);
            if (selection.count == 0)
            {
                throw new PythonAPIException("An empty selection cannot be inverted, because there is nothing to " +
                    "invert.");
            }
            // The parameterless item marks an invert. Compile turns it into a SelectionNodeInvert
            // and hands the result to the gateway.
            selection.AddItem(new SelectionItemAPI());
        }

        public SelectionAPI CreateAll(string view, string target)
        {
            view = ValidateView(view);
            target = ValidateTarget(target);
            var selection = new SelectionAPI(this, view, target);
            // The text "None" is passed as an operation name, not as null. ParseOperation
            // therefore parses it instead of returning null, and this first item gets an explicit
            // operation.
            AddAll(selection, "None");
            return selection;
        }

        /// <summary>
        /// Selects all nodes, elements or surfaces. The selection is resolved by
        /// the application.
        /// </summary>
        public void AddAll(SelectionAPI selection, string operation)
        {
            ValidateAllTarget(selection);
            // A null operation becomes Add here rather than staying null. A select all added later
            // therefore joins the existing selection instead of replacing it.
            selection.AddItem(new SelectionItemAPI(ParseOperation(operation) ?? vtkSelectOperation.Add));
        }

        public int[] ResolveIds(SelectionAPI selection)
        {
            FeMesh mesh = ResolveMesh(selection, null);
            // Empty results are allowed here, so a selection that resolves to nothing returns an
            // empty array instead of throwing.
            return Compile(selection, mesh, selection.view, selection.target, true).Ids;
        }

        public SelectionPreviewAPI Preview(SelectionAPI selection)
        {
            FeMesh mesh = ResolveMesh(selection, null);
            // The selection is compiled for its own view and target. The ids found are then
            // widened to node ids, so the bounds and centre are computed over nodes whatever the
            // target is.
            int[] resolvedIds = Compile(selection, mesh, selection.view, selection.target, true).Ids;
            HashSet<int> nodeIds = GetPreviewNodeIds(selection.target, resolvedIds, mesh);
            var boundingBox = new BoundingBox();
            var sum = new double[3];
            int count = 0;
            // Node ids missing from mesh.Nodes are skipped and not counted. The first node found
            // seeds the bounding box and every later one extends it.
            foreach (int id in nodeIds)
            {
                if (mesh.Nodes.TryGetValue(id, out FeNode node))
                {
                    if (count == 0)
                    {
                        boundingBox.IncludeFirstCoor(node.Coor);
                    }
                    else
                    {
                        boundingBox.IncludeCoorFast(node.Coor);
                    }
                    sum[0] += node.X;
                    sum[1] += node.Y;
                    sum[2] += node.Z;
                    count++;
                }
            }
            // With no nodes, bounds and centre are empty arrays. Otherwise bounds are min/max
            // pairs per axis and the centre is the plain average of the node coordinates. Example:
            // nodes at (0,0,0) and (2,4,0) give bounds [0,2,0,4,0,0] and centre (1,2,0).
            double[] bounds = count == 0 ? new double[0] :
                new[] { boundingBox.MinX, boundingBox.MaxX, boundingBox.MinY, boundingBox.MaxY, boundingBox.MinZ,
                    boundingBox.MaxZ };
            double[] center = count == 0 ? new double[0] :
                new[] { sum[0] / count, sum[1] / count, sum[2] / count };
            return new SelectionPreviewAPI(selection.target, resolvedIds, GetPreviewPartNames(nodeIds, mesh),
                bounds, center);
        }

        /// <summary>
        /// Resolves selection ids to node ids, for a bounding box or the mass centre.
        /// </summary>
        private static HashSet<int> GetPreviewNodeIds(string target, int[] ids, FeMesh mesh)
        {
            var nodeIds = new HashSet<int>();
            if (ids == null)
            {
                return nodeIds;
            }
            // Node ids are used as they are. Every other target is expanded id by id, and ids the
            // mesh cannot map add nothing.
            if (target == "nodes")
            {
                nodeIds.UnionWith(ids);
                return nodeIds;
            }
            foreach (int id in ids)
            {
                if (target == "elements")
                {
                    if (mesh.Elements.TryGetValue(id, out FeElement element) && element.NodeIds != null)
                    {
                        nodeIds.UnionWith(element.NodeIds);
                    }
                }
                else if (target == "surfaces")
                {
                    // A surface id is treated as an element face id, and the nodes of that face
                    // are taken.
                    int[] nodes = mesh.GetCellFromFaceId(id, out ElementFaceType _, out FeElement _);
                    if (nodes != null)
                    {
                        nodeIds.UnionWith(nodes);
                    }
                }
                else if (target == "parts")
                {
                    BasePart part = mesh.GetPartFromId(id);
                    if (part != null && part.NodeLabels != null)
                    {
                        nodeIds.UnionWith(part.NodeLabels);
                    }
                }
                else
                {
                    // Edges, geometry and geometry surfaces.
                    nodeIds.UnionWith(mesh.GetNodeIdsFromGeometryId(id));
                }
            }
            return nodeIds;
        }

        /// <summary>
        /// Lists, by their dictionary key, each part whose node labels share at least one node with
        /// the set. The break stops scanning a part after its first match.
        /// </summary>
        private static string[] GetPreviewPartNames(HashSet<int> nodeIds, FeMesh mesh)
        {
            var names = new List<string>();
            if (nodeIds.Count == 0)
            {
                return names.ToArray();
            }
            foreach (KeyValuePair<string, BasePart> pair in mesh.Parts)
            {
                int[] labels = pair.Value.NodeLabels;
                if (labels != null)
                {
                    for (int i = 0; i < labels.Length; i++)
                    {
                        if (nodeIds.Contains(labels[i]))
                        {
                            names.Add(pair.Key);
                            break;
                        }
                    }
                }
            }
            return names.ToArray();
        }

        private static void ValidateAllTarget(SelectionAPI selection)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            // The target is matched against canonical names exactly, which is why every target
            // stored by this class has already passed ValidateName.
            if (Array.IndexOf(AllTargetNames, selection.target) < 0)
            {
                throw new PythonAPIException("Select all and invert support nodes, elements and surfaces only.");
            }
        }

        /// <summary>
        /// Null stays null so that Compile can choose the default operation. Invert is refused
        /// because inverting is its own item kind, added through AddInvert.
        /// </summary>
        private static vtkSelectOperation? ParseOperation(string operation)
        {
            if (operation == null)
            {
                return null;
            }
            var value = PythonValueConverter.ToEnum<vtkSelectOperation>(operation, "operation");
            if (value == vtkSelectOperation.Invert)
            {
                throw new PythonAPIException("Use invert() to invert a selection.");
            }
            return value;
        }

        /// <summary>
        /// A missing precision maps to -1, the same value AddByArea passes. A given precision must
        /// be finite and strictly positive.
        /// </summary>
        private static double ValidatePrecision(object precision)
        {
            if (precision == null)
            {
                return -1;
            }
            double value = PythonValueConverter.ToFiniteDouble(precision, "precision");
            if (value <= 0)
            {
                throw new PythonAPIException("The argument 'precision' must be greater than zero.");
            }
            return value;
        }

        /// <summary>
        /// Validates the part offsets, one [part_id, dx, dy, dz] row per picked
        /// part, and returns the offsets in the order of the part ids.
        /// </summary>
        private static double[][] ToPartOffsets(object offsets, int[] partIds, bool pointPick)
        {
            if (offsets == null)
            {
                return null;
            }
            // Offsets need explicit part ids to match against. A point pick accepts offsets only
            // when it names exactly one part.
            if (partIds == null || (pointPick && partIds.Length != 1))
            {
                throw new PythonAPIException(
                    "Part offsets require explicit part_ids; a point pick requires exactly one part.");
            }
            // Rows have four values. The first is read back as an integer part id and must name a
            // selected part that no earlier row named.
            double[][] rows = PythonTableConverter.ToTable(offsets, "part_offsets", 4);
            var byId = new Dictionary<int, double[]>();
            foreach (double[] row in rows)
            {
                int id = PythonValueConverter.ToInt(row[0], "part_offsets part ID");
                if (!partIds.Contains(id) || byId.ContainsKey(id))
                {
                    throw new PythonAPIException(
                        "Each part_offsets row must name a different selected part ID.");
                }
                var offset = new[] { row[1], row[2], row[3] };
                foreach (double v in offset)
                {
                    PythonValueConverter.ToFiniteDouble(v, "part_offsets");
                }
                byId.Add(id, offset);
            }
            // Each selected part needs exactly one row. Because duplicates were already rejected,
            // a matching count means every part id is covered.
            if (byId.Count != partIds.Length)
            {
                throw new PythonAPIException(
                    "Provide one [part_id, dx, dy, dz] row for every selected part.");
            }
            // Rows are reordered to follow partIds. Example: part_ids [4, 2] with rows for 2 then
            // 4 yield the offsets of 4 first, then those of 2.
            return partIds.Select(id => byId[id]).ToArray();
        }

        private static vtkSelectBy ValidatePickMode(string selectBy, object angle)
        {
            var mode = PythonValueConverter.ToEnum<vtkSelectBy>(selectBy, "select_by");
            // Modes that do not describe a spatial pick are refused. The message lists the modes
            // that remain.
            if (mode == vtkSelectBy.Nothing || mode == vtkSelectBy.Items || mode == vtkSelectBy.ElementNodes ||
                mode == vtkSelectBy.PreviousSelection)
            {
                throw new PythonAPIException("The select_by value " + mode +
                    " cannot be used for a pick. Use one of Node, Element, Edge, Surface, EdgeAngle, SurfaceAngle, " +
                    "Part, Geometry, GeometryVertex, GeometryEdge, GeometrySurface, GeometryEdgeAngle, " +
                    "GeometrySurfaceAngle or GeometryPart.");
            }
            // The angle is tied to these four modes both ways. They need one, and any other mode
            // must not be given one. The angle must also lie in [0, 180].
            bool angleBased = mode == vtkSelectBy.EdgeAngle || mode == vtkSelectBy.SurfaceAngle ||
                mode == vtkSelectBy.GeometryEdgeAngle || mode == vtkSelectBy.GeometrySurfaceAngle;
            if (angleBased && angle == null)
            {
                throw new PythonAPIException("The select_by value " + mode + " needs an angle_deg.");
            }
            if (angle != null)
            {
                double deg = PythonValueConverter.ToFiniteDouble(angle, "angle_deg");
                if (!angleBased || deg < 0 || deg > 180)
                {
                    throw new PythonAPIException(
                        "An angle_deg in [0, 180] is allowed only for an angle based mode.");
                }
            }
            return mode;
        }

        /// <summary>
        /// Used when a pick names no parts, so that it runs over every part that is both visible
        /// and active.
        /// </summary>
        private static int[] GetAllPartIds(FeMesh mesh)
        {
            var ids = new List<int>();
            foreach (KeyValuePair<string, BasePart> pair in mesh.Parts)
            {
                if (IsSelectable(pair.Value))
                {
                    ids.Add(pair.Value.PartId);
                }
            }
            return ids.ToArray();
        }

        private static double[] ToVector(object value, string argumentName)
        {
            // Checks for a null or wrongly sized conversion and for non-finite values, so callers
            // can index 0..2 freely.
            double[] values = PythonDoubleListConverter.ToDoubleArray(value, argumentName);
            if (values == null || values.Length != 3)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must contain 3 values.");
            }
            foreach (double item in values)
            {
                PythonValueConverter.ToFiniteDouble(item, argumentName);
            }
            return values;
        }

        public void AddByIds(SelectionAPI selection, string source, object ids, string operation = null,
            string geometrySelectMode = "SelectId")
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            source = ValidateSource(source);
            // ValidateCombination runs before any ids are read, so an unsupported source and
            // target pair fails without touching the mesh.
            ValidateCombination(selection.target, source);
            GeometrySelectModeEnum geometryMode = PythonValueConverter.ToEnum<GeometrySelectModeEnum>(
                geometrySelectMode, "geometry_select_mode");
            // geometry_select_mode may only differ from SelectId for sources that become geometry
            // ids. Direct node or element ids refuse it.
            if (geometryMode != GeometrySelectModeEnum.SelectId && (source == "nodes" || source == "elements"))
            {
                throw new PythonAPIException("The geometry_select_mode applies only to geometry source IDs.");
            }

            // Edge and surface ids are numbered per part, so they arrive as a map from part id to
            // item ids. All other sources are a flat integer list.
            if (source == "edges" || source == "surfaces")
            {
                SortedDictionary<int, int[]> idsByPart = PythonIntListMapConverter.ToIntListMap(ids, "ids");
                selection.AddItem(new SelectionItemAPI(source, idsByPart, ParseOperation(operation), geometryMode));
                return;
            }

            int[] values = PythonIntListConverter.ToIntArray(ids, "ids");
            selection.AddItem(new SelectionItemAPI(source, values, ParseOperation(operation), geometryMode));
        }

        public void Highlight(SelectionAPI selection)
        {
            if (_selectionGateway == null)
            {
                throw new PythonAPIException("Selection highlighting is not available in this Python API context.");
            }
            FeMesh mesh = ResolveMesh(selection, null);
            // Null view and target accept a selection of any kind. An empty result still throws
            // because allowEmpty is left false.
            SelectionCompilation compiled = Compile(selection, mesh, null, (string)null);
            _selectionGateway.Highlight(compiled.Selection);
        }

        public void ClearHighlight()
        {
            if (_selectionGateway == null)
            {
                throw new PythonAPIException("Selection highlighting is not available in this Python API context.");
            }
            _selectionGateway.ClearHighlight();
        }

        /// <summary>
        /// Compiles a selection for a history output of a result.
        /// </summary>
        public SelectionCompilation CompileForResult(SelectionAPI selection, string resultName, string target)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The history output selection must not be None.");
            }
            FeMesh mesh = ResolveMesh(selection, resultName);
            // History output selections must belong to the results view. The mesh is looked up
            // through the named result instead of the current view.
            return Compile(selection, mesh, "results", target);
        }

        public SelectionCompilation CompileForView(SelectionAPI selection, string view, string target)
        {
            return CompileForView(selection, view, new[] { target });
        }

        public SelectionCompilation CompileForView(SelectionAPI selection, string view, string[] targets)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            FeMesh mesh = ResolveMesh(selection, null);
            return Compile(selection, mesh, view, targets);
        }

        /// <summary>
        /// Compiles the ordered items into one CaeGlobals.Selection. Every item
        /// carries its resolved ids unless a select all, pick, invert or pick limit
        /// needs the application (then <see cref="IPythonSelectionGateway.ResolveSelectionIds"/> decides).
        /// </summary>
        private SelectionCompilation Compile(SelectionAPI selection, FeMesh mesh, string requiredView,
            string requiredTarget, bool allowEmpty = false)
        {
            return Compile(selection, mesh, requiredView,
                requiredTarget == null ? null : new[] { requiredTarget }, allowEmpty);
        }

        /// <summary>
        /// Checks run in this order: required view, required target, then a mesh present. Only
        /// after that are the items walked.
        /// </summary>
        private SelectionCompilation Compile(SelectionAPI selection, FeMesh mesh, string requiredView,
            string[] requiredTargets, bool allowEmpty = false)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            if (requiredView != null && selection.view != requiredView)
            {
                throw new PythonAPIException("The selection belongs to the '" + selection.view +
                    "' view, but this operation requires a '" + requiredView + "' selection.");
            }
            if (requiredTargets != null && !requiredTargets.Contains(selection.target))
            {
                throw new PythonAPIException("The selection target is '" + selection.target +
                    "', but this operation requires target '" + string.Join("' or '", requiredTargets) + "'.");
            }
            if (mesh == null)
            {
                throw new PythonAPIException("The '" + selection.view + "' view does not contain a mesh.");
            }

            Selection compiled = selection.CreateSelection();
            // The view id comes from the gateway through GetViewId, so compiling needs a gateway
            // even for selections made only of ids.
            compiled.CurrentView = GetViewId(selection.view);
            compiled.SelectItem = ParseTarget(selection.target);
            var union = new HashSet<int>();
            bool requiresResolution = false;
            for (int i = 0; i < selection.GetItems().Length; i++)
            {
                SelectionItemAPI item = selection.GetItems()[i];
                // An item without its own operation replaces what is there (None) if no node has
                // been added yet, and adds (Add) otherwise. The first plain item therefore starts
                // a new selection.
                vtkSelectOperation operation = item.Operation ??
                    (compiled.Nodes.Count == 0 ? vtkSelectOperation.None : vtkSelectOperation.Add);

                // Select all, invert and pick items are added as nodes only. They do not update
                // the local union and they mark the selection for resolution by the gateway.
                if (item.SelectAll)
                {
                    compiled.Add(new SelectionNodeIds(operation, true, new int[0]));
                    requiresResolution = true;
                    continue;
                }
                if (item.IsInvert)
                {
                    compiled.Add(new SelectionNodeInvert());
                    requiresResolution = true;
                    continue;
                }
                if (item.IsPick)
                {
                    // A pick without part ids covers every visible active part. Each part it names
                    // must exist and be visible and active, or compiling throws.
                    int[] partIds = item.Pick.PartIds ?? GetAllPartIds(mesh);
                    if (partIds.Length == 0)
                    {
                        throw new PythonAPIException("No visible active parts are available for picking.");
                    }
                    foreach (int id in partIds)
                    {
                        ResolveSelectablePart(mesh, id);
                    }
                    compiled.Add(item.Pick.CreateNode(operation, partIds));
                    requiresResolution = true;
                    continue;
                }

                bool geometryBased;
                int[] ids = CompileItem(item, selection.target, mesh, out geometryBased);
                // Geometry ids are stored unchanged in the node, with their select mode. Only the
                // local union gets them converted to ids of the selection's item kind.
                if (geometryBased)
                {
                    compiled.Add(new SelectionNodeIds(operation, false, ids, true, item.GeometryMode));
                    ids = mesh.GetIdsFromGeometryIds(ids, compiled.SelectItem, true);
                }
                else
                {
                    compiled.Add(new SelectionNodeIds(operation, false, ids));
                }

                // The local union mirrors the operations. Example: ids [1,2,3] with None give
                // {1,2,3}, Remove [2] gives {1,3}, and And [3,4] gives {3}. Any operation not
                // listed below unions.
                if (operation == vtkSelectOperation.None)
                {
                    union.Clear();
                }
                if (operation == vtkSelectOperation.Remove)
                {
                    union.ExceptWith(ids);
                }
                else if (operation == vtkSelectOperation.And)
                {
                    union.IntersectWith(ids);
                }
                else
                {
                    union.UnionWith(ids);
                }
            }

            if (compiled.HasPickLimits)
            {
                requiresResolution = true;
            }
            // The node count is taken before resolution. If the gateway leaves fewer nodes in
            // compiled, the difference is reported as picks dropped by the limits.
            int pickedNodeCount = compiled.Nodes.Count;
            int[] resolvedIds;
            if (requiresResolution)
            {
                if (_selectionGateway == null)
                {
                    throw new PythonAPIException("A picked or inverted selection is resolved by the application, " +
                        "which is not available in this Python API context.");
                }
                resolvedIds = _selectionGateway.ResolveSelectionIds(compiled);
            }
            else
            {
                // Without resolution by the application, the result is the local union sorted in
                // ascending order.
                resolvedIds = union.OrderBy(id => id).ToArray();
            }
            // When nothing resolves, the more specific message about dropped picks is tried first.
            // The generic message covers all other empty results.
            if (resolvedIds.Length == 0 && !allowEmpty && compiled.Nodes.Count < pickedNodeCount)
            {
                throw new PythonAPIException("The selection does not resolve to any item, because the limits " +
                    "it is configured with left out " + (pickedNodeCount - compiled.Nodes.Count) + " of its " +
                    pickedNodeCount + " picks. See get_options().");
            }
            if (resolvedIds.Length == 0 && !allowEmpty)
            {
                throw new PythonAPIException("The selection does not resolve to any visible and active items in the '" +
                    selection.view + "' view.");
            }
            return new SelectionCompilation(compiled, resolvedIds);
        }

        /// <summary>
        /// Direct sources (nodes, elements, element faces, and parts when the target is parts) are
        /// validated and returned unchanged. Vertices, edges, surfaces and other parts are turned
        /// into geometry ids. Geometry ids are only validated.
        /// </summary>
        private int[] CompileItem(SelectionItemAPI item, string target, FeMesh mesh, out bool geometryBased)
        {
            if (item.Source == "geometry")
            {
                ValidateGeometryIds(item.Ids, mesh);
                geometryBased = true;
                return item.Ids;
            }
            if (item.Source == "nodes")
            {
                ValidateDirectIds(item.Ids, mesh, "nodes");
                geometryBased = false;
                return item.Ids;
            }
            if (item.Source == "elements")
            {
                ValidateDirectIds(item.Ids, mesh, "elements");
                geometryBased = false;
                return item.Ids;
            }
            if (item.Source == "parts" && target == "parts")
            {
                ValidateDirectIds(item.Ids, mesh, "parts");
                geometryBased = false;
                return item.Ids;
            }
            if (item.Source == "element_faces")
            {
                ValidateElementFaceIds(item.Ids, mesh);
                geometryBased = false;
                return item.Ids;
            }

            geometryBased = true;
            if (item.Source == "vertices")
            {
                return GetVertexGeometryIds(item.Ids, mesh);
            }
            if (item.Source == "edges")
            {
                return GetEdgeGeometryIds(item.PartIdItemIds, mesh);
            }
            if (item.Source == "surfaces")
            {
                return GetSurfaceGeometryIds(item.PartIdItemIds, mesh);
            }
            if (item.Source == "parts")
            {
                return GetPartGeometryIds(item.Ids, mesh);
            }
            throw new PythonAPIException("Unsupported selection source '" + item.Source + "'.");
        }

        /// <summary>
        /// A vertex is given by its node id. Each visible active part whose vertex list holds that
        /// node contributes one geometry id, so a node shared by two parts yields two ids.
        /// Duplicates collapse and the result is sorted.
        /// </summary>
        private static int[] GetVertexGeometryIds(int[] vertexNodeIds, FeMesh mesh)
        {
            var ids = new HashSet<int>();
            foreach (int vertexNodeId in vertexNodeIds)
            {
                bool found = false;
                foreach (KeyValuePair<string, BasePart> pair in mesh.Parts)
                {
                    BasePart part = pair.Value;
                    if (IsSelectable(part) && part.Visualization != null && part.Visualization.VertexNodeIds != null)
                    {
                        for (int i = 0; i < part.Visualization.VertexNodeIds.Length; i++)
                        {
                            if (part.Visualization.VertexNodeIds[i] == vertexNodeId)
                            {
                                ids.Add(FeMesh.GetGeometryId(i, (int)GeometryType.Vertex, part.PartId));
                                found = true;
                            }
                        }
                    }
                }
                if (!found)
                {
                    throw new PythonAPIException("The visible vertex ID " + vertexNodeId + " does not exist " +
                        "in the selected view.");
                }
            }
            return ids.OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Edge ids are 1-based per part, and the geometry ordinal is edgeId - 1. Example: edge 1
        /// of part 3 becomes GetGeometryId(0, Edge, 3). A part without visualization has a count of
        /// 0 and rejects every edge id.
        /// </summary>
        private static int[] GetEdgeGeometryIds(SortedDictionary<int, int[]> partIdEdgeIds, FeMesh mesh)
        {
            var ids = new List<int>();
            foreach (KeyValuePair<int, int[]> pair in partIdEdgeIds)
            {
                BasePart part = ResolveSelectablePart(mesh, pair.Key);
                int count = part.Visualization != null ? part.Visualization.EdgeCount : 0;
                foreach (int edgeId in pair.Value)
                {
                    if (edgeId < 1 || edgeId > count)
                    {
                        throw new PythonAPIException("Edge ID " + edgeId + " does not exist on part ID " +
                            pair.Key + ".");
                    }
                    ids.Add(FeMesh.GetGeometryId(edgeId - 1, (int)GeometryType.Edge, pair.Key));
                }
            }
            return ids.Distinct().OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// Works like edges, but the geometry type depends on the part type. That throws for parts
        /// that are neither solid nor shell.
        /// </summary>
        private static int[] GetSurfaceGeometryIds(SortedDictionary<int, int[]> partIdSurfaceIds, FeMesh mesh)
        {
            var ids = new List<int>();
            foreach (KeyValuePair<int, int[]> pair in partIdSurfaceIds)
            {
                BasePart part = ResolveSelectablePart(mesh, pair.Key);
                int count = part.Visualization != null ? part.Visualization.FaceCount : 0;
                GeometryType type = GetSurfaceGeometryType(part);
                foreach (int surfaceId in pair.Value)
                {
                    if (surfaceId < 1 || surfaceId > count)
                    {
                        throw new PythonAPIException("Surface ID " + surfaceId + " does not exist on part ID " +
                            pair.Key + ".");
                    }
                    ids.Add(FeMesh.GetGeometryId(surfaceId - 1, (int)type, pair.Key));
                }
            }
            return ids.Distinct().OrderBy(id => id).ToArray();
        }

        /// <summary>
        /// A whole part is one geometry id with ordinal 0. Ids are not deduplicated here.
        /// </summary>
        private static int[] GetPartGeometryIds(int[] partIds, FeMesh mesh)
        {
            var ids = new List<int>();
            foreach (int partId in partIds)
            {
                ResolveSelectablePart(mesh, partId);
                ids.Add(FeMesh.GetGeometryId(0, (int)GeometryType.Part, partId));
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Only active parts count, and visibility is not checked. For "parts" the part ids
        /// themselves are collected. TrimEnd turns "nodes" into "node" for the message.
        /// </summary>
        private static void ValidateDirectIds(int[] ids, FeMesh mesh, string source)
        {
            var activeIds = new HashSet<int>();
            foreach (KeyValuePair<string, BasePart> pair in mesh.Parts)
            {
                BasePart part = pair.Value;
                if (part == null || !part.Active)
                {
                    continue;
                }
                if (source == "nodes" && part.NodeLabels != null)
                {
                    activeIds.UnionWith(part.NodeLabels);
                }
                else if (source == "elements" && part.Labels != null)
                {
                    activeIds.UnionWith(part.Labels);
                }
                else if (source == "parts")
                {
                    activeIds.Add(part.PartId);
                }
            }
            foreach (int id in ids)
            {
                if (!activeIds.Contains(id))
                {
                    throw new PythonAPIException("The active " + source.TrimEnd('s') + " ID " + id +
                        " does not exist in the selected view.");
                }
            }
        }

        private static void ValidateElementFaceIds(int[] ids, FeMesh mesh)
        {
            // The face ids allowed are the ones the mesh reports for active visualization. Every
            // given id must be among them.
            var activeIds = new HashSet<int>(mesh.GetActiveVisualizationFaceIds(false, true));
            foreach (int id in ids)
            {
                if (!activeIds.Contains(id))
                {
                    throw new PythonAPIException("The element face ID " + id + " in 'ids' names no outer face of " +
                        "an active part in the selected view.");
                }
            }
        }

        private static void ValidateGeometryIds(int[] geometryIds, FeMesh mesh)
        {
            foreach (int geometryId in geometryIds)
            {
                // The geometry id is split into a 0-based ordinal, a type and a part id. The
                // ordinal is checked against the matching count of the part. The message reports
                // the ordinal + 1, in the 1-based numbering used for edge and surface ids.
                int[] decoded = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
                int ordinal = decoded[0];
                var type = (GeometryType)decoded[1];
                BasePart part = mesh.GetPartFromId(decoded[2]);
                if (part == null)
                {
                    throw new PythonAPIException("The geometry ID " + geometryId + " in 'ids' names part ID " +
                        decoded[2] + ", which does not exist in the selected view.");
                }
                int count;
                VisualizationData visualization = part.Visualization;
                if (type == GeometryType.Vertex)
                {
                    count = visualization != null && visualization.VertexNodeIds != null
                        ? visualization.VertexNodeIds.Length : 0;
                }
                else if (type.IsEdge())
                {
                    // An edge count is used only when the per-edge cell data exists. Otherwise the
                    // count is 0 and every edge ordinal fails.
                    count = visualization != null && visualization.EdgeCellIdsByEdge != null
                        ? visualization.EdgeCount : 0;
                }
                else if (type.IsSurface())
                {
                    count = visualization != null ? visualization.FaceCount : 0;
                }
                else if (type == GeometryType.Part)
                {
                    count = 1;
                }
                else
                {
                    throw new PythonAPIException("The geometry ID " + geometryId + " in 'ids' carries the " +
                        "geometry type digit " + decoded[1] + ", which names no geometry type. Give geometry IDs " +
                        "as the application records them.");
                }
                if (ordinal >= count)
                {
                    throw new PythonAPIException("The geometry ID " + geometryId + " in 'ids' names " + type +
                        " " + (ordinal + 1) + " of part ID " + decoded[2] + ", which has " + count + ".");
                }
            }
        }

        /// <summary>
        /// Returns the part only if it exists and is both visible and active. Pick, edge, surface
        /// and part sources all rely on this.
        /// </summary>
        private static BasePart ResolveSelectablePart(FeMesh mesh, int partId)
        {
            BasePart part = mesh.GetPartFromId(partId);
            if (part == null)
            {
                throw new PythonAPIException("Part ID " + partId + " does not exist in the selected view.");
            }
            if (!IsSelectable(part))
            {
                throw new PythonAPIException("Part ID " + partId + " is not visible and active.");
            }
            return part;
        }

        private static bool IsSelectable(BasePart part)
        {
            return part != null && part.Visible && part.Active;
        }

        internal static GeometryType GetSurfaceGeometryType(BasePart part)
        {
            // Solid and solid-as-shell parts map to solid surfaces and shells to their front
            // surface. Any other part type throws.
            switch (part.PartType)
            {
                case PartType.Solid:
                case PartType.SolidAsShell:
                    return GeometryType.SolidSurface;
                case PartType.Shell:
                    return GeometryType.ShellFrontSurface;
                default:
                    throw new PythonAPIException("Part ID " + part.PartId + " does not contain selectable surfaces.");
            }
        }

        private FeMesh ResolveMesh(SelectionAPI selection, string resultName)
        {
            if (selection == null)
            {
                throw new PythonAPIException("The selection must not be None.");
            }
            // A view without a mesh comes back from here as null. Compile turns that into a
            // PythonAPIException.
            return _meshResolver.GetMesh(selection.view, resultName);
        }

        private static string ValidateView(string view)
        {
            return ValidateName(view, "view", ViewNames);
        }

        private static string ValidateTarget(string target)
        {
            return ValidateName(target, "target", TargetNames);
        }

        private static string ValidateSource(string source)
        {
            return ValidateName(source, "source", SourceNames);
        }

        /// <summary>
        /// Trims and compares without regard to case, then returns the canonical entry. The error
        /// message lists every allowed name, joined with "', '" and with ", or" before the last
        /// one.
        /// </summary>
        private static string ValidateName(string value, string argumentName, string[] names)
        {
            if (value == null)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");
            }
            foreach (string name in names)
            {
                if (string.Equals(value.Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }
            throw new PythonAPIException("The argument '" + argumentName + "' must be '" +
                string.Join("', '", names, 0, names.Length - 1) + "', or '" + names[names.Length - 1] + "'.");
        }

        private static void ValidateCombination(string target, string source)
        {
            // Geometry ids are accepted for every target, because they are converted to the target
            // later in Compile.
            if (source == "geometry")
            {
                return;
            }
            // The allowed pairs of target and source. Example: target "edges" accepts only
            // "edges", while "surfaces" also takes "parts" and "element_faces".
            bool valid = (target == "nodes" && (source == "nodes" || source == "vertices" || source == "edges" ||
                source == "surfaces" || source == "parts")) ||
                (target == "elements" && (source == "elements" || source == "surfaces" || source == "parts")) ||
                (target == "surfaces" && (source == "surfaces" || source == "parts" || source == "element_faces")) ||
                (target == "edges" && source == "edges") ||
                (target == "parts" && (source == "vertices" || source == "edges" || source == "surfaces" ||
                    source == "parts")) ||
                (target == "geometry" && (source == "vertices" || source == "edges" || source == "surfaces" ||
                    source == "parts")) ||
                (target == "geometry_surfaces" && source == "surfaces");
            if (!valid)
            {
                throw new PythonAPIException("Selection source '" + source + "' cannot be converted to target '" +
                    target + "'.");
            }
        }

        /// <summary>
        /// Every compile calls this, so without a gateway even a selection made only of ids cannot
        /// be compiled.
        /// </summary>
        private int GetViewId(string view)
        {
            if (_selectionGateway == null)
            {
                throw new PythonAPIException("Selection compilation is not available in this Python API context.");
            }
            return _selectionGateway.GetViewId(view);
        }

        /// <summary>
        /// Maps each canonical target name to the matching vtkSelectItem value and throws for any
        /// other name.
        /// </summary>
        private static vtkSelectItem ParseTarget(string target)
        {
            if (target == "nodes") return vtkSelectItem.Node;
            if (target == "elements") return vtkSelectItem.Element;
            if (target == "surfaces") return vtkSelectItem.Surface;
            if (target == "edges") return vtkSelectItem.Edge;
            if (target == "parts") return vtkSelectItem.Part;
            if (target == "geometry") return vtkSelectItem.Geometry;
            if (target == "geometry_surfaces") return vtkSelectItem.GeometrySurface;
            throw new PythonAPIException("Unsupported selection target '" + target + "'.");
        }

    }
}
