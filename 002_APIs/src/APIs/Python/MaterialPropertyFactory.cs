/*
 * Builds the model's material properties from Python arguments and checks them before returning
 * them. Table-based properties go through CreateFromTable: a scalar becomes one row at temperature
 * 0, and a list becomes rows of a fixed column count. The property is constructed on a zero table
 * of that shape, and its containers are then filled with the equations. Single-value properties
 * start from zero values and get each container set through SetEquation. The engineering-constants
 * and lamina makers then run CheckStableRows on the filled values, and composite strength checks
 * its Tsai-Wu coefficient range.
 */
using System;
using CaeGlobals;
using CaeModel;
using static APIs.Python.PythonEquationTableConverter;

namespace APIs.Python
{
    /// <summary>
    /// Makes the material properties of the pmx.create makers. A value is a number or an equation string; a table holds
    /// one row per temperature, the temperature in the last column, and a single value is a row at temperature 0.
    /// </summary>
    internal static class MaterialPropertyFactory
    {
        #region Methods

        public static MaterialProperty CreateElastic(object youngsModulus, object poissonsRatio)
        {
            EquationString[][] table;
            // A scalar Young's modulus makes the row [youngs_modulus, poissons_ratio, 0]. A list
            // must already carry Poisson's ratio and the temperature in each 3-column row, so a
            // separate poissons_ratio is rejected there.
            if (IsScalar(youngsModulus))
            {
                if (poissonsRatio == null)
                    throw new PythonAPIException("The argument 'poissons_ratio' is required with a single 'youngs_modulus'.");
                table = new[] { new[] { ToEquation(youngsModulus, "youngs_modulus"), ToEquation(poissonsRatio, "poissons_ratio"),
                                        Zero() } };
            }
            else
            {
                if (poissonsRatio != null)
                    throw new PythonAPIException("The argument 'poissons_ratio' is given in the rows of 'youngs_modulus' and " +
                                                 "must be None with them.");
                table = ToTable(youngsModulus, "youngs_modulus", 3);
            }
            // "youngs_modulus" names the whole table in error messages, since Poisson's ratio sits
            // in its rows.
            return CreateFromTable(table, values => new Elastic(values), elastic => elastic.YoungsPoissonsTemp, "youngs_modulus");
        }

        public static MaterialProperty CreateDensity(object density)
        {
            return CreateFromTable(ToSingleValueTable(density, "density"), values => new Density(values),
                                   property => property.DensityTemp, "density");
        }

        public static MaterialProperty CreateElasticWithDensity(object youngsModulus, object poissonsRatio, object density)
        {
            // Constructed with zeros so the containers exist; SetEquation then overwrites each
            // one.
            ElasticWithDensity property = new ElasticWithDensity(0, 0, 0);
            SetEquation(property.YoungsModulus, youngsModulus, "youngs_modulus");
            SetEquation(property.PoissonsRatio, poissonsRatio, "poissons_ratio");
            SetEquation(property.Density, density, "density");
            return property;
        }

        public static MaterialProperty CreateElasticEngineeringConstants(object constants)
        {
            // Ten columns per row: e1, e2, e3, v12, v13, v23, three further values that must be
            // positive, and the temperature last.
            ElasticEngineeringConstants property = CreateFromTable(ToTable(constants, "constants", 10),
                values => new ElasticEngineeringConstants(values), constantsProperty => constantsProperty.EngineeringConstantsTemp,
                "constants");
            // The check runs after SetTable, so it sees the containers' numeric values rather than
            // the raw arguments.
            CheckStableRows(property.EngineeringConstantsTemp, "constants", r =>
            {
                double e1 = r[0], e2 = r[1], e3 = r[2], v12 = r[3], v13 = r[4], v23 = r[5];
                // The minor ratios follow from symmetry, v21 = v12·e2/e1 and so on, and the last
                // condition is the positive determinant of the orthotropic compliance. Example: e1
                // = e2 = e3 = 200 with every v = 0.3 gives 1 − 3·0.09 − 2·0.027 = 0.676 > 0, so
                // the row passes. Every v = 0.6 gives 1 − 1.08 − 0.432 < 0, so it fails.
                double v21 = v12 * e2 / e1, v31 = v13 * e3 / e1, v32 = v23 * e3 / e2;
                return e1 > 0 && e2 > 0 && e3 > 0 && r[6] > 0 && r[7] > 0 && r[8] > 0 &&
                       Math.Abs(v12) < Math.Sqrt(e1 / e2) && Math.Abs(v13) < Math.Sqrt(e1 / e3) &&
                       Math.Abs(v23) < Math.Sqrt(e2 / e3) &&
                       1 - v12 * v21 - v23 * v32 - v13 * v31 - 2 * v21 * v32 * v13 > 0;
            });
            return property;
        }

        public static MaterialProperty CreateElasticLamina(object constants)
        {
            // Seven columns per row, temperature last. r[2] is bounded by sqrt(r[0]/r[1]): r[0] =
            // 140 and r[1] = 10 allow |r[2]| up to just under 3.74.
            ElasticLamina property = CreateFromTable(ToTable(constants, "constants", 7), values => new ElasticLamina(values),
                                                     lamina => lamina.LaminaConstantsTemp, "constants");
            CheckStableRows(property.LaminaConstantsTemp, "constants", r => r[0] > 0 && r[1] > 0 && r[3] > 0 && r[4] > 0 &&
                            r[5] > 0 && Math.Abs(r[2]) < Math.Sqrt(r[0] / r[1]));
            return property;
        }

