/*
 * Describes a material as a named list of properties, one per property class, and defines the
 * property classes themselves. Material.AddProperty scans the existing list and throws a
 * CaeException when a property of exactly the same runtime type is already there. Table properties
 * pass their double rows through the shared ToTable helper, which wraps each number in an
 * EquationContainer. Scalar properties wrap each constructor argument the same way. A property
 * object only stores values and does no checking of row lengths or ranges.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A material starts with an empty description, no temperature dependence and no properties;
    /// properties come in through AddProperty or through the list returned by Properties.
    /// </summary>
    [Serializable]
    public class Material : NamedClass
    {
        // Variables                                                                                                                
        private string _description;
        /// <summary>
        /// Only stored and exposed here; nothing in this class reads it or checks it against the
        /// property tables.
        /// </summary>
        private bool _temperatureDependent;
        private List<MaterialProperty> _properties;


        // Properties                                                                                                               
        public string Description { get { return _description; } set { _description = value; } }
        public bool TemperatureDependent { get { return _temperatureDependent; } set { _temperatureDependent = value; } }
        /// <summary>
        /// Returns the list itself, not a copy, so items added through it skip the one-per-type
        /// check in AddProperty.
        /// </summary>
        public List<MaterialProperty> Properties { get { return _properties; } }


        // Constructors                                                                                                             
        public Material(string name)
            : base(name)
        {
            _description = "";
            _temperatureDependent = false;
            _properties = new List<MaterialProperty>();
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Adds the property; a material holds one property of each type.
        /// </summary>
        public void AddProperty(MaterialProperty property)
        {
            // Every property already held is checked before anything is added, so a throw leaves
            // the list unchanged.
            foreach (MaterialProperty existing in _properties)
            {
                // The check compares exact runtime types: Elastic and ElasticWithDensity are
                // different classes, so a material may hold one of each, and likewise Density and
                // ElasticWithDensity.
                if (existing.GetType() == property.GetType())
                    throw new CaeException("The material '" + _name + "' already holds a " + property.GetType().Name +
                                           " property.");
            }
            _properties.Add(property);
        }
    }

    /// <summary>
    /// A material property. Tables hold one row per temperature, the temperature in the last column.
    /// </summary>
    [Serializable]
    public abstract class MaterialProperty
    {
        // Methods                                                                                                                  
        protected static EquationContainer[][] ToTable(double[][] values)
        {
            // Builds a jagged table with the same shape as the input: each row keeps its own
            // length, and an empty input gives an empty table; for example { {210000, 0.3, 20} }
            // becomes one row of three containers.
            EquationContainer[][] table = new EquationContainer[values.Length][];
            for (int i = 0; i < values.Length; i++)
            {
                table[i] = new EquationContainer[values[i].Length];
                // Each number is wrapped separately by EquationValues.Create, in the input's
                // column order.
                for (int j = 0; j < values[i].Length; j++) table[i][j] = EquationValues.Create(values[i][j]);
            }
            return table;
        }
    }

    /// <summary>
    /// Holds the densities as a table built by ToTable from the rows given to the constructor.
    /// </summary>
    [Serializable]
    public class Density : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] DensityTemp { get; set; }


        // Constructors                                                                                                             
        public Density(double[][] densityTemp)
        {
            DensityTemp = ToTable(densityTemp);
        }
    }

    /// <summary>
    /// Isotropic elastic constants per temperature row, converted by ToTable.
    /// </summary>
    [Serializable]
    public class Elastic : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] YoungsPoissonsTemp { get; set; }


        // Constructors                                                                                                             
        public Elastic(double[][] youngsPoissonsTemp)
        {
            // The column order follows the property name: a row such as {210000, 0.3, 20} is read
            // as modulus, ratio and temperature, and ToTable doesn't check the column count.
            YoungsPoissonsTemp = ToTable(youngsPoissonsTemp);
        }
    }

    /// <summary>
    /// Constant elastic constants together with the density.
    /// </summary>
    [Serializable]
    public class ElasticWithDensity : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer YoungsModulus { get; set; }
        public EquationContainer PoissonsRatio { get; set; }
        public EquationContainer Density { get; set; }


        // Constructors                                                                                                             
        public ElasticWithDensity(double youngsModulus, double poissonsRatio, double density)
        {
            // Each single value is wrapped on its own; unlike the table classes this property has
            // no temperature column.
            YoungsModulus = EquationValues.Create(youngsModulus);
            PoissonsRatio = EquationValues.Create(poissonsRatio);
            Density = EquationValues.Create(density);
        }
    }

    /// <summary>
    /// Orthotropic elastic constants: E1, E2, E3, nu12, nu13, nu23, G12, G13, G23 and the temperature in a row.
    /// </summary>
    [Serializable]
    public class ElasticEngineeringConstants : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] EngineeringConstantsTemp { get; set; }


        // Constructors                                                                                                             
        public ElasticEngineeringConstants(double[][] engineeringConstantsTemp)
        {
            // With nine constants and the temperature, each row has ten columns; ToTable keeps
            // whatever length each row has, so a short row is stored as given.
            EngineeringConstantsTemp = ToTable(engineeringConstantsTemp);
        }
    }

    /// <summary>
    /// Plane stress lamina constants: E1, E2, nu12, G12, G13, G23 and the temperature in a row.
    /// </summary>
    [Serializable]
    public class ElasticLamina : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] LaminaConstantsTemp { get; set; }


        // Constructors                                                                                                             
        public ElasticLamina(double[][] laminaConstantsTemp)
        {
            // Six constants plus the temperature give seven columns per row, stored unchanged by
            // ToTable.
            LaminaConstantsTemp = ToTable(laminaConstantsTemp);
        }
    }

    /// <summary>
    /// The hardening kind stored with a Plastic property, one value for the whole table.
    /// </summary>
    [Serializable]
    public enum PlasticHardening
    {
        Isotropic,
        Kinematic,
        Combined
    }

    /// <summary>
    /// The yield stress, the plastic strain and the temperature in a row.
    /// </summary>
    [Serializable]
    public class Plastic : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] StressStrainTemp { get; set; }
        /// <summary>
        /// Applies to every row of StressStrainTemp; it isn't given per temperature.
        /// </summary>
        public PlasticHardening Hardening { get; set; }


        // Constructors                                                                                                             
        public Plastic(double[][] stressStrainTemp, PlasticHardening hardening)
        {
            // Example row {250, 0, 20}: yield stress 250 at zero plastic strain and temperature
            // 20, following the column order in the class summary.
            StressStrainTemp = ToTable(stressStrainTemp);
            Hardening = hardening;
        }
    }

    /// <summary>
    /// Hardness and wear coefficient as two single values, with no temperature table.
    /// </summary>
    [Serializable]
    public class SlipWear : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer Hardness { get; set; }
        public EquationContainer WearCoefficient { get; set; }


        // Constructors                                                                                                             
        public SlipWear(double hardness, double wearCoefficient)
        {
            Hardness = EquationValues.Create(hardness);
            WearCoefficient = EquationValues.Create(wearCoefficient);
        }
    }

    /// <summary>
    /// Six scalar strengths and one coefficient, each in its own container, with no temperature
    /// column.
    /// </summary>
    [Serializable]
    public class CompositeStrength : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer TensileStrength1 { get; set; }
        public EquationContainer CompressiveStrength1 { get; set; }
        public EquationContainer TensileStrength2 { get; set; }
        public EquationContainer CompressiveStrength2 { get; set; }
        public EquationContainer ShearStrength12 { get; set; }
        public EquationContainer ShearStrength23 { get; set; }
        public EquationContainer TsaiWuCoefficient { get; set; }


        // Constructors                                                                                                             
        public CompositeStrength(double tensileStrength1, double compressiveStrength1, double tensileStrength2,
                                 double compressiveStrength2, double shearStrength12, double shearStrength23,
                                 double tsaiWuCoefficient)
        {
            // Values are stored in constructor argument order, with no check on sign or on the
            // relation between tensile and compressive values.
            TensileStrength1 = EquationValues.Create(tensileStrength1);
            CompressiveStrength1 = EquationValues.Create(compressiveStrength1);
            TensileStrength2 = EquationValues.Create(tensileStrength2);
            CompressiveStrength2 = EquationValues.Create(compressiveStrength2);
            ShearStrength12 = EquationValues.Create(shearStrength12);
            ShearStrength23 = EquationValues.Create(shearStrength23);
            TsaiWuCoefficient = EquationValues.Create(tsaiWuCoefficient);
        }
    }

    /// <summary>
    /// Specific heat rows, converted by ToTable like the other temperature tables.
    /// </summary>
    [Serializable]
    public class SpecificHeat : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] SpecificHeatTemp { get; set; }


        // Constructors                                                                                                             
        public SpecificHeat(double[][] specificHeatTemp)
        {
            SpecificHeatTemp = ToTable(specificHeatTemp);
        }
    }

    /// <summary>
    /// Conductivity rows, converted by ToTable; the row layout isn't checked here.
    /// </summary>
    [Serializable]
    public class ThermalConductivity : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] ThermalConductivityTemp { get; set; }


        // Constructors                                                                                                             
        public ThermalConductivity(double[][] thermalConductivityTemp)
        {
            ThermalConductivityTemp = ToTable(thermalConductivityTemp);
        }
    }

    /// <summary>
    /// The expansion coefficient and the temperature in a row; the zero temperature, when given, is the temperature
    /// at which the coefficients were measured.
    /// </summary>
    [Serializable]
    public class ThermalExpansion : MaterialProperty
    {
        // Properties                                                                                                               
        public EquationContainer[][] ThermalExpansionTemp { get; set; }
        /// <summary>
        /// Null means no zero temperature was given; the constructor leaves it null, so a caller
        /// that needs one sets it afterwards.
        /// </summary>
        public EquationContainer ZeroTemperature { get; set; }


        // Constructors                                                                                                             
        public ThermalExpansion(double[][] thermalExpansionTemp)
        {
            ThermalExpansionTemp = ToTable(thermalExpansionTemp);
            ZeroTemperature = null;
        }
    }
}
