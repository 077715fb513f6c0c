using System;
using System.Linq;

namespace CaeMesh
{
    [Serializable]
    public abstract class FeElement
    {
        #region Fields

        public int Id;
        public int PartId;
        public int[] NodeIds;

        #endregion

        #region Properties

        public abstract int Dimension { get; }
        /// <summary>
        /// The number of corner nodes; the rest are the mid-side nodes.
        /// </summary>
        public abstract int NumOfCornerNodes { get; }
        /// <summary>
        /// The local node indices of the faces S1, S2, ... with the corner nodes first, ordered so that the
        /// right-hand normal of a solid element face points outwards.
        /// </summary>
        protected abstract int[][] FaceNodeIndices { get; }
        public int NumOfFaces { get { return FaceNodeIndices.Length; } }
        public bool IsParabolic { get { return NodeIds.Length > NumOfCornerNodes; } }

        #endregion

        #region Constructors

        public FeElement(int id, int[] nodeIds)
            : this(id, -1, nodeIds)
        {
        }
        public FeElement(int id, int partId, int[] nodeIds)
        {
            Id = id;
            PartId = partId;
            NodeIds = nodeIds;
        }

        #endregion

        #region Methods

        public int[] GetNodeIdsFromFaceName(FeFaceName faceName)
        {
            return FaceNodeIndices[(int)faceName].Select(index => NodeIds[index]).ToArray();
        }
        public int[] GetCornerNodeIds()
        {
            return NodeIds.Take(NumOfCornerNodes).ToArray();
        }
        public FeElement DeepCopy()
        {
            FeElement copy = (FeElement)MemberwiseClone();
            copy.NodeIds = NodeIds.ToArray();
            return copy;
        }
        public override string ToString()
        {
            return GetType().Name + " " + Id + ": " + string.Join(", ", NodeIds);
        }

        #endregion
    }

    [Serializable]
    public abstract class FeElement1D : FeElement
    {
        private static readonly int[][] _faces = new int[0][];

        public override int Dimension { get { return 1; } }
        public override int NumOfCornerNodes { get { return 2; } }
        protected override int[][] FaceNodeIndices { get { return _faces; } }

        public FeElement1D(int id, int[] nodeIds) : base(id, nodeIds) { }
        public FeElement1D(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }

    [Serializable]
    public abstract class FeElement2D : FeElement
    {
        public override int Dimension { get { return 2; } }

        public FeElement2D(int id, int[] nodeIds) : base(id, nodeIds) { }
        public FeElement2D(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }

        /// <summary>
        /// Reverses the node order, which flips the normal of the element.
        /// </summary>
        public void FlipNormal()
        {
            int n = NumOfCornerNodes;
            int[] flipped = new int[NodeIds.Length];
            // Corners: keep the first one and reverse the rest
            flipped[0] = NodeIds[0];
            for (int i = 1; i < n; i++) flipped[i] = NodeIds[n - i];
            // Mid-side nodes: the mid node of the edge (i, i+1) becomes the mid node of the edge (n-i-1, n-i)
            if (NodeIds.Length > n)
            {
                for (int i = 0; i < n; i++) flipped[n + i] = NodeIds[n + (2 * n - 1 - i) % n];
            }
            NodeIds = flipped;
        }
        /// <summary>
        /// The face S1 is the bottom (negative normal) side, S2 the top side, S3, ... the edges.
        /// </summary>
        protected static int[][] GetShellFaces(int numOfCorners, bool parabolic)
        {
            int[][] faces = new int[numOfCorners + 2][];
            int numOfNodes = parabolic ? 2 * numOfCorners : numOfCorners;
            faces[1] = Enumerable.Range(0, numOfNodes).ToArray();
            //
            int[] reversed = new int[numOfNodes];
            reversed[0] = 0;
            for (int i = 1; i < numOfCorners; i++) reversed[i] = numOfCorners - i;
            if (parabolic)
            {
                for (int i = 0; i < numOfCorners; i++) reversed[numOfCorners + i] = numOfCorners + (2 * numOfCorners - 1 - i) % numOfCorners;
            }
            faces[0] = reversed;
            //
            for (int i = 0; i < numOfCorners; i++)
            {
                if (parabolic) faces[2 + i] = new int[] { i, (i + 1) % numOfCorners, numOfCorners + i };
                else faces[2 + i] = new int[] { i, (i + 1) % numOfCorners };
            }
            return faces;
        }
    }

    [Serializable]
    public abstract class FeElement3D : FeElement
    {
        public override int Dimension { get { return 3; } }

        public FeElement3D(int id, int[] nodeIds) : base(id, nodeIds) { }
        public FeElement3D(int id, int partId, int[] nodeIds) : base(id, partId, nodeIds) { }
    }
}
