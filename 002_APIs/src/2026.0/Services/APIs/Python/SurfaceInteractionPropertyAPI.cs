/*
 * Presents a surface interaction property to Python by reporting its kind and its settings. A type
 * lookup maps each supported property class to the name of the pmx.create maker, and every member
 * that needs that name throws for an unsupported class. GetValues collects the settings by kind.
 * For surface behavior it keeps only the fields that the factory says the pressure–overclosure
 * type uses. ToString builds its text from the same values, and tables are copied into fresh
 * rectangular arrays before they are exposed.
 */
using CaeGlobals;
using CaeModel;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python {
    public class SurfaceInteractionPropertyAPI : DetachedPartAPI {
        readonly SurfaceInteractionProperty _property;
        /// <summary>
        /// Keys are exact runtime types, so a subclass of one of these classes is not found and
        /// counts as unsupported.
        /// </summary>
        private static readonly Dictionary<System.Type, string> PropertyTypes = new Dictionary<System.Type, string> {
            { typeof(Friction), "friction" },
            { typeof(GapConductance), "gap_conductance" },
            { typeof(SurfaceBehavior), "surface_behavior" }
        };

        [PythonAPI("The property type, named after the pmx.create method that makes it, for example friction.", Returns = "str")]
        public string property_type {
            get { return GetPropertyType(_property); }
        }

        internal SurfaceInteractionPropertyAPI(SurfaceInteractionProperty property) {
            _property = property;
        }
        internal static string GetPropertyType(SurfaceInteractionProperty property) {
            if (PropertyTypes.TryGetValue(property.GetType(), out string result)) {
                return result;
            }
            throw new PythonAPIException("The surface interaction property " +
                property.GetType().Name + " is not made by any pmx.create method.");
        }
        private static object ToValue(double value) {
            // NaN marks an unset value and becomes None in Python; for example, a NaN stick slope
            // is reported as stick_slope=None.
            return double.IsNaN(value) ? null : (object)value;
        }
        private static NumericArrayAPI ToTable(double[][] table) {
            // The column count comes from the first row, and every row is read to that width; an
            // empty table yields a 0 by 0 array.
            int columnCount = table.Length == 0 ? 0 : table[0].Length;
            double[,] copy = new double[table.Length, columnCount];
            for (int row = 0 ; row < table.Length ; row += 1) {
                for (int column = 0 ; column < columnCount ; column += 1) {
                    copy[row, column] = table[row][column];
                }
            }
            return new NumericArrayAPI(copy);
        }

        protected override Dictionary<string, object> GetValues() {
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (_property is Friction friction) {
                values["coefficient"] = friction.Coefficient;
                values["stick_slope"] = ToValue(friction.StickSlope);
            }
            else if (_property is GapConductance conductance) {
                if (conductance.GapConductanceType == GapConductanceEnum.Constant) {
                    // A constant conductance is reported as the single number in the first cell of
                    // the table; any other conductance type exposes the whole table instead.
                    values["conductance"] = conductance.ConductnancePressureTemp[0][0];
                }
                else {
                    values["conductance_table"] = ToTable(conductance.ConductnancePressureTemp);
                }
            }
            else if (_property is SurfaceBehavior behavior) {
                var type = behavior.PressureOverclosureType;
                values["pressure_overclosure_type"] = type.ToString();
                // Each field is added only when the factory marks it as used by this
                // pressure–overclosure type, so unused fields are absent rather than set to a
                // default.
                if (SurfaceInteractionPropertyFactory.UsesValue(type, "c0")) {
                    values["c0"] = ToValue(behavior.C0);
                }
                if (SurfaceInteractionPropertyFactory.UsesValue(type, "p0")) {
                    values["p0"] = behavior.P0;
                }
                if (SurfaceInteractionPropertyFactory.UsesValue(type, "k")) {
                    values["k"] = behavior.K;
                }
                if (SurfaceInteractionPropertyFactory.UsesValue(type, "s_inf")) {
                    values["s_inf"] = behavior.Sinf;
                }
                if (SurfaceInteractionPropertyFactory.UsesValue(type, "pressure_overclosure")) {
                    // A missing table is reported as None rather than as an empty array.
                    values["pressure_overclosure"] = behavior.PressureOverclosure == null ?
                        null : ToTable(behavior.PressureOverclosure);
                }
            }
            else {
                // Called only for its exception, so an unknown property kind fails here instead of
                // returning an empty dictionary.
                GetPropertyType(_property);
            }
            return values;
        }
        protected override string GetTypeName() {
            return nameof(SurfaceInteractionProperty);
        }
        protected override string GetMakerName() {
            return GetPropertyType(_property);
        }

        protected override string GetPartDescription() {
            // For a friction property this gives "friction surface interaction property".
            return GetPropertyType(_property) + " surface interaction property";
        }

        internal SurfaceInteractionProperty GetPropertyCopy() {
            return _property.DeepClone<SurfaceInteractionProperty>();
        }

        public override string ToString() {
            return "SurfaceInteractionProperty(type=" + GetPropertyType(_property) +
                string.Concat(GetValues().Select(entry => ", " + entry.Key + "=" +
                    FormatValue(entry.Value))) + ")";
        }
    }
}
