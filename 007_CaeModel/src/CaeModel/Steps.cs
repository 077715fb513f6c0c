using System;
using CaeGlobals;

namespace CaeModel
{
    [Serializable]
    public enum IncrementationTypeEnum
    {
        Default,
        Automatic,
        Direct
    }

    [Serializable]
    public enum SolverTypeEnum
    {
        None,
        Default,
        Spooles,
        Pardiso,
        PaStiX,
        IterativeScaling,
        IterativeCholesky
    }

    /// <summary>
    /// An analysis step with its boundary conditions, loads, defined fields and outputs. An output frequency of
    /// int.MinValue is unset.
    /// </summary>
    [Serializable]
    public abstract class Step : NamedClass
    {
        // Variables                                                                                                                
        protected OrderedDictionary<string, BoundaryCondition> _boundaryConditions;
        protected OrderedDictionary<string, Load> _loads;
        protected OrderedDictionary<string, DefinedField> _definedFields;
        protected OrderedDictionary<string, FieldOutput> _fieldOutputs;
        protected OrderedDictionary<string, HistoryOutput> _historyOutputs;
        protected StepControls _stepControls;


        // Properties                                                                                                               
        public OrderedDictionary<string, BoundaryCondition> BoundaryConditions { get { return _boundaryConditions; } }
        public OrderedDictionary<string, Load> Loads { get { return _loads; } }
        public OrderedDictionary<string, DefinedField> DefinedFields { get { return _definedFields; } }
        public OrderedDictionary<string, FieldOutput> FieldOutputs { get { return _fieldOutputs; } }
        public OrderedDictionary<string, HistoryOutput> HistoryOutputs { get { return _historyOutputs; } }
        public StepControls StepControls { get { return _stepControls; } set { _stepControls = value; } }
        public bool Perturbation { get; set; }
        public bool Nlgeom { get; set; }
        public int MaxIncrements { get; set; }
        public IncrementationTypeEnum IncrementationType { get; set; }
        public SolverTypeEnum SolverType { get; set; }
        public int OutputFrequency { get; set; }
        public bool RunAnalysis { get; set; }


        // Constructors                                                                                                             
        public Step(string name)
            : base(name)
        {
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            _boundaryConditions = new OrderedDictionary<string, BoundaryCondition>("Boundary conditions", comparer);
            _loads = new OrderedDictionary<string, Load>("Loads", comparer);
            _definedFields = new OrderedDictionary<string, DefinedField>("Defined fields", comparer);
            _fieldOutputs = new OrderedDictionary<string, FieldOutput>("Field outputs", comparer);
            _historyOutputs = new OrderedDictionary<string, HistoryOutput>("History outputs", comparer);
            _stepControls = new StepControls();
            Perturbation = false;
            Nlgeom = false;
            MaxIncrements = 100;
            IncrementationType = IncrementationTypeEnum.Default;
            SolverType = SolverTypeEnum.Default;
            OutputFrequency = 1;
            RunAnalysis = true;
        }


        // Methods                                                                                                                  
        protected static bool IsMechanical(BoundaryCondition boundaryCondition)
        {
            return boundaryCondition is FixedBC || boundaryCondition is DisplacementRotation ||
                   boundaryCondition is SubmodelBC;
        }
        protected static bool IsMechanical(Load load)
        {
            return !IsThermal(load);
        }
        protected static bool IsThermal(Load load)
        {
            return load is CFlux || load is DFlux || load is BodyFlux || load is FilmHeatTransfer ||
                   load is RadiationHeatTransfer;
        }
        /// <summary>
        /// A mechanical step takes the displacement boundary conditions.
        /// </summary>
        public virtual bool IsBoundaryConditionSupported(BoundaryCondition boundaryCondition)
        {
            return IsMechanical(boundaryCondition);
        }
        /// <summary>
        /// A mechanical step takes the mechanical loads; a pretension takes a step that is solved in increments.
        /// </summary>
        public virtual bool IsLoadSupported(Load load)
        {
            return IsMechanical(load) && !(load is PreTensionLoad);
        }
        /// <summary>
        /// A mechanical step takes a defined temperature.
        /// </summary>
        public virtual bool IsDefinedFieldSupported(DefinedField definedField)
        {
            return definedField is DefinedTemperature;
        }
        /// <summary>
        /// A perturbation step is linearized about the state at the end of the previous step.
        /// </summary>
        public virtual bool IsPerturbationSupported()
        {
            return false;
        }
    }

