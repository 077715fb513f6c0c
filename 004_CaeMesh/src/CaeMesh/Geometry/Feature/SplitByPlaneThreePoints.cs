using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Cuts the geometry by a plane defined by three points.
    /// </summary>
    [Serializable]
    public class SplitByPlaneThreePoints : GeometryFeature
    {
        private double[][] _points;
        private int _numberOfPoints;
        private double _offset;

        public double[][] Points
        {
            get { return _points; }
            set { _points = value; }
        }

        public int NumberOfPoints
        {
            get { return _numberOfPoints; }
            set { _numberOfPoints = value; }
        }

        /// <summary>
        /// The distance in the plane normal direction by which the splitting
        /// plane is moved from the first of the three points. 
        /// </summary>
        public double Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }


        public override SplitGeometryToolTypeEnum ToolType { get { return SplitGeometryToolTypeEnum.Plane; } }

        public override string DisplayName { get { return "Plane by three points"; } }


        public SplitByPlaneThreePoints() : base()
        {
            _points = new double[][] { new double[3], new double[3], new double[3] };
            _numberOfPoints = 0;
            _offset = 0;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public SplitByPlaneThreePoints(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_points":
                        _points = (double[][])entry.Value;
                        break;
                    case "_numberOfPoints":
                        _numberOfPoints = (int)entry.Value;
                        break;
                    case "_offset":
                        _offset = (double)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// The origin of the splitting plane in a global Cartesian coordinate
        /// system. 
        /// </summary>
        public double[] GetPlaneOrigin()
        {
            // The offset is taken along the unit normal, so it is a true distance. For example, a
            // first point of (1, 1, 0), a normal of (0, 0, 1) and an offset of 2 give the origin
            // (1, 1, 2). Collinear points give null.
            double[] normal = GetPlaneNormal();
            if (normal == null) { return null; }
            return new double[] { _points[0][0] + _offset * normal[0],
                                  _points[0][1] + _offset * normal[1],
                                  _points[0][2] + _offset * normal[2]};
        }

        /// <summary>
        /// The unit normal of the splitting plane in a global Cartesian coordinate
        /// system. Returns null if the three points lie on one straight line. 
        /// </summary>
        public double[] GetPlaneNormal()
        {
            // Each of the three points must hold at least three coordinates.
            if (_points == null || _points.Length != 3) { return null; }
            double[] v1 = new double[] { _points[1][0] - _points[0][0],
                                         _points[1][1] - _points[0][1],
                                         _points[1][2] - _points[0][2]};
            double[] v2 = new double[] { _points[2][0] - _points[0][0],
                                         _points[2][1] - _points[0][1],
                                         _points[2][2] - _points[0][2]};
            // This is the cross product v1 × v2, so its sign follows the point order. Swapping the
            // second and third points flips the normal and moves the offset to the other side.
            double[] normal = new double[] { v1[1]*v2[2] - v1[2]*v2[1],
                                             v1[2]*v2[0] - v1[0]*v2[2],
                                             v1[0]*v2[1] - v1[1]*v2[0]};
            double n = Math.Sqrt(normal[0]*normal[0] + normal[1]*normal[1] + normal[2]*normal[2]);
            double l1 = Math.Sqrt(v1[0]*v1[0] + v1[1]*v1[1] + v1[2]*v1[2]);
            double l2 = Math.Sqrt(v2[0]*v2[0] + v2[1]*v2[1] + v2[2]*v2[2]);
            // The magnitude of v1 × v2 equals l1·l2·sin θ, so this rejects sin θ ≤ 1e-8 whatever
            // the model size. For example, with l1 = l2 = 1000 the cross product must exceed 0.01.
            if (l1 <= 0 || l2 <= 0 || n <= 1e-8 * l1 * l2) { return null; }
            return new double[] { normal[0] / n, normal[1] / n, normal[2] / n };
        }


        public override void ClearSplitterSelection()
        {
            base.ClearSplitterSelection();
            // The offset is a setting, not a selection, so it is kept.
            _points = new double[][] { new double[3], new double[3], new double[3] };
            _numberOfPoints = 0;
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public override string CheckValidity()
        {
            // The point count is checked only when splitter ids exist. Otherwise the zero-filled
            // points are collinear and the normal check fails.
            if (_splitterIds != null && _splitterIds.Length > 0 && _numberOfPoints < 3)
            {
                return "Select three points. A pick that does not land on a point does not give one.";
            }
            if (GetPlaneNormal() == null)
            {
                return "The three points of the splitting plane lie on one line.";
            }
            return null;
        }


        /// <summary>
        /// This function is required for serialization.
        /// Populates a System.Runtime.Serialization.SerializationInfo 
        /// with the data needed to serialize 
        /// the target object.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo 
        /// to populate with data.</param>
        /// <param name="context">The destination (see System.Runtime.Serialization.StreamingContext) 
        /// for this serialization.</param>
        /// <exception cref="System.Security.SecurityException">The caller does not 
        /// have the required permission</exception>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("_points", _points, typeof(double[][]));
            info.AddValue("_numberOfPoints", _numberOfPoints, typeof(int));
            info.AddValue("_offset", _offset, typeof(double));
        }
    }
}
