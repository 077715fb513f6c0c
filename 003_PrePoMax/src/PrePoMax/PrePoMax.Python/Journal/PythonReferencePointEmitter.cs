/*
 * Writes the add or replace command for a reference point on pmx.model.reference_points. Emit
 * collects the arguments in order: the old name on a replace, the new name, then the
 * origin-specific values, then the display values. The origin decides the method: coordinates use
 * add/replace, picked points use the _from_selection variant, and regions use the _from_region
 * variant. After the statement it writes a deactivate call for an inactive point and counts one
 * command. An origin without an API form throws before anything is written, unless a selection has
 * already been emitted.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Python.Journal
{
    /// <summary>
    /// A reference point, called through the method and keyword its origin has: coordinates,
    /// a selection, or a region.
    /// </summary>
    public static class PythonReferencePointEmitter
    {
        public static void Add(PythonJournalWriter writer, FeReferencePoint referencePoint)
        {
            // A null old name tells Emit that this is an add and not a replace.
            Emit(writer, "add", null, referencePoint);
        }

        public static void Replace(PythonJournalWriter writer, string oldName, FeReferencePoint referencePoint)
        {
            Emit(writer, "replace", oldName, referencePoint);
        }

        private static void Emit(PythonJournalWriter writer, string verb, string oldName,
            FeReferencePoint referencePoint)
        {
            var arguments = new List<string>();
            // Only a replace gets the old name as its first argument.
            if (oldName != null)
                arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(referencePoint.Name));

            // The verb stays plain for coordinates. Selection and region origins append a suffix
            // to it.
            string call = verb;
            switch (referencePoint.CreatedFrom)
            {
                case FeReferencePointCreatedFrom.Coordinates:
                    // X, Y and Z are formatted as equations, so a parameterised coordinate stays
                    // an expression.
                    arguments.Add("[" + PythonValueFormatter.Equation(referencePoint.X) + ", " +
                        PythonValueFormatter.Equation(referencePoint.Y) + ", " +
                        PythonValueFormatter.Equation(referencePoint.Z) + "]");
                    break;

                case FeReferencePointCreatedFrom.OnPoint:
                case FeReferencePointCreatedFrom.BetweenTwoPoints:
                case FeReferencePointCreatedFrom.CircleCenter:
                    // The origin is passed as the text of its enum value, for example 'OnPoint'.
                    // It is followed by the variable that the selection emitter wrote out.
                    call = verb + "_from_selection";
                    arguments.Add(PythonValueFormatter.Text(referencePoint.CreatedFrom.ToString()));
                    arguments.Add(PythonSelectionEmitter.Emit(writer, referencePoint.CreationData));
                    break;

                case FeReferencePointCreatedFrom.CenterOfGravity:
                case FeReferencePointCreatedFrom.BoundingBoxCenter:
                    // On an add, the region type and name are always written. On a replace, they
                    // are left out only when the journal has already removed that named region.
                    call = verb + "_from_region";
                    arguments.Add(PythonValueFormatter.Text(referencePoint.CreatedFrom.ToString()));
                    // A replace leaves out a region that an earlier command of the journal removed.
                    if (oldName == null || !PythonRegionEmitter.IsRemoved(writer, referencePoint.RegionName,
                        referencePoint.RegionType, null))
                    {
                        arguments.Add(PythonValueFormatter.Text(referencePoint.RegionType.ToString()));
                        arguments.Add(PythonValueFormatter.Text(referencePoint.RegionName));
                    }
                    break;

                default:
                    throw new NotSupportedException("a reference point created from " +
                        referencePoint.CreatedFrom.ToString() + " has no API form");
            }

            // The display values go last, after the positional arguments, because they are written
            // as keyword arguments.
            AddDisplayValues(arguments, referencePoint, oldName != null);
            writer.Statement(writer.Call("pmx.model.reference_points", call, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.reference_points", referencePoint);
            writer.CountEmittedCommand();
        }

        private static void AddDisplayValues(List<string> arguments, FeReferencePoint referencePoint, bool replace)
        {
            // The defaults come from a new reference point, so the comparison follows whatever
            // FeReferencePoint sets for a new instance.
            var defaultValues = new FeReferencePoint("Default", 0, 0, 0);
            // An add writes name_visible and color only when they differ from those defaults. A
            // replace always writes both.
            if (replace || referencePoint.NameVisible != defaultValues.NameVisible)
                arguments.Add("name_visible=" + PythonValueFormatter.Format(referencePoint.NameVisible));
            if (replace || referencePoint.Color.ToArgb() != defaultValues.Color.ToArgb())
                arguments.Add("color=" + PythonValueFormatter.Channels(referencePoint.Color));
            // The node IDs are written on both add and replace, but only when the point has them.
            if (referencePoint.HasNodeIds)
            {
                arguments.Add("node_id=" + PythonValueFormatter.Format(referencePoint.RefNodeId));
                arguments.Add("rotation_node_id=" + PythonValueFormatter.Format(referencePoint.RotNodeId));
            }
        }
    }
}
