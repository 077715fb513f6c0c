using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    public partial class FeMesh
    {
        #region Fields

        /// <summary>The angle between the cells of two neighbouring faces above which the faces are split.</summary>
        public static double FaceSplitAngleDeg = 30;

        #endregion

        #region Visualization

        /// <summary>
        /// Computes the visualization of a part: the free faces of its elements as cells, grouped into faces at the
        /// edges sharper than FaceSplitAngleDeg, the edges between the faces and their vertices. Also updates the
        /// bounding box and the mass properties of the part.
        /// </summary>
        public void UpdatePartVisualization(BasePart part)
        {
            VisualizationData visualization = new VisualizationData();
            Dictionary<int, int[]> freeFaces = GetFreeFaces(part.Labels);
            int[] faceIds = freeFaces.Keys.OrderBy(id => id).ToArray();
            visualization.Cells = faceIds.Select(faceId => freeFaces[faceId]).ToArray();
            visualization.CellIds = faceIds.Select(FeSurface.GetElementIdFromFaceId).ToArray();
            // Faces
            int[] cellFaceIds = GetFacesOfCells(visualization.Cells, null, FaceSplitAngleDeg);
            visualization.CellIdsByFace = GroupCellsByFace(cellFaceIds);
            // Edges between the faces and the free edges; for wire parts the beams
            List<List<int[]>> edges;
            if (part.PartType == PartType.Wire) edges = ChainEdgeCells(part.Labels.Select(id => _elements[id].NodeIds.ToArray())
                                                                            .Select(OrderEdgeCell).ToList(), null);
            else edges = GetEdgesBetweenFaces(visualization.Cells, cellFaceIds);
            SetEdges(visualization, edges, cellFaceIds);
            part.Visualization = visualization;
            part.BoundingBox = GetBoundingBox(part.NodeLabels);
            part.MassProperties = ComputeMassProperties(part);
        }
        /// <summary>
        /// Finds the faces and edges of a surface part anew: the cells are split into faces at the edges sharper than
        /// the edge angle; the faces of a CAD part are kept and only its edges found again.
        /// </summary>
        public void ExtractShellPartVisualization(BasePart part, bool isCADPart, double edgeAngle)
        {
            VisualizationData visualization = part.Visualization;
            int[] cellFaceIds;
            if (isCADPart)
            {
                cellFaceIds = new int[visualization.Cells.Length];
                for (int faceId = 0; faceId < visualization.FaceCount; faceId++)
                {
                    foreach (int cellId in visualization.CellIdsByFace[faceId]) cellFaceIds[cellId] = faceId;
                }
            }
            else
            {
                cellFaceIds = GetFacesOfCells(visualization.Cells, null, edgeAngle);
                visualization.CellIdsByFace = GroupCellsByFace(cellFaceIds);
                visualization.FaceTypes = null;
                visualization.FaceKernelIds = null;
            }
            visualization.EdgeKernelIds = null;
            SetEdges(visualization, GetEdgesBetweenFaces(visualization.Cells, cellFaceIds), cellFaceIds);
        }
        /// <summary>
        /// Sets the model edges of the part's visualization to the edge cells given for each edge and splits the cells
        /// into the faces these edges bound. Throws if an edge cell is not an edge of the cells or if the open boundary
        /// of the cells is not covered by the edges.
        /// </summary>
        public void SetPartVisualizationModelEdges(BasePart part, Dictionary<int, List<int[]>> edgeIdEdgeCells)
        {
            VisualizationData visualization = part.Visualization;
            HashSet<(int, int)> barrier = new HashSet<(int, int)>();
            Dictionary<(int, int), int> cellEdgeCount = GetCellEdgeCount(visualization.Cells);
            foreach (var entry in edgeIdEdgeCells)
            {
                foreach (int[] edgeCell in entry.Value)
                {
                    var key = VisualizationData.GetEdgeKey(edgeCell[0], edgeCell[1]);
                    if (!cellEdgeCount.ContainsKey(key))
                        throw new CaeException("The edge cell " + edgeCell[0] + "-" + edgeCell[1] + " of the edge " +
                                               entry.Key + " is not an edge of the part cells.");
                    barrier.Add(key);
                }
            }
            foreach (var entry in cellEdgeCount)
            {
                if (entry.Value != 2 && !barrier.Contains(entry.Key))
                    throw new CaeException("The boundary edge cell " + entry.Key.Item1 + "-" + entry.Key.Item2 +
                                           " is not a part of any edge.");
            }
            //
            int[] cellFaceIds = GetFacesOfCells(visualization.Cells, barrier, -1);
            visualization.CellIdsByFace = GroupCellsByFace(cellFaceIds);
            visualization.FaceTypes = null;
            visualization.FaceKernelIds = null;
            visualization.EdgeKernelIds = null;
            List<List<int[]>> edges = edgeIdEdgeCells.OrderBy(entry => entry.Key)
                                                     .Select(entry => entry.Value.Select(cell => cell.ToArray()).ToList())
                                                     .ToList();
            SetEdges(visualization, edges, cellFaceIds);
        }
        /// <summary>
        /// Sets the edges, the edges of the faces, the vertices and the face areas and edge lengths.
        /// </summary>
        private void SetEdges(VisualizationData visualization, List<List<int[]>> edges, int[] cellFaceIds)
        {
            List<int[]> edgeCells = new List<int[]>();
            int[][] edgeCellIdsByEdge = new int[edges.Count][];
            for (int edgeId = 0; edgeId < edges.Count; edgeId++)
            {
                edgeCellIdsByEdge[edgeId] = Enumerable.Range(edgeCells.Count, edges[edgeId].Count).ToArray();
                edgeCells.AddRange(edges[edgeId]);
            }
            visualization.EdgeCells = edgeCells.ToArray();
            visualization.EdgeCellIdsByEdge = edgeCellIdsByEdge;
            visualization.EdgeTypes = null;
            // The faces of each edge: the faces of the cells sharing its edge cells
            Dictionary<(int, int), HashSet<int>> keyFaceIds = new Dictionary<(int, int), HashSet<int>>();
            int[][] cells = visualization.Cells;
            for (int cellId = 0; cellId < cells.Length; cellId++)
            {
                foreach (int[] edgeCell in GetVisualizationEdgeCells(cells[cellId], ElementFaceType.Face))
                {
                    var key = VisualizationData.GetEdgeKey(edgeCell[0], edgeCell[1]);
                    if (!keyFaceIds.TryGetValue(key, out HashSet<int> faceIds)) keyFaceIds.Add(key, faceIds = new HashSet<int>());
                    faceIds.Add(cellFaceIds[cellId]);
                }
            }
            List<int>[] faceEdgeIds = Enumerable.Range(0, visualization.FaceCount).Select(i => new List<int>()).ToArray();
            for (int edgeId = 0; edgeId < edges.Count; edgeId++)
            {
                HashSet<int> faceIds = new HashSet<int>();
                foreach (int[] edgeCell in edges[edgeId])
                {
                    if (keyFaceIds.TryGetValue(VisualizationData.GetEdgeKey(edgeCell[0], edgeCell[1]), out HashSet<int> ids))
                        faceIds.UnionWith(ids);
                }
                foreach (int faceId in faceIds) faceEdgeIds[faceId].Add(edgeId);
            }
            visualization.FaceEdgeIds = faceEdgeIds.Select(ids => ids.ToArray()).ToArray();
            // Vertices: the ends of the edges; a closed edge gets its first node
            List<int> vertexNodeIds = new List<int>();
            HashSet<int> added = new HashSet<int>();
            for (int edgeId = 0; edgeId < edges.Count; edgeId++)
            {
                int[] ends = GetEdgeEnds(edges[edgeId]);
                if (ends.Length == 0 && edges[edgeId].Count > 0) ends = new int[] { edges[edgeId][0][0] };
                foreach (int nodeId in ends)
                {
                    if (added.Add(nodeId)) vertexNodeIds.Add(nodeId);
                }
            }
            visualization.VertexNodeIds = vertexNodeIds.ToArray();
            //
            ComputeAreasAndLengths(visualization);
        }
        public void ComputeAreasAndLengths(VisualizationData visualization)
        {
            double[] faceAreas = new double[visualization.FaceCount];
            for (int faceId = 0; faceId < faceAreas.Length; faceId++)
            {
                foreach (int cellId in visualization.CellIdsByFace[faceId])
                    faceAreas[faceId] += GetCellAreaAndNormal(visualization.Cells[cellId], out _);
            }
            visualization.FaceAreas = faceAreas;
            //
            double[] edgeLengths = new double[visualization.EdgeCount];
            for (int edgeId = 0; edgeId < edgeLengths.Length; edgeId++)
            {
                foreach (int edgeCellId in visualization.EdgeCellIdsByEdge[edgeId])
                    edgeLengths[edgeId] += GetEdgeCellLength(visualization.EdgeCells[edgeCellId]);
            }
            visualization.EdgeLengths = edgeLengths;
        }
        private double GetEdgeCellLength(int[] edgeCell)
        {
            if (edgeCell.Length == 3)
                return _nodes[edgeCell[0]].GetDistance(_nodes[edgeCell[2]]) + _nodes[edgeCell[2]].GetDistance(_nodes[edgeCell[1]]);
            return _nodes[edgeCell[0]].GetDistance(_nodes[edgeCell[1]]);
        }
        /// <summary>
        /// The area and the unit normal of a cell, a quadrilateral split into two triangles.
        /// </summary>
        public double GetCellAreaAndNormal(int[] cell, out double[] normal)
        {
            int numOfCorners = cell.Length == 3 || cell.Length == 6 ? 3 : 4;
            double[] n = new double[3];
            double[] p0 = _nodes[cell[0]].Coor;
            for (int i = 1; i < numOfCorners - 1; i++)
            {
                double[] p1 = _nodes[cell[i]].Coor;
                double[] p2 = _nodes[cell[i + 1]].Coor;
                double[] c = Cross(Subtract(p1, p0), Subtract(p2, p0));
                for (int j = 0; j < 3; j++) n[j] += c[j];
            }
            double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            normal = length > 0 ? new double[] { n[0] / length, n[1] / length, n[2] / length } : n;
            return 0.5 * length;
        }
        /// <summary>
        /// Groups the cells into faces: neighbouring cells are in the same face unless their common edge is a barrier,
        /// is not shared by exactly two cells or (for a positive angle) the angle between their normals is larger.
        /// Returns the face id of each cell; faces are numbered in the order of their first cell.
        /// </summary>
        private int[] GetFacesOfCells(int[][] cells, HashSet<(int, int)> barrier, double angleDeg)
        {
            int[] parent = Enumerable.Range(0, cells.Length).ToArray();
            Func<int, int> find = null;
            find = i =>
            {
                while (parent[i] != i)
                {
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }
                return i;
            };
            double[][] normals = null;
            if (angleDeg >= 0)
            {
                normals = new double[cells.Length][];
                for (int i = 0; i < cells.Length; i++) GetCellAreaAndNormal(cells[i], out normals[i]);
            }
            double minCos = Math.Cos(angleDeg * Math.PI / 180);
            foreach (var entry in GetCellEdgeCellIds(cells))
            {
                if (entry.Value.Count != 2) continue;
                if (barrier != null && barrier.Contains(entry.Key)) continue;
                int c1 = entry.Value[0];
                int c2 = entry.Value[1];
                if (normals != null && Dot(normals[c1], normals[c2]) < minCos) continue;
                int r1 = find(c1);
                int r2 = find(c2);
                if (r1 != r2) parent[Math.Max(r1, r2)] = Math.Min(r1, r2);
            }
            Dictionary<int, int> rootFaceId = new Dictionary<int, int>();
            int[] cellFaceIds = new int[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                int root = find(i);
                if (!rootFaceId.TryGetValue(root, out int faceId)) rootFaceId.Add(root, faceId = rootFaceId.Count);
                cellFaceIds[i] = faceId;
            }
            return cellFaceIds;
        }
        private static int[][] GroupCellsByFace(int[] cellFaceIds)
        {
            int numOfFaces = cellFaceIds.Length == 0 ? 0 : cellFaceIds.Max() + 1;
            List<int>[] cellIdsByFace = Enumerable.Range(0, numOfFaces).Select(i => new List<int>()).ToArray();
            for (int cellId = 0; cellId < cellFaceIds.Length; cellId++) cellIdsByFace[cellFaceIds[cellId]].Add(cellId);
            return cellIdsByFace.Select(ids => ids.ToArray()).ToArray();
        }
        private static Dictionary<(int, int), List<int>> GetCellEdgeCellIds(int[][] cells)
        {
            Dictionary<(int, int), List<int>> keyCellIds = new Dictionary<(int, int), List<int>>();
            for (int cellId = 0; cellId < cells.Length; cellId++)
            {
                foreach (int[] edgeCell in GetVisualizationEdgeCells(cells[cellId], ElementFaceType.Face))
                {
                    var key = VisualizationData.GetEdgeKey(edgeCell[0], edgeCell[1]);
                    if (!keyCellIds.TryGetValue(key, out List<int> cellIds)) keyCellIds.Add(key, cellIds = new List<int>());
                    cellIds.Add(cellId);
                }
            }
            return keyCellIds;
        }
        private static Dictionary<(int, int), int> GetCellEdgeCount(int[][] cells)
        {
            return GetCellEdgeCellIds(cells).ToDictionary(entry => entry.Key, entry => entry.Value.Count);
        }
        /// <summary>
        /// The edges between faces and the open or non-manifold edges of the cells, each a chain of edge cells split
        /// at the vertices: the nodes where other than two edge cells meet or where the neighbouring faces change.
        /// </summary>
        private static List<List<int[]>> GetEdgesBetweenFaces(int[][] cells, int[] cellFaceIds)
        {
            Dictionary<(int, int), int[]> keyEdgeCell = new Dictionary<(int, int), int[]>();
            Dictionary<(int, int), string> keyFaces = new Dictionary<(int, int), string>();
            foreach (var entry in GetCellEdgeCellIds(cells))
            {
                int[] faceIds = entry.Value.Select(cellId => cellFaceIds[cellId]).Distinct().OrderBy(id => id).ToArray();
                if (entry.Value.Count == 2 && faceIds.Length == 1) continue;
                int[] edgeCell = GetVisualizationEdgeCells(cells[entry.Value[0]], ElementFaceType.Face)
                                 .First(cell => VisualizationData.GetEdgeKey(cell[0], cell[1]).Equals(entry.Key));
                keyEdgeCell.Add(entry.Key, edgeCell);
                keyFaces.Add(entry.Key, string.Join(" ", faceIds) + "|" + entry.Value.Count);
            }
            List<(int, int)> keys = keyEdgeCell.Keys.OrderBy(key => key.Item1).ThenBy(key => key.Item2).ToList();
            return ChainEdgeCells(keys.Select(key => keyEdgeCell[key]).ToList(), keys.Select(key => keyFaces[key]).ToList());
        }
        /// <summary>
        /// Chains the edge cells into edges; a chain ends at nodes where other than two edge cells meet or where the
        /// groups of the two meeting edge cells differ. The edge cells are oriented along the chain.
        /// </summary>
        private static List<List<int[]>> ChainEdgeCells(List<int[]> edgeCells, List<string> groups)
        {
            Dictionary<int, List<int>> nodeIdEdgeCellIds = new Dictionary<int, List<int>>();
            for (int i = 0; i < edgeCells.Count; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    if (!nodeIdEdgeCellIds.TryGetValue(edgeCells[i][j], out List<int> ids))
                        nodeIdEdgeCellIds.Add(edgeCells[i][j], ids = new List<int>());
                    ids.Add(i);
                }
            }
            Func<int, bool> isVertex = nodeId =>
            {
                List<int> ids = nodeIdEdgeCellIds[nodeId];
                if (ids.Count != 2) return true;
                return groups != null && groups[ids[0]] != groups[ids[1]];
            };
            bool[] used = new bool[edgeCells.Count];
            List<List<int[]>> edges = new List<List<int[]>>();
            Action<int, int> walk = (startNodeId, firstEdgeCellId) =>
            {
                List<int[]> edge = new List<int[]>();
                int nodeId = startNodeId;
                int edgeCellId = firstEdgeCellId;
                while (edgeCellId >= 0 && !used[edgeCellId])
                {
                    used[edgeCellId] = true;
                    int[] cell = edgeCells[edgeCellId];
                    int[] oriented = cell[0] == nodeId ? cell.ToArray() : ReverseEdgeCell(cell);
                    edge.Add(oriented);
                    nodeId = oriented[1];
                    if (isVertex(nodeId)) break;
                    int previousId = edgeCellId;
                    edgeCellId = -1;
                    foreach (int id in nodeIdEdgeCellIds[nodeId])
                    {
                        if (!used[id] && id != previousId)
                        {
                            edgeCellId = id;
                            break;
                        }
                    }
                }
                edges.Add(edge);
            };
            // Open chains start at vertices
            foreach (int nodeId in nodeIdEdgeCellIds.Keys.OrderBy(id => id))
            {
                if (!isVertex(nodeId)) continue;
                foreach (int edgeCellId in nodeIdEdgeCellIds[nodeId])
                {
                    if (!used[edgeCellId]) walk(nodeId, edgeCellId);
                }
            }
            // Closed loops
            for (int i = 0; i < edgeCells.Count; i++)
            {
                if (!used[i]) walk(edgeCells[i][0], i);
            }
            return edges;
        }
        private static int[] OrderEdgeCell(int[] edgeCell)
        {
            // Beam node order is start, mid, end for parabolic beams in .inp files; edge cells are start, end, mid
            if (edgeCell.Length == 3) return new int[] { edgeCell[0], edgeCell[2], edgeCell[1] };
            return edgeCell;
        }
        private static int[] ReverseEdgeCell(int[] edgeCell)
        {
            if (edgeCell.Length == 3) return new int[] { edgeCell[1], edgeCell[0], edgeCell[2] };
            return new int[] { edgeCell[1], edgeCell[0] };
        }
        private static int[] GetEdgeEnds(List<int[]> edgeCells)
        {
            Dictionary<int, int> nodeIdCount = new Dictionary<int, int>();
            List<int> order = new List<int>();
            foreach (int[] edgeCell in edgeCells)
            {
                for (int i = 0; i < 2; i++)
                {
                    nodeIdCount.TryGetValue(edgeCell[i], out int count);
                    if (count == 0) order.Add(edgeCell[i]);
                    nodeIdCount[edgeCell[i]] = count + 1;
                }
            }
            return order.Where(nodeId => nodeIdCount[nodeId] == 1).ToArray();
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

        #endregion
    }
}
