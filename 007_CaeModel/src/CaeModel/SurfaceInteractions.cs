using System;
using System.Collections.Generic;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// The contact behavior of contact pairs, made of surface interaction properties, one of each type.
    /// </summary>
    [Serializable]
    public class SurfaceInteraction : NamedClass
    {
        // Variables                                                                                                                
        private List<SurfaceInteractionProperty> _properties;


        // Properties                                                                                                               
        public List<SurfaceInteractionProperty> Properties { get { return _properties; } }


        // Constructors                                                                                                             
        public SurfaceInteraction(string name)
            : base(name)
        {
            _properties = new List<SurfaceInteractionProperty>();
        }


        // Methods                                                                                                                  
        public void AddProperty(SurfaceInteractionProperty property)
        {
            foreach (SurfaceInteractionProperty existing in _properties)
            {
                if (existing.GetType() == property.GetType())
                    throw new CaeException("The surface interaction '" + _name + "' already holds a " +
                                           property.GetType().Name + " property.");
            }
            _properties.Add(property);
        }
    }

    [Serializable]
    public abstract class SurfaceInteractionProperty
    {
    }

    [Serializable]
    public enum PressureOverclosureEnum
    {
        Hard,
        Linear,
        Exponential,
        Tabular,
        Tied
    }

    /// <summary>
    /// The pressure-overclosure relation of the contact: c0 the clearance at zero pressure and p0 the pressure at
    /// zero clearance (exponential), k the slope and sinf the tension at large clearances (linear, tied), or a table
    /// of pressure and overclosure rows (tabular).
    /// </summary>
    [Serializable]
    public class SurfaceBehavior : SurfaceInteractionProperty
    {
        // Properties                                                                                                               
        public PressureOverclosureEnum PressureOverclosureType { get; set; }
        public double C0 { get; set; }
        public double P0 { get; set; }
        public double K { get; set; }
        public double Sinf { get; set; }
        public double[][] PressureOverclosure { get; set; }


        // Constructors                                                                                                             
        public SurfaceBehavior(PressureOverclosureEnum pressureOverclosureType)
        {
            PressureOverclosureType = pressureOverclosureType;
            C0 = double.NaN;
            P0 = double.NaN;
            K = double.NaN;
            Sinf = double.NaN;
            PressureOverclosure = null;
        }
    }

    /// <summary>
    /// The friction coefficient and the stick slope, the tangential stiffness while sticking (NaN for the solver
    /// default).
    /// </summary>
    [Serializable]
    public class Friction : SurfaceInteractionProperty
    {
        // Properties                                                                                                               
        public double Coefficient { get; set; }
        public double StickSlope { get; set; }


        // Constructors                                                                                                             
        public Friction(double coefficient, double stickSlope)
        {
            Coefficient = coefficient;
            StickSlope = stickSlope;
        }
    }

    [Serializable]
    public enum GapConductanceEnum
    {
        Constant,
        Tabular
    }

    /// <summary>
    /// The heat conductance across the contact: rows of conductance, contact pressure and temperature.
    /// </summary>
    [Serializable]
    public class GapConductance : SurfaceInteractionProperty
    {
        // Properties                                                                                                               
        public GapConductanceEnum GapConductanceType { get; set; }
        public double[][] ConductnancePressureTemp { get; set; }


        // Constructors                                                                                                             
        public GapConductance(GapConductanceEnum gapConductanceType, double[][] conductancePressureTemp)
        {
            GapConductanceType = gapConductanceType;
            ConductnancePressureTemp = conductancePressureTemp;
        }
    }
}
