/*
 * Writes the journal call that adds or replaces a material orientation in
 * pmx.model.material_orientations. The region and the coordinate-system reference are resolved
 * through the writer, and then the arguments are gathered. In add mode, a setting equal to its
 * default is left out; in replace mode it is always written. The call is followed by the item
 * state and the command count.
 */
using System.Collections.Generic;
using CaeMesh;

namespace PrePoMax.Python.Journal
{
    public static class PythonMaterialOrientationEmitter
    {
        /// <summary>
        /// The one collection both the call and the state refer to.
        /// </summary>
        private const string _collection = "pmx.model.material_orientations";

        public static void Add(PythonJournalWriter writer, CaeModel.MaterialOrientation orientation)
        {
            Emit(writer, null, orientation);
        }

        public static void Replace(PythonJournalWriter writer, string oldName,
                                   CaeModel.MaterialOrientation orientation)
        {
            Emit(writer, oldName, orientation);
        }

        // ------------------------------------------------------------------

        private static void Emit(PythonJournalWriter writer, string oldName,
                                 CaeModel.MaterialOrientation orientation)
        {
            bool replace = oldName != null;

            string region = PythonRegionEmitter.EmitKept(writer, orientation.RegionName, orientation.RegionType,
                                                         orientation.CreationData, replace);

            List<string> arguments = new List<string>();
            if (replace)
            {
                arguments.Add(PythonValueFormatter.Text(oldName));
            }
            arguments.Add(PythonValueFormatter.Text(orientation.Name));
            PythonJournalWriter.AddPositional(arguments, "region", region);

            // The coordinate system name goes through KeptReference like other references, and a
            // null result writes nothing in either mode.
            string coordinateSystemName = writer.KeptReference("pmx.model.coordinate_systems",
                                                               orientation.CoordinateSystemName, replace);
            if (coordinateSystemName != null)
            {
                // "Global" is treated as the default and is left out on add.
                if (replace || coordinateSystemName != "Global")
                {
                    arguments.Add("coordinate_system_name=" + PythonValueFormatter.Text(coordinateSystemName));
                }
            }

            // OrientVec1 is the default reference axis; any other axis, or replace mode, writes it
            // as its enum name.
            if (replace || orientation.ReferenceAxis != MaterialOrientationAxisEnum.OrientVec1)
            {
                arguments.Add("reference_axis=" + PythonValueFormatter.Text(orientation.ReferenceAxis.ToString()));
            }

            // The rotation angle is written on every call, even when it is zero.
            arguments.Add("rotation_angle_deg=" +
                          PythonValueFormatter.Equation(orientation.RotationAngle));

            // 50 is the default symbol density. The invariant culture keeps the number readable by
            // Python under any locale.
            if (replace || orientation.SymbolDensity != 50)
            {
                arguments.Add("symbol_density=" +
                              orientation.SymbolDensity.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // The method name is picked from the replace flag here, since this emitter has no type
            // suffix.
            writer.Statement(writer.Call(_collection, replace ? "replace" : "add", arguments.ToArray()));

            PythonModelItemEmitter.EmitState(writer, _collection, orientation);
            writer.CountEmittedCommand();
        }
    }
}
