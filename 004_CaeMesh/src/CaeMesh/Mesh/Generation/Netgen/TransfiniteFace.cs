using CaeGlobals;
using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// A face that can be included in the transfinite meshing.
    /// </summary>
    [Serializable()]
    public class TransfiniteFace
    {
        int _faceId;
        int[] _cornerNodeIds;
        double[] _cornerAnglesDeg;  // the inner angle at each corner
        int[][] _sideEdgeIds;       // lists of edge ids of each side

        public int FaceId { get { return _faceId; } }
        public int[] CornerNodeIds { get { return _cornerNodeIds; } }
        public double[] CornerAnglesDeg { get { return _cornerAnglesDeg; } }
        public int[][] SideEdgeIds { get { return _sideEdgeIds; } }
        public int NumberOfSides { get { return _cornerNodeIds.Length; } }
        /// <summary>
        /// Returns -1 unless the face has 3 corners. On equal angles the lower index is kept.
        /// </summary>
        public int SharpestCornerIndex
        {
            get
            {
                if (_cornerNodeIds.Length != 3)
                    return -1;
                int sharpest = 0;
                for (int i = 1; i < _cornerAnglesDeg.Length; i++)
                {
                    if (_cornerAnglesDeg[i] < _cornerAnglesDeg[sharpest])
                        sharpest = i;
                }
                return sharpest;
            }
        }

        public TransfiniteFace(int faceId, int[] cornerNodeIds, double[] cornerAnglesDeg, int[][] sideEdgeIds)
        {
            _faceId = faceId;
            _cornerNodeIds = cornerNodeIds;
            _cornerAnglesDeg = cornerAnglesDeg;
            _sideEdgeIds = sideEdgeIds;
        }

        /// <summary>
        /// The polar corner of a 3-sided face, or -1 for other faces. The corner whose other two
        /// corners are closest to right angles is chosen; on ties the corner whose adjoining sides
        /// have the most equal lengths wins.
        /// </summary>
        public int GetPolarCornerIndex(double[] sideLengths)
        {
            if (_cornerNodeIds.Length != 3)
                return -1;
            // This is the worse deviation from 90° of the two other corners. For angles 40, 90 and
            // 50, corner 0 scores 40 and corners 1 and 2 score 50, so corner 0 is chosen.
            Func<int, double> angleOffsetDeg = corner => Math.Max(Math.Abs(_cornerAnglesDeg[(corner + 1) % 3] - 90.0), Math.Abs(_cornerAnglesDeg[(corner + 2) % 3] - 90.0));
            Func<int, double> lengthOffset = corner =>
            {
                double nextLength = sideLengths[(corner + 2) % 3];
                double thisLength = sideLengths[corner];
                double longest = Math.Max(nextLength, thisLength);
                // Zero or NaN lengths give 0 here instead of dividing by zero.
                return !(longest > 0) ? 0 : Math.Abs(nextLength - thisLength) / longest;
            };
            int sharpest = 0;
            for (int corner = 1; corner < 3; corner++)
            {
                double offsetDeg = angleOffsetDeg(corner) - angleOffsetDeg(sharpest);
                // Angle scores within 1° count as a tie, and the more equal side lengths then
                // decide. Each corner is compared only with the current best.
                if (offsetDeg < -1.0 || (offsetDeg <= 1.0 && lengthOffset(corner) < lengthOffset(sharpest)))
                    sharpest = corner;
            }
            return sharpest;
        }

        /// <summary>
        /// The corner node ids of a 3-sided face starting at the polar corner.
        /// </summary>
        public int[] GetPolarCornerNodeIds(int polarCornerIndex)
        {
            // Rotates the corners so the polar one comes first. For polar index 2 the order is
            // corners 2, 0 and 1.
            return Enumerable.Range(0, 3).Select(i => _cornerNodeIds[(polarCornerIndex + i) % 3]).ToArray();
        }

        /// <summary>
        /// The two sides that meet at the polar corner.
        /// </summary>
        public TransfiniteSidePair GetPolarSidePair(int polarCornerIndex)
        {
            // This is the same side pair that NetgenTransfiniteFile.Write constrains for a polar
            // face.
            return new TransfiniteSidePair(_faceId, _sideEdgeIds[(polarCornerIndex + 2) % 3], _sideEdgeIds[polarCornerIndex]);
        }
    }
}
