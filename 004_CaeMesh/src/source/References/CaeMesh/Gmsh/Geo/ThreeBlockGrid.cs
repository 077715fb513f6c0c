namespace CaeMesh
{
    // A computation grid built by the three-blocks approach for a 3-sided transfinite surface
    public class ThreeBlockGrid
    {
        // Numbers of the edge segments along the three boundaries, in the order
        // of the sides
        private int[] _sideCounts;
        // The parametric coordinates of the inner grid nodes
        private double[][] _innerUv;
        // The cartesian coordinates of the inner grid nodes
        private double[][] _innerXyz;
        // The node ids of the grid quads
        private int[][] _quads;
        // The number of folded grid quads
        private int _numOfFoldedQuads;
        // Numbers of the edge segments along the three boundaries, in the order of the sides
        public int[] SideCounts {
            get { return _sideCounts; }
        }
        // The number of the unique grid nodes on the boundaries
        public int NumberOfBoundaryNodes {
            get { return _sideCounts[0] + _sideCounts[1] + _sideCounts[2]; }
        }
        // The parametric coordinates of the inner grid nodes
        public double[][] InnerUv {
            get { return _innerUv; }
        }
        // The cartesian coordinates of the inner grid nodes
        public double[][] InnerXyz {
            get { return _innerXyz; }
        }
        // The node ids of the grid quads
        public int[][] Quads {
            get { return _quads; }
        }
        // The number of folded grid quads
        public int NumberOfFoldedQuads {
            get { return _numOfFoldedQuads; }
        }

        /// <summary>
        /// The arrays are stored as given, not copied, and the getters hand out these same
        /// instances.
        /// </summary>
        public ThreeBlockGrid(int[] sideCounts, double[][] innerUv, double[][] innerXyz,
          int[][] quads, int numOfFoldedQuads)
        {
            _sideCounts = sideCounts;
            _innerUv = innerUv;
            _innerXyz = innerXyz;
            _quads = quads;
            _numOfFoldedQuads = numOfFoldedQuads;
        }

        // Returns the node id of the k-th side and the i-th node of that side. The ids are consecutive per side and the corner nodes are shared with the next side.
        public int GetBoundaryNodeId(int k, int i)
        {
            // The last node of side k is the corner shared with the next side, so it takes that
            // side's first id. Side 2 wraps back to id 0. With counts {4, 3, 5}, (0, 4) and (1, 0)
            // both give 4, and (2, 5) gives 0.
            if (i == _sideCounts[k])
                return k == 2 ? 0 : GetBoundaryNodeId(k + 1, 0);
            int firstId = i;
            for (int m = 0; m < k; m++)
                firstId += _sideCounts[m];
            return firstId;
        }

        // Returns false if nodeId is an inner node id
        public bool TryGetBoundaryNode(int nodeId, out int k, out int i)
        {
            k = 0;
            i = nodeId;
            // Inverse of GetBoundaryNodeId for ids below NumberOfBoundaryNodes. With counts {4, 3,
            // 5}, id 9 gives k = 2 and i = 2, and id 12 ends with k = 3 and returns false.
            while (k < 3 && _sideCounts[k] <= i)
            {
                i -= _sideCounts[k];
                ++k;
            }
            return k < 3;
        }
    }
}