    /// <summary>
    /// A static step solved in increments: with Default incrementation the solver chooses them, with Automatic
    /// they start at the initial increment within the minimum and maximum, with Direct they are fixed to the initial
    /// increment.
    /// </summary>
    [Serializable]
    public class StaticStep : Step
    {
        // Properties                                                                                                               
        public double TimePeriod { get; set; }
        public double InitialTimeIncrement { get; set; }
        public double MinTimeIncrement { get; set; }
        public double MaxTimeIncrement { get; set; }
        public bool Direct { get; set; }


        // Constructors                                                                                                             
        public StaticStep(string name)
            : base(name)
        {
            TimePeriod = 1;
            InitialTimeIncrement = 1;
            MinTimeIncrement = 1E-5;
            MaxTimeIncrement = 1E30;
            Direct = false;
        }


        // Methods                                                                                                                  
        public override bool IsLoadSupported(Load load)
        {
            return IsMechanical(load);
        }
    }

    [Serializable]
    public class SlipWearStep : StaticStep
    {
        // Constructors                                                                                                             
        public SlipWearStep(string name)
            : base(name)
        {
        }
    }

    [Serializable]
    public enum SolutionProcedureEnum
    {
        Implicit,
        Explicit
    }

    /// <summary>
    /// A dynamic step integrated in time with the alpha method, implicitly or explicitly.
    /// </summary>
    [Serializable]
    public class DynamicStep : StaticStep
    {
        // Properties                                                                                                               
        public double Alpha { get; set; }
        public SolutionProcedureEnum SolutionProcedure { get; set; }
        public bool RelativeToAbsolute { get; set; }
        public Damping Damping { get; set; }


        // Constructors                                                                                                             
        public DynamicStep(string name)
            : base(name)
        {
            Alpha = -0.05;
            SolutionProcedure = SolutionProcedureEnum.Implicit;
            RelativeToAbsolute = false;
            Damping = new Damping();
        }
    }

    /// <summary>
    /// A dynamic step solved in the eigenmodes of a previous frequency step, in time or as a steady state within the
    /// relative error.
    /// </summary>
    [Serializable]
    public class ModalDynamicsStep : StaticStep
    {
        // Properties                                                                                                               
        public bool SteadyState { get; set; }
        public double RelativeError { get; set; }
        public ModalDamping ModalDamping { get; set; }


        // Constructors                                                                                                             
        public ModalDynamicsStep(string name)
            : base(name)
        {
            IncrementationType = IncrementationTypeEnum.Automatic;
            SteadyState = false;
            RelativeError = 0.01;
            ModalDamping = new ModalDamping();
        }


        // Methods                                                                                                                  
        public override bool IsLoadSupported(Load load)
        {
            return IsMechanical(load) && !(load is PreTensionLoad);
        }
    }

    /// <summary>
    /// A heat transfer step, transient or steady state; Deltmx is the largest temperature change of an increment.
    /// </summary>
    [Serializable]
    public class HeatTransferStep : StaticStep
    {
        // Properties                                                                                                               
        public bool SteadyState { get; set; }
        public double Deltmx { get; set; }


        // Constructors                                                                                                             
        public HeatTransferStep(string name)
            : base(name)
        {
            SteadyState = false;
            Deltmx = double.PositiveInfinity;
        }


        // Methods                                                                                                                  
        public override bool IsBoundaryConditionSupported(BoundaryCondition boundaryCondition)
        {
            return boundaryCondition is TemperatureBC;
        }
        public override bool IsLoadSupported(Load load)
        {
            return IsThermal(load);
        }
        public override bool IsDefinedFieldSupported(DefinedField definedField)
        {
            return false;
        }
    }

    /// <summary>
    /// A step that solves the temperatures and the displacements; it takes the thermal and mechanical boundary
    /// conditions and all loads.
    /// </summary>
    [Serializable]
    public abstract class TempDispStep : HeatTransferStep
    {
        // Constructors                                                                                                             
        public TempDispStep(string name)
            : base(name)
        {
        }


        // Methods                                                                                                                  
        public override bool IsBoundaryConditionSupported(BoundaryCondition boundaryCondition)
        {
            return boundaryCondition is TemperatureBC || IsMechanical(boundaryCondition);
        }
        public override bool IsLoadSupported(Load load)
        {
            return true;
        }
    }

