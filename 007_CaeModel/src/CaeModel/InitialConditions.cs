/*
 * Defines the initial conditions a model can hold as serializable classes under one abstract base.
 * The base keeps the display colour and a 2D flag that is fixed at construction. Each derived kind
 * stores its values as EquationContainer objects that EquationValues.Create builds from the
 * constructor's plain doubles. InitialTranslationalVelocity has a second constructor that turns an
 * InitialVelocity into a translational velocity. That constructor carries over the name, region,
 * colour, state flags and creation data.
 */
using System;
using System.Drawing;
using CaeGlobals;

namespace CaeModel
{
    [Serializable]
    public abstract class InitialCondition : MultiRegionNamedClass
    {
        // Variables                                                                                                                
        protected Color _color;
        /// <summary>
        /// Only a getter exposes _twoD, so it keeps the value passed to the constructor. Derived
        /// constructors read it to choose their default axes.
        /// </summary>
        protected bool _twoD;


        // Properties                                                                                                               
        public Color Color { get { return _color; } set { _color = value; } }
        public bool TwoD { get { return _twoD; } }


        // Constructors                                                                                                             
        public InitialCondition(string name, string regionName, RegionTypeEnum regionType, bool twoD)
            : base(name, regionName, regionType)
        {
            // Every initial condition starts orange. The converting constructor of
            // InitialTranslationalVelocity later replaces this with the colour of the condition it
            // converts.
            _color = Color.Orange;
            _twoD = twoD;
        }
    }

    /// <summary>
    /// The initial temperature, scaled by the distribution unless the distribution is "Constant".
    /// </summary>
    [Serializable]
    public class InitialTemperature : InitialCondition, IDistribution
    {
        // Properties                                                                                                               
        public EquationContainer Temperature { get; set; }
        /// <summary>
        /// DistributionName is the IDistribution member, the same one DLoad and STLoad carry. It
        /// starts as "Constant".
        /// </summary>
        public string DistributionName { get; set; }


        // Constructors                                                                                                             
        public InitialTemperature(string name, string regionName, RegionTypeEnum regionType, double temperature,
                                  bool twoD)
            : base(name, regionName, regionType, twoD)
        {
            Temperature = EquationValues.Create(temperature);
            DistributionName = "Constant";
        }
    }

    /// <summary>
    /// The initial velocity of models made before the translational and angular velocities were told apart; it
    /// becomes an initial translational velocity.
    /// </summary>
    [Serializable]
    public class InitialVelocity : InitialCondition
    {
        // Properties                                                                                                               
        public EquationContainer V1 { get; set; }
        public EquationContainer V2 { get; set; }
        public EquationContainer V3 { get; set; }


        // Constructors                                                                                                             
        public InitialVelocity(string name, string regionName, RegionTypeEnum regionType, double v1, double v2,
                               double v3, bool twoD)
            : base(name, regionName, regionType, twoD)
        {
            V1 = EquationValues.Create(v1);
            V2 = EquationValues.Create(v2);
            V3 = EquationValues.Create(v3);
        }
    }

    [Serializable]
    public class InitialTranslationalVelocity : InitialCondition
    {
        // Variables                                                                                                                
        private bool _rigidBodyMotion;


        // Properties                                                                                                               
        public EquationContainer V1 { get; set; }
        public EquationContainer V2 { get; set; }
        public EquationContainer V3 { get; set; }
        /// <summary>
        /// There is no setter. A new container is built from the current V1, V2 and V3 on every
        /// read, so edits to the components show at once.
        /// </summary>
        public EquationContainer Magnitude { get { return EquationValues.Create(EquationValues.Length(V1, V2, V3)); } }


        // Constructors                                                                                                             
        public InitialTranslationalVelocity(string name, string regionName, RegionTypeEnum regionType, double v1,
                                            double v2, double v3, bool twoD, bool rigidBodyMotion)
            : base(name, regionName, regionType, twoD)
        {
            V1 = EquationValues.Create(v1);
            V2 = EquationValues.Create(v2);
            V3 = EquationValues.Create(v3);
            _rigidBodyMotion = rigidBodyMotion;
        }
        /// <summary>
        /// Converts an InitialVelocity into this class. The base constructor receives the old name,
        /// region, region type and 2D flag.
        /// </summary>
        public InitialTranslationalVelocity(InitialVelocity initialVelocity)
            : base(initialVelocity.Name, initialVelocity.RegionName, initialVelocity.RegionType, initialVelocity.TwoD)
        {
            V1 = initialVelocity.V1.DeepClone();
            V2 = initialVelocity.V2.DeepClone();
            V3 = initialVelocity.V3.DeepClone();
            // InitialVelocity has no rigid body motion setting, so the converted condition always
            // starts with it off.
            _rigidBodyMotion = false;
            // These assignments run after the base constructor and overwrite the defaults it set,
            // such as Orange. Without them the converted condition would show orange and lose the
            // old object's active, visible and valid state. The creation ids and data are assigned
            // as they are, without the DeepClone used for V1 to V3.
            _color = initialVelocity.Color;
            _active = initialVelocity.Active;
            _visible = initialVelocity.Visible;
            _valid = initialVelocity.Valid;
            _creationIds = initialVelocity.CreationIds;
            _creationData = initialVelocity.CreationData;
        }
    }

    /// <summary>
    /// A rotation about the axis through the point (X, Y, Z) in the direction (N1, N2, N3).
    /// </summary>
    [Serializable]
    public class InitialAngularVelocity : InitialCondition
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
        /// Only the value is squared, so the sign of the speed is lost. For example, 3 and -3 both
        /// give 9.
        /// </summary>
        public double RotationalSpeed2 { get { return RotationalSpeed.Value * RotationalSpeed.Value; } }


        // Constructors                                                                                                             
        public InitialAngularVelocity(string name, string regionName, RegionTypeEnum regionType, bool twoD)
            : base(name, regionName, regionType, twoD)
        {
            X = EquationValues.Create(0);
            Y = EquationValues.Create(0);
            Z = EquationValues.Create(0);
            N1 = EquationValues.Create(0);
            // The default axis passes through the origin. It points along y for a 2D model and
            // along z otherwise, and the speed is zero. A 2D condition therefore starts as (0, 1,
            // 0) and a 3D one as (0, 0, 1).
            N2 = EquationValues.Create(twoD ? 1 : 0);
            N3 = EquationValues.Create(twoD ? 0 : 1);
            RotationalSpeed = EquationValues.Create(0);
        }
    }
}
