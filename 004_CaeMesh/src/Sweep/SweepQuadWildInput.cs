/*
 * Collects the meshed points, edges and surfaces of a sweep source from the current Gmsh model
 * into one indexed node list and writes them as text files for the quad remesher. Read fills that
 * list in the order points, edges, surfaces, and AddNode gives each Gmsh node tag a single index,
 * so edge polylines and surface triangles share nodes. The triangles are then given a consistent
 * orientation, and the bounding-box diagonal is kept as a size measure. Write emits the triangles
 * as an OBJ mesh, lists every triangle edge lying on a source edge with a sharp-edge flag, and
 * writes the coordinates of fixed edges and points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using System.Text;
using GmshCommon;

namespace CaeMesh.Sweep
{
    public class SweepQuadWildInput
    {
        // Variables                                                                                                                
        private List<double[]> _coors;
        /// <summary>
        /// Maps a Gmsh node tag to its index in _coors, so a node reached again from a later entity
        /// is not added a second time.
        /// </summary>
        private Dictionary<nint, int> _tagIndex;
        /// <summary>
        /// Each triangle holds three indices into _coors; OrientTriangles may swap the last two to
        /// flip a triangle.
        /// </summary>
        private int[][] _triangles;
        /// <summary>
        /// Parallel to _triangles: entry n is the surface id that triangle n came from.
        /// </summary>
        private int[] _triangleSurfaceIds;
        /// <summary>
        /// Node indices of each edge from its start point, through the interior nodes in increasing
        /// curve parameter, to its end point; a closed edge starts and ends at the same index.
        /// </summary>
        private Dictionary<int, int[]> _edgeIdPolyline;
        private Dictionary<int, int> _edgeIdStartVertexId;
        private Dictionary<int, int> _edgeIdEndVertexId;
        /// <summary>
        /// Point id to the index of that point's single mesh node in _coors.
        /// </summary>
        private Dictionary<int, int> _vertexIdNode;
        /// <summary>
        /// Bounding-box diagonal over all nodes; Read throws unless it is positive.
        /// </summary>
        private double _diagonal;
        // Properties                                                                                                               
        public List<double[]> Coors { get { return _coors; } }
        public int[][] Triangles { get { return _triangles; } }
        public int[] TriangleSurfaceIds { get { return _triangleSurfaceIds; } }
        public Dictionary<int, int[]> EdgeIdPolyline { get { return _edgeIdPolyline; } }
        public Dictionary<int, int> EdgeIdStartVertexId { get { return _edgeIdStartVertexId; } }
        public Dictionary<int, int> EdgeIdEndVertexId { get { return _edgeIdEndVertexId; } }
        public Dictionary<int, int> VertexIdNode { get { return _vertexIdNode; } }
        public double Diagonal { get { return _diagonal; } }
        //
        private SweepQuadWildInput()
        {
            // _triangles and _triangleSurfaceIds stay null here; the constructor is private, so
            // only Read builds an instance and assigns them.
            _coors = new List<double[]>();
            _tagIndex = new Dictionary<nint, int>();
            _edgeIdPolyline = new Dictionary<int, int[]>();
            _edgeIdStartVertexId = new Dictionary<int, int>();
            _edgeIdEndVertexId = new Dictionary<int, int>();
            _vertexIdNode = new Dictionary<int, int>();
        }
        /// <summary>
        /// Every bounding point of each edge in the group must also be in group.VertexIds,
        /// otherwise the _vertexIdNode lookups throw a KeyNotFoundException.
        /// </summary>
        public static SweepQuadWildInput Read(SweepQuadWildGroup group)
        {
            SweepQuadWildInput i = new SweepQuadWildInput();
            // Points
            foreach (int vertexId in group.VertexIds)
            {
                // Asks for the nodes on the point entity alone, without boundary or parametric
                // coordinates; a meshed point carries exactly one node.
                Gmsh.Model.Mesh.GetNodes(out nint[] vertexTags, out double[] vertexCoor, 0, vertexId, false, false);
                if (vertexTags.Length != 1) throw new CaeGlobals.CaeException("Point " + vertexId + " of a sweep source carries no mesh node.");
                i._vertexIdNode[vertexId] = i.AddNode(vertexTags[0], vertexCoor, 0);
            }
            // Edges
            foreach (int edgeId in group.EdgeIds)
            {
                // The orientation of an edge is not reliable, so the vertex at the parameter min bound is used
                Gmsh.Model.GetAdjacencies(1, edgeId, out _, out int[] vertexIds);
                // A closed edge may report a single bounding point, which then serves as both
                // start and end.
                if (vertexIds.Length < 1 || vertexIds.Length > 2)
                    throw new CaeGlobals.CaeException("Edge " + edgeId + " of a sweep source is not bounded by one or two points.");
                int startVertexId = vertexIds[0];
                int endVertexId = vertexIds[vertexIds.Length - 1];
                if (startVertexId != endVertexId)
                {
                    // The curve is evaluated at its minimum parameter and the nearer point becomes
                    // the start. Example: if that location is 0.01 from the end point and 5 from
                    // the start point, the two are swapped.
                    Gmsh.Model.GetParametrizationBounds(1, edgeId, out double[] minParam, out double[] maxParam);
                    Gmsh.Model.GetValue(1, edgeId, new double[] { minParam[0] }, out double[] startCoor);
                    if (GetDistance(startCoor, i._coors[i._vertexIdNode[endVertexId]]) <
                        GetDistance(startCoor, i._coors[i._vertexIdNode[startVertexId]]))
                    {
                        int tempVertexId = startVertexId;
                        startVertexId = endVertexId;
                        endVertexId = tempVertexId;
                    }
                }
                // Interior nodes come back sorted by parameter, matching the start point chosen at
                // the minimum parameter, so the polyline runs in one direction.
                GetCurveNodes(edgeId, out nint[] edgeTags, out double[] edgeCoor);
                List<int> polyline = new List<int>();
                polyline.Add(i._vertexIdNode[startVertexId]);
                for (int n = 0; n < edgeTags.Length; n++)
                {
                    // AddNode returns the existing index if this tag was already added.
                    polyline.Add(i.AddNode(edgeTags[n], edgeCoor, n));
                }
                polyline.Add(i._vertexIdNode[endVertexId]);
                //
                i._edgeIdPolyline[edgeId] = polyline.ToArray();
                i._edgeIdStartVertexId[edgeId] = startVertexId;
                i._edgeIdEndVertexId[edgeId] = endVertexId;
            }
            // Surfaces
            List<int[]> triangles = new List<int[]>();
            List<int> triangleSurfaceIds = new List<int>();
            foreach (int surfaceId in group.SurfaceIds)
            {
                // Boundary nodes are included so that any tag found in the elements, including
                // nodes on edges and points, can be looked up in surfaceTagIndex.
                Gmsh.Model.Mesh.GetNodes(out nint[] surfaceTags, out double[] surfaceCoor, 2, surfaceId, true, false);
                // Nodes of Edges and Points are used, not duplicated
                Dictionary<nint, int> surfaceTagIndex = new Dictionary<nint, int>();
                for (int n = 0; n < surfaceTags.Length; n++) surfaceTagIndex[surfaceTags[n]] = n;
                Gmsh.Model.Mesh.GetElements(out int[] elementTypes, out nint[][] elementTags, out nint[][] localNodeTags, 2, surfaceId);
                for (int t = 0; t < elementTypes.Length; t++)
                {
                    // Gmsh element type 2 is the 3-node triangle; any other type aborts.
                    if (elementTypes[t] != 2)
                        throw new CaeGlobals.CaeException("The triangulation of Surface " + surfaceId + " given to QuadWild contains elements that are not linear triangles.");
                    for (int n = 0; n < elementTags[t].Length; n++)
                    {
                        int[] triangle = new int[3];
                        for (int m = 0; m < 3; m++)
                        {
                            // Node tags are flat, three per triangle, so triangle n uses entries
                            // 3n to 3n+2.
                            nint nodeTag = localNodeTags[t][3 * n + m];
                            // Checking the global map first reuses nodes already added by points,
                            // edges or earlier surfaces before surfaceTagIndex is consulted.
                            if (!i._tagIndex.TryGetValue(nodeTag, out int nodeIndex))
                            {
                                nodeIndex = i.AddNode(nodeTag, surfaceCoor, surfaceTagIndex[nodeTag]);
                            }
                            triangle[m] = nodeIndex;
                        }
                        triangles.Add(triangle);
                        triangleSurfaceIds.Add(surfaceId);
                    }
                }
                // Checked after the loop: a surface with no 2D elements at all throws.
                if (elementTypes.Length == 0)
                    throw new CaeGlobals.CaeException("Surface " + surfaceId + " was not triangulated for QuadWild.");
            }
            i._triangles = triangles.ToArray();
            i._triangleSurfaceIds = triangleSurfaceIds.ToArray();
            // Needs _triangles and _coors filled, hence after the surface loop.
            i.OrientTriangles();
            // Diagonal
            BoundingBox bb = new BoundingBox();
            foreach (double[] coor in i._coors) bb.IncludeCoor(coor);
            i._diagonal = bb.GetDiagonal();
            // The diagonal is zero when all nodes coincide, for example a source with one node.
            if (i._diagonal <= 0)
                throw new CaeGlobals.CaeException("The sweep source " + group.GetDescription() + " is degenerate.");
            //
            return i;
        }
        /// <summary>
        /// With no interior nodes both outputs are empty. Gmsh must return one parameter per node,
        /// otherwise it throws. Example: parameters 0.7, 0.2, 0.5 give the order 1, 2, 0.
        /// </summary>
        public static void GetCurveNodes(int edgeId, out nint[] tags, out double[] coor)
        {
            Gmsh.Model.Mesh.GetNodes(out nint[] nodeTags, out double[] nodeCoor, 1, edgeId, false, false);
            double[] parameters = new double[0];
            if (nodeTags.Length != 0) Gmsh.Model.GetParametrization(1, edgeId, nodeCoor, out parameters);
            if (parameters.Length != nodeTags.Length)
                throw new CaeGlobals.CaeException("The nodes of Edge " + edgeId + " could not be placed on the edge.");
            int[] sortedIndices = Enumerable.Range(0, nodeTags.Length).OrderBy(i => parameters[i]).ToArray();
            tags = new nint[sortedIndices.Length];
            coor = new double[3 * sortedIndices.Length];
            for (int n = 0; n < sortedIndices.Length; n++)
            {
                tags[n] = nodeTags[sortedIndices[n]];
                for (int m = 0; m < 3; m++)
                    coor[3 * n + m] = nodeCoor[3 * sortedIndices[n] + m];
            }
        }
        /// <summary>
        /// index is the node's position in the flat coor array, whose entries 3*index to 3*index+2
        /// are copied. A known tag returns its stored index and coor is ignored.
        /// </summary>
        private int AddNode(nint tag, double[] coor, int index)
        {
            if (_tagIndex.TryGetValue(tag, out int nodeIndex)) return nodeIndex;
            nodeIndex = _coors.Count;
            _tagIndex.Add(tag, nodeIndex);
            _coors.Add(new double[] { coor[3 * index], coor[3 * index + 1], coor[3 * index + 2] });
            return nodeIndex;
        }
        /// <summary>
        /// Breadth-first search per connected component; each component keeps the corner order of
        /// its first triangle, and separate components are oriented independently.
        /// </summary>
        private void OrientTriangles()
        {
            // The orientation is propagated across the shared Edges
            Dictionary<(int, int), List<int>> edgeTriangles = new Dictionary<(int, int), List<int>>();
            for (int n = 0; n < _triangles.Length; n++)
            {
                for (int m = 0; m < 3; m++)
                {
                    (int, int) key = GetEdgeKey(_triangles[n][m], _triangles[n][(m + 1) % 3]);
                    if (!edgeTriangles.TryGetValue(key, out List<int> list))
                    {
                        list = new List<int>();
                        edgeTriangles.Add(key, list);
                    }
                    list.Add(n);
                }
            }
            // An undirected edge used by more than two triangles makes the propagation ambiguous,
            // so it throws.
            if (edgeTriangles.Values.Any(list => list.Count > 2))
                throw new CaeGlobals.CaeException("The triangulation of a sweep source given to QuadWild is non-manifold.");
            bool[] oriented = new bool[_triangles.Length];
            Queue<int> queue = new Queue<int>();
            for (int start = 0; start < _triangles.Length; start++)
            {
                if (oriented[start]) continue;
                oriented[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int triangleId = queue.Dequeue();
                    for (int m = 0; m < 3; m++)
                    {
                        int node1 = _triangles[triangleId][m];
                        int node2 = _triangles[triangleId][(m + 1) % 3];
                        foreach (int otherId in edgeTriangles[GetEdgeKey(node1, node2)])
                        {
                            if (otherId == triangleId) continue;
                            // Consistently oriented neighbours traverse a shared edge in opposite
                            // directions; the same direction means the neighbour is flipped, and
                            // swapping corners 1 and 2 reverses all three of its edges.
                            bool hasSameOrientation = HasDirectedEdge(_triangles[otherId], node1, node2);
                            if (!oriented[otherId])
                            {
                                if (hasSameOrientation)
                                {
                                    int tempNode = _triangles[otherId][1];
                                    _triangles[otherId][1] = _triangles[otherId][2];
                                    _triangles[otherId][2] = tempNode;
                                }
                                oriented[otherId] = true;
                                queue.Enqueue(otherId);
                            }
                            else if (hasSameOrientation)
                                throw new CaeGlobals.CaeException("The triangulation of a sweep source given to QuadWild cannot be oriented.");
                        }
                    }
                }
            }
        }

        //
        public void Write(string objFileName, string sharpFileName, string nodesFileName, HashSet<int> fixedEdgeIds)
        {
            // Each coordinate line is formatted once and reused for the OBJ vertex lines and the
            // nodes file.
            string[] coor = _coors.Select(coor => ToText(coor[0]) + " " + ToText(coor[1]) + " " + ToText(coor[2])).ToArray();
            StringBuilder meshSb = new StringBuilder();
            meshSb.AppendLine("# PrePoMax sweep source triangulation for QuadWild");
            foreach (string line in coor)
            {
                meshSb.Append("v ").AppendLine(line);
            }
            foreach (int[] triangle in _triangles)
            {
                // OBJ vertex indices are 1-based, hence the +1 on the zero-based _coors indices.
                meshSb.Append("f ")
                      .Append(triangle[0] + 1).Append(" ").Append(triangle[1] + 1).Append(" ").AppendLine((triangle[2] + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            //
            HashSet<(int, int)> edgeNodePairs = new HashSet<(int, int)>();
            // Undirected node pairs of every segment of every source edge polyline.
            foreach (int[] polyline in _edgeIdPolyline.Values)
                for (int n = 0; n < polyline.Length - 1; n++)
                    edgeNodePairs.Add(GetEdgeKey(polyline[n], polyline[n + 1]));
            Dictionary<(int, int), List<int[]>> edgeKeyTriangles = new Dictionary<(int, int), List<int[]>>();
            for (int t = 0; t < _triangles.Length; t++)
            {
                for (int m = 0; m < 3; m++)
                {
                    (int, int) key = GetEdgeKey(_triangles[t][m], _triangles[t][(m + 1) % 3]);
                    if (!edgeKeyTriangles.TryGetValue(key, out List<int[]> list))
                    {
                        list = new List<int[]>();
                        edgeKeyTriangles.Add(key, list);
                    }
                    // Stores the triangle index and local edge index m, the edge from corner m to
                    // corner m+1.
                    list.Add(new int[] { t, m });
                }
            }
            List<string> sharpLines = new List<string>();
            foreach (KeyValuePair<(int, int), List<int[]>> pair in edgeKeyTriangles)
            {
                bool isSourceEdge = edgeNodePairs.Contains(pair.Key);
                // An edge bordered by only one triangle lies on the mesh boundary and must
                // coincide with a source edge segment.
                if (pair.Value.Count == 1 && !isSourceEdge)
                    throw new CaeGlobals.CaeException("The boundary of the triangulation given to QuadWild does not follow the edges of the sweep source.");
                if (isSourceEdge)
                {
                    int[] reference = pair.Value[0];
                    int type = GetSharpEdgeType(reference, pair.Value);
                    // Each sharp line is type, triangle index, local edge index, all zero-based,
                    // and names the first triangle recorded for that edge.
                    sharpLines.Add(type.ToString() + "," + reference[0] + "," + reference[1]);
                }
            }
            // Each pair in edgeKeyTriangles produces at most one line, so the counts match only if
            // every source segment is also a triangle edge.
            if (sharpLines.Count != edgeNodePairs.Count)
                throw new CaeGlobals.CaeException("An edge of the sweep source is not an edge of its triangulation.");
            //
            StringBuilder sharpSb = new StringBuilder();
            // The sharp file begins with the number of lines that follow.
            sharpSb.AppendLine(sharpLines.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (string line in sharpLines)
            {
                sharpSb.AppendLine(line);
            }
            //
            StringBuilder nodesSb = new StringBuilder();
            nodesSb.AppendLine("# PrePoMax fixed edges of the sweep source, one polyline per edge");
            foreach (KeyValuePair<int, int[]> pair in _edgeIdPolyline)
            {
                if (!fixedEdgeIds.Contains(pair.Key)) continue;
                // Per fixed edge: the node count, then the coordinates of each node in polyline
                // order on one line.
                nodesSb.Append(pair.Value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach (int nodeId in pair.Value) nodesSb.Append(" ").Append(coor[nodeId]);
                nodesSb.AppendLine();
            }
            //
            nodesSb.AppendLine("# PrePoMax vertices of the sweep source, one prescribed node per line");
            foreach (int nodeId in _vertexIdNode.Values)
            {
                // Each point is written as a one-node line.
                nodesSb.Append("1 ").AppendLine(coor[nodeId]);
            }
            //
            UTF8Encoding encoding = new UTF8Encoding(false);
            System.IO.File.WriteAllText(objFileName, meshSb.ToString(), encoding);
            System.IO.File.WriteAllText(sharpFileName, sharpSb.ToString(), encoding);
            System.IO.File.WriteAllText(nodesFileName, nodesSb.ToString(), encoding);
        }
        /// <summary>
        /// A boundary edge gets 1. Otherwise the sign of (n1 × n2) · e, with e running from corner
        /// m to m+1 of the reference triangle, picks the type. Example: n1 = (0,0,1), n2 = (0,1,0)
        /// give (-1,0,0); e = (1,0,0) gives -1, so 0. Coplanar triangles give 0 as well and return
        /// 1.
        /// </summary>
        private int GetSharpEdgeType(int[] reference, List<int[]> references)
        {
            if (references.Count == 1) return 1;
            int[] other = references[0] == reference ? references[1] : references[0];
            double[] normal1 = GetNormal(_triangles[reference[0]]);
            double[] normal2 = GetNormal(_triangles[other[0]]);
            double[] coor1 = _coors[_triangles[reference[0]][reference[1]]];
            double[] coor2 = _coors[_triangles[reference[0]][(reference[1] + 1) % 3]];
            double cross0 = normal1[1] * normal2[2] - normal1[2] * normal2[1];
            double cross1 = normal1[2] * normal2[0] - normal1[0] * normal2[2];
            double cross2 = normal1[0] * normal2[1] - normal1[1] * normal2[0];
            double alignment = cross0 * (coor2[0] - coor1[0]) + cross1 * (coor2[1] - coor1[1]) + cross2 * (coor2[2] - coor1[2]);
            return alignment < 0 ? 0 : 1;
        }
        /// <summary>
        /// Unnormalized (p1 − p0) × (p2 − p0), whose length is twice the area; its direction
        /// follows the corner order set by OrientTriangles.
        /// </summary>
        private double[] GetNormal(int[] triangle)
        {
            double[] coor0 = _coors[triangle[0]];
            double[] coor1 = _coors[triangle[1]];
            double[] coor2 = _coors[triangle[2]];
            double vx0 = coor1[0] - coor0[0];
            double vy0 = coor1[1] - coor0[1];
            double vz0 = coor1[2] - coor0[2];
            double vx1 = coor2[0] - coor0[0];
            double vy1 = coor2[1] - coor0[1];
            double vz1 = coor2[2] - coor0[2];
            return new double[] { vy0 * vz1 - vz0 * vy1, vz0 * vx1 - vx0 * vz1, vx0 * vy1 - vy0 * vx1 }; ;
        }
        /// <summary>
        /// True if b directly follows a in cyclic corner order. Example: for [4,7,9], (9,4) is true
        /// and (4,9) is false.
        /// </summary>
        private static bool HasDirectedEdge(int[] triangle, int a, int b)
        {
            for (int m = 0; m < 3; m++)
                if (triangle[m] == a && triangle[(m + 1) % 3] == b) return true;
            return false;
        }
        private static string ToText(double value)
        {
            // "R" with the invariant culture writes a round-trip value with a period as the
            // decimal separator.
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        //
        public static (int, int) GetEdgeKey(int node1, int node2)
        {
            // Orders the pair so both directions give one dictionary key, e.g. (7,3) becomes
            // (3,7).
            return node1 < node2 ? (node1, node2) : (node2, node1);
        }
        public static double GetDistance(double[] coor1, double[] coor2)
        {
            // Euclidean distance between two 3D points.
            return Math.Sqrt(Math.Pow(coor1[0] - coor2[0], 2) + Math.Pow(coor1[1] - coor2[1], 2) + Math.Pow(coor1[2] - coor2[2], 2));
        }
    }
}
