using CaeGlobals;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Cuts the geometry by a plane defined by a point and a normal.
    /// </summary>
    [Serializable]
    public class SplitByPointAndNormal : GeometryFeature
    {
        private double[] _point;
        private double[] _normal;
        private double _offset;

        public double[] Point
        {
            get { return _point; }
            set { _point = value; }
        }

        public double[] Normal
        {
            get { return _normal; }
            set { _normal = value; }
        }

        /// <summary>
        /// The distance in the normal direction by which the splitting 
        /// plane is moved from the point. 
        /// </summary>
        public double Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }


        public override SplitGeometryToolTypeEnum ToolType { get { return SplitGeometryToolTypeEnum.Plane; } }

        public override string DisplayName { get { return "Plane by point and normal"; } }


        public SplitByPointAndNormal() : base()
        {
            // The normal starts as the zero vector, so the feature is invalid until a normal is
            // set. The zero point is a valid origin.
            _point = new double[3];
            _normal = new double[3];
            _offset = 0;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public SplitByPointAndNormal(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_point":
                        _point = (double[])entry.Value;
                        break;
                    case "_normal":
                        _normal = (double[])entry.Value;
                        break;
                    case "_offset":
                        _offset = (double)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// The unit normal of the splitting plane in a global Cartesian coordinate
        /// system. Returns null if the normal is zero. 
        /// </summary>
        public double[] GetPlaneNormal()
        {
            if (_normal==null || _normal.Length!=3) { return null; }
            // Only an exactly zero normal is rejected. For example, (0, 0, 2) normalises to (0, 0,
            // 1).
            double n = Math.Sqrt(_normal[0]*_normal[0] + _normal[1]*_normal[1] + _normal[2]*_normal[2]);
            if (n==0) { return null; }
            return new double[] { _normal[0]/n, _normal[1]/n, _normal[2]/n };
        }

        /// <summary>
        /// The origin of the splitting plane in a global Cartesian coordinate
        /// system. 
        /// </summary>
        public double[] GetPlaneOrigin()
        {
            // The point must hold three coordinates. Because the unit normal is used, the offset
            // is a length whatever the normal's magnitude. For example, a point of (1, 2, 3), a
            // normal of (0, 0, 5) and an offset of 2 give (1, 2, 5).
            double[] normal = GetPlaneNormal();
            if (normal == null) { return null; }
            return new double[] { _point[0] + _offset * normal[0],
                                  _point[1] + _offset * normal[1],
                                  _point[2] + _offset * normal[2]};
        }


        public override void ClearSplitterSelection()
        {
            base.ClearSplitterSelection();
            // The offset is kept. The zeroed normal makes the feature invalid until a new normal
            // is set.
            _point = new double[3];
            _normal = new double[3];
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public override string CheckValidity()
        {
            // No splitter selection is required, because the point and normal alone define the
            // plane.
            if (GetPlaneNormal() == null)
            {
                return "The normal of the splitting plane is zero.";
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
            info.AddValue("_point", _point, typeof(double[]));
            info.AddValue("_normal", _normal, typeof(double[]));
            info.AddValue("_offset", _offset, typeof(double));
        }
    }
}
