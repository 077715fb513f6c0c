/*
 * Turns the triangles of one part's visualization into QuadWild input files and reports what was
 * written. Faces are first grouped into sheets, which stay connected across every model edge
 * bounding at most two faces. Each node then gets one .obj vertex per sheet that uses it, so
 * sheets meeting at a seam come apart. Mesh edges on model edges are found per sheet through the
 * same node-and-sheet vertex map and written as .sharp lines, with a convexity taken from two
 * triangle normals. The model edges are chained into node polylines for the feature nodes file and
 * returned with the counts.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FileInOut.Output
{
    /// <summary>
    /// What the QuadWild input holds: its size, the model edges and faces to recover in the quad mesh, and the
    /// coordinates of the nodes split where a model edge is shared by more than two faces (a seam).
    /// </summary>
    [Serializable]
    public class QuadWildInputFileInfo
    {
        #region Properties

        /// <summary>
        /// The .obj vertex count, in which a node used by several sheets counts once per sheet.
        /// </summary>
        public int NodeCount { get; set; }
        public int FaceCount { get; set; }
        public int SharpEdgeCount { get; set; }
        public int SeamEdgeCount { get; set; }
        /// <summary>
        /// One coordinate per node used by more than one sheet, added when its second sheet reaches
        /// it, so a node in three sheets still appears once.
        /// </summary>
        public double[][] SplitNodeCoordinates { get; set; }
        public QuadWildModelEdge[] ModelEdges { get; set; }
        /// <summary>The sorted ids of the model edges bounding each model face.</summary>
        public int[][] ModelFaceEdgeIds { get; set; }

        #endregion
    }

    /// <summary>
    /// Writes the triangulated shell part for QuadWild: the .obj mesh, the .sharp file of the mesh edges on model
    /// edges (convexity, triangle, edge of the triangle) and the feature nodes file (a count and that many
    /// coordinates per line: the model vertices and, with pinned edge nodes, the polyline of each model edge).
    /// Seams detach the faces into sheets that are meshed separately; their nodes are merged afterwards.
    /// </summary>
    public static class QuadWildInputWriter
    {
        #region Methods

        public static QuadWildInputFileInfo Write(string objFileName, string sharpFileName, string featureNodesFileName,
                                                  FeMesh mesh, string partName, bool pinEdgeNodes)
        {
            BasePart part = mesh.Parts[partName];
            VisualizationData visualization = part.Visualization;
            int[][] cells = visualization.Cells;
            // For each model edge, the set of faces it bounds.
            Dictionary<int, HashSet<int>> edgeIdFaceIds = visualization.GetEdgeIdFaceIds();
            HashSet<int> seamEdgeIds = new HashSet<int>(edgeIdFaceIds.Where(entry => entry.Value.Count > 2).Select(entry => entry.Key));
            // The face of each cell
            int[] cellFaceIds = new int[cells.Length];
            // A cell listed under no face keeps the default 0 and is treated as part of face 0.
            for (int faceId = 0; faceId < visualization.FaceCount; faceId++)
            {
                foreach (int cellId in visualization.CellIdsByFace[faceId]) cellFaceIds[cellId] = faceId;
            }
            // The sheets: the faces connected over the edges that are not seams
            int[] faceSheetIds = GetFaceSheetIds(visualization, edgeIdFaceIds, seamEdgeIds);
            // The vertices: one for each node and sheet using it
            Dictionary<int, Dictionary<int, int>> nodeIdSheetIdVertexId = new Dictionary<int, Dictionary<int, int>>();
            // Vertex ids are 0-based in order of first use. For example, node 7 reached first from
            // sheet 0 and later from sheet 1 gets two vertices with separate ids, and the second
            // one puts node 7 in splitNodeCoors.
            List<double[]> vertexCoors = new List<double[]>();
            List<double[]> splitNodeCoors = new List<double[]>();
            int[][] triangles = new int[cells.Length][];
            for (int cellId = 0; cellId < cells.Length; cellId++)
            {
                int sheetId = faceSheetIds[cellFaceIds[cellId]];
                triangles[cellId] = new int[3];
                // Only the first three nodes of a cell are read, so cells are taken as triangles.
                for (int i = 0; i < 3; i++)
                {
                    int nodeId = cells[cellId][i];
                    if (!nodeIdSheetIdVertexId.TryGetValue(nodeId, out Dictionary<int, int> sheetIdVertexId))
                    {
                        sheetIdVertexId = new Dictionary<int, int>();
                        nodeIdSheetIdVertexId.Add(nodeId, sheetIdVertexId);
                    }
                    if (!sheetIdVertexId.TryGetValue(sheetId, out int vertexId))
                    {
                        vertexId = vertexCoors.Count;
                        vertexCoors.Add(mesh.Nodes[nodeId].Coor);
                        sheetIdVertexId.Add(sheetId, vertexId);
                        // The count reaches 2 once per node, so a node is recorded as split only
                        // once, however many sheets use it.
                        if (sheetIdVertexId.Count == 2) splitNodeCoors.Add(mesh.Nodes[nodeId].Coor);
                    }
                    triangles[cellId][i] = vertexId;
                }
            }
            // The mesh edges on the model edges, in each sheet
            Dictionary<(int, int), List<int[]>> edgeKeyTriangles = new Dictionary<(int, int), List<int[]>>();
            for (int t = 0; t < triangles.Length; t++)
            {
                for (int m = 0; m < 3; m++)
                {
                    (int, int) key = GetEdgeKey(triangles[t][m], triangles[t][(m + 1) % 3]);
                    if (!edgeKeyTriangles.TryGetValue(key, out List<int[]> list))
                    {
                        list = new List<int[]>();
                        edgeKeyTriangles.Add(key, list);
                    }
                    list.Add(new int[] { t, m });
                }
            }
            // A model-edge segment becomes a vertex pair in each sheet where both of its nodes
            // have a vertex. For segment (12, 15), with node 12 in sheets 0 and 1 and node 15 only
            // in sheet 1, only the sheet-1 pair is kept. The set merges pairs reached more than
            // once.
            HashSet<(int, int)> sharpKeys = new HashSet<(int, int)>();
            for (int edgeId = 0; edgeId < visualization.EdgeCount; edgeId++)
            {
                foreach (int edgeCellId in visualization.EdgeCellIdsByEdge[edgeId])
                {
                    int[] edgeCell = visualization.EdgeCells[edgeCellId];
                    // A segment whose nodes belong to no triangle is skipped.
                    if (!nodeIdSheetIdVertexId.TryGetValue(edgeCell[0], out Dictionary<int, int> sheetIdVertexId1) ||
                        !nodeIdSheetIdVertexId.TryGetValue(edgeCell[1], out Dictionary<int, int> sheetIdVertexId2)) continue;
                    foreach (var entry in sheetIdVertexId1)
                    {
                        if (sheetIdVertexId2.TryGetValue(entry.Key, out int vertexId)) sharpKeys.Add(GetEdgeKey(entry.Value, vertexId));
                    }
                }
            }
            List<string> sharpLines = new List<string>();
            foreach ((int, int) key in sharpKeys)
            {
                // A pair whose two vertices share a sheet but no triangle edge is not a mesh edge
                // and writes no line.
                if (!edgeKeyTriangles.TryGetValue(key, out List<int[]> references)) continue;
                // The line names the first triangle that holds the edge and the edge's local index
                // in it.
                sharpLines.Add(GetConvexity(references, triangles, vertexCoors) + "," + references[0][0] + "," + references[0][1]);
            }
            // Files
            StringBuilder objSb = new StringBuilder();
            objSb.AppendLine("# PrePoMax triangulation of " + partName + " for QuadWild");
            foreach (double[] coor in vertexCoors) objSb.Append("v ").AppendLine(ToText(coor));
            // .obj face indices start at 1, so each 0-based vertex id is shifted.
            foreach (int[] triangle in triangles)
                objSb.Append("f ").Append(triangle[0] + 1).Append(" ").Append(triangle[1] + 1).Append(" ").Append(triangle[2] + 1)
                     .AppendLine();
            StringBuilder sharpSb = new StringBuilder();
            // The count line comes first, then one line per sharp edge.
            sharpSb.AppendLine(sharpLines.Count.ToString(CultureInfo.InvariantCulture));
            foreach (string line in sharpLines) sharpSb.AppendLine(line);
            //
            QuadWildModelEdge[] modelEdges = GetModelEdges(mesh, part, edgeIdFaceIds);
            StringBuilder nodesSb = new StringBuilder();
            if (pinEdgeNodes)
            {
                nodesSb.AppendLine("# PrePoMax model edges of " + partName + ", one polyline per edge");
                // An edge with 3 points gives "3 x1 y1 z1 x2 y2 z2 x3 y3 z3".
                foreach (QuadWildModelEdge modelEdge in modelEdges)
                    nodesSb.Append(modelEdge.Points.Length).Append(" ").AppendLine(string.Join(" ", modelEdge.Points.Select(ToText)));
            }
            nodesSb.AppendLine("# PrePoMax vertices of " + partName + ", one prescribed node per line");
            // A null vertex list writes only the heading, and each model vertex is a polyline of
            // one point.
            foreach (int nodeId in visualization.VertexNodeIds ?? new int[0])
                nodesSb.Append("1 ").AppendLine(ToText(mesh.Nodes[nodeId].Coor));
            //
            UTF8Encoding encoding = new UTF8Encoding(false);
            // The encoding has no byte order mark, so each file starts directly with its text.
            File.WriteAllText(objFileName, objSb.ToString(), encoding);
            File.WriteAllText(sharpFileName, sharpSb.ToString(), encoding);
            File.WriteAllText(featureNodesFileName, nodesSb.ToString(), encoding);
            //
            return new QuadWildInputFileInfo()
            {
                NodeCount = vertexCoors.Count,
                FaceCount = triangles.Length,
                SharpEdgeCount = sharpLines.Count,
                SeamEdgeCount = seamEdgeIds.Count,
                SplitNodeCoordinates = splitNodeCoors.ToArray(),
                ModelEdges = modelEdges,
                ModelFaceEdgeIds = (visualization.FaceEdgeIds ?? new int[0][]).Select(ids => ids.OrderBy(id => id).ToArray()).ToArray()
            };
        }
        /// <summary>
        /// Flood fill with an explicit stack: sheets are numbered 0, 1, 2 in the order of their
        /// lowest face id, and faces join only across edges that are not seams. With faces 0 and 1
        /// sharing an ordinary edge and face 2 meeting them only at seams, the result is 0, 0, 1.
        /// </summary>
        private static int[] GetFaceSheetIds(VisualizationData visualization, Dictionary<int, HashSet<int>> edgeIdFaceIds,
                                             HashSet<int> seamEdgeIds)
        {
            // -1 marks a face that is not yet in a sheet.
            int[] faceSheetIds = Enumerable.Repeat(-1, visualization.FaceCount).ToArray();
            int sheetId = 0;
            for (int faceId = 0; faceId < faceSheetIds.Length; faceId++)
            {
                if (faceSheetIds[faceId] >= 0) continue;
                Stack<int> stack = new Stack<int>();
                stack.Push(faceId);
                faceSheetIds[faceId] = sheetId;
                while (stack.Count > 0)
                {
                    int current = stack.Pop();
                    foreach (int edgeId in visualization.FaceEdgeIds[current])
                    {
                        if (seamEdgeIds.Contains(edgeId)) continue;
                        foreach (int neighbourId in edgeIdFaceIds[edgeId])
                        {
                            // A face is marked when it is pushed, so it enters the stack once even
                            // when several edges reach it.
                            if (faceSheetIds[neighbourId] >= 0) continue;
                            faceSheetIds[neighbourId] = sheetId;
                            stack.Push(neighbourId);
                        }
                    }
                }
                sheetId++;
            }
            return faceSheetIds;
        }
        /// <summary>
        /// The model edges as polylines of their nodes; a closed edge lists its nodes once.
        /// </summary>
        private static QuadWildModelEdge[] GetModelEdges(FeMesh mesh, BasePart part, Dictionary<int, HashSet<int>> edgeIdFaceIds)
        {
            // The part's bounding-box diagonal is passed unchanged to every model edge.
            VisualizationData visualization = part.Visualization;
            BoundingBox box = mesh.GetBoundingBox(part.NodeLabels);
            double diagonal = box.GetDiagonal();
            List<QuadWildModelEdge> modelEdges = new List<QuadWildModelEdge>();
            for (int edgeId = 0; edgeId < visualization.EdgeCount; edgeId++)
            {
                int[][] edgeCells = visualization.EdgeCellIdsByEdge[edgeId].Select(id => visualization.EdgeCells[id]).ToArray();
                if (edgeCells.Length == 0) continue;
                // The edge cells must be listed in order along the edge, each sharing a node with
                // the previous one, for this chaining to give a polyline.
                List<int> polyline = new List<int>() { edgeCells[0][0], edgeCells[0][1] };
                // When the second cell touches the first node, the start is reversed so that the
                // shared node comes last. For cells (3,4) and (3,8), [3,4] becomes [4,3], and then
                // 8 is added to give [4,3,8].
                if (edgeCells.Length > 1 && (edgeCells[1][0] == polyline[0] || edgeCells[1][1] == polyline[0])) polyline.Reverse();
                // Each next cell adds whichever of its nodes is not the current end.
                for (int i = 1; i < edgeCells.Length; i++)
                    polyline.Add(edgeCells[i][0] == polyline[polyline.Count - 1] ? edgeCells[i][1] : edgeCells[i][0]);
                // A ring of three cells a-b, b-c, c-a gives [a,b,c,a], which has 4 entries and
                // ends where it starts, so it is closed and its repeated a is dropped. A chain of
                // fewer than three cells never counts as closed.
                bool isClosed = polyline.Count > 3 && polyline[0] == polyline[polyline.Count - 1];
                if (isClosed) polyline.RemoveAt(polyline.Count - 1);
                // The flag after isClosed is true when the edge bounds only one face.
                // edgeIdFaceIds must hold every edge id.
                modelEdges.Add(new QuadWildModelEdge(edgeId, polyline.Select(id => mesh.Nodes[id].Coor).ToArray(), polyline.ToArray(),
                                                     isClosed, edgeIdFaceIds[edgeId].Count == 1, diagonal));
            }
            return modelEdges.ToArray();
        }
        /// <summary>
        /// 1 for a convex or boundary edge, 0 for a concave one: the turn from the first to the second triangle normal
        /// along the edge.
        /// </summary>
        private static int GetConvexity(List<int[]> references, int[][] triangles, List<double[]> coors)
        {
            // An edge with one triangle is a boundary edge, so it gets 1.
            if (references.Count != 2) return 1;
            int[] triangle = triangles[references[0][0]];
            double[] normal1 = GetNormal(triangles[references[0][0]], coors);
            double[] normal2 = GetNormal(triangles[references[1][0]], coors);
            // The endpoints are taken in the first triangle's corner order, which sets the
            // direction the cross product is measured against.
            double[] coor1 = coors[triangle[references[0][1]]];
            double[] coor2 = coors[triangle[(references[0][1] + 1) % 3]];
            // The normals are not normalized, which is fine because only the sign of the final dot
            // product counts. Coplanar triangles give 0 and count as 1.
            double[] cross = { normal1[1] * normal2[2] - normal1[2] * normal2[1], normal1[2] * normal2[0] - normal1[0] * normal2[2],
                               normal1[0] * normal2[1] - normal1[1] * normal2[0] };
            double alignment = cross[0] * (coor2[0] - coor1[0]) + cross[1] * (coor2[1] - coor1[1]) + cross[2] * (coor2[2] - coor1[2]);
            return alignment < 0 ? 0 : 1;
        }
        /// <summary>
        /// Unnormalized (b − a) × (c − a), whose direction follows the corner order. For a=(0,0,0),
        /// b=(1,0,0) and c=(0,1,0), this gives (0,0,1).
        /// </summary>
        private static double[] GetNormal(int[] triangle, List<double[]> coors)
        {
            double[] a = coors[triangle[0]];
            double[] b = coors[triangle[1]];
            double[] c = coors[triangle[2]];
            double[] u = { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double[] v = { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            return new double[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
        }
        /// <summary>
        /// The smaller id comes first, so (5,2) and (2,5) give the same key.
        /// </summary>
        private static (int, int) GetEdgeKey(int vertex1, int vertex2)
        {
            return vertex1 < vertex2 ? (vertex1, vertex2) : (vertex2, vertex1);
        }
        /// <summary>
        /// Invariant round-trip text, so coordinates read back exactly in any locale.
        /// </summary>
        private static string ToText(double[] coor)
        {
            return string.Join(" ", coor.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        }

        #endregion
    }
}
