using CaeGlobals;
using System;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Extruedes the selected edge into a splitting tool and cut 
    /// the geometry with this tool.
    /// </summary>
    [Serializable]
    public class SplitByExtrudedEdges : GeometryFeature
    {
        private SplitExtrusionDirectionTypeEnum _directionType;
        private double[] _direction;
        private SplitExtrusionLengthTypeEnum _lengthType;
        private double _length;
        private bool _bothDirections;
        private int[] _directionIds;
        private CaeGlobals.Selection _directionData;

        /// <summary>
        /// The extrusion direction type: a selected edge, a datum axis or 
        /// a typed vector. 
        /// </summary>
        public SplitExtrusionDirectionTypeEnum DirectionType
        {
            get { return _directionType; }
            set { _directionType = value; }
        }

        /// <summary>
        /// The extrusion direction in a global Cartesian coordinate
        /// system. 
        /// </summary>
        public double[] Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        /// <summary>
        /// The extrusion ength type: through region, to the face point,
        ///  to the surface or a typed value. 
        /// </summary>
        public SplitExtrusionLengthTypeEnum LengthType
        {
            get { return _lengthType; }
            set { _lengthType = value; }
        }

        /// <summary>
        /// The extrusion length.
        /// </summary>
        public double Length
        {
            get { return _length; }
            set
            {
                _length = value;
                // A negative length is clamped, so -5 is stored as 0. CheckValidity then rejects
                // it when the length type is Value. Deserialization assigns the field directly and
                // does not clamp.
                if (_length < 0) { _length = 0; }
            }
        }

        /// <summary>
        /// True if the extrusion happens in both directions of the extrusion.
        /// Otherwise extrude only in the single direction. 
        /// </summary>
        public bool BothDirections
        {
            get { return _bothDirections; }
            set { _bothDirections = value; }
        }

        public int[] DirectionIds
        {
            get { return _directionIds; }
            set { _directionIds = value; }
        }

        public CaeGlobals.Selection DirectionData
        {
            get { return _directionData; }
            set { _directionData = value; }
        }


        public override SplitGeometryToolTypeEnum ToolType { get { return SplitGeometryToolTypeEnum.ExtrudeEdges; } }

        public override string DisplayName { get { return "Extrude edge"; } }


        public SplitByExtrudedEdges() : base()
        {
            // The direction starts as the zero vector, so CheckValidity reports a zero direction
            // until a direction is set.
            _directionType = SplitExtrusionDirectionTypeEnum.Selected;
            _direction = new double[3];
            _lengthType = SplitExtrusionLengthTypeEnum.ThroughRegion;
            _length = 0;
            _bothDirections = true;
            _directionIds = null;
            _directionData = null;
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public SplitByExtrudedEdges(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Entries are matched by name. A missing entry leaves its field at the type default,
            // for example a null direction, which GetExtrusionDirection treats as zero.
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_directionType":
                        _directionType = (SplitExtrusionDirectionTypeEnum)entry.Value;
                        break;
                    case "_direction":
                        _direction = (double[])entry.Value;
                        break;
                    case "_lengthType":
                        _lengthType = (SplitExtrusionLengthTypeEnum)entry.Value;
                        break;
                    case "_length":
                        _length = (double)entry.Value;
                        break;
                    case "_bothDirections":
                        _bothDirections = (bool)entry.Value;
                        break;
                    case "_directionIds":
                        _directionIds = (int[])entry.Value;
                        break;
                    case "_directionData":
                        _directionData = (CaeGlobals.Selection)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// The unit extrusion direction in a global Cartesian coordinate
        /// system. Returns null if the extrusion direction is zero. 
        /// </summary>
        public double[] GetExtrusionDirection()
        {
            // The direction must hold exactly three components. Any other length is treated like a
            // zero direction.
            if (_direction == null || _direction.Length != 3) { return null; }
            // Only an exactly zero norm is rejected; a very short vector is still normalised. For
            // example, (3, 0, 4) has norm 5 and gives (0.6, 0, 0.8).
            double n = Math.Sqrt(_direction[0] * _direction[0] + _direction[1] * _direction[1] + _direction[2] * _direction[2]);
            if (n == 0) { return null; }
            return new double[] { _direction[0] / n, _direction[1] / n, _direction[2] / n };
        }

        public override void ClearSplitterSelection()
        {
            base.ClearSplitterSelection();
            _directionIds = null;
            _directionData = null;
            // The direction ids and data are always cleared. For the other direction types, the
            // zeroed direction makes CheckValidity fail until a new direction is chosen.
            if (_directionType != SplitExtrusionDirectionTypeEnum.Vector)
            {
                _direction = new double[3]; // Clear the direction only if the vector is not typed.
            }
        }


        /// <summary>
        /// By default this function returns null, which means that the geometry feature 
        /// is valid. If it returns a string the g.f. is not valid.
        /// </summary>
        /// <returns>Geometry feature invalid reason.</returns>
        public override string CheckValidity()
        {
            if (_splitterIds == null || _splitterIds.Length == 0)
            {
                return "Select at least one edge to extrude into the splitting tool.";
            }
            // The direction is checked after the selection, so an empty selection is reported
            // first.
            if (GetExtrusionDirection() == null)
            {
                return "The extrusion direction is zero.";
            }
            // The length matters only for the Value length type. For the other length types a zero
            // length passes.
            if (_lengthType == SplitExtrusionLengthTypeEnum.Value && _length <= 0)
            {
                return "The extrusion length must be larger than zero.";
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
            // The keys must match the case labels in the deserialization constructor.
            info.AddValue("_directionType", _directionType, typeof(SplitExtrusionDirectionTypeEnum));
            info.AddValue("_direction", _direction, typeof(double[]));
            info.AddValue("_lengthType", _lengthType, typeof(SplitExtrusionLengthTypeEnum));
            info.AddValue("_length", _length, typeof(double));
            info.AddValue("_bothDirections", _bothDirections, typeof(bool));
            info.AddValue("_directionIds", _directionIds, typeof(int[]));
            info.AddValue("_directionData", _directionData, typeof(CaeGlobals.Selection));
        }
    }
}
