using System;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// The properties of a model: its space and type, the physical constants (positive infinity for undefined),
    /// the global results file of a submodel and the cycles and smoothing of a slip wear model.
    /// </summary>
    [Serializable]
    public class ModelProperties
    {
        // Properties                                                                                                               
        public ModelSpaceEnum ModelSpace { get; set; }
        public ModelType ModelType { get; set; }
        public double AbsoluteZero { get; set; }
        public double StefanBoltzmann { get; set; }
        public double NewtonGravity { get; set; }
        public string GlobalResultsFileName { get; set; }
        public EquationContainer NumberOfCycles { get; set; }
        public EquationContainer CyclesIncrement { get; set; }
        public EquationContainer NumOfSmoothingSteps { get; set; }
        public bool BdmRemeshing { get; set; }
        public CaeResults.SlipWearResultsEnum SlipWearResults { get; set; }


        // Constructors                                                                                                             
        public ModelProperties()
        {
            ModelSpace = ModelSpaceEnum.Undefined;
            ModelType = ModelType.GeneralModel;
            AbsoluteZero = double.PositiveInfinity;
            StefanBoltzmann = double.PositiveInfinity;
            NewtonGravity = double.PositiveInfinity;
            GlobalResultsFileName = null;
            NumberOfCycles = EquationValues.Create(1000);
            CyclesIncrement = EquationValues.Create(100);
            NumOfSmoothingSteps = EquationValues.Create(3);
            BdmRemeshing = false;
            SlipWearResults = CaeResults.SlipWearResultsEnum.All;
        }
    }

    /// <summary>
    /// The unit system of a model.
    /// </summary>
    [Serializable]
    public class UnitSystem
    {
        // Properties                                                                                                               
        public UnitSystemType UnitSystemType { get; set; }


        // Constructors                                                                                                             
        public UnitSystem()
            : this(UnitSystemType.Undefined)
        {
        }
        public UnitSystem(UnitSystemType unitSystemType)
        {
            UnitSystemType = unitSystemType;
        }
    }
}
