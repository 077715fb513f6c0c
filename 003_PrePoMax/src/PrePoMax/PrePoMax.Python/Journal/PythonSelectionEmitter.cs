/*
 * Turns a recorded Selection into a chain of Python select calls and returns the name of a
 * variable that holds the result. The first selection node becomes a pmx.create.selection_*
 * expression assigned to a new variable. Every later node becomes a method call on that variable,
 * and non-default options are added as a final configure call. The full call text, together with
 * the view and the target, forms a key in writer.Scope, so an identical selection in the same
 * script reuses the variable already written. Node types, operations, pick modes and targets that
 * have no API form throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CaeGlobals;

namespace PrePoMax.Python.Journal
{
    public static class PythonSelectionEmitter
    {
        /// <summary>
        /// Emits a selection as a chain of pmx select calls and returns the variable that refers
        /// to it. A selection with the same calls is emitted once, and any following use in the
        /// same script gets the same variable.
        /// </summary>
        public static string Emit(PythonJournalWriter writer, Selection selection)
        {
            // An empty selection cannot be replayed, so it is refused here rather than written as
            // an empty chain.
            if (selection == null || selection.Nodes == null || selection.Nodes.Count == 0)
                throw new NotSupportedException("the selection carries no nodes");

            // Both names are resolved before any call is built, so an unknown view or target
            // throws before anything is written.
            string view = GetViewName(selection.CurrentView);
            string target = GetTargetName(selection.SelectItem);

            var calls = new List<string>();
            // Node order is kept: node 0 creates the selection, and each later node changes the
            // result of the ones before it.
            for (int nodeIndex = 0; nodeIndex < selection.Nodes.Count; nodeIndex++)
            {
                if (nodeIndex == 0)
                    calls.Add(GetCreateCall(selection.Nodes[nodeIndex], view, target));
                else
                    calls.Add(GetAddCall(selection.Nodes[nodeIndex], target));
            }
            // Options are added last, so configure is called on the finished chain.
            string options = GetOptionsCall(selection);
            if (options != null)
                calls.Add(options);

            // The view and the target are part of the key.
            string key = "selection|" + view + "|" + target + "|" + string.Join(";", calls);
            // A non-null answer means the same chain was already written. Nothing new is emitted,
            // and the existing variable is returned.
            string expression = writer.Scope.GetVariableName(key);
            if (expression != null)
                return expression;

            string name = writer.Scope.CreateVariableName("selection", key);
            // The create call goes into the assignment, and each later call is written as
            // name.call on its own line, in node order.
            writer.Assign(name, calls[0]);
            for (int callIndex = 1; callIndex < calls.Count; callIndex++)
                writer.Statement(name + "." + calls[callIndex]);
            return name;
        }

        /// <summary>
        /// The call that starts the chain, in the view the selection was made in.
        /// </summary>
        private static string GetCreateCall(SelectionNode node, string view, string target)
        {
            string viewArgument = PythonValueFormatter.Text(view);
            string targetArgument = PythonValueFormatter.Text(target);

            // The first node has nothing before it to combine with, so only None or Add can be
            // replayed here.
            if (node.SelectOperation != vtkSelectOperation.None && node.SelectOperation != vtkSelectOperation.Add)
                throw new NotSupportedException("the first selection node carries the operation " +
                    node.SelectOperation.ToString());

            if (node is SelectionNodeIds typedIds)
            {
                // Select-all ignores the IDs and writes just the view and the target.
                if (typedIds.SelectAll)
                    return PythonJournalWriter.Join("pmx.create.selection_all", viewArgument, targetArgument);
                // Here the geometry mode is passed as a positional argument, because no keyword
                // argument comes before it in this call.
                return PythonJournalWriter.Join("pmx.create.selection_by_ids", viewArgument, targetArgument,
                    PythonValueFormatter.Text(GetIdsSource(typedIds, target)),
                    PythonValueFormatter.List(typedIds.ItemIds),
                    GetGeometrySelectMode(typedIds, false));
            }

            if (node is SelectionNodeMouse mouse)
            {
                // Plane parameters mark an area selection. Without them, the node is treated as a
                // single pick.
                if (mouse.PlaneParameters != null)
                    return PythonJournalWriter.Join("pmx.create.selection_by_area", viewArgument, targetArgument,
                        GetPlanes(mouse), GetSelectBy(mouse), GetAngle(mouse), GetPartIds(mouse),
                        GetCompletelyInside(mouse), null, GetPartOffsets(mouse));
                return PythonJournalWriter.Join("pmx.create.selection_by_pick", viewArgument, targetArgument,
                    GetPoint(mouse), GetSelectBy(mouse), GetAngle(mouse), GetDirection(mouse),
                    GetPartIds(mouse), GetCompletelyInside(mouse), null, GetPrecision(mouse),
                    GetPartOffsets(mouse));
            }

            if (node is SelectionNodeInvert)
                throw new NotSupportedException("a selection cannot begin with an invert");

            throw new NotSupportedException("the selection node type " + node.GetType().Name +
                " has no Python form");
        }

        /// <summary>
        /// A call that continues the chain: it transforms the last result into its own, and
        /// the operation it was recorded with names how.
        /// </summary>
        private static string GetAddCall(SelectionNode node, string target)
        {
            // The operation is the text of the node's enum value. Invert reads it but does not use
            // it.
            string operation = PythonValueFormatter.Text(node.SelectOperation.ToString());

            if (node is SelectionNodeIds typedIds)
            {
                // add_all takes the operation as a positional argument, while the other add calls
                // name it operation=.
                if (typedIds.SelectAll)
                    return PythonJournalWriter.Join("add_all", operation);
                return PythonJournalWriter.Join("add_by_ids",
                    PythonValueFormatter.Text(GetIdsSource(typedIds, target)),
                    PythonValueFormatter.List(typedIds.ItemIds),
                    "operation=" + operation,
                    GetGeometrySelectMode(typedIds, true));
            }

            if (node is SelectionNodeMouse mouse)
            {
                if (mouse.PlaneParameters != null)
                    return PythonJournalWriter.Join("add_by_area",
                        GetPlanes(mouse), GetSelectBy(mouse), GetAngle(mouse), GetPartIds(mouse),
                        GetCompletelyInside(mouse), "operation=" + operation, GetPartOffsets(mouse));
                return PythonJournalWriter.Join("add_by_pick",
                    GetPoint(mouse), GetSelectBy(mouse), GetAngle(mouse), GetDirection(mouse),
                    GetPartIds(mouse), GetCompletelyInside(mouse), "operation=" + operation,
                    GetPrecision(mouse), GetPartOffsets(mouse));
            }

            if (node is SelectionNodeInvert)
                return "invert()";

            throw new NotSupportedException("the selection node type " + node.GetType().Name +
                " has no Python form");
        }

        /// <summary>
        /// Where a list of IDs is searched: the geometry for geometry-based IDs, otherwise the
        /// target's own IDs, with surfaces searched by element faces.
        /// </summary>
        private static string GetIdsSource(SelectionNodeIds node, string target)
        {
            // Example: geometry-based IDs always give "geometry". Otherwise nodes, elements and
            // parts search their own IDs, surfaces search element faces, and edges or geometry
            // targets throw.
            if (node.IsGeometryBased)
                return "geometry";
            if (target == "nodes" || target == "elements" || target == "parts")
                return target;
            if (target == "surfaces")
                return "element_faces";
            throw new NotSupportedException("a selection of raw '" + target + "' IDs has no API source");
        }

        /// <summary>
        /// The geometry resolution of the node, stated only when it is not the default.
        /// </summary>
        private static string GetGeometrySelectMode(SelectionNodeIds node, bool named)
        {
            // The default TopEntity mode and non-geometry IDs both give null, so no mode is
            // written.
            if (!node.IsGeometryBased || node.GeometrySelectMode == GeometrySelectModeEnum.TopEntity)
                return null;
            string argument = PythonValueFormatter.Text(node.GeometrySelectMode.ToString());
            if (!named)
                return argument;
            return "geometry_select_mode=" + argument;
        }

        private static string GetPoint(SelectionNodeMouse node)
        {
            if (node.PickedPoint == null)
                throw new NotSupportedException("the recorded pick carries no point");
            return PythonValueFormatter.List(node.PickedPoint);
        }

        private static string GetPlanes(SelectionNodeMouse node)
        {
            var planes = new List<string>();
            // Each plane's coefficients become an inner list, giving a list of lists.
            foreach (var coefficients in node.PlaneParameters)
                planes.Add(PythonValueFormatter.List(coefficients));
            return "[" + string.Join(", ", planes) + "]";
        }

        private static string GetSelectBy(SelectionNodeMouse node)
        {
            // These four pick modes are refused before any argument is written. All other modes
            // are written as the text of their enum value.
            if (node.SelectBy == vtkSelectBy.Element || node.SelectBy == vtkSelectBy.Feature ||
                node.SelectBy == vtkSelectBy.Component || node.SelectBy == vtkSelectBy.ComponentByAngle)
                throw new NotSupportedException("the pick mode " + node.SelectBy.ToString() +
                    " cannot be replayed");
            return PythonValueFormatter.Text(node.SelectBy.ToString());
        }

        /// <summary>
        /// Only the pick modes defined by an angle take one. The angle is capped at 180 degrees;
        /// a missing or negative angle is rejected.
        /// </summary>
        private static string GetAngle(SelectionNodeMouse node)
        {
            bool takesAnAngle = node.SelectBy == vtkSelectBy.FeatureEdge || node.SelectBy == vtkSelectBy.Direction ||
                node.SelectBy == vtkSelectBy.ComponentConnected || node.SelectBy == vtkSelectBy.CurveAngleConnected;
            if (!takesAnAngle)
                return null;
            if (double.IsNaN(node.Angle) || node.Angle < 0)
                throw new NotSupportedException("the recorded " + node.SelectBy.ToString() +
                    " pick angle " + node.Angle.ToString(CultureInfo.InvariantCulture) +
                    " is outside 0 - 180 degrees, which angle_deg requires");
            // Example: a recorded angle of 270 is written as 180, and an angle of 30 as 30.
            return "angle_deg=" + PythonValueFormatter.Number(Math.Min(node.Angle, 180));
        }

        private static string GetDirection(SelectionNodeMouse node)
        {
            // Each of these optional keywords is left out when its value is null, empty, false, or
            // a precision of 0 or less.
            if (node.SelectionDirection == null) return null;
            return "direction=" + PythonValueFormatter.List(node.SelectionDirection);
        }

        private static string GetPartIds(SelectionNodeMouse node)
        {
            if (node.PartIds == null || node.PartIds.Length == 0) return null;
            return "part_ids=" + PythonValueFormatter.List(node.PartIds);
        }

        private static string GetCompletelyInside(SelectionNodeMouse node)
        {
            if (!node.CompletelyInside) return null;
            return "completely_inside=True";
        }

        private static string GetPrecision(SelectionNodeMouse node)
        {
            if (node.Precision <= 0) return null;
            return "precision=" + PythonValueFormatter.Number(node.Precision);
        }

        /// <summary>
        /// The offsets of the picked parts, one [part id, x, y, z] entry per part.
        /// </summary>
        private static string GetPartOffsets(SelectionNodeMouse node)
        {
            if (node.PartOffsets == null || node.PartOffsets.Length == 0)
                return null;
            // Offsets are paired with part IDs by index, so both arrays must have the same length.
            if (node.PartIds == null || node.PartIds.Length != node.PartOffsets.Length)
                throw new NotSupportedException("the recorded part offsets do not match the picked parts");

            var entries = new List<string>();
            for (int i = 0; i < node.PartOffsets.Length; i++)
            {
                var offset = node.PartOffsets[i];
                if (offset == null || offset.Length < 3)
                    throw new NotSupportedException("a recorded part offset is incomplete");
                // Example: part 3 with the offset (1, 0, 0) gives [3, 1, 0, 0]. Any components
                // after the third are not written.
                entries.Add("[" + node.PartIds[i].ToString() + ", " + PythonValueFormatter.Number(offset[0]) +
                    ", " + PythonValueFormatter.Number(offset[1]) + ", " +
                    PythonValueFormatter.Number(offset[2]) + "]");
            }
            return "part_offsets=[" + string.Join(", ", entries) + "]";
        }

        /// <summary>
        /// Only the options that differ from a fresh Selection are stated; a null result means
        /// the chain does not need the call at all.
        /// </summary>
        private static string GetOptionsCall(Selection selection)
        {
            var defaults = new Selection();
            var arguments = new List<string>();
            // Example: a selection left entirely at its defaults gives no configure call at all.
            if (selection.MaxNumberOfGeometryIds != defaults.MaxNumberOfGeometryIds)
                arguments.Add("max_geometry_ids=" + selection.MaxNumberOfGeometryIds.ToString());
            // An item limit of 0 is never written, even when it differs from the default.
            if (selection.MaxNumberOfItemIds != defaults.MaxNumberOfItemIds &&
                selection.MaxNumberOfItemIds != 0)
                arguments.Add("max_item_ids=" + selection.MaxNumberOfItemIds.ToString());
            // Only one limit_to value is written. FirstPart wins over FirstGeometryType, and
            // FirstGeometryType wins over FirstMesherType.
            if (selection.LimitSelectionToFirstPart)
                arguments.Add("limit_to='FirstPart'");
            else if (selection.LimitSelectionToFirstGeometryType)
                arguments.Add("limit_to='FirstGeometryType'");
            else if (selection.LimitSelectionToFirstMesherType)
                arguments.Add("limit_to='FirstMesherType'");
            if (selection.LimitSelectionToShellEdges)
                arguments.Add("shell_edges_only=True");
            if (selection.EnableShellEdgeFaceSelection)
                arguments.Add("enable_shell_edge_faces=True");
            if (arguments.Count == 0)
                return null;
            return "configure(" + string.Join(", ", arguments) + ")";
        }

        private static string GetViewName(int currentView)
        {
            switch (currentView)
            {
                // Both -1 and 1 map to femodel. Any value other than -1, 0, 1 or 2 throws.
                case -1:
                    return "femodel";
                case 0:
                    return "geometry";
                case 1:
                    return "femodel";
                case 2:
                    return "results";
                default:
                    throw new NotSupportedException("the selection was not recorded in a view that can be named");
            }
        }

        private static string GetTargetName(vtkSelectItem selectItem)
        {
            // These target names are also what GetIdsSource compares against, so the two lists
            // must agree.
            switch (selectItem)
            {
                case vtkSelectItem.Node:
                    return "nodes";
                case vtkSelectItem.Element:
                    return "elements";
                case vtkSelectItem.Surface:
                    return "surfaces";
                case vtkSelectItem.Edge:
                    return "edges";
                case vtkSelectItem.Part:
                    return "parts";
                case vtkSelectItem.Geometry:
                    return "geometry";
                case vtkSelectItem.GeometrySurface:
                    return "geometry_surfaces";
                default:
                    throw new NotSupportedException("the selection target " + selectItem.ToString() +
                        " has no API form");
            }
        }
    }
}
