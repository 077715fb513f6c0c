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
            Elastic elastic = new Elastic(Zeros(table));
            SetTable(elastic.YoungsPoissonsTemp, table, "youngs_modulus");
            return elastic;
        }

        public static MaterialProperty CreateDensity(object density)
        {
            EquationString[][] table = ToSingleValueTable(density, "density");
            Density property = new Density(Zeros(table));
            SetTable(property.DensityTemp, table, "density");
            return property;
        }

        public static MaterialProperty CreateElasticWithDensity(object youngsModulus, object poissonsRatio, object density)
        {
            ElasticWithDensity property = new ElasticWithDensity(0, 0, 0);
            SetEquation(property.YoungsModulus, ToEquation(youngsModulus, "youngs_modulus"), "youngs_modulus");
            SetEquation(property.PoissonsRatio, ToEquation(poissonsRatio, "poissons_ratio"), "poissons_ratio");
            SetEquation(property.Density, ToEquation(density, "density"), "density");
            return property;
        }

        public static MaterialProperty CreateElasticEngineeringConstants(object constants)
        {
            EquationString[][] table = ToTable(constants, "constants", 10);
            ElasticEngineeringConstants property = new ElasticEngineeringConstants(Zeros(table));
            SetTable(property.EngineeringConstantsTemp, table, "constants");
            double[][] values = ToValues(property.EngineeringConstantsTemp);
            CheckIncreasingTemperatures(values, "constants");
            for (int i = 0; i < values.Length; i++)
            {
                double[] r = values[i];
                double e1 = r[0], e2 = r[1], e3 = r[2], v12 = r[3], v13 = r[4], v23 = r[5];
                double v21 = v12 * e2 / e1, v31 = v13 * e3 / e1, v32 = v23 * e3 / e2;
                bool stable = e1 > 0 && e2 > 0 && e3 > 0 && r[6] > 0 && r[7] > 0 && r[8] > 0 &&
                              Math.Abs(v12) < Math.Sqrt(e1 / e2) && Math.Abs(v13) < Math.Sqrt(e1 / e3) &&
                              Math.Abs(v23) < Math.Sqrt(e2 / e3) &&
                              1 - v12 * v21 - v23 * v32 - v13 * v31 - 2 * v21 * v32 * v13 > 0;
                if (!stable)
                    throw new PythonAPIException("The row " + i + " of the argument 'constants' is not physically stable.");
            }
            return property;
        }

        public static MaterialProperty CreateElasticLamina(object constants)
        {
            EquationString[][] table = ToTable(constants, "constants", 7);
            ElasticLamina property = new ElasticLamina(Zeros(table));
            SetTable(property.LaminaConstantsTemp, table, "constants");
            double[][] values = ToValues(property.LaminaConstantsTemp);
            CheckIncreasingTemperatures(values, "constants");
            for (int i = 0; i < values.Length; i++)
            {
                double[] r = values[i];
                bool stable = r[0] > 0 && r[1] > 0 && r[3] > 0 && r[4] > 0 && r[5] > 0 &&
                              Math.Abs(r[2]) < Math.Sqrt(r[0] / r[1]);
                if (!stable)
                    throw new PythonAPIException("The row " + i + " of the argument 'constants' is not physically stable.");
            }
            return property;
        }

        public static MaterialProperty CreatePlastic(object stressStrain, string hardening)
        {
            PlasticHardening hardeningType = hardening == null ? PlasticHardening.Isotropic :
                                             PythonValueConverter.ToEnum<PlasticHardening>(hardening, "hardening");
            EquationString[][] table = ToTable(stressStrain, "stress_strain", 3);
            Plastic plastic = new Plastic(Zeros(table), hardeningType);
            SetTable(plastic.StressStrainTemp, table, "stress_strain");
            return plastic;
        }

        public static MaterialProperty CreateSlipWear(object hardness, object wearCoefficient)
        {
            SlipWear slipWear = new SlipWear(0, 0);
            SetEquation(slipWear.Hardness, ToEquation(hardness, "hardness"), "hardness");
            SetEquation(slipWear.WearCoefficient, ToEquation(wearCoefficient, "wear_coefficient"), "wear_coefficient");
            return slipWear;
        }

        public static MaterialProperty CreateCompositeStrength(object tensileStrength1, object compressiveStrength1,
                                                               object tensileStrength2, object compressiveStrength2,
                                                               object shearStrength12, object shearStrength23,
                                                               object tsaiWuCoefficient)
        {
            CompositeStrength strength = new CompositeStrength(0, 0, 0, 0, 0, 0, -0.5);
            SetEquation(strength.TensileStrength1, ToEquation(tensileStrength1, "tensile_strength_1"), "tensile_strength_1");
            SetEquation(strength.CompressiveStrength1, ToEquation(compressiveStrength1, "compressive_strength_1"),
                        "compressive_strength_1");
            SetEquation(strength.TensileStrength2, ToEquation(tensileStrength2, "tensile_strength_2"), "tensile_strength_2");
            SetEquation(strength.CompressiveStrength2, ToEquation(compressiveStrength2, "compressive_strength_2"),
                        "compressive_strength_2");
            SetEquation(strength.ShearStrength12, ToEquation(shearStrength12, "shear_strength_12"), "shear_strength_12");
            SetEquation(strength.ShearStrength23, ToEquation(shearStrength23, "shear_strength_23"), "shear_strength_23");
            if (tsaiWuCoefficient != null)
                SetEquation(strength.TsaiWuCoefficient, ToEquation(tsaiWuCoefficient, "tsai_wu_coefficient"),
                            "tsai_wu_coefficient");
            //
            double coefficient = strength.TsaiWuCoefficient.Value;
            if (coefficient <= -1 || coefficient >= 1)
                throw new PythonAPIException("The argument 'tsai_wu_coefficient' must be larger than -1 and smaller than 1.");
            return strength;
        }

        public static MaterialProperty CreateSpecificHeat(object specificHeat)
        {
            EquationString[][] table = ToSingleValueTable(specificHeat, "specific_heat");
            SpecificHeat property = new SpecificHeat(Zeros(table));
            SetTable(property.SpecificHeatTemp, table, "specific_heat");
            return property;
        }

        public static MaterialProperty CreateThermalConductivity(object thermalConductivity)
        {
            EquationString[][] table = ToSingleValueTable(thermalConductivity, "thermal_conductivity");
            ThermalConductivity property = new ThermalConductivity(Zeros(table));
            SetTable(property.ThermalConductivityTemp, table, "thermal_conductivity");
            return property;
        }

        public static MaterialProperty CreateThermalExpansion(object thermalExpansion, object zeroTemperature)
        {
            EquationString[][] table = ToSingleValueTable(thermalExpansion, "thermal_expansion");
            ThermalExpansion property = new ThermalExpansion(Zeros(table));
            SetTable(property.ThermalExpansionTemp, table, "thermal_expansion");
            if (zeroTemperature != null)
            {
                property.ZeroTemperature = new EquationContainer(typeof(StringDoubleConverter), 0, null, false);
                SetEquation(property.ZeroTemperature, ToEquation(zeroTemperature, "zero_temperature"), "zero_temperature");
            }
            return property;
        }

        // One value, or rows of [value, temperature]
        private static EquationString[][] ToSingleValueTable(object value, string argumentName)
        {
            if (IsScalar(value))
                return new[] { new[] { ToEquation(value, argumentName), Zero() } };
            return ToTable(value, argumentName, 2);
        }

        private static EquationString Zero()
        {
            return PythonValueConverter.ToEquationString(0.0, "temperature");
        }

        private static double[][] Zeros(EquationString[][] table)
        {
            double[][] values = new double[table.Length][];
            for (int i = 0; i < table.Length; i++) values[i] = new double[table[i].Length];
            return values;
        }

        private static void CheckIncreasingTemperatures(double[][] values, string argumentName)
        {
            for (int i = 1; i < values.Length; i++)
            {
                int last = values[i].Length - 1;
                if (values[i][last] <= values[i - 1][last])
                    throw new PythonAPIException("The temperatures of the argument '" + argumentName +
                                                 "' must be strictly increasing.");
            }
        }

        #endregion
    }
}
