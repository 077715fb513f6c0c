using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// The surface cells of a part, grouped into faces (surfaces) bounded by edges with their vertices. Cell, face, edge
    /// and vertex ids are 0-based indices into the arrays.
    /// </summary>
    [Serializable]
    public class VisualizationData
    {
        #region Fields

        private int[][] _cells;
        private int[] _cellIds;
        private int[][] _cellIdsByFace;
        private double[] _faceAreas;
        private GeomFaceType[] _faceTypes;
        private int[][] _faceEdgeIds;
        private int[] _faceKernelIds;
        //
        private int[][] _edgeCells;
        private int[][] _edgeCellIdsByEdge;
        private double[] _edgeLengths;
        private GeomCurveType[] _edgeTypes;
        private int[] _edgeKernelIds;
        //
        private int[] _vertexNodeIds;

        #endregion

        #region Properties

        /// <summary>The node ids of the surface cells: 3, 4, 6 or 8 nodes, the corners first.</summary>
        public int[][] Cells { get { return _cells; } set { _cells = value; } }
        /// <summary>The element id of each cell.</summary>
        public int[] CellIds { get { return _cellIds; } set { _cellIds = value; } }
        /// <summary>The cell indices of each face.</summary>
        public int[][] CellIdsByFace { get { return _cellIdsByFace; } set { _cellIdsByFace = value; } }
        public double[] FaceAreas { get { return _faceAreas; } set { _faceAreas = value; } }
        public GeomFaceType[] FaceTypes { get { return _faceTypes; } set { _faceTypes = value; } }
        /// <summary>The ids of the edges bounding each face.</summary>
        public int[][] FaceEdgeIds { get { return _faceEdgeIds; } set { _faceEdgeIds = value; } }
        /// <summary>The 1-based ids of the faces in the geometry kernel, if known.</summary>
        public int[] FaceKernelIds { get { return _faceKernelIds; } set { _faceKernelIds = value; } }
        /// <summary>The node ids of the edge cells: start, end and, for parabolic cells, the mid node.</summary>
        public int[][] EdgeCells { get { return _edgeCells; } set { _edgeCells = value; } }
        /// <summary>The edge cell indices of each edge, in the order along the edge.</summary>
        public int[][] EdgeCellIdsByEdge { get { return _edgeCellIdsByEdge; } set { _edgeCellIdsByEdge = value; } }
        public double[] EdgeLengths { get { return _edgeLengths; } set { _edgeLengths = value; } }
        public GeomCurveType[] EdgeTypes { get { return _edgeTypes; } set { _edgeTypes = value; } }
        /// <summary>The 1-based ids of the edges in the geometry kernel, if known.</summary>
        public int[] EdgeKernelIds { get { return _edgeKernelIds; } set { _edgeKernelIds = value; } }
        public int[] VertexNodeIds { get { return _vertexNodeIds; } set { _vertexNodeIds = value; } }
        public int FaceCount { get { return _cellIdsByFace == null ? 0 : _cellIdsByFace.Length; } }
        public int EdgeCount { get { return _edgeCellIdsByEdge == null ? 0 : _edgeCellIdsByEdge.Length; } }

        #endregion

        #region Constructors

        public VisualizationData()
        {
        }

        #endregion

        #region Methods

        public VisualizationData DeepCopy()
        {
            VisualizationData copy = (VisualizationData)MemberwiseClone();
            copy._cells = CopyJagged(_cells);
            copy._cellIds = _cellIds?.ToArray();
            copy._cellIdsByFace = CopyJagged(_cellIdsByFace);
            copy._faceAreas = _faceAreas?.ToArray();
            copy._faceTypes = _faceTypes?.ToArray();
            copy._faceEdgeIds = CopyJagged(_faceEdgeIds);
            copy._faceKernelIds = _faceKernelIds?.ToArray();
            copy._edgeCells = CopyJagged(_edgeCells);
            copy._edgeCellIdsByEdge = CopyJagged(_edgeCellIdsByEdge);
            copy._edgeLengths = _edgeLengths?.ToArray();
            copy._edgeTypes = _edgeTypes?.ToArray();
            copy._edgeKernelIds = _edgeKernelIds?.ToArray();
            copy._vertexNodeIds = _vertexNodeIds?.ToArray();
            return copy;
        }
        private static int[][] CopyJagged(int[][] array)
        {
            return array?.Select(item => item?.ToArray()).ToArray();
        }
        /// <summary>
        /// The vertex node ids at the ends of the edge: two for an open edge, one or none for a closed one.
        /// </summary>
        public int[] GetVertexNodeIdsForEdgeId(int edgeId)
        {
            Dictionary<int, int> nodeIdCount = new Dictionary<int, int>();
            List<int> order = new List<int>();
            foreach (int edgeCellId in _edgeCellIdsByEdge[edgeId])
            {
                int[] edgeCell = _edgeCells[edgeCellId];
                for (int i = 0; i < 2; i++)
                {
                    nodeIdCount.TryGetValue(edgeCell[i], out int count);
                    if (count == 0) order.Add(edgeCell[i]);
                    nodeIdCount[edgeCell[i]] = count + 1;
                }
            }
            int[] ends = order.Where(nodeId => nodeIdCount[nodeId] == 1).ToArray();
            if (ends.Length > 0) return ends;
            // Closed edge
            if (_vertexNodeIds == null) return new int[0];
            HashSet<int> vertexNodeIds = new HashSet<int>(_vertexNodeIds);
            return order.Where(vertexNodeIds.Contains).Take(1).ToArray();
        }
        /// <summary>
        /// For each face the faces sharing an edge with it.
        /// </summary>
        public Dictionary<int, HashSet<int>> GetSurfaceIdSurfaceNeighbourIds()
        {
            Dictionary<int, HashSet<int>> edgeIdFaceIds = GetEdgeIdFaceIds();
            Dictionary<int, HashSet<int>> neighbours = new Dictionary<int, HashSet<int>>();
            for (int faceId = 0; faceId < FaceCount; faceId++) neighbours.Add(faceId, new HashSet<int>());
            foreach (HashSet<int> faceIds in edgeIdFaceIds.Values)
            {
                foreach (int faceId in faceIds)
                {
                    neighbours[faceId].UnionWith(faceIds);
                    neighbours[faceId].Remove(faceId);
                }
            }
            return neighbours;
        }
        /// <summary>
        /// For each edge the faces it bounds.
        /// </summary>
        public Dictionary<int, HashSet<int>> GetEdgeIdFaceIds()
        {
            Dictionary<int, HashSet<int>> edgeIdFaceIds = new Dictionary<int, HashSet<int>>();
            for (int edgeId = 0; edgeId < EdgeCount; edgeId++) edgeIdFaceIds.Add(edgeId, new HashSet<int>());
            if (_faceEdgeIds == null) return edgeIdFaceIds;
            for (int faceId = 0; faceId < _faceEdgeIds.Length; faceId++)
            {
                foreach (int edgeId in _faceEdgeIds[faceId]) edgeIdFaceIds[edgeId].Add(faceId);
            }
            return edgeIdFaceIds;
        }
        /// <summary>
        /// For each vertex (an index into the vertex node ids) the edges ending in it.
        /// </summary>
        public Dictionary<int, HashSet<int>> GetVertexIdEdgeIds()
        {
            Dictionary<int, HashSet<int>> vertexIdEdgeIds = new Dictionary<int, HashSet<int>>();
            if (_vertexNodeIds == null) return vertexIdEdgeIds;
            Dictionary<int, int> nodeIdVertexId = new Dictionary<int, int>();
            for (int vertexId = 0; vertexId < _vertexNodeIds.Length; vertexId++)
            {
                nodeIdVertexId[_vertexNodeIds[vertexId]] = vertexId;
                vertexIdEdgeIds.Add(vertexId, new HashSet<int>());
            }
            for (int edgeId = 0; edgeId < EdgeCount; edgeId++)
            {
                foreach (int nodeId in GetVertexNodeIdsForEdgeId(edgeId))
                {
                    if (nodeIdVertexId.TryGetValue(nodeId, out int vertexId)) vertexIdEdgeIds[vertexId].Add(edgeId);
                }
            }
            return vertexIdEdgeIds;
        }
        /// <summary>
        /// A cylinder-like face is closed around a seam edge: the face lies on both sides of the edge.
        /// </summary>
        public bool IsSurfaceACylinderLike(int faceId, out int edgeId)
        {
            edgeId = -1;
            if (_faceEdgeIds == null || _edgeCellIdsByEdge == null) return false;
            // Count how many cells of the face use each of its cell edges
            Dictionary<(int, int), int> edgeKeyCount = new Dictionary<(int, int), int>();
            foreach (int cellId in _cellIdsByFace[faceId])
            {
                foreach (int[] edgeCell in FeMesh.GetVisualizationEdgeCells(_cells[cellId], ElementFaceType.Face))
                {
                    var key = GetEdgeKey(edgeCell[0], edgeCell[1]);
                    edgeKeyCount.TryGetValue(key, out int count);
                    edgeKeyCount[key] = count + 1;
                }
            }
            foreach (int faceEdgeId in _faceEdgeIds[faceId])
            {
                bool seam = _edgeCellIdsByEdge[faceEdgeId].Length > 0;
                foreach (int edgeCellId in _edgeCellIdsByEdge[faceEdgeId])
                {
                    int[] edgeCell = _edgeCells[edgeCellId];
                    edgeKeyCount.TryGetValue(GetEdgeKey(edgeCell[0], edgeCell[1]), out int count);
                    if (count != 2) { seam = false; break; }
                }
                if (seam)
                {
                    edgeId = faceEdgeId;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reorders the faces: the new face i is the old face newOrder[i].
        /// </summary>
        public void RenumberSurfaces(int[] newOrder)
        {
            _cellIdsByFace = newOrder.Select(oldId => _cellIdsByFace[oldId]).ToArray();
            if (_faceAreas != null) _faceAreas = newOrder.Select(oldId => _faceAreas[oldId]).ToArray();
            if (_faceTypes != null) _faceTypes = newOrder.Select(oldId => _faceTypes[oldId]).ToArray();
            if (_faceEdgeIds != null) _faceEdgeIds = newOrder.Select(oldId => _faceEdgeIds[oldId]).ToArray();
            if (_faceKernelIds != null) _faceKernelIds = newOrder.Select(oldId => _faceKernelIds[oldId]).ToArray();
        }
        /// <summary>
        /// Changes the node ids of all cells by the map; node ids missing from the map are kept.
        /// </summary>
        public void RenumberNodes(Dictionary<int, int> oldIdNewId)
        {
            Func<int, int> map = id => oldIdNewId.TryGetValue(id, out int newId) ? newId : id;
            if (_cells != null) foreach (int[] cell in _cells) for (int i = 0; i < cell.Length; i++) cell[i] = map(cell[i]);
            if (_edgeCells != null) foreach (int[] cell in _edgeCells) for (int i = 0; i < cell.Length; i++) cell[i] = map(cell[i]);
            if (_vertexNodeIds != null) for (int i = 0; i < _vertexNodeIds.Length; i++) _vertexNodeIds[i] = map(_vertexNodeIds[i]);
        }
        public void RenumberElements(Dictionary<int, int> oldIdNewId)
        {
            if (_cellIds == null) return;
            for (int i = 0; i < _cellIds.Length; i++)
            {
                if (oldIdNewId.TryGetValue(_cellIds[i], out int newId)) _cellIds[i] = newId;
            }
        }
        public HashSet<int> GetNodeIds()
        {
            HashSet<int> nodeIds = new HashSet<int>();
            if (_cells != null) foreach (int[] cell in _cells) nodeIds.UnionWith(cell);
            if (_edgeCells != null) foreach (int[] cell in _edgeCells) nodeIds.UnionWith(cell);
            return nodeIds;
        }
        public int[] GetNodeIdsForFaceId(int faceId)
        {
            HashSet<int> nodeIds = new HashSet<int>();
            foreach (int cellId in _cellIdsByFace[faceId]) nodeIds.UnionWith(_cells[cellId]);
            return nodeIds.ToArray();
        }
        public HashSet<int> GetNodeIdsForEdgeId(int edgeId)
        {
            HashSet<int> nodeIds = new HashSet<int>();
            foreach (int edgeCellId in _edgeCellIdsByEdge[edgeId]) nodeIds.UnionWith(_edgeCells[edgeCellId]);
            return nodeIds;
        }
        /// <summary>
        /// The node ids along the edge in order, the mid nodes of parabolic edge cells included; a closed edge
        /// starts and ends with the same node.
        /// </summary>
        public int[] GetOrderedNodeIdsForEdgeId(int edgeId)
        {
            int[][] edgeCells = _edgeCellIdsByEdge[edgeId].Select(id => _edgeCells[id]).ToArray();
            if (edgeCells.Length == 0) return new int[0];
            Dictionary<int, List<int>> nodeIdCellIndices = new Dictionary<int, List<int>>();
            for (int i = 0; i < edgeCells.Length; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    if (!nodeIdCellIndices.TryGetValue(edgeCells[i][j], out List<int> indices))
                        nodeIdCellIndices.Add(edgeCells[i][j], indices = new List<int>());
                    indices.Add(i);
                }
            }
            // Start at an end of an open edge
            int[] ends = GetVertexNodeIdsForEdgeId(edgeId);
            int nodeId = ends.Length > 0 && nodeIdCellIndices.ContainsKey(ends[0]) &&
                         nodeIdCellIndices[ends[0]].Count == 1 ? ends[0] : edgeCells[0][0];
            //
            bool[] used = new bool[edgeCells.Length];
            List<int> ordered = new List<int> { nodeId };
            while (true)
            {
                int index = -1;
                foreach (int i in nodeIdCellIndices[nodeId])
                {
                    if (!used[i])
                    {
                        index = i;
                        break;
                    }
                }
                if (index < 0) break;
                used[index] = true;
                int[] edgeCell = edgeCells[index];
                if (edgeCell.Length == 3) ordered.Add(edgeCell[2]);
                nodeId = edgeCell[0] == nodeId ? edgeCell[1] : edgeCell[0];
                ordered.Add(nodeId);
            }
            return ordered.ToArray();
        }
        /// <summary>
        /// For each face the ids of its nodes.
        /// </summary>
        public Dictionary<int, HashSet<int>> GetSurfaceIdNodeIds()
        {
            Dictionary<int, HashSet<int>> surfaceIdNodeIds = new Dictionary<int, HashSet<int>>();
            for (int faceId = 0; faceId < FaceCount; faceId++)
                surfaceIdNodeIds.Add(faceId, new HashSet<int>(GetNodeIdsForFaceId(faceId)));
            return surfaceIdNodeIds;
        }
        /// <summary>
        /// True if a cell edge is shared by more than two cells.
        /// </summary>
        public bool IsNonManifold()
        {
            Dictionary<(int, int), int> edgeKeyCount = new Dictionary<(int, int), int>();
            foreach (int[] cell in _cells)
            {
                foreach (int[] edgeCell in FeMesh.GetVisualizationEdgeCells(cell, ElementFaceType.Face))
                {
                    var key = GetEdgeKey(edgeCell[0], edgeCell[1]);
                    edgeKeyCount.TryGetValue(key, out int count);
                    if (count == 2) return true;
                    edgeKeyCount[key] = count + 1;
                }
            }
            return false;
        }
        /// <summary>
        /// Reverses the node order of all cells, which flips their normals.
        /// </summary>
        public void FlipTriangleNormals()
        {
            for (int i = 0; i < _cells.Length; i++)
            {
                int[] cell = _cells[i];
                int n = cell.Length == 3 || cell.Length == 6 ? 3 : 4;
                int[] flipped = new int[cell.Length];
                flipped[0] = cell[0];
                for (int j = 1; j < n; j++) flipped[j] = cell[n - j];
                if (cell.Length > n)
                {
                    for (int j = 0; j < n; j++) flipped[n + j] = cell[n + (2 * n - 1 - j) % n];
                }
                _cells[i] = flipped;
            }
        }
        //
        internal static (int, int) GetEdgeKey(int nodeId1, int nodeId2)
        {
            return nodeId1 < nodeId2 ? (nodeId1, nodeId2) : (nodeId2, nodeId1);
        }

        #endregion
    }
}
