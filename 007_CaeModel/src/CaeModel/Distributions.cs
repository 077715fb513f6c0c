using System;
using System.Globalization;
using System.IO;
using CaeGlobals;

namespace CaeModel
{
    [Serializable]
    public enum DistributionTypeEnum
    {
        Scalar,
        Vector,
        VectorMagnitude
    }

    /// <summary>
    /// An item whose values are scaled by a distribution; "Constant" names none.
    /// </summary>
    public interface IDistribution
    {
        string DistributionName { get; set; }
    }

    /// <summary>
    /// Values that vary over the model: one scalar or a vector at each point.
    /// </summary>
    [Serializable]
    public abstract class Distribution : NamedClass
    {
        // Variables                                                                                                                
        protected string _coordinateSystemName;


        // Properties                                                                                                               
        public abstract DistributionTypeEnum DistributionType { get; }
        public string CoordinateSystemName { get { return _coordinateSystemName; } set { _coordinateSystemName = value; } }


        // Constructors                                                                                                             
        public Distribution(string name)
            : base(name)
        {
            _coordinateSystemName = "Global";
        }
    }

    /// <summary>
    /// A distribution given by equations of the coordinates: one for a scalar, three for a vector.
    /// </summary>
    [Serializable]
    public class DistributionFromEquation : Distribution
    {
        // Variables                                                                                                                
        private string _equationMagnitude;
        private string _equationD1;
        private string _equationD2;
        private string _equationD3;


        // Properties                                                                                                               
        public override DistributionTypeEnum DistributionType
        {
            get { return _equationMagnitude != null ? DistributionTypeEnum.Scalar : DistributionTypeEnum.Vector; }
        }
        public string EquationMagnitude { get { return _equationMagnitude; } }
        public string EquationD1 { get { return _equationD1; } }
        public string EquationD2 { get { return _equationD2; } }
        public string EquationD3 { get { return _equationD3; } }


        // Constructors                                                                                                             
        public DistributionFromEquation(string name, string equation)
            : base(name)
        {
            _equationMagnitude = equation;
        }
        public DistributionFromEquation(string name, string equationD1, string equationD2, string equationD3)
            : base(name)
        {
            _equationD1 = equationD1;
            _equationD2 = equationD2;
            _equationD3 = equationD3;
        }
    }

    /// <summary>
    /// A distribution given at points, mapped onto the model after scaling and translating the points; the Gauss and
    /// Shepard interpolators weigh the points within the interpolator radius.
    /// </summary>
    [Serializable]
    public abstract class MappedDistribution : Distribution
    {
        // Variables                                                                                                                
        protected CaeResults.CloudInterpolatorEnum _interpolatorType;
        protected EquationContainer _interpolatorRadius;
        protected EquationContainer _scaleX;
        protected EquationContainer _scaleY;
        protected EquationContainer _scaleZ;
        protected EquationContainer _translateX;
        protected EquationContainer _translateY;
        protected EquationContainer _translateZ;


        // Properties                                                                                                               
        public CaeResults.CloudInterpolatorEnum InterpolatorType
        {
            get { return _interpolatorType; }
            set { _interpolatorType = value; }
        }
        public EquationContainer InterpolatorRadius { get { return _interpolatorRadius; } set { _interpolatorRadius = value; } }
        public EquationContainer ScaleX { get { return _scaleX; } set { _scaleX = value; } }
        public EquationContainer ScaleY { get { return _scaleY; } set { _scaleY = value; } }
        public EquationContainer ScaleZ { get { return _scaleZ; } set { _scaleZ = value; } }
        public EquationContainer TranslateX { get { return _translateX; } set { _translateX = value; } }
        public EquationContainer TranslateY { get { return _translateY; } set { _translateY = value; } }
        public EquationContainer TranslateZ { get { return _translateZ; } set { _translateZ = value; } }


        // Constructors                                                                                                             
        public MappedDistribution(string name)
            : base(name)
        {
            _interpolatorType = CaeResults.CloudInterpolatorEnum.ClosestPoint;
            _interpolatorRadius = EquationValues.Create(1);
            _scaleX = EquationValues.Create(1);
            _scaleY = EquationValues.Create(1);
            _scaleZ = EquationValues.Create(1);
            _translateX = EquationValues.Create(0);
            _translateY = EquationValues.Create(0);
            _translateZ = EquationValues.Create(0);
        }
    }

    /// <summary>
    /// A distribution read from a text file of rows "x y z value" (scalar) or "x y z v1 v2 v3" (vector), separated by
    /// spaces, tabs, commas or semicolons; lines that do not start with a number are skipped.
    /// </summary>
    [Serializable]
    public class DistributionFromFile : MappedDistribution
    {
        // Variables                                                                                                                
        private string _fileName;
        private DistributionTypeEnum _distributionType;


        // Properties                                                                                                               
        public override DistributionTypeEnum DistributionType { get { return _distributionType; } }
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _distributionType = ReadDistributionType(value);
                _fileName = value;
            }
        }


        // Constructors                                                                                                             
        public DistributionFromFile(string name)
            : base(name)
        {
            _fileName = null;
            _distributionType = DistributionTypeEnum.Scalar;
        }


        // Methods                                                                                                                  
        private static DistributionTypeEnum ReadDistributionType(string fileName)
        {
            if (!File.Exists(fileName)) throw new CaeException("The distribution file '" + fileName + "' does not exist.");
            //
            int numOfColumns = -1;
            foreach (string line in File.ReadLines(fileName))
            {
                string[] items = line.Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (items.Length == 0 || !double.TryParse(items[0], NumberStyles.Float, CultureInfo.InvariantCulture,
                                                          out _)) continue;
                //
                foreach (string item in items)
                {
                    if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        throw new CaeException("The distribution file '" + fileName + "' holds the value '" + item +
                                               "', which is not a number.");
                }
                if (numOfColumns == -1) numOfColumns = items.Length;
                else if (numOfColumns != items.Length)
                    throw new CaeException("The rows of the distribution file '" + fileName +
                                           "' do not all hold the same number of values.");
            }
            //
            if (numOfColumns == 4) return DistributionTypeEnum.Scalar;
            else if (numOfColumns == 6) return DistributionTypeEnum.Vector;
            else if (numOfColumns == -1)
                throw new CaeException("The distribution file '" + fileName + "' holds no rows of values.");
            else throw new CaeException("The rows of the distribution file '" + fileName + "' hold " + numOfColumns +
                                        " values instead of 4 (x y z value) or 6 (x y z v1 v2 v3).");
        }
    }
}
