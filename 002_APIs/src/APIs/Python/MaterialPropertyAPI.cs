/*
 * Wraps one material property for the Python side and turns it back into the argument values its
 * pmx.create maker takes. The PropertyTypes map gives each property class its maker name.
 * GetPropertyType, the maker name, the part description and ToString all read that same map.
 * GetValues checks the property's class in turn and reads its equation containers: a temperature
 * table of one row at temperature 0 comes out as plain numbers, and any other table comes out as a
 * NumericArrayAPI. GetPropertyCopy hands out DeepClone's result rather than the wrapped instance.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace APIs.Python
{
    /// <summary>
    /// A detached material property, made by a pmx.create maker or read from a material.
    /// </summary>
    public class MaterialPropertyAPI : DetachedPartAPI
    {
        #region Fields

        // The property types, named after the pmx.create makers
        private static readonly Dictionary<Type, string> PropertyTypes = new Dictionary<Type, string>
        {
            { typeof(Elastic), "elastic" },
            { typeof(Density), "density" },
            { typeof(ElasticWithDensity), "elastic_with_density" },
            { typeof(ElasticEngineeringConstants), "elastic_engineering_constants" },
            { typeof(ElasticLamina), "elastic_lamina" },
            { typeof(Plastic), "plastic" },
            { typeof(SlipWear), "slip_wear" },
            { typeof(CompositeStrength), "composite_strength" },
            { typeof(SpecificHeat), "specific_heat" },
            { typeof(ThermalConductivity), "thermal_conductivity" },
            { typeof(ThermalExpansion), "thermal_expansion" }
        };
        /// <summary>
        /// The wrapped property; GetPropertyCopy lets it out only as a clone.
        /// </summary>
        private readonly MaterialProperty _property;

        #endregion

        #region Constructors

        internal MaterialPropertyAPI(MaterialProperty property)
        {
            _property = property;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Looks the property up in PropertyTypes through FindMakerName, with "material property"
        /// as the label for that lookup.
        /// </summary>
        internal static string GetPropertyType(MaterialProperty property)
        {
            return FindMakerName(PropertyTypes, property, "material property");
        }

        internal MaterialProperty GetPropertyCopy()
        {
            return _property.DeepClone();
        }

        protected override Dictionary<string, object> GetValues()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            // Elastic: a single row at temperature 0, e.g. [[210000, 0.3, 0]], gives
            // youngs_modulus 210000 and poissons_ratio 0.3. With more rows, the whole table,
            // Poisson's ratio column included, goes into youngs_modulus and poissons_ratio is
            // None. That is the same shape CreateElastic takes back.
            if (_property is Elastic elastic)
            {
                if (IsConstant(elastic.YoungsPoissonsTemp))
                {
                    values["youngs_modulus"] = elastic.YoungsPoissonsTemp[0][0].Value;
                    values["poissons_ratio"] = elastic.YoungsPoissonsTemp[0][1].Value;
                }
                else
                {
                    values["youngs_modulus"] = ToTable(elastic.YoungsPoissonsTemp);
                    values["poissons_ratio"] = null;
                }
            }
            else if (_property is Density density)
                values["density"] = ToSingleValue(density.DensityTemp);
            else if (_property is ElasticWithDensity withDensity)
            {
                values["youngs_modulus"] = withDensity.YoungsModulus.Value;
                values["poissons_ratio"] = withDensity.PoissonsRatio.Value;
                values["density"] = withDensity.Density.Value;
            }
            else if (_property is ElasticEngineeringConstants engineering)
                values["constants"] = ToTable(engineering.EngineeringConstantsTemp);
            else if (_property is ElasticLamina lamina)
                values["constants"] = ToTable(lamina.LaminaConstantsTemp);
            else if (_property is Plastic plastic)
            {
                values["stress_strain"] = ToTable(plastic.StressStrainTemp);
                values["hardening"] = plastic.Hardening.ToString();
            }
            else if (_property is SlipWear slipWear)
            {
                values["hardness"] = slipWear.Hardness.Value;
                values["wear_coefficient"] = slipWear.WearCoefficient.Value;
            }
            else if (_property is CompositeStrength strength)
            {
                values["tensile_strength_1"] = strength.TensileStrength1.Value;
                values["compressive_strength_1"] = strength.CompressiveStrength1.Value;
                values["tensile_strength_2"] = strength.TensileStrength2.Value;
                values["compressive_strength_2"] = strength.CompressiveStrength2.Value;
                values["shear_strength_12"] = strength.ShearStrength12.Value;
                values["shear_strength_23"] = strength.ShearStrength23.Value;
                values["tsai_wu_coefficient"] = strength.TsaiWuCoefficient.Value;
            }
            else if (_property is SpecificHeat specificHeat)
                values["specific_heat"] = ToSingleValue(specificHeat.SpecificHeatTemp);
            else if (_property is ThermalConductivity conductivity)
                values["thermal_conductivity"] = ToSingleValue(conductivity.ThermalConductivityTemp);
            else if (_property is ThermalExpansion expansion)
            {
                values["thermal_expansion"] = ToSingleValue(expansion.ThermalExpansionTemp);
                // ZeroTemperature stays null unless it was given when the property was made, so
                // None is returned for it then.
                values["zero_temperature"] = expansion.ZeroTemperature == null ? null : (object)expansion.ZeroTemperature.Value;
            }
            else
                GetPropertyType(_property);
            return values;
        }

        // A table of one row at temperature 0 is a constant
        private static bool IsConstant(EquationContainer[][] table)
        {
            // The last column holds the temperature. Example: [[7.85e-9, 0]] is constant, while
            // [[7.85e-9, 20]] or any two-row table is not.
            return table.Length == 1 && table[0][table[0].Length - 1].Value == 0;
        }

        private static object ToSingleValue(EquationContainer[][] table)
        {
            // Example: a density table [[7.85e-9, 0]] yields 7.85e-9, while [[7.8e-9, 20],
            // [7.7e-9, 100]] yields a 2-by-2 NumericArrayAPI.
            return IsConstant(table) ? (object)table[0][0].Value : ToTable(table);
        }

        private static NumericArrayAPI ToTable(EquationContainer[][] table)
        {
            double[][] values = PythonEquationTableConverter.ToValues(table);
            // The column count is taken from the first row, so an empty table gives a 0-by-0
            // array. The loop copies the jagged array into the rectangular form NumericArrayAPI
            // takes.
            int columnCount = values.Length == 0 ? 0 : values[0].Length;
            double[,] copy = new double[values.Length, columnCount];
            for (int i = 0; i < values.Length; i++)
                for (int j = 0; j < columnCount; j++) copy[i, j] = values[i][j];
            return new NumericArrayAPI(copy);
        }

        protected override string GetTypeName()
        {
            return nameof(MaterialProperty);
        }

        protected override string GetMakerName()
        {
            return GetPropertyType(_property);
        }

        protected override string GetPartDescription()
        {
            return GetPropertyType(_property) + " material property";
        }

        public override string ToString()
        {
            // Shows only the maker name, e.g. type=plastic, not the values.
            return ToCallString("type=" + GetPropertyType(_property));
        }

        #endregion
    }
}
