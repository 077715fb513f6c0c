/*
 * Holds one geometric pick: either a point with an optional direction or, when no point is given,
 * a set of bounding planes. It also stores the select mode, angle, part restriction, inside flag,
 * precision and per-part offsets. CreateNode turns it into a SelectionNodeMouse for a given
 * operation.
 */
using CaeGlobals;
using System.Linq;

namespace APIs.Python {
    internal class SelectionPickAPI {
        private readonly double[] _point;
        private readonly double[] _direction;
        private readonly double[][] _planeParameters;
        private readonly vtkSelectBy _selectBy;
        private readonly double _angle;
        private readonly int[] _partIds;
        private readonly bool _completelyInside;
        /// <summary>
        /// -1 when the caller gives no precision.
        /// </summary>
        private readonly double _precision;
        private readonly double[][] _partOffsets;

        public double[] Point { get { return _point; } }

        public double[] Direction { get { return _direction; } }

        public double[][] PlaneParameters { get { return _planeParameters; } }

        public vtkSelectBy SelectBy { get { return _selectBy; } }

        public double Angle { get { return _angle; } }

        public int[] PartIds { get { return _partIds; } }

        public bool CompletelyInside { get { return _completelyInside; } }

        /// <summary>
        /// The point alone decides the kind; an area pick relies on the plane parameters instead.
        /// </summary>
        public bool IsArea { get { return _point == null; } }

        public SelectionPickAPI(double[] point, double[] direction, double[][] planeParameters, vtkSelectBy selectBy,
            double angle, int[] partIds, bool completelyInside, double precision = -1, double[][] partOffsets = null) {
            _point = point;
            _direction = direction;
            _planeParameters = planeParameters;
            _selectBy = selectBy;
            _angle = angle;
            _partIds = partIds;
            _completelyInside = completelyInside;
            _precision = precision;
            _partOffsets = partOffsets;
        }

        public SelectionNodeMouse CreateNode(vtkSelectOperation selectOperation, int[] allPartIds) {
            // Without its own part list, the pick uses the part IDs passed in. PartIdsGiven
            // records whether the parts were given explicitly rather than taken from that
            // fallback.
            int[] partIds = _partIds != null ? _partIds : allPartIds;
            SelectionNodeMouse node = new SelectionNodeMouse(_point, _direction, _planeParameters,
                _completelyInside, selectOperation, partIds, _partOffsets, _selectBy, _angle) {
                Precision = _precision,
                PartIdsGiven = _partIds != null
            };
            return node.DeepClone();
        }

        public override string ToString() {
            // An area pick shows how many planes it has, because it has no point to print.
            if (IsArea) {
                return "Pick(planes=" + _planeParameters.Length + ", select_by=" + _selectBy + ")";
            }
            return "Pick(point=[" + string.Join(", ", _point) + "], select_by=" + _selectBy + ")";
        }
    }
}
