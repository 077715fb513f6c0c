/*
 * Holds a coordinate system as three editable points, each coordinate an EquationContainer, and
 * derives an orthonormal set of axes from them. The points are read through Center, PointX and
 * PointXY and written through SetPoint. The CreatedFrom, CreationData and CreationIds members
 * record how each point was picked. IsProperlyDefined should pass before GetAxes is used, because
 * GetAxes normalises vectors that become zero when points coincide or lie on one line.
 */
using CaeGlobals;
using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// The kind of system; GetAxes builds the same Cartesian axes for either kind.
    /// </summary>
    [Serializable]
    public enum CoordinateSystemTypeEnum
    {
        Rectangular,
        Cylindrical
    }

    /// <summary>
    /// How a point of a coordinate system is given: by its coordinates, on a selected node, between two selected
    /// nodes, or none (the point keeps its coordinates).
    /// </summary>
    [Serializable]
    public enum CsPointCreatedFromEnum
    {
        None,
        Global,
        Coordinates,
        Selection,
        OnPoint,
        BetweenTwoPoints
    }

    /// <summary>
    /// A coordinate system given by its origin (point 1), a point on its x axis (point 2) and a point in its xy plane
    /// (point 3).
    /// </summary>
    [Serializable]
    public class CoordinateSystem : NamedClass
    {
        #region Fields

        private CoordinateSystemTypeEnum _type;
        /// <summary>
        /// Fixed by the constructor; the TwoD property has no setter.
        /// </summary>
        private bool _twoD;
        private bool _nameVisible;
        /// <summary>
        /// The suffix is the point number: 1 is the origin, 2 the point on the x axis, 3 the point
        /// in the xy plane.
        /// </summary>
        private EquationContainer _x1, _y1, _z1;
        private EquationContainer _x2, _y2, _z2;
        private EquationContainer _x3, _y3, _z3;
        /// <summary>
        /// How each of the three points was given; all start as Coordinates.
        /// </summary>
        private CsPointCreatedFromEnum _centerCreatedFrom;
        private CsPointCreatedFromEnum _pointXCreatedFrom;
        private CsPointCreatedFromEnum _pointXYCreatedFrom;
        /// <summary>
        /// The selections and picked ids each point was created from; null until assigned.
        /// </summary>
        private Selection _centerCreationData;
        private Selection _pointXCreationData;
        private Selection _pointXYCreationData;
        private int[] _centerCreationIds;
        private int[] _pointXCreationIds;
        private int[] _pointXYCreationIds;

        #endregion

        #region Properties

        public CoordinateSystemTypeEnum Type { get { return _type; } set { _type = value; } }
        public bool TwoD { get { return _twoD; } }
        public bool NameVisible { get { return _nameVisible; } set { _nameVisible = value; } }
        public EquationContainer X1 { get { return _x1; } set { _x1 = value; } }
        public EquationContainer Y1 { get { return _y1; } set { _y1 = value; } }
        public EquationContainer Z1 { get { return _z1; } set { _z1 = value; } }
        public EquationContainer X2 { get { return _x2; } set { _x2 = value; } }
        public EquationContainer Y2 { get { return _y2; } set { _y2 = value; } }
        public EquationContainer Z2 { get { return _z2; } set { _z2 = value; } }
        public EquationContainer X3 { get { return _x3; } set { _x3 = value; } }
        public EquationContainer Y3 { get { return _y3; } set { _y3 = value; } }
        public EquationContainer Z3 { get { return _z3; } set { _z3 = value; } }
        public CsPointCreatedFromEnum CenterCreatedFrom { get { return _centerCreatedFrom; } set { _centerCreatedFrom = value; } }
        public CsPointCreatedFromEnum PointXCreatedFrom { get { return _pointXCreatedFrom; } set { _pointXCreatedFrom = value; } }
        public CsPointCreatedFromEnum PointXYCreatedFrom { get { return _pointXYCreatedFrom; } set { _pointXYCreatedFrom = value; } }
        public Selection CenterCreationData { get { return _centerCreationData; } set { _centerCreationData = value; } }
        public Selection PointXCreationData { get { return _pointXCreationData; } set { _pointXCreationData = value; } }
        public Selection PointXYCreationData { get { return _pointXYCreationData; } set { _pointXYCreationData = value; } }
        /// <summary>The node ids the origin is computed from.</summary>
        public int[] CenterCreationIds { get { return _centerCreationIds; } set { _centerCreationIds = value; } }
        public int[] PointXCreationIds { get { return _pointXCreationIds; } set { _pointXCreationIds = value; } }
        public int[] PointXYCreationIds { get { return _pointXYCreationIds; } set { _pointXYCreationIds = value; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Starts as the global system: origin (0,0,0), x point (1,0,0) and xy point (0,1,0), so
        /// GetAxes returns the unit axes.
        /// </summary>
        public CoordinateSystem(string name, bool twoD)
            : base(name)
        {
            _type = CoordinateSystemTypeEnum.Rectangular;
            _twoD = twoD;
            _nameVisible = true;
            _x1 = NewValue(0); _y1 = NewValue(0); _z1 = NewValue(0);
            _x2 = NewValue(1); _y2 = NewValue(0); _z2 = NewValue(0);
            _x3 = NewValue(0); _y3 = NewValue(1); _z3 = NewValue(0);
            _centerCreatedFrom = CsPointCreatedFromEnum.Coordinates;
            _pointXCreatedFrom = CsPointCreatedFromEnum.Coordinates;
            _pointXYCreatedFrom = CsPointCreatedFromEnum.Coordinates;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each coordinate is an EquationContainer typed with StringLengthConverter.
        /// </summary>
        private static EquationContainer NewValue(double value)
        {
            return new EquationContainer(typeof(StringLengthConverter), value);
        }
        /// <summary>
        /// Returns a new array on each call, so changing it does not move the point.
        /// </summary>
        public double[] Center()
        {
            return new double[] { _x1.Value, _y1.Value, _z1.Value };
        }
        public double[] PointX()
        {
            return new double[] { _x2.Value, _y2.Value, _z2.Value };
        }
        public double[] PointXY()
        {
            return new double[] { _x3.Value, _y3.Value, _z3.Value };
        }
        /// <summary>
        /// The unit x, y and z axes: x towards point 2, y in the plane of the three points towards point 3.
        /// </summary>
        public double[][] GetAxes()
        {
            // E.g. origin (0,0,0), x point (2,0,0) and xy point (1,1,0): x = (1,0,0), x × (1,1,0)
            // = (0,0,1) = z, and y = z × x = (0,1,0).
            double[] c = Center();
            double[] x = Normalize(Subtract(PointX(), c));
            double[] z = Normalize(Cross(x, Subtract(PointXY(), c)));
            // z and x are unit vectors and perpendicular, so their cross product is already unit
            // length and needs no Normalize.
            double[] y = Cross(z, x);
            return new double[][] { x, y, z };
        }
        /// <summary>
        /// The three points must be distinct and not on one line.
        /// </summary>
        public bool IsProperlyDefined(out string error)
        {
            error = null;
            double[] c = Center();
            double[] u = Subtract(PointX(), c);
            double[] v = Subtract(PointXY(), c);
            double lu = Math.Sqrt(Dot(u, u));
            double lv = Math.Sqrt(Dot(v, v));
            // Checks in order: point 2 on the origin, point 3 on the origin, then a common line;
            // only the first problem found is reported.
            if (lu == 0) error = "The point on the x axis of the coordinate system '" + Name + "' coincides with its origin.";
            else if (lv == 0) error = "The point in the xy plane of the coordinate system '" + Name + "' coincides with its origin.";
            else
            {
                double[] n = Cross(u, v);
                // |u × v| = |u||v|sin θ, so this tests sin θ ≤ 1e-9 whatever the model size. E.g.
                // u = (1,0,0) and v = (2,0,0) give n = 0 and fail.
                if (Math.Sqrt(Dot(n, n)) <= 1e-9 * lu * lv)
                    error = "The three points of the coordinate system '" + Name + "' lie on one line.";
            }
            return error == null;
        }
        /// <summary>
        /// Sets the point (1 origin, 2 point on x, 3 point in xy) to the coordinates.
        /// </summary>
        public void SetPoint(int point, double[] coor)
        {
            // Any point number other than 1 or 2 selects point 3.
            EquationContainer[] values = point == 1 ? new[] { _x1, _y1, _z1 } : point == 2 ? new[] { _x2, _y2, _z2 } :
                                                                                             new[] { _x3, _y3, _z3 };
            // Changes the existing containers in place rather than replacing them, so X1 to Z3
            // keep the same objects; coor needs at least three values.
            for (int i = 0; i < 3; i++) values[i].SetEquationFromValue(coor[i], false);
        }
        //
        private static double[] Subtract(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }
        /// <summary>
        /// A zero vector has length 0, and 0/0 makes every component NaN.
        /// </summary>
        private static double[] Normalize(double[] a)
        {
            double length = Math.Sqrt(Dot(a, a));
            return a.Select(value => value / length).ToArray();
        }

        #endregion
    }
}