        public static MaterialProperty CreatePlastic(object stressStrain, string hardening)
        {
            // Hardening defaults to Isotropic when None; any other string must name a
            // PlasticHardening member through ToEnum.
            PlasticHardening hardeningType = hardening == null ? PlasticHardening.Isotropic :
                                             PythonValueConverter.ToEnum<PlasticHardening>(hardening, "hardening");
            return CreateFromTable(ToTable(stressStrain, "stress_strain", 3), values => new Plastic(values, hardeningType),
                                   plastic => plastic.StressStrainTemp, "stress_strain");
        }

        public static MaterialProperty CreateSlipWear(object hardness, object wearCoefficient)
        {
            SlipWear slipWear = new SlipWear(0, 0);
            SetEquation(slipWear.Hardness, hardness, "hardness");
            SetEquation(slipWear.WearCoefficient, wearCoefficient, "wear_coefficient");
            return slipWear;
        }

        public static MaterialProperty CreateCompositeStrength(object tensileStrength1, object compressiveStrength1,
                                                               object tensileStrength2, object compressiveStrength2,
                                                               object shearStrength12, object shearStrength23,
                                                               object tsaiWuCoefficient)
        {
            // -0.5 is the coefficient kept when tsai_wu_coefficient is None; the six strengths are
            // always overwritten.
            CompositeStrength strength = new CompositeStrength(0, 0, 0, 0, 0, 0, -0.5);
            SetEquation(strength.TensileStrength1, tensileStrength1, "tensile_strength_1");
            SetEquation(strength.CompressiveStrength1, compressiveStrength1, "compressive_strength_1");
            SetEquation(strength.TensileStrength2, tensileStrength2, "tensile_strength_2");
            SetEquation(strength.CompressiveStrength2, compressiveStrength2, "compressive_strength_2");
            SetEquation(strength.ShearStrength12, shearStrength12, "shear_strength_12");
            SetEquation(strength.ShearStrength23, shearStrength23, "shear_strength_23");
            if (tsaiWuCoefficient != null)
                SetEquation(strength.TsaiWuCoefficient, tsaiWuCoefficient, "tsai_wu_coefficient");
            //
            double coefficient = strength.TsaiWuCoefficient.Value;
            // The range check runs on the default too, and both ends are excluded: -1 and 1 are
            // rejected, while -0.5 passes.
            if (coefficient <= -1 || coefficient >= 1)
                throw new PythonAPIException("The argument 'tsai_wu_coefficient' must be larger than -1 and smaller than 1.");
            return strength;
        }

        public static MaterialProperty CreateSpecificHeat(object specificHeat)
        {
            return CreateFromTable(ToSingleValueTable(specificHeat, "specific_heat"), values => new SpecificHeat(values),
                                   property => property.SpecificHeatTemp, "specific_heat");
        }

        public static MaterialProperty CreateThermalConductivity(object thermalConductivity)
        {
            return CreateFromTable(ToSingleValueTable(thermalConductivity, "thermal_conductivity"),
                                   values => new ThermalConductivity(values), property => property.ThermalConductivityTemp,
                                   "thermal_conductivity");
        }

        public static MaterialProperty CreateThermalExpansion(object thermalExpansion, object zeroTemperature)
        {
            ThermalExpansion property = CreateFromTable(ToSingleValueTable(thermalExpansion, "thermal_expansion"),
                                                        values => new ThermalExpansion(values),
                                                        expansion => expansion.ThermalExpansionTemp, "thermal_expansion");
            // ZeroTemperature is left null when not given. Otherwise a container with value 0 is
            // made first, so SetEquation has a container to write into.
            if (zeroTemperature != null)
            {
                property.ZeroTemperature = new EquationContainer(typeof(StringDoubleConverter), 0, null, false);
                SetEquation(property.ZeroTemperature, zeroTemperature, "zero_temperature");
            }
            return property;
        }

        // One value, or rows of [value, temperature]
        private static EquationString[][] ToSingleValueTable(object value, string argumentName)
        {
            // Example: 1.2e-5 becomes [[1.2e-5, 0]], while [[1.1e-5, 20], [1.3e-5, 200]] stays a
            // 2-column table.
            if (IsScalar(value))
                return new[] { new[] { ToEquation(value, argumentName), Zero() } };
            return ToTable(value, argumentName, 2);
        }

        private static EquationString Zero()
        {
            return PythonValueConverter.ToEquationString(0.0, "temperature");
        }

        // A property made with a table of zeros, its table then set to the equations
        private static T CreateFromTable<T>(EquationString[][] table, Func<double[][], T> create,
                                            Func<T, EquationContainer[][]> getTable, string argumentName)
        {
            // The zero table copies each row's length, so the constructor allocates containers in
            // the same shape that SetTable fills. getTable must return the new property's own
            // containers for the equations to land in it.
            double[][] zeros = new double[table.Length][];
            for (int i = 0; i < table.Length; i++) zeros[i] = new double[table[i].Length];
            T property = create(zeros);
            SetTable(getTable(property), table, argumentName);
            return property;
        }

        // The temperatures must increase and every row must be physically stable
        private static void CheckStableRows(EquationContainer[][] table, string argumentName, Func<double[], bool> isStable)
        {
            double[][] values = ToValues(table);
            // Temperatures sit in the last column and must rise strictly from row to row: 20 then
            // 100 passes, 20 then 20 throws. A single row is never compared.
            for (int i = 1; i < values.Length; i++)
            {
                int last = values[i].Length - 1;
                if (values[i][last] <= values[i - 1][last])
                    throw new PythonAPIException("The temperatures of the argument '" + argumentName +
                                                 "' must be strictly increasing.");
            }
            // Rows are reported by zero-based index, so the second row appears as "The row 1".
            for (int i = 0; i < values.Length; i++)
            {
                if (!isStable(values[i]))
                    throw new PythonAPIException("The row " + i + " of the argument '" + argumentName +
                                                 "' is not physically stable.");
            }
        }

        #endregion
    }
}
