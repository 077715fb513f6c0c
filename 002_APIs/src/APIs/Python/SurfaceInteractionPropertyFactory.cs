/*
 * Converts loosely typed Python arguments into Friction, GapConductance and SurfaceBehavior
 * objects, and raises PythonAPIException for values out of range or argument sets that do not fit.
 * A null argument means the argument was not given. ToPositive wraps
 * PythonValueConverter.ToFiniteDouble and adds the rule that the value must be above 0.
 * CreateSurfaceBehavior sends each optional argument through Take, which asks UsesValue whether
 * the chosen pressure-overclosure type reads that argument, so an argument the type does not read
 * raises an error instead of being dropped.
 */
using System;
using CaeModel;

namespace APIs.Python
{
    /// <summary>
    /// Makes the surface interaction properties of the pmx.create makers.
    /// </summary>
    internal static class SurfaceInteractionPropertyFactory
    {
        #region Methods

        /// <summary>
        /// The coefficient is always converted and must be above 0, while the stick slope is
        /// optional.
        /// </summary>
        public static Friction CreateFriction(object coefficient, object stickSlope)
        {
            double coefficientValue = ToPositive(coefficient, "coefficient");
            // A missing stick slope reaches Friction as NaN; a given one goes through the same
            // positive check as the coefficient.
            double stickSlopeValue = stickSlope == null ? double.NaN : ToPositive(stickSlope, "stick_slope");
            return new Friction(coefficientValue, stickSlopeValue);
        }

        public static GapConductance CreateGapConductance(object conductance, object conductanceTable)
        {
            // Both sides compare null-ness, so the call fails when both arguments are missing and
            // when both are given; exactly one of the two passes.
            if ((conductance == null) == (conductanceTable == null))
                throw new PythonAPIException("Give either the argument 'conductance' or 'conductance_table'.");
            if (conductance != null)
            {
                double value = PythonValueConverter.ToFiniteDouble(conductance, "conductance");
                // A constant conductance is stored as a one-row, three-column table, value then 0,
                // 0, the same width the tabular form must have; 5.0 becomes {{5.0, 0, 0}}.
                return new GapConductance(GapConductanceEnum.Constant, new double[][] { new double[] { value, 0, 0 } });
            }
            return new GapConductance(GapConductanceEnum.Tabular, PythonTableConverter.ToTable(conductanceTable,
                                                                                                 "conductance_table", 3));
        }

        public static SurfaceBehavior CreateSurfaceBehavior(string pressureOverclosureType, object c0, object p0, object k,
                                                            object sInf, object pressureOverclosure)
        {
            // No type given falls back to Hard, which UsesValue maps to no arguments, so any value
            // passed with it is refused by Take.
            PressureOverclosureEnum type = pressureOverclosureType == null ? PressureOverclosureEnum.Hard :
                PythonValueConverter.ToEnum<PressureOverclosureEnum>(pressureOverclosureType, "pressure_overclosure_type");
            SurfaceBehavior behavior = new SurfaceBehavior(type);
            // Take runs before the positive check, so an argument the type does not use is
            // reported even when its value is also invalid; the checks run in the order c0, p0, k,
            // s_inf, then the table.
            if (Take(type, c0, "c0")) behavior.C0 = ToPositive(c0, "c0");
            if (Take(type, p0, "p0")) behavior.P0 = ToPositive(p0, "p0");
            if (Take(type, k, "k")) behavior.K = ToPositive(k, "k");
            if (Take(type, sInf, "s_inf")) behavior.Sinf = ToPositive(sInf, "s_inf");
            // A table given for a type other than Tabular is already refused inside Take; this
            // else branch only enforces that Tabular does get its table.
            if (Take(type, pressureOverclosure, "pressure_overclosure"))
                behavior.PressureOverclosure = PythonTableConverter.ToTable(pressureOverclosure, "pressure_overclosure", 2);
            else if (type == PressureOverclosureEnum.Tabular)
                throw new PythonAPIException("The Tabular pressure_overclosure_type needs the argument 'pressure_overclosure'.");
            return behavior;
        }

        // Hard none, Linear k, s_inf and c0, Exponential c0 and p0, Tabular pressure_overclosure and Tied k
        public static bool UsesValue(PressureOverclosureEnum type, string argumentName)
        {
            // Hard and any enum value not listed reach the default and use no argument; names are
            // compared with the exact Python spellings, such as "s_inf", not the C# ones.
            switch (type)
            {
                case PressureOverclosureEnum.Linear:
                    return argumentName == "k" || argumentName == "s_inf" || argumentName == "c0";
                case PressureOverclosureEnum.Exponential:
                    return argumentName == "c0" || argumentName == "p0";
                case PressureOverclosureEnum.Tabular:
                    return argumentName == "pressure_overclosure";
                case PressureOverclosureEnum.Tied:
                    return argumentName == "k";
                default:
                    return false;
            }
        }

        // True when the value is given; a value the type does not use is refused
        private static bool Take(PressureOverclosureEnum type, object value, string argumentName)
        {
            // A missing argument is never an error here, whatever the type; only a given one is
            // checked against UsesValue.
            if (value == null)
                return false;
            if (!UsesValue(type, argumentName))
                throw new PythonAPIException("The pressure_overclosure_type " + type + " does not use the argument '" +
                                             argumentName + "'.");
            return true;
        }

        private static double ToPositive(object value, string argumentName)
        {
            double result = PythonValueConverter.ToFiniteDouble(value, argumentName);
            // Zero is refused as well as negative values, so 0.0 for c0 raises the same error as
            // -1.
            if (result <= 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must be larger than 0.");
            return result;
        }

        #endregion
    }
}
