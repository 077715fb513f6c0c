using System;
using System.Collections.Generic;

namespace CaeModel
{
    [Serializable]
    public enum DampingTypeEnum
    {
        Off,
        RayleighMass
    }

    /// <summary>
    /// The Rayleigh damping of a dynamic step: alpha times the mass plus beta times the stiffness.
    /// </summary>
    [Serializable]
    public class Damping
    {
        // Properties                                                                                                               
        public DampingTypeEnum DampingType { get; set; }
        public double Alpha { get; set; }
        public double Beta { get; set; }


        // Constructors                                                                                                             
        public Damping()
        {
            DampingType = DampingTypeEnum.Off;
            Alpha = 0;
            Beta = 0;
        }
    }

    [Serializable]
    public enum ModalDampingTypeEnum
    {
        Off,
        Viscous,
        Direct,
        RayleighMassAndStiffness
    }

    /// <summary>
    /// The damping of a modal step: one viscous damping ratio for all modes, a ratio per mode range (Direct), or
    /// Rayleigh damping of alpha times the mass plus beta times the stiffness.
    /// </summary>
    [Serializable]
    public class ModalDamping
    {
        // Properties                                                                                                               
        public ModalDampingTypeEnum DampingType { get; set; }
        public double ViscousDampingRatio { get; set; }
        public List<CaeJob.DampingRatioAndRange> DampingRatiosAndRanges { get; set; }
        public double Alpha { get; set; }
        public double Beta { get; set; }


        // Constructors                                                                                                             
        public ModalDamping()
        {
            DampingType = ModalDampingTypeEnum.Off;
            ViscousDampingRatio = 0;
            DampingRatiosAndRanges = new List<CaeJob.DampingRatioAndRange>();
            Alpha = 0;
            Beta = 0;
        }
    }

    /// <summary>
    /// The controls of a step, written as *Controls; an empty one keeps the solver defaults.
    /// </summary>
    [Serializable]
    public class StepControls
    {
        // Variables                                                                                                                
        private List<StepControlParameter> _parameters;


        // Properties                                                                                                               
        public List<StepControlParameter> Parameters { get { return _parameters; } }


        // Constructors                                                                                                             
        public StepControls()
        {
            _parameters = new List<StepControlParameter>();
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Adds the parameter in place of one of the same type.
        /// </summary>
        public void AddParameter(StepControlParameter parameter)
        {
            _parameters.RemoveAll(existing => existing.GetType() == parameter.GetType());
            _parameters.Add(parameter);
        }
    }

    /// <summary>
    /// A parameter line of *Controls. A value left at int.MinValue or NaN is unset and keeps the solver default.
    /// </summary>
    [Serializable]
    public abstract class StepControlParameter
    {
    }

    /// <summary>
    /// *Controls, Parameters=Time incrementation.
    /// </summary>
    [Serializable]
    public class TimeIncrementationStepControlParameter : StepControlParameter
    {
        // Properties                                                                                                               
        public int I0 { get; set; } = int.MinValue;
        public int IR { get; set; } = int.MinValue;
        public int IP { get; set; } = int.MinValue;
        public int IC { get; set; } = int.MinValue;
        public int IL { get; set; } = int.MinValue;
        public int IG { get; set; } = int.MinValue;
        public int IS { get; set; } = int.MinValue;
        public int IA { get; set; } = int.MinValue;
        public int IJ { get; set; } = int.MinValue;
        public int IT { get; set; } = int.MinValue;
        public double Df { get; set; } = double.NaN;
        public double DC { get; set; } = double.NaN;
        public double DB { get; set; } = double.NaN;
        public double DA { get; set; } = double.NaN;
        public double DS { get; set; } = double.NaN;
        public double DH { get; set; } = double.NaN;
        public double DD { get; set; } = double.NaN;
        public double WG { get; set; } = double.NaN;
    }

    /// <summary>
    /// *Controls, Parameters=Field.
    /// </summary>
    [Serializable]
    public class FieldStepControlParameter : StepControlParameter
    {
        // Properties                                                                                                               
        public double Rna { get; set; } = double.NaN;
        public double Cna { get; set; } = double.NaN;
        public double Q0a { get; set; } = double.NaN;
        public double Qua { get; set; } = double.NaN;
        public double Rpa { get; set; } = double.NaN;
        public double Ea { get; set; } = double.NaN;
        public double Cea { get; set; } = double.NaN;
        public double Rla { get; set; } = double.NaN;
    }

    /// <summary>
    /// *Controls, Parameters=Contact.
    /// </summary>
    [Serializable]
    public class ContactStepControlParameter : StepControlParameter
    {
        // Properties                                                                                                               
        public double Delcon { get; set; } = double.NaN;
        public double Alea { get; set; } = double.NaN;
        public int Kscalemax { get; set; } = int.MinValue;
        public int Itf2f { get; set; } = int.MinValue;
    }

    /// <summary>
    /// *Controls, Reset: back to the solver defaults.
    /// </summary>
    [Serializable]
    public class ResetStepControlParameter : StepControlParameter
    {
    }
}