    /// <summary>
    /// A step that solves the temperatures and the displacements together.
    /// </summary>
    [Serializable]
    public class CoupledTempDispStep : TempDispStep
    {
        // Constructors                                                                                                             
        public CoupledTempDispStep(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// A step that solves the temperatures first and the displacements with them.
    /// </summary>
    [Serializable]
    public class UncoupledTempDispStep : TempDispStep
    {
        // Constructors                                                                                                             
        public UncoupledTempDispStep(string name)
            : base(name)
        {
        }
    }

    /// <summary>
    /// The eigenfrequencies in the range (NaN for none), stored for a later modal step when Storage is set; a
    /// cyclic symmetric model gets the modes between the minimum and maximum (int.MinValue for unset).
    /// </summary>
    [Serializable]
    public class FrequencyStep : Step
    {
        // Properties                                                                                                               
        public int NumOfFrequencies { get; set; }
        public double LowerFrequency { get; set; }
        public double UpperFrequency { get; set; }
        public bool Storage { get; set; }
        public int CyclicSymmetryModeMin { get; set; }
        public int CyclicSymmetryModeMax { get; set; }


        // Constructors                                                                                                             
        public FrequencyStep(string name)
            : base(name)
        {
            NumOfFrequencies = 10;
            LowerFrequency = double.NaN;
            UpperFrequency = double.NaN;
            Storage = false;
            CyclicSymmetryModeMin = int.MinValue;
            CyclicSymmetryModeMax = int.MinValue;
        }


        // Methods                                                                                                                  
        public override bool IsLoadSupported(Load load)
        {
            return false;
        }
        public override bool IsPerturbationSupported()
        {
            return true;
        }
    }

    /// <summary>
    /// The complex eigenfrequencies of a rotating model, from the modes of a previous frequency step.
    /// </summary>
    [Serializable]
    public class ComplexFrequencyStep : Step
    {
        // Properties                                                                                                               
        public int NumOfFrequencies { get; set; }


        // Constructors                                                                                                             
        public ComplexFrequencyStep(string name)
            : base(name)
        {
            NumOfFrequencies = 10;
            SolverType = SolverTypeEnum.None;
        }


        // Methods                                                                                                                  
        public override bool IsLoadSupported(Load load)
        {
            return false;
        }
    }

    /// <summary>
    /// The buckling factors of the loads, found within the accuracy.
    /// </summary>
    [Serializable]
    public class BuckleStep : Step
    {
        // Properties                                                                                                               
        public int NumOfBucklingFactors { get; set; }
        public double Accuracy { get; set; }


        // Constructors                                                                                                             
        public BuckleStep(string name)
            : base(name)
        {
            NumOfBucklingFactors = 1;
            Accuracy = 0.01;
        }


        // Methods                                                                                                                  
        public override bool IsPerturbationSupported()
        {
            return true;
        }
    }

    /// <summary>
    /// The steady state response to harmonic loading in the frequency range, or to a nonharmonic periodic loading
    /// of the time range in Fourier terms, from the modes of a previous frequency step.
    /// </summary>
    [Serializable]
    public class SteadyStateDynamicsStep : Step
    {
        // Properties                                                                                                               
        public bool Harmonic { get; set; }
        public double LowerFrequency { get; set; }
        public double UpperFrequency { get; set; }
        public int NumDataPoints { get; set; }
        public double Bias { get; set; }
        public int NumFourierTerms { get; set; }
        public double TimeLower { get; set; }
        public double TimeUpper { get; set; }
        public ModalDamping ModalDamping { get; set; }


        // Constructors                                                                                                             
        public SteadyStateDynamicsStep(string name)
            : base(name)
        {
            Harmonic = true;
            LowerFrequency = 0;
            UpperFrequency = 100;
            NumDataPoints = 20;
            Bias = 3;
            NumFourierTerms = 20;
            TimeLower = 0;
            TimeUpper = 1;
            ModalDamping = new ModalDamping();
        }
    }

    /// <summary>
    /// The displacements of its boundary conditions, which move the mesh; it is not written to the solver input.
    /// </summary>
    [Serializable]
    public class BoundaryDisplacementStep : Step
    {
        // Constructors                                                                                                             
        public BoundaryDisplacementStep(string name)
            : base(name)
        {
        }


        // Methods                                                                                                                  
        public override bool IsBoundaryConditionSupported(BoundaryCondition boundaryCondition)
        {
            return boundaryCondition is FixedBC || boundaryCondition is DisplacementRotation;
        }
        public override bool IsLoadSupported(Load load)
        {
            return false;
        }
        public override bool IsDefinedFieldSupported(DefinedField definedField)
        {
            return false;
        }
    }
}
