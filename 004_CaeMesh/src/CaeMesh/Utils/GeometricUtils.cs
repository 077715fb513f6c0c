/*
 * Holds the result of fitting a curve to mesh nodes (kind, position, orientation, radii, arc,
 * length, closure, fit residual and node count) and formats it as a one-line summary. Its state
 * starts empty and is filled through property setters; ToString then prints only the parts that
 * apply to the kind of curve.
 */
using System;

namespace CaeMesh
{
    // Data structure for geometry fitting results
    [Serializable]
    public class GeomCurveData
    {
        private GeomCurveType _type;

        // Line properties
        private double[] _point;    // a point on the line
        private double[] _direction; // normalized direction vector

        // Circle/Ellipse properties
        private double[] _majorAxis;     // direction of the major axis
        private double _radius;     // radius for circle, major semi-axis for ellipse
        private double _minorRadius; // minor semi-axis for ellipse
        private double _arcAngleDeg; // arc angle in degrees

        private double _length; // length of the curve
        private bool _closed; // whether the curve is closed

        private double _residual; // residual of the fit
        private int _nodeCount; // number of nodes used for fitting

        /// <summary>
        /// Properties pass values straight through with no checks; array setters keep the caller's
        /// array itself, so later changes to that array show up here.
        /// </summary>
        public GeomCurveType Type { get { return _type; } set { _type = value; } }
        public double[] Point { get { return _point; } set { _point = value; } }
        public double[] Direction { get { return _direction; } set { _direction = value; } }
        public double[] MajorAxis { get { return _majorAxis; } set { _majorAxis = value; } }
        public double Radius { get { return _radius; } set { _radius = value; } }
        public double MinorRadius { get { return _minorRadius; } set { _minorRadius = value; } }
        public double ArcAngleDeg { get { return _arcAngleDeg; } set { _arcAngleDeg = value; } }
        public double Length { get { return _length; } set { _length = value; } }
        public bool Closed { get { return _closed; } set { _closed = value; } }
        public double Residual { get { return _residual; } set { _residual = value; } }
        public int NodeCount { get { return _nodeCount; } set { _nodeCount = value; } }
        /// <summary>
        /// Reference fields start null and numbers at zero, so ToString skips the direction and
        /// point parts until they are set.
        /// </summary>
        public GeomCurveData()
        {
            _type = GeomCurveType.Unknown;
            _point = null;
            _direction = null;
            _majorAxis = null;
            _radius = 0;
            _minorRadius = 0;
            _arcAngleDeg = 0;
            _length = 0;
            _closed = false;
            _residual = 0;
            _nodeCount = 0;
        }
        public override string ToString()
        {
            // Invariant culture keeps a point as the decimal separator on any system locale.
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            string s = _type.ToString();
            if (_direction != null)
            {
                // For a Line the vector is labelled "direction"; for every other type the same
                // field is labelled "normal".
                s += string.Format(ci, "; {0}: ({1:0.####}, {2:0.####}, {3:0.####})",
                    _type == GeomCurveType.Line ? "direction" : "normal", _direction[0], _direction[1], _direction[2]);
            }
            if (_point != null)
            {
                s += string.Format(ci, "; point: ({0:0.####}, {1:0.####}, {2:0.####})", _point[0], _point[1], _point[2]);
            }
            // E.g. a Circle with normal (0,0,1), point (1,2,0), R 2.5, arc 90, length 3.92699 and
            // residual 0.0001 gives "Circle; normal: (0, 0, 1); point: (1, 2, 0); R: 2.5; arc:
            // 90°; L: 3.927; residual: 1E-4".
            if (_type == GeomCurveType.Circle || _type == GeomCurveType.Ellipse)
            {
                s += string.Format(ci, "; R: {0:0.####}", _radius);
                if (_type == GeomCurveType.Ellipse)
                {
                    s += string.Format(ci, "; r: {0:0.####}", _minorRadius);
                }
                s += string.Format(ci, "; arc: {0:0.##}°", _arcAngleDeg);
            }

            // Length and residual are always printed, even when they are zero.
            s += string.Format(ci, "; L: {0:0.####}", _length);

            s += string.Format(ci, "; residual: {0:0.###E+0}", _residual);
            return s;
        }
    }
}
