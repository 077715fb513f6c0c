/*
 * Model constraints that link a master side to a slave side. The shared Constraint fields hold the
 * region names, region types, creation selections, display colors and a two-dimensional flag.
 * Subclasses that act on one region expose those fields under IMultiRegion names. Rigid body and
 * couplings map the region onto the slave side and keep the reference point name on the master
 * side; compression only and springs map it onto the master side and leave the slave name null.
 * Ties and cyclic symmetry use both sides, and joints add a center, an axis, a formulation and an
 * optional stiffness. Numeric inputs are EquationContainer values read through Value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A constraint between a master and a slave region. A constraint of one region holds it on the master side
    /// (compression only, springs) or on the slave side with its reference point on the master side (rigid body,
    /// couplings).
    /// </summary>
    [Serializable]
    public abstract class Constraint : NamedClass, IMasterSlaveMultiRegion
    {
        // Variables                                                                                                                
        protected string _masterRegionName;
        /// <summary>
        /// Rigid body and couplings set this to ReferencePointName, so the master name is then a
        /// reference point, not a mesh region.
        /// </summary>
        protected RegionTypeEnum _masterRegionType;
        protected int[] _masterCreationIds;
        protected Selection _masterCreationData;
        /// <summary>
        /// Null with type None for compression only and spring constraints, which have no slave
        /// side.
        /// </summary>
        protected string _slaveRegionName;
        protected RegionTypeEnum _slaveRegionType;
        protected int[] _slaveCreationIds;
        protected Selection _slaveCreationData;
        protected Color _masterColor;
        protected Color _slaveColor;
        /// <summary>
        /// Couplings read the flag in their constructors to leave out-of-plane directions unchosen,
        /// and springs read it to drop K3.
        /// </summary>
        protected bool _twoD;


        // Properties                                                                                                               
        public string MasterRegionName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        public RegionTypeEnum MasterRegionType { get { return _masterRegionType; } set { _masterRegionType = value; } }
        public int[] MasterCreationIds { get { return _masterCreationIds; } set { _masterCreationIds = value; } }
        public Selection MasterCreationData { get { return _masterCreationData; } set { _masterCreationData = value; } }
        public string SlaveRegionName { get { return _slaveRegionName; } set { _slaveRegionName = value; } }
        public RegionTypeEnum SlaveRegionType { get { return _slaveRegionType; } set { _slaveRegionType = value; } }
        public int[] SlaveCreationIds { get { return _slaveCreationIds; } set { _slaveCreationIds = value; } }
        public Selection SlaveCreationData { get { return _slaveCreationData; } set { _slaveCreationData = value; } }
        public Color MasterColor { get { return _masterColor; } set { _masterColor = value; } }
        public Color SlaveColor { get { return _slaveColor; } set { _slaveColor = value; } }
        /// <summary>
        /// Read-only, so a constraint cannot switch between a two and a three dimensional model
        /// after it is made.
        /// </summary>
        public bool TwoD { get { return _twoD; } }


        // Constructors                                                                                                             
        public Constraint(string name, string masterRegionName, RegionTypeEnum masterRegionType,
                          string slaveRegionName, RegionTypeEnum slaveRegionType, bool twoD)
            : base(name)
        {
            // Only names and types are stored; the creation ids and creation data stay null until
            // set through their properties.
            _masterRegionName = masterRegionName;
            _masterRegionType = masterRegionType;
            _slaveRegionName = slaveRegionName;
            _slaveRegionType = slaveRegionType;
            // Default display colors, yellow for the master and magenta for the slave; both can be
            // changed later.
            _masterColor = Color.Yellow;
            _slaveColor = Color.Magenta;
            _twoD = twoD;
        }
    }

    /// <summary>
    /// Ties the slave surface to the master surface; slave nodes farther than the position tolerance (NaN for the
    /// solver default) are left free, closer ones are moved onto the master surface when Adjust is set.
    /// </summary>
    [Serializable]
    public class Tie : Constraint
    {
        // Properties                                                                                                               
        public EquationContainer PositionTolerance { get; set; }
        public bool Adjust { get; set; }


        // Constructors                                                                                                             
        public Tie(string name, string masterRegionName, RegionTypeEnum masterRegionType, string slaveRegionName,
                   RegionTypeEnum slaveRegionType, bool twoD)
            : base(name, masterRegionName, masterRegionType, slaveRegionName, slaveRegionType, twoD)
        {
            PositionTolerance = EquationValues.Create(double.NaN);
            Adjust = true;
        }
    }

    /// <summary>
    /// A tie of the slave to the master sector surface rotated about the axis; the results of the region are expanded to
    /// the number of graph sectors.
    /// </summary>
    [Serializable]
    public class CyclicSymmetry : Tie, IMultiRegion
    {
        // Properties                                                                                                               
        public EquationContainer X { get; set; }
        public EquationContainer Y { get; set; }
        public EquationContainer Z { get; set; }
        /// <summary>
        /// N1, N2 and N3 are the components GetAxisDirection returns; the defaults 0, 0 and 1 point
        /// the axis along global Z.
        /// </summary>
        public EquationContainer N1 { get; set; }
        public EquationContainer N2 { get; set; }
        public EquationContainer N3 { get; set; }
        public int NumberOfSectors { get; set; }
        public int NumberOfGraphSectors { get; set; }
        public bool CheckSectorAngle { get; set; }
        /// <summary>
        /// The integer count is promoted to double before the division: 12 sectors give 30 degrees,
        /// 7 give about 51.43, and 0 gives positive infinity rather than an exception.
        /// </summary>
        public double SectorAngleDeg { get { return 360.0 / NumberOfSectors; } }
        /// <summary>
        /// Cyclic symmetry keeps its own region for IMultiRegion, separate from the inherited
        /// master and slave surfaces; it starts as an empty name of unknown type.
        /// </summary>
        public string RegionName { get; set; }
        public RegionTypeEnum RegionType { get; set; }
        public int[] CreationIds { get; set; }
        public Selection CreationData { get; set; }


        // Constructors                                                                                                             
        public CyclicSymmetry(string name, string masterRegionName, RegionTypeEnum masterRegionType,
                              string slaveRegionName, RegionTypeEnum slaveRegionType, bool twoD)
            : base(name, masterRegionName, masterRegionType, slaveRegionName, slaveRegionType, twoD)
        {
            X = EquationValues.Create(0);
            Y = EquationValues.Create(0);
            Z = EquationValues.Create(0);
            N1 = EquationValues.Create(0);
            N2 = EquationValues.Create(0);
            N3 = EquationValues.Create(1);
            // The default of 12 sectors gives a 30 degree sector, and one graph sector is the
            // default count for NumberOfGraphSectors.
            NumberOfSectors = 12;
            NumberOfGraphSectors = 1;
            CheckSectorAngle = true;
            RegionName = string.Empty;
            RegionType = RegionTypeEnum.UnknownType;
        }


        // Methods                                                                                                                  
        public double[] GetAxisDirection()
        {
            // Components are returned as entered, not normalized: 0, 0, 2 stays 0, 0, 2. Each call
            // builds a new array.
            return new double[] { N1.Value, N2.Value, N3.Value };
        }
    }

    /// <summary>
    /// Kinds of joint. Ball and Weld are the two without an axis, as Joint.HasAxis shows.
    /// </summary>
    [Serializable]
    public enum JointTypeEnum
    {
        Hinge,
        Cylindrical,
        Slider,
        Ball,
        Weld
    }

    /// <summary>
    /// How the joint center is set. PointToPoint and Offset are the two that
    /// Joint.IsCenterFromSelection reports as taken from a selection.
    /// </summary>
    [Serializable]
    public enum JointCenterDefinitionEnum
    {
        MasterSurface,
        Coordinates,
        PointToPoint,
        Offset
    }

    /// <summary>
    /// Used for Joint.AxisDefinition. UserDefined counts only when the joint type has an axis, as
    /// HasUserDefinedAxis checks.
    /// </summary>
    [Serializable]
    public enum JointDefinitionEnum
    {
        MasterSurface,
        UserDefined
    }

    /// <summary>
    /// Joint formulation. Springs is the value that makes Joint.HasSprings true.
    /// </summary>
    [Serializable]
    public enum JointFormulationEnum
    {
        RigidBody,
        Springs
    }

    /// <summary>
    /// Used for Joint.StiffnessDefinition. UserDefined counts only with the spring formulation, as
    /// HasUserDefinedStiffness checks.
    /// </summary>
    [Serializable]
    public enum JointStiffnessDefinitionEnum
    {
        Default,
        UserDefined
    }

    /// <summary>
    /// Locks the relative motion of two surfaces about the joint center (X, Y, Z) and the joint axis (N1, N2, N3).
    /// </summary>
    [Serializable]
    public class Joint : Constraint
    {
        // Properties                                                                                                               
        public JointTypeEnum JointType { get; set; }
        public JointCenterDefinitionEnum CenterDefinition { get; set; }
        public EquationContainer X { get; set; }
        public EquationContainer Y { get; set; }
        public EquationContainer Z { get; set; }
        public JointDefinitionEnum AxisDefinition { get; set; }
        public EquationContainer N1 { get; set; }
        public EquationContainer N2 { get; set; }
        public EquationContainer N3 { get; set; }
        public JointFormulationEnum Formulation { get; set; }
        public JointStiffnessDefinitionEnum StiffnessDefinition { get; set; }
        public EquationContainer Stiffness { get; set; }
        /// <summary>
        /// A ball or weld joint has no axis, so for them HasUserDefinedAxis is false whatever
        /// AxisDefinition holds.
        /// </summary>
        public bool HasAxis { get { return JointType != JointTypeEnum.Ball && JointType != JointTypeEnum.Weld; } }
        public bool HasUserDefinedAxis { get { return HasAxis && AxisDefinition == JointDefinitionEnum.UserDefined; } }
        public bool HasSprings { get { return Formulation == JointFormulationEnum.Springs; } }
        /// <summary>
        /// True only when the formulation is springs and the stiffness is user defined; with the
        /// default rigid body formulation it is false even if StiffnessDefinition says UserDefined.
        /// </summary>
        public bool HasUserDefinedStiffness
        {
            get { return HasSprings && StiffnessDefinition == JointStiffnessDefinitionEnum.UserDefined; }
        }
        /// <summary>
        /// True for PointToPoint and Offset; MasterSurface and Coordinates give false.
        /// </summary>
        public bool IsCenterFromSelection
        {
            get
            {
                return CenterDefinition == JointCenterDefinitionEnum.PointToPoint ||
                       CenterDefinition == JointCenterDefinitionEnum.Offset;
            }
        }


        // Constructors                                                                                                             
        public Joint(string name, string masterRegionName, RegionTypeEnum masterRegionType, string slaveRegionName,
                     RegionTypeEnum slaveRegionType, bool twoD)
            : base(name, masterRegionName, masterRegionType, slaveRegionName, slaveRegionType, twoD)
        {
            // Defaults: a hinge centered by the master surface, center coordinates 0, 0, 0, axis
            // along global Z, rigid body formulation and default stiffness with a value of 0.
            JointType = JointTypeEnum.Hinge;
            CenterDefinition = JointCenterDefinitionEnum.MasterSurface;
            X = EquationValues.Create(0);
            Y = EquationValues.Create(0);
            Z = EquationValues.Create(0);
            AxisDefinition = JointDefinitionEnum.MasterSurface;
            N1 = EquationValues.Create(0);
            N2 = EquationValues.Create(0);
            N3 = EquationValues.Create(1);
            Formulation = JointFormulationEnum.RigidBody;
            StiffnessDefinition = JointStiffnessDefinitionEnum.Default;
            Stiffness = EquationValues.Create(0);
        }


        // Methods                                                                                                                  
        public double[] GetAxisDirection()
        {
            // As for cyclic symmetry, the components come back as entered, not normalized, in a
            // new array on each call.
            return new double[] { N1.Value, N2.Value, N3.Value };
        }
    }

    /// <summary>
    /// Makes the region (the slave side) move rigidly with its reference point (the master side).
    /// </summary>
    [Serializable]
    public class RigidBody : Constraint, IMultiRegion
    {
        // Properties                                                                                                               
        public string ReferencePointName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        /// <summary>
        /// These IMultiRegion properties alias the slave fields, so setting RegionName here also
        /// changes SlaveRegionName; ReferencePointName likewise aliases MasterRegionName.
        /// </summary>
        public string RegionName { get { return _slaveRegionName; } set { _slaveRegionName = value; } }
        public RegionTypeEnum RegionType { get { return _slaveRegionType; } set { _slaveRegionType = value; } }
        public int[] CreationIds { get { return _slaveCreationIds; } set { _slaveCreationIds = value; } }
        public Selection CreationData { get { return _slaveCreationData; } set { _slaveCreationData = value; } }


        // Constructors                                                                                                             
        public RigidBody(string name, string referencePointName, string regionName, RegionTypeEnum regionType,
                         bool twoD)
            : base(name, referencePointName, RegionTypeEnum.ReferencePointName, regionName, regionType, twoD)
        {
        }
    }

    /// <summary>
    /// Couples the degrees of freedom of a surface (the slave side) to its reference point (the master side).
    /// </summary>
    [Serializable]
    public abstract class Coupling : Constraint, IMultiRegion
    {
        // Properties                                                                                                               
        public string ReferencePointName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        /// <summary>
        /// Same aliasing as RigidBody: the region is the slave side and the reference point is the
        /// master side, with master type ReferencePointName set by the constructor.
        /// </summary>
        public string RegionName { get { return _slaveRegionName; } set { _slaveRegionName = value; } }
        public RegionTypeEnum RegionType { get { return _slaveRegionType; } set { _slaveRegionType = value; } }
        public int[] CreationIds { get { return _slaveCreationIds; } set { _slaveCreationIds = value; } }
        public Selection CreationData { get { return _slaveCreationData; } set { _slaveCreationData = value; } }
        public bool U1 { get; set; }
        public bool U2 { get; set; }
        public bool U3 { get; set; }


        // Constructors                                                                                                             
        public Coupling(string name, string referencePointName, string regionName, RegionTypeEnum regionType, bool twoD)
            : base(name, referencePointName, RegionTypeEnum.ReferencePointName, regionName, regionType, twoD)
        {
            // All translation flags start true, except U3 in a two dimensional model, which starts
            // false.
            U1 = true;
            U2 = true;
            U3 = !twoD;
        }
    }

    /// <summary>
    /// Adds nothing to Coupling, so it carries only the translation flags U1, U2 and U3.
    /// </summary>
    [Serializable]
    public class KinematicCoupling : Coupling
    {
        // Constructors                                                                                                             
        public KinematicCoupling(string name, string referencePointName, string regionName, RegionTypeEnum regionType,
                                 bool twoD)
            : base(name, referencePointName, regionName, regionType, twoD)
        {
        }
    }

    /// <summary>
    /// Adds rotation flags UR1, UR2 and UR3 to the translation flags of Coupling.
    /// </summary>
    [Serializable]
    public class DistributingCoupling : Coupling
    {
        // Properties                                                                                                               
        public bool UR1 { get; set; }
        public bool UR2 { get; set; }
        public bool UR3 { get; set; }


        // Constructors                                                                                                             
        public DistributingCoupling(string name, string referencePointName, string regionName,
                                    RegionTypeEnum regionType, bool twoD)
            : base(name, referencePointName, regionName, regionType, twoD)
        {
            // In a two dimensional model only UR3 starts true; in three dimensions all three
            // rotation flags do.
            UR1 = !twoD;
            UR2 = !twoD;
            UR3 = true;
        }
    }

    /// <summary>
    /// A contact of the region (the master side) that resists compression only, by nonlinear or linear springs.
    /// A value of NaN takes the default the solver input writer computes.
    /// </summary>
    [Serializable]
    public class CompressionOnly : Constraint, IMultiRegion
    {
        // Properties                                                                                                               
        public string RegionName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        /// <summary>
        /// Unlike couplings, these aliases point at the master fields, so the one region of
        /// compression only is the master side.
        /// </summary>
        public RegionTypeEnum RegionType { get { return _masterRegionType; } set { _masterRegionType = value; } }
        public int[] CreationIds { get { return _masterCreationIds; } set { _masterCreationIds = value; } }
        public Selection CreationData { get { return _masterCreationData; } set { _masterCreationData = value; } }
        public EquationContainer SpringStiffness { get; set; }
        public EquationContainer TensileForceAtNegativeInfinity { get; set; }
        public EquationContainer Clearance { get; set; }
        public EquationContainer Offset { get; set; }
        public bool NonLinear { get; set; }


        // Constructors                                                                                                             
        public CompressionOnly(string name, string regionName, RegionTypeEnum regionType, bool twoD)
            : base(name, regionName, regionType, null, RegionTypeEnum.None, twoD)
        {
            // NaN stiffness and tensile force select the computed defaults; clearance and offset
            // start at zero, and the nonlinear spring variant is the default.
            SpringStiffness = EquationValues.Create(double.NaN);
            TensileForceAtNegativeInfinity = EquationValues.Create(double.NaN);
            Clearance = EquationValues.Create(0);
            Offset = EquationValues.Create(0);
            NonLinear = true;
        }
    }

    /// <summary>
    /// Springs to the ground of stiffness K1, K2 and K3 in the global directions, on the region (the master side).
    /// </summary>
    [Serializable]
    public abstract class SpringConstraint : Constraint, IMultiRegion
    {
        // Variables                                                                                                                
        protected bool _stiffnessPerUnit;


        // Properties                                                                                                               
        public string RegionName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        /// <summary>
        /// As with compression only, the single region of a spring constraint is the master side.
        /// </summary>
        public RegionTypeEnum RegionType { get { return _masterRegionType; } set { _masterRegionType = value; } }
        public int[] CreationIds { get { return _masterCreationIds; } set { _masterCreationIds = value; } }
        public Selection CreationData { get { return _masterCreationData; } set { _masterCreationData = value; } }
        public EquationContainer K1 { get; set; }
        public EquationContainer K2 { get; set; }
        public EquationContainer K3 { get; set; }


        // Constructors                                                                                                             
        public SpringConstraint(string name, string regionName, RegionTypeEnum regionType, bool twoD,
                                bool stiffnessPerUnit)
            : base(name, regionName, regionType, null, RegionTypeEnum.None, twoD)
        {
            // For a point spring this holds the per-node flag, which has no property of its own;
            // for a surface spring it holds the flag that StiffnessPerArea reads and writes.
            _stiffnessPerUnit = stiffnessPerUnit;
            K1 = EquationValues.Create(0);
            K2 = EquationValues.Create(0);
            K3 = EquationValues.Create(0);
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The stiffnesses that are not zero; a two dimensional model has no K3.
        /// </summary>
        public double[] GetSpringStiffnessValues()
        {
            // Collects nonzero stiffnesses in K1, K2, K3 order. With K1 = 100, K2 = 0 and K3 = 50
            // a 3D model gives [100, 50] and a 2D model gives [100]. The result does not say which
            // direction each value came from.
            List<double> values = new List<double>();
            if (K1.Value != 0) values.Add(K1.Value);
            if (K2.Value != 0) values.Add(K2.Value);
            // K3 is skipped in two dimensions even when it is nonzero.
            if (!_twoD && K3.Value != 0) values.Add(K3.Value);
            return values.ToArray();
        }
    }

    /// <summary>
    /// A spring at each node of the region; with stiffness per node set, each node gets the stiffness, else the
    /// stiffness is shared by the nodes.
    /// </summary>
    [Serializable]
    public class PointSpring : SpringConstraint
    {
        // Constructors                                                                                                             
        public PointSpring(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool stiffnessPerNode)
            : base(name, regionName, regionType, twoD, stiffnessPerNode)
        {
        }
    }

    /// <summary>
    /// Springs distributed over a surface; the stiffness is per unit area when StiffnessPerArea is set, else the
    /// total stiffness of the surface.
    /// </summary>
    [Serializable]
    public class SurfaceSpring : SpringConstraint
    {
        // Properties                                                                                                               
        public bool StiffnessPerArea { get { return _stiffnessPerUnit; } set { _stiffnessPerUnit = value; } }


        // Constructors                                                                                                             
        public SurfaceSpring(string name, string regionName, RegionTypeEnum regionType, bool twoD,
                             bool stiffnessPerArea)
            : base(name, regionName, regionType, twoD, stiffnessPerArea)
        {
        }
    }
}
