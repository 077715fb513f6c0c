/*
 * Turns coordinate systems, amplitudes, distributions and initial conditions into Python journal
 * calls on the matching pmx.model collection. Each public method collects already formatted Python
 * argument strings: the old name first when replacing, then the new name, then values that depend
 * on the item's type, then keyword options. The method name is "add" or "replace", depending on
 * whether an old name was given, plus an optional suffix. The call is written through the writer,
 * followed by the item's state, and then the command is counted. Item types with no API form raise
 * NotSupportedException instead of having a call written.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;

namespace PrePoMax.Python.Journal
{
    public static class PythonFieldEmitter
    {
        /// <summary>
        /// Picks add or replace from oldName and adds "_from_selections" when any of the three
        /// points carries creation data. Example: replacing "CS1" with a picked origin calls
        /// replace_from_selections with "CS1" and the new name first.
        /// </summary>
        public static void CoordinateSystem(PythonJournalWriter writer, string oldName, CoordinateSystem coordinateSystem)
        {
            bool picked = IsPicked(coordinateSystem);
            var arguments = new List<string>();
            if (oldName != null) arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(coordinateSystem.Name));
            string method = (oldName == null ? "add" : "replace") + (picked ? "_from_selections" : "");
            if (picked)
            {
                // The origin is built from X1..Z1, the point on the x axis from X2..Z2 and the
                // point in the xy plane from X3..Z3. Even in picked mode, a point whose own
                // selection is empty falls back to plain coordinates.
                AddPoint(writer, arguments, "origin", coordinateSystem.CenterCreatedFrom,
                    coordinateSystem.CenterCreationData, coordinateSystem.X1, coordinateSystem.Y1, coordinateSystem.Z1);
                AddPoint(writer, arguments, "point_on_x", coordinateSystem.PointXCreatedFrom,
                    coordinateSystem.PointXCreationData, coordinateSystem.X2, coordinateSystem.Y2, coordinateSystem.Z2);
                AddPoint(writer, arguments, "point_in_xy", coordinateSystem.PointXYCreatedFrom,
                    coordinateSystem.PointXYCreationData, coordinateSystem.X3, coordinateSystem.Y3, coordinateSystem.Z3);
            }
            else
            {
                // Without picks, the three points go in as positional coordinate lists in the same
                // origin, x-axis, xy-plane order.
                arguments.Add(Point(coordinateSystem.X1, coordinateSystem.Y1, coordinateSystem.Z1));
                arguments.Add(Point(coordinateSystem.X2, coordinateSystem.Y2, coordinateSystem.Z2));
                arguments.Add(Point(coordinateSystem.X3, coordinateSystem.Y3, coordinateSystem.Z3));
            }
            arguments.Add("coordinate_system_type=" + PythonValueFormatter.Text(coordinateSystem.Type.ToString()));
            arguments.Add("name_visible=" + PythonValueFormatter.Format(coordinateSystem.NameVisible));
            // The call must be written before EmitState and the count so that the state statements
            // follow the item that creates the name they refer to.
            writer.Statement(writer.Call("pmx.model.coordinate_systems", method, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.coordinate_systems", coordinateSystem);
            writer.CountEmittedCommand();
        }

        /// <summary>
        /// Only tabular amplitudes can be written; any other Amplitude subclass throws before any
        /// argument is built.
        /// </summary>
        public static void Amplitude(PythonJournalWriter writer, string oldName, Amplitude amplitude)
        {
            if (!(amplitude is AmplitudeTabular tabular))
                throw new System.NotSupportedException($"the amplitude type {amplitude.GetType().Name} has no API form");
            var arguments = new List<string>();
            if (oldName != null) arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(tabular.Name));
            // The time-amplitude pairs are written as a nested list, or as None when the table is
            // null.
            arguments.Add(Table(tabular.TimeAmplitude));
            arguments.Add("time_span=" + PythonValueFormatter.Text(tabular.TimeSpan.ToString()));
            // When adding, a zero shift is left out. When replacing, both shifts are always
            // written, zero included.
            if (oldName != null || amplitude.ShiftX != 0d) arguments.Add("shift_time=" + PythonValueFormatter.Number(amplitude.ShiftX));
            if (oldName != null || amplitude.ShiftY != 0d) arguments.Add("shift_amplitude=" + PythonValueFormatter.Number(amplitude.ShiftY));
            writer.Statement(writer.Call("pmx.model.amplitudes", oldName == null ? "add" : "replace", arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.amplitudes", amplitude);
            writer.CountEmittedCommand();
        }

        /// <summary>
        /// Handles two distribution kinds: equation-based ones use the "_from_equation" suffix and
        /// file-based ones use "_from_file". Any other kind throws after the names are added but
        /// before the call is written.
        /// </summary>
        public static void Distribution(PythonJournalWriter writer, string oldName, Distribution distribution)
        {
            var arguments = new List<string>();
            if (oldName != null) arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(distribution.Name));
            string method;
            if (distribution is DistributionFromEquation fromEquation)
            {
                method = (oldName == null ? "add" : "replace") + "_from_equation";
                // Vector distributions pass their three component equations as one list, and every
                // other type passes the single magnitude equation.
                if (distribution.DistributionType == DistributionTypeEnum.Vector) arguments.Add(PythonValueFormatter.List(
                    new[] { fromEquation.EquationD1, fromEquation.EquationD2, fromEquation.EquationD3 }));
                else arguments.Add(PythonValueFormatter.Text(fromEquation.EquationMagnitude));
            }
            else if (distribution is DistributionFromFile fromFile)
            {
                method = (oldName == null ? "add" : "replace") + "_from_file";
                arguments.Add(writer.Path(fromFile.FileName));
                arguments.Add("interpolator_type=" + PythonValueFormatter.Text(fromFile.InterpolatorType.ToString()));
                // The radius is written only for interpolators other than ShepardStandard, so a
                // ShepardStandard distribution never carries it.
                if (fromFile.InterpolatorType != CloudInterpolatorEnum.ShepardStandard)
                    arguments.Add("interpolator_radius=" + PythonValueFormatter.Equation(fromFile.InterpolatorRadius));
                arguments.Add("scale=" + Point(fromFile.ScaleX, fromFile.ScaleY, fromFile.ScaleZ));
                arguments.Add("translate=" + Point(fromFile.TranslateX, fromFile.TranslateY, fromFile.TranslateZ));
            }
            else throw new System.NotSupportedException($"the distribution type {distribution.GetType().Name} has no API form");
            // KeptReference can return null, and then the keyword is omitted. When adding, a
            // reference to "Global" is also omitted. When replacing, any non-null name is written,
            // "Global" included.
            string coordinateSystemName = writer.KeptReference("pmx.model.coordinate_systems", distribution.CoordinateSystemName, oldName != null);
            if (coordinateSystemName != null && (oldName != null || coordinateSystemName != "Global"))
                arguments.Add("coordinate_system_name=" + PythonValueFormatter.Text(coordinateSystemName));
            writer.Statement(writer.Call("pmx.model.distributions", method, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.distributions", distribution);
            writer.CountEmittedCommand();
        }

        /// <summary>
        /// Before its region is emitted, an InitialVelocity is first converted to a translational
        /// velocity, so it is written through the translational branch. The region is emitted
        /// before the call is built, which places any region statements ahead of it.
        /// </summary>
        public static void InitialCondition(PythonJournalWriter writer, string oldName, InitialCondition condition)
        {
            if (condition is InitialVelocity initialVelocity) condition = ToTranslationalVelocity(initialVelocity);
            bool replacing = oldName != null;
            string region = PythonRegionEmitter.EmitKept(writer, condition.RegionName, condition.RegionType, condition.CreationData, replacing);
            var arguments = new List<string>();
            if (oldName != null) arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(condition.Name));
            PythonJournalWriter.AddPositional(arguments, "region", region);
            string prefix = oldName == null ? "add" : "replace";
            string method;
            if (condition is InitialTemperature temperature)
            {
                method = prefix + "_temperature";
                PythonJournalWriter.AddPositional(arguments, "temperature", PythonValueFormatter.Equation(temperature.Temperature));
                string distributionName = writer.KeptReference("pmx.model.distributions", temperature.DistributionName, replacing);
                // A null or empty distribution name leaves out the keyword, and the temperature
                // equation is then the only value.
                if (!string.IsNullOrEmpty(distributionName)) arguments.Add("distribution_name=" + PythonValueFormatter.Text(distributionName));
            }
            else if (condition is InitialTranslationalVelocity translationalVelocity)
            {
                method = prefix + "_translational_velocity";
                PythonJournalWriter.AddPositional(arguments, "v1", PythonValueFormatter.Equation(translationalVelocity.V1));
                PythonJournalWriter.AddPositional(arguments, "v2", PythonValueFormatter.Equation(translationalVelocity.V2));
                PythonJournalWriter.AddPositional(arguments, "v3", PythonValueFormatter.Equation(translationalVelocity.V3));
            }
            else if (condition is InitialAngularVelocity angularVelocity)
            {
                method = prefix + "_angular_velocity";
                PythonJournalWriter.AddPositional(arguments, "axis_point", Point(angularVelocity.X, angularVelocity.Y, angularVelocity.Z));
                PythonJournalWriter.AddPositional(arguments, "axis_direction", Point(angularVelocity.N1, angularVelocity.N2, angularVelocity.N3));
                PythonJournalWriter.AddPositional(arguments, "rotational_speed", PythonValueFormatter.Equation(angularVelocity.RotationalSpeed));
            }
            else throw new System.NotSupportedException($"the initial condition type {condition.GetType().Name} has no API form");
            // The default colour is read from a freshly built InitialTemperature and is given to
            // AddColor together with the replacing flag for comparison with the condition's own
            // colour.
            PythonStepItemEmitter.AddColor(arguments, condition.Color, new InitialTemperature("Default", null,
                RegionTypeEnum.Selection, 0d, false).Color, replacing);
            writer.Statement(writer.Call("pmx.model.initial_conditions", method, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.initial_conditions", condition);
            writer.CountEmittedCommand();
        }

        /// <summary>
        /// Without creation data, the converted velocity is returned unchanged. Otherwise its
        /// region becomes a selection built from a deep copy of the original selection, so setting
        /// mouse nodes to select by cells and the item to FeAll does not alter the original.
        /// </summary>
        private static InitialTranslationalVelocity ToTranslationalVelocity(InitialVelocity initialVelocity)
        {
            var translational = new InitialTranslationalVelocity(initialVelocity);
            if (initialVelocity.CreationData == null) return translational;
            translational.RegionType = RegionTypeEnum.Selection;
            translational.CreationData = initialVelocity.CreationData.DeepCopy(true, true);
            foreach (SelectionNode node in translational.CreationData.Nodes)
                if (node is SelectionNodeMouse mouseNode) mouseNode.SelectBy = vtkSelectBy.Cells;
            translational.CreationData.SelectItem = vtkSelectItem.FeAll;
            translational.CreationIds = initialVelocity.CreationIds;
            return translational;
        }

        /// <summary>
        /// The coordinate system counts as picked when any one of the three creation data objects
        /// is non-null, even if its node list is empty.
        /// </summary>
        private static bool IsPicked(CoordinateSystem coordinateSystem)
        {
            return coordinateSystem.CenterCreationData != null || coordinateSystem.PointXCreationData != null ||
                coordinateSystem.PointXYCreationData != null;
        }

        private static void AddPoint(PythonJournalWriter writer, List<string> arguments, string name,
            CsPointCreatedFromEnum createdFrom, Selection creationData, EquationContainer x, EquationContainer y,
            EquationContainer z)
        {
            // A point uses its selection only when there is at least one selection node. Null
            // data, null nodes or an empty node list all fall back to coordinates.
            if (creationData != null && creationData.Nodes != null && creationData.Nodes.Count > 0)
            {
                arguments.Add(name + "_created_from=" + PythonValueFormatter.Text(createdFrom.ToString()));
                arguments.Add(name + "_selection=" + PythonSelectionEmitter.Emit(writer, creationData));
            }
            else arguments.Add(name + "=" + Point(x, y, z));
        }

        /// <summary>
        /// Builds a three-element Python list of the formatted x, y and z equations, joined by ", "
        /// inside square brackets.
        /// </summary>
        private static string Point(EquationContainer x, EquationContainer y, EquationContainer z)
        {
            return $"[{PythonValueFormatter.Equation(x)}, {PythonValueFormatter.Equation(y)}, {PythonValueFormatter.Equation(z)}]";
        }

        /// <summary>
        /// A null table becomes "None" and an empty table becomes "[]". Example: two rows become
        /// "[" + row1 list + ", " + row2 list + "]".
        /// </summary>
        private static string Table(double[][] table)
        {
            if (table == null) return "None";
            var rows = new List<string>();
            foreach (double[] row in table) rows.Add(PythonValueFormatter.List(row));
            return "[" + string.Join(", ", rows) + "]";
        }
    }
}
