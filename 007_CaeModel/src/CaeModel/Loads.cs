/*
 * Holds the loads a step can apply as serializable classes under one abstract Load base. The base
 * fixes the 2D flag, names the amplitude "Default" and the coordinate system "Global", and wraps
 * the phase angle in an EquationContainer. Each derived load keeps its values as EquationContainer
 * objects that EquationValues.Create makes from the constructor's doubles. Vector loads derive a
 * read-only magnitude from their current components on each read. The heat loads and the
 * pretension pass complex false and phase 0 to the base. HydrostaticPressure and ImportedPressure
 * have IsProperlyDefined checks that return false and report the first problem found through an
 * out string.
 */
using System;
using System.Drawing;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A load of a step. An amplitude named "Default" is none; a complex load has a phase angle in degrees.
    /// </summary>
    [Serializable]
    public abstract class Load : MultiRegionNamedClass
    {
        // Variables                                                                                                                
        protected string _amplitudeName;
        protected string _coordinateSystemName;
        protected Color _color;
        /// <summary>
        /// There is no setter, so a load keeps the 2D flag it was built with. HydrostaticPressure
        /// uses that flag in its constructor to pick its default vertical axis.
        /// </summary>
        protected bool _twoD;
        protected bool _complex;
        /// <summary>
        /// The phase is stored as a container even for loads that are not complex. The derived
        /// constructors that pass complex false also pass a phase of 0.
        /// </summary>
        protected EquationContainer _phaseDeg;


        // Properties                                                                                                               
        public string AmplitudeName { get { return _amplitudeName; } set { _amplitudeName = value; } }
        public string CoordinateSystemName { get { return _coordinateSystemName; } set { _coordinateSystemName = value; } }
        public Color Color { get { return _color; } set { _color = value; } }
        public bool TwoD { get { return _twoD; } }
        public bool Complex { get { return _complex; } set { _complex = value; } }
        public EquationContainer PhaseDeg { get { return _phaseDeg; } set { _phaseDeg = value; } }


        // Constructors                                                                                                             
        public Load(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex, double phaseDeg)
            : base(name, regionName, regionType)
        {
            _amplitudeName = "Default";
            _coordinateSystemName = "Global";
            // Loads start royal blue, while initial conditions start orange.
            _color = Color.RoyalBlue;
            _twoD = twoD;
            _complex = complex;
            // The phase is wrapped at construction, so PhaseDeg holds a container until a caller
            // replaces it.
            _phaseDeg = EquationValues.Create(phaseDeg);
        }
    }

    /// <summary>
    /// A concentrated force at nodes.
    /// </summary>
    [Serializable]
    public class CLoad : Load
    {
        // Variables                                                                                                                
        private EquationContainer _f1;
        private EquationContainer _f2;
        private EquationContainer _f3;
        private bool _addOnNodes;


        // Properties                                                                                                               
        public EquationContainer F1 { get { return _f1; } set { _f1 = value; } }
        public EquationContainer F2 { get { return _f2; } set { _f2 = value; } }
        public EquationContainer F3 { get { return _f3; } set { _f3 = value; } }
        /// <summary>
        /// There is no setter. A new container is built from _f1, _f2 and _f3 each time this is
        /// read, so it always follows the current components.
        /// </summary>
        public EquationContainer Magnitude { get { return EquationValues.Create(EquationValues.Length(_f1, _f2, _f3)); } }


        // Constructors                                                                                                             
        public CLoad(string name, string regionName, RegionTypeEnum regionType, double f1, double f2, double f3,
                     bool twoD, bool complex, double phaseDeg, bool addOnNodes)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            _f1 = EquationValues.Create(f1);
            _f2 = EquationValues.Create(f2);
            _f3 = EquationValues.Create(f3);
            _addOnNodes = addOnNodes;
        }
    }

    [Serializable]
    public class MomentLoad : Load
    {
        // Variables                                                                                                                
        private EquationContainer _m1;
        private EquationContainer _m2;
        private EquationContainer _m3;


        // Properties                                                                                                               
        public EquationContainer M1 { get { return _m1; } set { _m1 = value; } }
        public EquationContainer M2 { get { return _m2; } set { _m2 = value; } }
        public EquationContainer M3 { get { return _m3; } set { _m3 = value; } }
        /// <summary>
        /// Like the CLoad magnitude, this is rebuilt from the three moment components on every read
        /// and cannot be assigned.
        /// </summary>
        public EquationContainer Magnitude { get { return EquationValues.Create(EquationValues.Length(_m1, _m2, _m3)); } }


        // Constructors                                                                                                             
        public MomentLoad(string name, string regionName, RegionTypeEnum regionType, double m1, double m2, double m3,
                          bool twoD, bool complex, double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            _m1 = EquationValues.Create(m1);
            _m2 = EquationValues.Create(m2);
            _m3 = EquationValues.Create(m3);
        }
    }

    /// <summary>
    /// A pressure on a surface, scaled by a distribution unless the distribution is "Constant".
    /// </summary>
    [Serializable]
    public class DLoad : Load, IDistribution
    {
        // Variables                                                                                                                
        private EquationContainer _magnitude;
        private string _distributionName;
        private bool _edgeLoad;


        // Properties                                                                                                               
        public EquationContainer Magnitude { get { return _magnitude; } set { _magnitude = value; } }
        /// <summary>
        /// DistributionName is the IDistribution member shared with STLoad and InitialTemperature.
        /// </summary>
        public string DistributionName { get { return _distributionName; } set { _distributionName = value; } }


        // Constructors                                                                                                             
        public DLoad(string name, string regionName, RegionTypeEnum regionType, double magnitude, bool twoD,
                     bool complex, double phaseDeg, bool edgeLoad)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            _magnitude = EquationValues.Create(magnitude);
            // A new pressure starts with the "Constant" distribution, so the magnitude is used as
            // given until another distribution is named.
            _distributionName = "Constant";
            _edgeLoad = edgeLoad;
        }
    }

    [Serializable]
    public enum HydrostaticPressureCutoffEnum
    {
        /// <summary>
        /// None is the value the HydrostaticPressure constructor sets, so a new hydrostatic
        /// pressure has no cutoff.
        /// </summary>
        None,
        Positive,
        Negative
    }

    /// <summary>
    /// A pressure that varies linearly along the direction, from the pressure at the first point to the pressure at
    /// the second point, cut off where it changes sign to the cut off side.
    /// </summary>
    [Serializable]
    public class HydrostaticPressure : Load
    {
        // Properties                                                                                                               
        public EquationContainer X1 { get; set; }
        public EquationContainer Y1 { get; set; }
        public EquationContainer Z1 { get; set; }
        public EquationContainer X2 { get; set; }
        public EquationContainer Y2 { get; set; }
        public EquationContainer Z2 { get; set; }
        public EquationContainer N1 { get; set; }
        public EquationContainer N2 { get; set; }
        public EquationContainer N3 { get; set; }
        public EquationContainer FirstPointPressure { get; set; }
        public EquationContainer SecondPointPressure { get; set; }
        /// <summary>
        /// The cutoff starts as None and can be set later.
        /// </summary>
        public HydrostaticPressureCutoffEnum HydrostaticPressureCutoff { get; set; }


        // Constructors                                                                                                             
        public HydrostaticPressure(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex,
                                   double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            // The defaults put the first point at the origin and the second point one unit away
            // along negative y for 2D or negative z for 3D. The direction points the same way and
            // both pressures are zero. In 2D that gives N = (0, -1, 0) and a second point of (0,
            // -1, 0). These defaults pass IsProperlyDefined.
            X1 = EquationValues.Create(0);
            Y1 = EquationValues.Create(0);
            Z1 = EquationValues.Create(0);
            X2 = EquationValues.Create(0);
            Y2 = EquationValues.Create(twoD ? -1 : 0);
            Z2 = EquationValues.Create(twoD ? 0 : -1);
            N1 = EquationValues.Create(0);
            N2 = EquationValues.Create(twoD ? -1 : 0);
            N3 = EquationValues.Create(twoD ? 0 : -1);
            FirstPointPressure = EquationValues.Create(0);
            SecondPointPressure = EquationValues.Create(0);
            HydrostaticPressureCutoff = HydrostaticPressureCutoffEnum.None;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The direction must not be zero and the two points must lie apart along it.
        /// </summary>
        public bool IsProperlyDefined(out string error)
        {
            // The length is tested first because the distance below divides by it. A zero
            // direction stops here with an error instead of dividing by zero.
            double length = EquationValues.Length(N1, N2, N3);
            if (length == 0)
            {
                error = "The hydrostatic pressure direction must not be zero.";
                return false;
            }
            // The distance is the dot product of (second point minus first point) with N, divided
            // by the length of N. With the 2D defaults the difference is (0, -1, 0) and N is (0,
            // -1, 0), so the dot product is 1. With N = (1, 0, 0) and the same points the dot
            // product is 0 and the check fails.
            double distance = ((X2.Value - X1.Value) * N1.Value + (Y2.Value - Y1.Value) * N2.Value +
                               (Z2.Value - Z1.Value) * N3.Value) / length;
            // Only an exact zero is rejected. A negative distance, where the second point lies
            // behind the first along N, is accepted.
            if (distance == 0)
            {
                error = "The distance between the first and the second point in the hydrostatic pressure direction " +
                        "must not be zero.";
                return false;
            }
            // Success is reported with a null error as well as true.
            error = null;
            return true;
        }
    }

    /// <summary>
    /// A pressure read from the scalar field of one time of an OpenFOAM case, interpolated onto the surface.
    /// </summary>
    [Serializable]
    public class ImportedPressure : Load
    {
        // Properties                                                                                                               
        public string FileName { get; set; }
        public string PressureTime { get; set; }
        public string PressureVariableName { get; set; }
        public EquationContainer GeometryScaleFactor { get; set; }
        public EquationContainer MagnitudeFactor { get; set; }
        /// <summary>
        /// ClosestNode is the default interpolator. The property accepts any member of
        /// CaeResults.InterpolatorEnum.
        /// </summary>
        public CaeResults.InterpolatorEnum InterpolatorType { get; set; }


        // Constructors                                                                                                             
        public ImportedPressure(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex,
                                double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            // The file name, time and variable name start null. A new instance therefore fails
            // IsProperlyDefined with the file message until FileName points to an existing file.
            FileName = null;
            PressureTime = null;
            PressureVariableName = null;
            // Both factors start at 1 and are kept as containers like the other values.
            GeometryScaleFactor = EquationValues.Create(1);
            MagnitudeFactor = EquationValues.Create(1);
            InterpolatorType = CaeResults.InterpolatorEnum.ClosestNode;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The case file must exist and the case folder must hold the field in the folder of the time.
        /// </summary>
        public bool IsProperlyDefined(out string error)
        {
            // The error starts null and at most one branch sets it. Only the first problem found
            // is reported, and the return value is true exactly when no branch set an error.
            error = null;
            if (FileName == null || !System.IO.File.Exists(FileName))
                error = "The OpenFOAM file '" + FileName + "' does not exist.";
            else if (string.IsNullOrEmpty(PressureTime) || string.IsNullOrEmpty(PressureVariableName))
                error = "The pressure time and the pressure variable name must be defined.";
            else
            {
                // The case folder is the directory of the full path of FileName. GetFullPath
                // resolves a relative name against the current directory. For example,
                // case/run.foam with time 100 and variable p leads to the file case/100/p under
                // that directory.
                string caseFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FileName));
                string fieldFile = System.IO.Path.Combine(caseFolder, PressureTime, PressureVariableName);
                // The time folder and the field file are not checked separately. A missing time
                // folder gives this same message.
                if (!System.IO.File.Exists(fieldFile))
                    error = "The time " + PressureTime + " of the OpenFOAM case holds no field " + PressureVariableName +
                            ".";
            }
            return error == null;
        }
    }

    /// <summary>
    /// A surface traction: a force over the surface (F) when the distribution is "Constant", else a traction per
    /// unit area (P) scaled by the distribution.
    /// </summary>
    [Serializable]
    public class STLoad : Load, IDistribution
    {
        // Properties                                                                                                               
        public EquationContainer F1 { get; set; }
        public EquationContainer F2 { get; set; }
        public EquationContainer F3 { get; set; }
        public EquationContainer P1 { get; set; }
        public EquationContainer P2 { get; set; }
        public EquationContainer P3 { get; set; }
        /// <summary>
        /// Both magnitudes are rebuilt from their current components on every read and cannot be
        /// set. The class summary says which pair applies for a given distribution.
        /// </summary>
        public EquationContainer FMagnitude { get { return EquationValues.Create(EquationValues.Length(F1, F2, F3)); } }
        public EquationContainer PMagnitude { get { return EquationValues.Create(EquationValues.Length(P1, P2, P3)); } }
        public string DistributionName { get; set; }


        // Constructors                                                                                                             
        public STLoad(string name, string regionName, RegionTypeEnum regionType, double f1, double f2, double f3,
                      bool twoD, bool complex, double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            // F takes the constructor's values and P starts at zero. ImportedSTLoad passes zeros
            // for F, so it starts with both triples at zero.
            F1 = EquationValues.Create(f1);
            F2 = EquationValues.Create(f2);
            F3 = EquationValues.Create(f3);
            P1 = EquationValues.Create(0);
            P2 = EquationValues.Create(0);
            P3 = EquationValues.Create(0);
            // "Constant" selects the force reading of F1 to F3 until another distribution name is
            // set.
            DistributionName = "Constant";
        }
    }

    /// <summary>
    /// A surface traction mapped from a file; the traction of its distribution.
    /// </summary>
    [Serializable]
    public class ImportedSTLoad : STLoad
    {
        // Constructors                                                                                                             
        public ImportedSTLoad(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex,
                              double phaseDeg)
            : base(name, regionName, regionType, 0, 0, 0, twoD, complex, phaseDeg)
        {
        }
    }

    /// <summary>
    /// A force per unit length on shell edges.
    /// </summary>
    [Serializable]
    public class ShellEdgeLoad : Load
    {
        // Properties                                                                                                               
        public EquationContainer Magnitude { get; set; }


        // Constructors                                                                                                             
        public ShellEdgeLoad(string name, string regionName, RegionTypeEnum regionType, double magnitude, bool twoD,
                             bool complex, double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            // The magnitude is a single scalar, and the load has no direction components of its
            // own.
            Magnitude = EquationValues.Create(magnitude);
        }
    }

    /// <summary>
    /// An acceleration of the region: F1, F2 and F3 are its components.
    /// </summary>
    [Serializable]
    public class GravityLoad : Load
    {
        // Properties                                                                                                               
        public EquationContainer F1 { get; set; }
        public EquationContainer F2 { get; set; }
        public EquationContainer F3 { get; set; }
        public EquationContainer Magnitude { get { return EquationValues.Create(EquationValues.Length(F1, F2, F3)); } }


        // Constructors                                                                                                             
        public GravityLoad(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex,
                           double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            // All three components start at zero, so a new gravity load has zero magnitude until
            // its components are set.
            F1 = EquationValues.Create(0);
            F2 = EquationValues.Create(0);
            F3 = EquationValues.Create(0);
        }
    }

    /// <summary>
    /// A centrifugal load about the axis through the point (X, Y, Z) in the direction (N1, N2, N3).
    /// </summary>
    [Serializable]
    public class CentrifLoad : Load
    {
        // Properties                                                                                                               
        public EquationContainer X { get; set; }
        public EquationContainer Y { get; set; }
        public EquationContainer Z { get; set; }
        public EquationContainer N1 { get; set; }
        public EquationContainer N2 { get; set; }
        public EquationContainer N3 { get; set; }
        public EquationContainer RotationalSpeed { get; set; }
        /// <summary>
        /// Only the value is squared, so a speed of -2 and a speed of 2 both give 4.
        /// </summary>
        public double RotationalSpeed2 { get { return RotationalSpeed.Value * RotationalSpeed.Value; } }
        public bool Axisymmetric { get; }


        // Constructors                                                                                                             
        public CentrifLoad(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool axisymmetric,
                           bool complex, double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            // Axisymmetric is a get-only auto-property, so the constructor is the only place it is
            // set.
            Axisymmetric = axisymmetric;
            X = EquationValues.Create(0);
            Y = EquationValues.Create(0);
            Z = EquationValues.Create(0);
            // An axisymmetric model turns about its y axis
            N1 = EquationValues.Create(0);
            N2 = EquationValues.Create(axisymmetric ? 1 : 0);
            // The axis is chosen by the axisymmetric flag, not by twoD. A 2D model that is not
            // axisymmetric therefore gets the z axis (0, 0, 1), while InitialAngularVelocity picks
            // y for any 2D model.
            N3 = EquationValues.Create(axisymmetric ? 0 : 1);
            RotationalSpeed = EquationValues.Create(0);
        }
    }

    [Serializable]
    public enum PreTensionLoadType
    {
        /// <summary>
        /// Selects which of the two magnitudes GetMagnitudeValue returns.
        /// </summary>
        Force,
        Displacement
    }

    /// <summary>
    /// A bolt pretension on a section surface, as a force or a displacement in the direction (X, Y, Z), which is
    /// the surface normal when AutoComputeDirection is set.
    /// </summary>
    [Serializable]
    public class PreTensionLoad : Load
    {
        // Properties                                                                                                               
        public PreTensionLoadType Type { get; set; }
        public bool AutoComputeDirection { get; set; }
        public EquationContainer X { get; set; }
        public EquationContainer Y { get; set; }
        public EquationContainer Z { get; set; }
        public EquationContainer ForceMagnitude { get; set; }
        public EquationContainer DisplacementMagnitude { get; set; }


        // Constructors                                                                                                             
        public PreTensionLoad(string name, string regionName, RegionTypeEnum regionType, double magnitude, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            // A new pretension is a force with its direction computed automatically. X, Y and Z
            // start as (1, 0, 0), and the summary ties their use to AutoComputeDirection being
            // off. The magnitude argument always goes to ForceMagnitude, and DisplacementMagnitude
            // starts at zero.
            Type = PreTensionLoadType.Force;
            AutoComputeDirection = true;
            X = EquationValues.Create(1);
            Y = EquationValues.Create(0);
            Z = EquationValues.Create(0);
            ForceMagnitude = EquationValues.Create(magnitude);
            DisplacementMagnitude = EquationValues.Create(0);
        }


        // Methods                                                                                                                  
        public double GetMagnitudeValue()
        {
            // Both magnitudes are kept, and Type picks one. For example, with ForceMagnitude 1000
            // and DisplacementMagnitude 0.1, a Displacement type returns 0.1 and a Force type
            // returns 1000, so switching Type back restores the other value.
            return Type == PreTensionLoadType.Force ? ForceMagnitude.Value : DisplacementMagnitude.Value;
        }
    }

    /// <summary>
    /// A concentrated heat flux at nodes; added to the flux of earlier steps when AddFlux is set.
    /// </summary>
    [Serializable]
    public class CFlux : Load
    {
        // Properties                                                                                                               
        public EquationContainer Magnitude { get; set; }
        public bool AddFlux { get; set; }


        // Constructors                                                                                                             
        public CFlux(string name, string regionName, RegionTypeEnum regionType, double magnitude, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            Magnitude = EquationValues.Create(magnitude);
            // A new flux replaces rather than adds until AddFlux is set.
            AddFlux = false;
        }
    }

    /// <summary>
    /// A heat flux per unit area of a surface.
    /// </summary>
    [Serializable]
    public class DFlux : Load
    {
        // Properties                                                                                                               
        public EquationContainer Magnitude { get; set; }


        // Constructors                                                                                                             
        public DFlux(string name, string regionName, RegionTypeEnum regionType, double magnitude, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            // The magnitude is a single scalar per unit area, with no direction of its own.
            Magnitude = EquationValues.Create(magnitude);
        }
    }

    /// <summary>
    /// A heat generated per unit volume.
    /// </summary>
    [Serializable]
    public class BodyFlux : Load
    {
        // Properties                                                                                                               
        public EquationContainer Magnitude { get; set; }


        // Constructors                                                                                                             
        public BodyFlux(string name, string regionName, RegionTypeEnum regionType, double magnitude, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            // The magnitude is a single scalar per unit volume, and the load is applied to the
            // whole region.
            Magnitude = EquationValues.Create(magnitude);
        }
    }

    /// <summary>
    /// A convection to the sink temperature with the film coefficient, which may follow its own amplitude.
    /// </summary>
    [Serializable]
    public class FilmHeatTransfer : Load
    {
        // Properties                                                                                                               
        public EquationContainer SinkTemperature { get; set; }
        public EquationContainer FilmCoefficient { get; set; }
        public string CoefficientAmplitudeName { get; set; }


        // Constructors                                                                                                             
        public FilmHeatTransfer(string name, string regionName, RegionTypeEnum regionType, double sinkTemperature,
                                double filmCoefficient, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            SinkTemperature = EquationValues.Create(sinkTemperature);
            FilmCoefficient = EquationValues.Create(filmCoefficient);
            // The coefficient amplitude uses the same "Default" name the base constructor gives
            // the load amplitude. The two amplitudes are set independently.
            CoefficientAmplitudeName = "Default";
        }
    }

    /// <summary>
    /// A radiation to the sink temperature with the emissivity, which may follow its own amplitude; with cavity
    /// radiation the surfaces of the named cavity radiate onto each other.
    /// </summary>
    [Serializable]
    public class RadiationHeatTransfer : Load
    {
        // Properties                                                                                                               
        public EquationContainer SinkTemperature { get; set; }
        public EquationContainer Emissivity { get; set; }
        public string EmissivityAmplitudeName { get; set; }
        public bool CavityRadiation { get; set; }
        public string CavityName { get; set; }


        // Constructors                                                                                                             
        public RadiationHeatTransfer(string name, string regionName, RegionTypeEnum regionType, double sinkTemperature,
                                     double emissivity, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            SinkTemperature = EquationValues.Create(sinkTemperature);
            Emissivity = EquationValues.Create(emissivity);
            EmissivityAmplitudeName = "Default";
            // Cavity radiation starts off with no cavity named. CavityName has to be set before
            // the named cavity can apply.
            CavityRadiation = false;
            CavityName = null;
        }
    }
}
