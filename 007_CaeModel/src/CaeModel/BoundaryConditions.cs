using System;
using System.Collections.Generic;
using System.Drawing;
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// A boundary condition of a step. An amplitude named "Default" is none; a complex one has a phase angle in
    /// degrees.
    /// </summary>
    [Serializable]
    public abstract class BoundaryCondition : MultiRegionNamedClass
    {
        // Variables                                                                                                                
        protected string _amplitudeName;
        protected string _coordinateSystemName;
        protected Color _color;
        protected bool _twoD;
        protected bool _complex;
        protected EquationContainer _phaseDeg;


        // Properties                                                                                                               
        public string AmplitudeName { get { return _amplitudeName; } set { _amplitudeName = value; } }
        public string CoordinateSystemName { get { return _coordinateSystemName; } set { _coordinateSystemName = value; } }
        public Color Color { get { return _color; } set { _color = value; } }
        public bool TwoD { get { return _twoD; } }
        public bool Complex { get { return _complex; } set { _complex = value; } }
        public EquationContainer PhaseDeg { get { return _phaseDeg; } set { _phaseDeg = value; } }


        // Constructors                                                                                                             
        public BoundaryCondition(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex,
                                 double phaseDeg)
            : base(name, regionName, regionType)
        {
            _amplitudeName = "Default";
            _coordinateSystemName = "Global";
            _color = Color.Lime;
            _twoD = twoD;
            _complex = complex;
            _phaseDeg = EquationValues.Create(phaseDeg);
        }
    }

    /// <summary>
    /// Fixes all degrees of freedom of the region.
    /// </summary>
    [Serializable]
    public class FixedBC : BoundaryCondition
    {
        // Constructors                                                                                                             
        public FixedBC(string name, string regionName, RegionTypeEnum regionType, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
        }
    }

    /// <summary>
    /// Prescribes degrees of freedom: a value of NaN leaves one free, positive infinity fixes it without a value and
    /// any other value prescribes it, scaled by the distribution unless the distribution is "Constant".
    /// </summary>
    [Serializable]
    public class DisplacementRotation : BoundaryCondition, IDistribution
    {
        // Variables                                                                                                                
        private EquationContainer _u1;
        private EquationContainer _u2;
        private EquationContainer _u3;
        private EquationContainer _ur1;
        private EquationContainer _ur2;
        private EquationContainer _ur3;
        private string _distributionName;


        // Properties                                                                                                               
        public EquationContainer U1 { get { return _u1; } set { _u1 = value; } }
        public EquationContainer U2 { get { return _u2; } set { _u2 = value; } }
        public EquationContainer U3 { get { return _u3; } set { _u3 = value; } }
        public EquationContainer UR1 { get { return _ur1; } set { _ur1 = value; } }
        public EquationContainer UR2 { get { return _ur2; } set { _ur2 = value; } }
        public EquationContainer UR3 { get { return _ur3; } set { _ur3 = value; } }
        public string DistributionName { get { return _distributionName; } set { _distributionName = value; } }


        // Constructors                                                                                                             
        public DisplacementRotation(string name, string regionName, RegionTypeEnum regionType, bool twoD, bool complex,
                                    double phaseDeg)
            : base(name, regionName, regionType, twoD, complex, phaseDeg)
        {
            _u1 = EquationValues.Create(double.NaN);
            _u2 = EquationValues.Create(double.NaN);
            _u3 = EquationValues.Create(double.NaN);
            _ur1 = EquationValues.Create(double.NaN);
            _ur2 = EquationValues.Create(double.NaN);
            _ur3 = EquationValues.Create(double.NaN);
            _distributionName = "Constant";
        }


        // Methods                                                                                                                  
        private EquationContainer[] GetDofs()
        {
            return new EquationContainer[] { _u1, _u2, _u3, _ur1, _ur2, _ur3 };
        }
        /// <summary>
        /// The type of the degree of freedom 1 to 6 (U1, U2, U3, UR1, UR2, UR3).
        /// </summary>
        public DOFType GetDofType(int dof)
        {
            double value = GetDofs()[dof - 1].Value;
            if (double.IsNaN(value)) return DOFType.FREE;
            else if (double.IsPositiveInfinity(value)) return DOFType.FIX;
            else if (value == 0) return DOFType.ZERO;
            else return DOFType.PRESCRIBED;
        }
        /// <summary>
        /// The constrained degrees of freedom, numbered 1 to 6; a two dimensional model has only U1, U2 and UR3.
        /// </summary>
        public int[] GetConstrainedDirections()
        {
            List<int> directions = new List<int>();
            for (int dof = 1; dof <= 6; dof++)
            {
                if (_twoD && (dof == 3 || dof == 4 || dof == 5)) continue;
                if (GetDofType(dof) != DOFType.FREE) directions.Add(dof);
            }
            return directions.ToArray();
        }
        public bool IsFreeFixedOrZero()
        {
            for (int dof = 1; dof <= 6; dof++)
            {
                if (GetDofType(dof) == DOFType.PRESCRIBED) return false;
            }
            return true;
        }
        public bool IsProperlyDefined(out string error)
        {
            if (GetConstrainedDirections().Length == 0)
            {
                error = "At least one degree of freedom must be defined for the boundary condition.";
                return false;
            }
            error = null;
            return true;
        }
        /// <summary>
        /// A scalar distribution scales every value; a vector one scales only the displacements, so it is refused
        /// when a rotation has a nonzero value.
        /// </summary>
        public bool IsDistributionTypeSupported(DistributionTypeEnum distributionType, out string error)
        {
            error = null;
            if (distributionType == DistributionTypeEnum.Scalar) return true;
            for (int dof = 4; dof <= 6; dof++)
            {
                if (GetDofType(dof) == DOFType.PRESCRIBED)
                {
                    error = "A " + distributionType + " distribution scales only the displacements U1, U2 and U3.";
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Drives the chosen degrees of freedom by the displacements of a global model result at its step number.
    /// </summary>
    [Serializable]
    public class SubmodelBC : BoundaryCondition
    {
        // Properties                                                                                                               
        public EquationContainer StepNumber { get; set; }
        public bool U1 { get; set; }
        public bool U2 { get; set; }
        public bool U3 { get; set; }
        public bool UR1 { get; set; }
        public bool UR2 { get; set; }
        public bool UR3 { get; set; }


        // Constructors                                                                                                             
        public SubmodelBC(string name, string regionName, RegionTypeEnum regionType, bool twoD)
            : base(name, regionName, regionType, twoD, false, 0)
        {
            StepNumber = EquationValues.Create(1);
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The chosen degrees of freedom, numbered 1 to 6; a two dimensional model has only U1, U2 and UR3.
        /// </summary>
        public int[] GetConstrainedDirections()
        {
            bool[] chosen = new bool[] { U1, U2, U3 && !_twoD, UR1 && !_twoD, UR2 && !_twoD, UR3 };
            List<int> directions = new List<int>();
            for (int i = 0; i < chosen.Length; i++)
            {
                if (chosen[i]) directions.Add(i + 1);
            }
            return directions.ToArray();
        }
    }

    /// <summary>
    /// Prescribes the temperature, scaled by the distribution unless the distribution is "Constant".
    /// </summary>
    [Serializable]
    public class TemperatureBC : BoundaryCondition, IDistribution
    {
        // Properties                                                                                                               
        public EquationContainer Temperature { get; set; }
        public string DistributionName { get; set; }


        // Constructors                                                                                                             
        public TemperatureBC(string name, string regionName, RegionTypeEnum regionType, double temperature, bool twoD,
                             bool complex)
            : base(name, regionName, regionType, twoD, complex, 0)
        {
            Temperature = EquationValues.Create(temperature);
            DistributionName = "Constant";
        }
    }
}
