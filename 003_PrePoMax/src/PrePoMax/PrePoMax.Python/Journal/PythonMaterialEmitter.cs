/*
 * Turns a material into Python journal text. The text is an add or replace call on
 * pmx.model.materials, and its property list holds one pmx.create expression per material
 * property. GetMaker picks that expression by the property's type. The table helpers then cut each
 * equation table down to what the material uses: without a temperature dependency, Used keeps the
 * needed rows and zeroes their temperature column, and IsConstant then lets Column write one value
 * instead of a table. Each call is followed by a deactivate call when the material is inactive,
 * and is counted as one emitted command.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace PrePoMax.Python.Journal
{
    public static class PythonMaterialEmitter
    {
        #region Material

        public static void Add(PythonJournalWriter writer, Material material)
        {
            // All arguments, including the property list, are built before Statement runs. A
            // property that throws NotSupportedException therefore writes nothing for this
            // material. On an add, description and temperature_dependent come back as null when
            // they hold their default.
            writer.Statement(writer.Call("pmx.model.materials", "add",
                PythonValueFormatter.Text(material.Name),
                GetProperties(material),
                GetDescription(material, false),
                GetTemperatureDependent(material, false)));
            // The deactivate call must come after the add, because it names the material that the
            // add creates.
            PythonModelItemEmitter.EmitState(writer, "pmx.model.materials", material);
            writer.CountEmittedCommand();
        }

        public static void Replace(PythonJournalWriter writer, string oldName, Material material)
        {
            // Unlike Add, a replace always states description and temperature_dependent, even as
            // an empty text or False, so the replaced material's values are given explicitly.
            writer.Statement(writer.Call("pmx.model.materials", "replace",
                PythonValueFormatter.Text(oldName),
                PythonValueFormatter.Text(material.Name),
                GetProperties(material),
                GetDescription(material, true),
                GetTemperatureDependent(material, true)));
            PythonModelItemEmitter.EmitState(writer, "pmx.model.materials", material);
            writer.CountEmittedCommand();
        }

        private static string GetDescription(Material material, bool replace)
        {
            // Example: a null description gives null on an add, but on a replace it gives
            // description= with an empty text.
            if (!replace && string.IsNullOrEmpty(material.Description))
                return null;
            return "description=" + PythonValueFormatter.Text(material.Description ?? "");
        }

        private static string GetTemperatureDependent(Material material, bool replace)
        {
            if (material.TemperatureDependent)
                return "temperature_dependent=True";
            if (!replace)
                return null;   // false is the default for a material created anew
            return "temperature_dependent=False";
        }

        /// <summary>
        /// Properties keep their order. A material without properties gives "[]".
        /// </summary>
        private static string GetProperties(Material material)
        {
            var makers = new List<string>();
            foreach (var property in material.Properties)
                makers.Add(GetMaker(property, material.TemperatureDependent));
            return "[" + string.Join(", ", makers) + "]";
        }

        #endregion

        /// <summary>
        /// One pmx.create call that builds the property. Without a temperature dependency only the
        /// rows in use are kept and their temperature column is set to 0; with one, the whole table
        /// is kept.
        /// </summary>
        public static string GetMaker(MaterialProperty property, bool temperatureDependent)
        {
            // Density keeps one row when there is no temperature dependency. Example: rows
            // [7.85e-9, 20] and [7.8e-9, 100] become the single row [7.85e-9, 0], which is
            // constant, so only 7.85e-9 is written. With a temperature dependency both rows stay
            // and the full table is written.
            if (property is Density density)
                return PythonJournalWriter.Join("pmx.create.density",
                    Column(Used(density.DensityTemp, temperatureDependent, true), 0, "density"));

            if (property is ElasticWithDensity withDensity)
                return PythonJournalWriter.Join("pmx.create.elastic_with_density",
                    Scalar(withDensity.YoungsModulus, "youngs_modulus"),
                    Scalar(withDensity.PoissonsRatio, "poissons_ratio"),
                    Scalar(withDensity.Density, "density"));

            if (property is Elastic elastic)
            {
                // A constant table gives Young's modulus and Poisson's ratio as two separate
                // values. Any other table is written whole as one argument.
                var table = Used(elastic.YoungsPoissonsTemp, temperatureDependent, true);
                if (IsConstant(table))
                    return PythonJournalWriter.Join("pmx.create.elastic",
                        Column(table, 0, "youngs_modulus"),
                        Column(table, 1, "poissons_ratio"));
                return PythonJournalWriter.Join("pmx.create.elastic", Table(table, "elastic"));
            }

            if (property is ElasticEngineeringConstants engineering)
                return PythonJournalWriter.Join("pmx.create.elastic_engineering_constants",
                    Table(Used(engineering.EngineeringConstantsTemp, temperatureDependent, true),
                        "elastic_engineering_constants"));

            if (property is ElasticLamina lamina)
                return PythonJournalWriter.Join("pmx.create.elastic_lamina",
                    Table(Used(lamina.LaminaConstantsTemp, temperatureDependent, true), "elastic_lamina"));

            // Plastic passes firstRowOnly false: every stress-strain row is kept, and without a
            // temperature dependency only the last column of each row is set to 0. The hardening
            // is written as the text of its enum value.
            if (property is Plastic plastic)
                return PythonJournalWriter.Join("pmx.create.plastic",
                    Table(Used(plastic.StressStrainTemp, temperatureDependent, false), "plastic"),
                    "hardening=" + PythonValueFormatter.Text(plastic.Hardening.ToString()));

            if (property is SlipWear slipWear)
                return PythonJournalWriter.Join("pmx.create.slip_wear",
                    Scalar(slipWear.Hardness, "hardness"),
                    Scalar(slipWear.WearCoefficient, "wear_coefficient"));

            if (property is CompositeStrength strength)
                return PythonJournalWriter.Join("pmx.create.composite_strength",
                    Scalar(strength.TensileStrength1, "tensile_strength_1"),
                    Scalar(strength.CompressiveStrength1, "compressive_strength_1"),
                    Scalar(strength.TensileStrength2, "tensile_strength_2"),
                    Scalar(strength.CompressiveStrength2, "compressive_strength_2"),
                    Scalar(strength.ShearStrength12, "shear_strength_12"),
                    Scalar(strength.ShearStrength23, "shear_strength_23"),
                    Scalar(strength.TsaiWuCoefficient, "tsai_wu_coefficient"));

            if (property is SpecificHeat specificHeat)
                return PythonJournalWriter.Join("pmx.create.specific_heat",
                    Column(Used(specificHeat.SpecificHeatTemp, temperatureDependent, true), 0, "specific_heat"));

            if (property is ThermalConductivity thermalConductivity)
                return PythonJournalWriter.Join("pmx.create.thermal_conductivity",
                    Column(Used(thermalConductivity.ThermalConductivityTemp, temperatureDependent, true),
                        0, "thermal_conductivity"));

            if (property is ThermalExpansion thermalExpansion)
                return PythonJournalWriter.Join("pmx.create.thermal_expansion",
                    Column(Used(thermalExpansion.ThermalExpansionTemp, temperatureDependent, true),
                        0, "thermal_expansion"),
                    GetZeroTemperature(thermalExpansion));

            // Every property type without a branch above ends here, before any statement is
            // written.
            throw new NotSupportedException("the material property " + property.GetType().Name + " has no pmx.create maker");
        }

        private static string GetZeroTemperature(ThermalExpansion thermalExpansion)
        {
            if (thermalExpansion.ZeroTemperature == null)
                return null;
            // The null check above means Scalar only formats the value here.
            return "zero_temperature=" + Scalar(thermalExpansion.ZeroTemperature, "zero_temperature");
        }

        /// <summary>
        /// The table as it is used without a temperature dependency: the first row only, or every
        /// row, with the last (temperature) column set to 0.
        /// </summary>
        private static EquationContainer[][] Used(EquationContainer[][] table, bool temperatureDependent,
            bool firstRowOnly)
        {
            // In these cases the caller gets the same array back, with the temperature values
            // unchanged.
            if (temperatureDependent || table == null || table.Length == 0)
                return table;

            // When firstRowOnly is true, only row 0 is used, even if the table has several rows.
            int rowCount = firstRowOnly ? 1 : table.Length;
            var used = new EquationContainer[rowCount][];
            for (int row = 0; row < rowCount; row++)
            {
                // Array.Clone copies the row shallowly. The last cell is then replaced with a new
                // container rather than changed in place, so the material's own table keeps its
                // temperatures.
                used[row] = (EquationContainer[])table[row].Clone();
                if (used[row].Length == 0) continue;
                // Example: the row [200, 0.05, 20] becomes [200, 0.05, 0], with a plain 0 that is
                // not an equation. IsConstant later depends on that.
                used[row][used[row].Length - 1] = new EquationContainer(typeof(StringDoubleConverter), 0, null, false);
            }
            return used;
        }

        /// <summary>
        /// One column of a table: the scalar it holds where the table is constant, the table
        /// itself where it is not.
        /// </summary>
        private static string Column(EquationContainer[][] table, int column, string name)
        {
            // The name only appears in exception messages. It never becomes a keyword in the
            // output.
            if (table == null || table.Length == 0)
                throw new NotSupportedException("the material property '" + name + "' carries no values");
            // Returns the single value in that column of the only row. A table with several rows,
            // or a temperature that is an equation or non-zero, falls through and is written
            // whole.
            if (IsConstant(table))
                return Scalar(table[0][column], name);
            return Table(table, name);
        }

        /// <summary>
        /// A table as a list of rows, top row first.
        /// </summary>
        private static string Table(EquationContainer[][] table, string name)
        {
            if (table == null || table.Length == 0)
                throw new NotSupportedException("the material property '" + name + "' carries no values");

            var rows = new List<string>();
            // A row without cells gives "[]". A null cell makes Scalar throw with the table's
            // name.
            foreach (var tableRow in table)
            {
                var cells = new List<string>();
                foreach (var cell in tableRow)
                    cells.Add(Scalar(cell, name));
                rows.Add("[" + string.Join(", ", cells) + "]");
            }
            return "[" + string.Join(", ", rows) + "]";
        }

        /// <summary>
        /// The table has one row whose last value is a plain 0: nothing depends on temperature.
        /// </summary>
        private static bool IsConstant(EquationContainer[][] table)
        {
            // Any table with more than one row counts as temperature dependent, even if all its
            // temperatures are 0.
            if (table.Length != 1 || table[0].Length == 0)
                return false;
            var last = table[0][table[0].Length - 1];
            // Example: [210000, 0.3, 0] is constant. [210000, 0.3, 20], or a row whose last cell
            // holds an equation, is not.
            return !last.IsEquation() && last.Value == 0;
        }

        private static string Scalar(EquationContainer value, string name)
        {
            // Used, Column and Table all send their cells through this check, so a missing value
            // stops the whole material.
            if (value == null)
                throw new NotSupportedException("the material property '" + name + "' is missing");
            return PythonValueFormatter.Equation(value);
        }
    }
}
