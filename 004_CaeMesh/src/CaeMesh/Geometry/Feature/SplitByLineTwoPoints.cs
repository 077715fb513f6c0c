using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Cuts the geometry by a line defined by two points.
    /// </summary>
    [Serializable]
    public class SplitByLineTwoPoints : GeometryFeature
    {
        private double[][] _points;
        private int _numberOfPoints;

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

        public override SplitGeometryToolTypeEnum ToolType { get { return SplitGeometryToolTypeEnum.TwoPointLine; } }

        public override string DisplayName { get { return "Line by two points"; } }


        public SplitByLineTwoPoints() : base()
        {
            // This overrides the Solid default set by the base constructor, which has already run,
            // so a line splits shells by default.
            _points = new double[][] { new double[3], new double[3] };
            _numberOfPoints = 0;
            _splitType = SplitTypeEnum.Shell;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public SplitByLineTwoPoints(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_points":
                        // A deserialized array is used as it is. If it does not hold two points,
                        // GetLineLength returns 0 and CheckValidity rejects it.
                        _points = (double[][])entry.Value;
                        break;
                    case "_numberOfPoints":
                        _numberOfPoints = (int)entry.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// The length of the splitting line. Returns 0 if the selected points
        /// are the same point. 
        /// </summary>
        public double GetLineLength()
        {
            // Each point must hold at least three coordinates. For example, (0, 0, 0) and (3, 4,
            // 0) give a length of 5.
            if (_points == null || _points.Length != 2) { return 0; }
            double dx = _points[1][0] - _points[0][0];
            double dy = _points[1][1] - _points[0][1];
            double dz = _points[1][2] - _points[0][2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override void ClearSplitterSelection()
        {
            base.ClearSplitterSelection();
            // New arrays are assigned instead of zeroing in place. A caller that still holds the
            // old Points arrays keeps the old values.
            _points = new double[][] { new double[3], new double[3] };
            _numberOfPoints = 0;
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public override string CheckValidity()
        {
            // The point count is checked only when splitter ids exist. Without them, the
            // zero-filled points give length 0 and the next check fails.
            if (_splitterIds != null && _splitterIds.Length > 0 && _numberOfPoints < 2)
            {
                return "Select two points. A pick that does not land on a point does not give one.";
            }
            // The comparison is exact, so two nearly equal points still pass.
            if (GetLineLength() <= 0)
            {
                return "The two points of the splitting line are the same point.";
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
        }
    }
}
