/*
 * Supplies a scalar or a vector value at each queried point, either by evaluating equations of the
 * coordinates or by interpolating a cloud of points read from a text file. Distribution.GetValues
 * first moves the global points into the distribution's coordinate system, unless that is
 * "Global", and then hands them to the subclass's GetLocalValues. DistributionFromFile reads its
 * file when FileName is set, to check the rows and fix the distribution type, and reads it again
 * on each GetValues call to build the cloud. IDistribution lets other items refer to a
 * distribution by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;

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
            // "Global" is the one name for which GetValues leaves the points as they are; any
            // other name must be a key of the mesh's coordinate systems.
            _coordinateSystemName = "Global";
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The values at the points given in global coordinates, whose x, y and z are measured in the coordinate system
        /// of the distribution: one value at each point of a scalar distribution, three of a vector one.
        /// </summary>
        public double[][] GetValues(double[][] points, FeMesh mesh)
        {
            // Local coordinate i is the dot product of axis i with the point's offset from the
            // center. For example, with axes along global x, y and z and center (1, 2, 0), the
            // point (3, 2, 5) becomes (2, 0, 5).
            if (_coordinateSystemName != "Global")
            {
                CoordinateSystem coordinateSystem = null;
                // A missing mesh raises the same error as an unknown name, so a non-global
                // distribution cannot be evaluated without a mesh.
                if (mesh == null || !mesh.CoordinateSystems.TryGetValue(_coordinateSystemName, out coordinateSystem))
                    throw new CaeException("The coordinate system '" + _coordinateSystemName + "' of the distribution '" +
                                           Name + "' does not exist.");
                double[] center = coordinateSystem.Center();
                double[][] axes = coordinateSystem.GetAxes();
                // Select builds new arrays, so the caller's points are not changed; only the local
                // variable is replaced.
                points = points.Select(point => axes.Select(axis => Enumerable.Range(0, 3)
                                                    .Sum(i => axis[i] * (point[i] - center[i]))).ToArray()).ToArray();
            }
            // Whichever branch ran, the subclass receives coordinates already in the
            // distribution's own system.
            return GetLocalValues(points);
        }
        protected abstract double[][] GetLocalValues(double[][] points);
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
            // Only the single-equation constructor sets the magnitude equation; the three-equation
            // constructor leaves it null, which makes the distribution a vector.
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


        // Methods                                                                                                                  
        /// <summary>
        /// The equations evaluated with the model parameters and the coordinates x, y and z of each point.
        /// </summary>
        protected override double[][] GetLocalValues(double[][] points)
        {
            // The number of equations, one or three, sets the length of each returned row.
            string[] equations = _equationMagnitude != null ? new[] { _equationMagnitude } :
                                                              new[] { _equationD1, _equationD2, _equationD3 };
            // The dictionary is a case-insensitive copy of the existing model parameters, so
            // adding x, y and z never alters the shared set. A parameter named x, y or z (or X, Y,
            // Z) is hidden by the coordinate.
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in MyNCalc.ExistingParameters) parameters[entry.Key] = entry.Value;
            return points.Select(point =>
            {
                // The same dictionary is reused for every point; each point overwrites the
                // previous x, y and z before its equations are solved.
                parameters["x"] = point[0];
                parameters["y"] = point[1];
                parameters["z"] = point[2];
                // Surrounding spaces and any leading '=' are removed, so "=x+y" at the point (1,
                // 2, 3) is solved as "x+y" and gives 3.
                return equations.Select(equation => MyNCalc.SolveEquation(equation.Trim().TrimStart('='), parameters)).ToArray();
            }).ToArray();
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
            // The defaults are an identity mapping: scale 1 and shift 0 on each axis, with the
            // value taken from the closest point. The radius of 1 is used only by the Gauss and
            // Shepard interpolators.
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
        /// <summary>
        /// Cached from the file's column count when FileName is set, not when the values are read.
        /// </summary>
        private DistributionTypeEnum _distributionType;


        // Properties                                                                                                               
        public override DistributionTypeEnum DistributionType { get { return _distributionType; } }
        public string FileName
        {
            get { return _fileName; }
            set
            {
                // The file is checked before the name is stored, so a missing or malformed file
                // throws and leaves the previous name and type in place.
                _distributionType = ReadDistributionType(value);
                _fileName = value;
            }
        }


        // Constructors                                                                                                             
        public DistributionFromFile(string name)
            : base(name)
        {
            _fileName = null;
            // Scalar until a file name is set.
            _distributionType = DistributionTypeEnum.Scalar;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The values of the file's points, scaled and translated, at each point: the value of the closest point, or the
        /// mean of the values of the points within the interpolator radius R weighed by their distance d, by exp(-(d/R)^2)
        /// for Gauss and ((R - d)/(R d))^2 for Shepard (1/d^2 of all points for the standard Shepard); the value of the
        /// closest point where none is within the radius.
        /// </summary>
        protected override double[][] GetLocalValues(double[][] points)
        {
            // Each file point is mapped as x' = x * scaleX + translateX, and likewise for y and z.
            // For example, the row "2 4 0 10" with all scales 2 and all shifts 1 gives the point
            // (5, 9, 1) with value [10].
            double[] scale = { _scaleX.Value, _scaleY.Value, _scaleZ.Value };
            double[] translate = { _translateX.Value, _translateY.Value, _translateZ.Value };
            List<double[]> cloudPoints = new List<double[]>();
            List<double[]> cloudValues = new List<double[]>();
            // The file is read again on every call, so the cloud reflects the file as it is now.
            foreach (string line in File.ReadLines(_fileName))
            {
                string[] items = line.Split(new char[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Rows whose first item is not a number, such as a header "x y z T", are skipped.
                // Rows that begin with a number are parsed in full; ReadDistributionType rejected
                // any non-numeric item in such rows when the name was set.
                if (items.Length == 0 || !double.TryParse(items[0], NumberStyles.Float, CultureInfo.InvariantCulture,
                                                          out _)) continue;
                double[] row = items.Select(item => double.Parse(item, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                cloudPoints.Add(Enumerable.Range(0, 3).Select(i => row[i] * scale[i] + translate[i]).ToArray());
                // The values are the items after the first three: one for a scalar file and three
                // for a vector file.
                cloudValues.Add(row.Skip(3).ToArray());
            }
            double radius = _interpolatorRadius.Value;
            return points.Select(point =>
            {
                // Every query point is compared with every cloud point, so the work grows with the
                // product of their counts.
                double[] distances = cloudPoints.Select(cloudPoint => Math.Sqrt(Enumerable.Range(0, 3)
                                                .Sum(i => (cloudPoint[i] - point[i]) * (cloudPoint[i] - point[i])))).ToArray();
                // On equal distances IndexOf picks the earliest row in the file.
                int closest = Array.IndexOf(distances, distances.Min());
                // A zero distance returns the exact value. It also keeps the Shepard weights from
                // dividing by zero: past this test the smallest distance is above zero, so every d
                // below is too.
                if (_interpolatorType == CaeResults.CloudInterpolatorEnum.ClosestPoint || distances[closest] == 0)
                    return cloudValues[closest];
                //
                double[] sum = new double[cloudValues[closest].Length];
                double weightSum = 0;
                for (int i = 0; i < distances.Length; i++)
                {
                    double d = distances[i];
                    // The standard Shepard weight uses all points, with no radius. The other two
                    // interpolators give weight 0 at or beyond the radius. For example, with R = 2
                    // and d = 1 the Gauss weight is exp(-0.25) ≈ 0.779, the Shepard weight is ((2
                    // - 1)/(2 * 1))^2 = 0.25 and the standard Shepard weight is 1.
                    double weight = _interpolatorType == CaeResults.CloudInterpolatorEnum.ShepardStandard ? 1 / (d * d) :
                                    d >= radius ? 0 :
                                    _interpolatorType == CaeResults.CloudInterpolatorEnum.Gauss ?
                                    Math.Exp(-d * d / (radius * radius)) :
                                    Math.Pow((radius - d) / (radius * d), 2);
                    weightSum += weight;
                    for (int j = 0; j < sum.Length; j++) sum[j] += weight * cloudValues[i][j];
                }
                // The weight sum is zero only when no point lies within the radius; then the
                // closest value is used. Otherwise the result is the weighted mean. For example,
                // Shepard with R = 2 and values 10 at d = 1 and 20 at d = 1.5 gives weights 0.25
                // and 0.0278, so (2.5 + 0.556) / 0.278 ≈ 11.0.
                return weightSum == 0 ? cloudValues[closest] : sum.Select(value => value / weightSum).ToArray();
            }).ToArray();
        }
        private static DistributionTypeEnum ReadDistributionType(string fileName)
        {
            // File.Exists is false for a null or empty name as well, so these raise the same
            // error.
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
                    // Every item of a data row must be a number, not only the first.
                    if (!double.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        throw new CaeException("The distribution file '" + fileName + "' holds the value '" + item +
                                               "', which is not a number.");
                }
                // The first data row fixes the column count, and each later data row must match
                // it. Four columns make a scalar distribution and six a vector one. Any other
                // count throws, as does a file with no data rows.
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
