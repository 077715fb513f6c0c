using System;
using System.Collections.Generic;
using System.Linq;
using CaeMesh;


namespace APIs.Python.Model
{
    /// <summary>
    /// Reads the face, edge and vertex data of a part's visualization data, for the model, geometry and result parts.
    /// </summary>
    internal static class PartTopologyReader
    {
        /// <summary>
        /// Builds parallel arrays with one row per face, where row i is face i+1. Rows with no data
        /// keep defaults: area 0.0, type Unknown, and centroid and normal (0, 0, 0). A zero vector
        /// can therefore mean missing data as well as a point at the origin.
        /// </summary>
        public static FaceDataAPI GetFaceData(FeMesh mesh, BasePart part)
        {
            VisualizationData visualization = part.Visualization;
            // Only solid, solid-as-shell and shell parts expose faces. Any other part type, or a
            // part with no visualization data, reports zero faces whatever FaceCount says.
            int faceCount = visualization == null || !HasSelectableSurfaces(part) ? 0 : visualization.FaceCount;
            int[] ids = new int[faceCount];
            int[] geometryIds = new int[faceCount];
            double[] areas = new double[faceCount];
            double[,] centroids = new double[faceCount, 3];
            double[,] normals = new double[faceCount, 3];
            string[] types = new string[faceCount];
            // Returning here skips the surface type and node lookups below, which would
            // dereference a null visualization when there is none.
            if (faceCount == 0)
            {
                return new FaceDataAPI(ids, geometryIds, areas, centroids, normals, types);
            }
            // The surface geometry type depends only on the part, so it is taken once for all
            // faces.
            int geometryType = (int)SelectionService.GetSurfaceGeometryType(part);
            Dictionary<int, HashSet<int>> surfaceNodes = visualization.GetSurfaceIdNodeIds();
            for (int row = 0; row < faceCount; row++)
            {
                ids[row] = row + 1;
                geometryIds[row] = FeMesh.GetGeometryId(row, geometryType, part.PartId);
                // A missing or shorter area array is padded with 0.0 rather than failing; the type
                // array below is padded with Unknown the same way.
                areas[row] = visualization.FaceAreas != null && row < visualization.FaceAreas.Length ? visualization.FaceAreas[row] : 0.0;
                types[row] = visualization.FaceTypes != null && row < visualization.FaceTypes.Length
                    ? visualization.FaceTypes[row].ToString()
                    : GeomFaceType.Unknown.ToString();
                HashSet<int> nodeIds;
                // The metadata is keyed by the 1-based face id, but the surface node map is keyed
                // by the 0-based row. The exact CAD centroid wins, and the node mean is only the
                // fallback.
                if (!WriteGeometryCentroid(part, "face", row + 1, centroids, row) && surfaceNodes.TryGetValue(row, out nodeIds))
                {
                    WriteCentroid(mesh, nodeIds, centroids, row);
                }
                // The normal comes from the mesh cells whichever source gave the centroid.
                WriteFaceNormal(mesh, visualization, row, normals);
            }
            return new FaceDataAPI(ids, geometryIds, areas, centroids, normals, types);
        }

        public static EdgeDataAPI GetEdgeData(FeMesh mesh, BasePart part)
        {
            VisualizationData visualization = part.Visualization;
            // Without the edge-to-cell map the part reports no edges, even when EdgeCount is
            // non-zero.
            int edgeCount = visualization == null || visualization.EdgeCellIdsByEdge == null ? 0 : visualization.EdgeCount;
            int[] ids = new int[edgeCount];
            int[] geometryIds = new int[edgeCount];
            double[] lengths = new double[edgeCount];
            double[,] centroids = new double[edgeCount, 3];
            string[] types = new string[edgeCount];
            for (int row = 0; row < edgeCount; row++)
            {
                ids[row] = row + 1;
                // Edges always use the Edge geometry type, whereas faces take theirs from the
                // part.
                geometryIds[row] = FeMesh.GetGeometryId(row, (int)GeometryType.Edge, part.PartId);
                lengths[row] = visualization.EdgeLengths != null && row < visualization.EdgeLengths.Length ? visualization.EdgeLengths[row] : 0.0;
                types[row] = visualization.EdgeTypes != null && row < visualization.EdgeTypes.Length
                    ? visualization.EdgeTypes[row].ToString()
                    : GeomCurveType.Unknown.ToString();
                // Same order as for faces: the metadata centroid by 1-based id first, then the
                // mean of the edge's nodes looked up by 0-based row.
                if (!WriteGeometryCentroid(part, "edge", row + 1, centroids, row))
                {
                    WriteCentroid(mesh, visualization.GetNodeIdsForEdgeId(row), centroids, row);
                }
            }
            return new EdgeDataAPI(ids, geometryIds, lengths, centroids, types);
        }

        /// <summary>
        /// Unlike faces and edges, vertex ids are the vertices' node ids rather than 1-based rows.
        /// The geometry id is still built from the 0-based index.
        /// </summary>
        public static VertexDataAPI GetVertexData(FeMesh mesh, BasePart part)
        {
            VisualizationData visualization = part.Visualization;
            int[] nodeIds = visualization == null ? null : visualization.VertexNodeIds;
            int count = nodeIds == null ? 0 : nodeIds.Length;
            int[] ids = new int[count];
            int[] geometryIds = new int[count];
            double[,] coordinates = new double[count, 3];
            for (int index = 0; index < count; index++)
            {
                ids[index] = nodeIds[index];
                geometryIds[index] = FeMesh.GetGeometryId(index, (int)GeometryType.Vertex, part.PartId);
                FeNode node;
                // A null mesh, or a node not in it, leaves that row at (0, 0, 0) instead of
                // failing.
                if (mesh != null && mesh.Nodes.TryGetValue(nodeIds[index], out node))
                {
                    coordinates[index, 0] = node.X;
                    coordinates[index, 1] = node.Y;
                    coordinates[index, 2] = node.Z;
                }
            }
            return new VertexDataAPI(ids, geometryIds, coordinates);
        }

        /// <summary>
        /// The coordinates of a part's nodes, with shape (node_count, 3), in the order of the part's node labels.
        /// </summary>
        public static object GetNodeCoordinates(Dictionary<int, FeNode> nodes, BasePart part)
        {
            // The rows follow NodeLabels. With no labels the array has shape (0, 3), and a label
            // missing from nodes leaves its row at zero.
            int[] nodeIds = part.NodeLabels;
            int count = nodeIds == null ? 0 : nodeIds.Length;
            double[,] coordinates = new double[count, 3];
            for (int index = 0; index < count; index++)
            {
                FeNode node;
                if (nodes != null && nodes.TryGetValue(nodeIds[index], out node))
                {
                    coordinates[index, 0] = node.X;
                    coordinates[index, 1] = node.Y;
                    coordinates[index, 2] = node.Z;
                }
            }
            return NumPyConverter.ToPythonArray(coordinates);
        }

        /// <summary>
        /// The part types whose faces are selectable; every other type gets no face data.
        /// </summary>
        private static bool HasSelectableSurfaces(BasePart part)
        {
            return part.PartType == PartType.Solid || part.PartType == PartType.SolidAsShell || part.PartType == PartType.Shell;
        }

        /// <summary>
        /// Writes the mean of the nodes found in the mesh, skipping ids not in the mesh rather than
        /// counting them. Nodes at (0, 0, 0) and (2, 4, 0) give (1, 2, 0). When no node is found
        /// the row is left as it was.
        /// </summary>
        private static void WriteCentroid(FeMesh mesh, HashSet<int> nodeIds, double[,] centroids, int row)
        {
            if (mesh == null || nodeIds == null || nodeIds.Count == 0)
            {
                return;
            }
            double[] sum = new double[3];
            int count = 0;
            foreach (int nodeId in nodeIds)
            {
                FeNode node;
                if (mesh.Nodes.TryGetValue(nodeId, out node))
                {
                    sum[0] += node.X;
                    sum[1] += node.Y;
                    sum[2] += node.Z;
                    count++;
                }
            }
            if (count == 0)
            {
                return;
            }
            for (int index = 0; index < 3; index++)
            {
                centroids[row, index] = sum[index] / count;
            }
        }

        /// <summary>
        /// Copies the metadata centroid only when it has exactly three numbers. Any other shape, a
        /// missing entity or missing metadata returns false, so the caller falls back to the mesh.
        /// </summary>
        private static bool WriteGeometryCentroid(BasePart part, string kind, int id, double[,] centroids, int row)
        {
            GeometryMetadataEntity entity = part.GeometryMetadata?.GetEntity(kind, id);
            double[] centroid;
            if (entity == null || !entity.TryGetCanonicalNumbers("centroid", out centroid) || centroid.Length != 3)
            {
                return false;
            }
            for (int index = 0; index < 3; index++)
            {
                centroids[row, index] = centroid[index];
            }
            return true;
        }

        /// <summary>
        /// faceId is the 0-based row. The normal is the sum of the cell normals scaled to unit
        /// length: cell normals (0, 0, 1) and (1, 0, 0) give (0.707, 0, 0.707). A face with no
        /// cells, no usable cell normal or normals that cancel keeps (0, 0, 0).
        /// </summary>
        private static void WriteFaceNormal(FeMesh mesh, VisualizationData visualization, int faceId, double[,] normals)
        {
            if (mesh == null || visualization.CellIdsByFace == null || faceId >= visualization.CellIdsByFace.Length)
            {
                return;
            }
            int[] cellIds = visualization.CellIdsByFace[faceId];
            if (cellIds == null || cellIds.Length == 0)
            {
                return;
            }
            double[] sumNormal = new double[3];
            int terms = 0;
            for (int index = 0; index < cellIds.Length; index++)
            {
                int[] cell = visualization.Cells[cellIds[index]];
                FeNode normal;
                try
                {
                    normal = mesh.ComputeNormalFromFaceCellIndices(cell);
                }
                catch (Exception)
                {
                    // A cell whose normal cannot be computed is left out, so the other cells still
                    // give the face a normal.
                    continue;
                }
                sumNormal[0] += normal.X;
                sumNormal[1] += normal.Y;
                sumNormal[2] += normal.Z;
                terms++;
            }
            if (terms == 0)
            {
                return;
            }
            double length = Math.Sqrt(sumNormal[0] * sumNormal[0] + sumNormal[1] * sumNormal[1] + sumNormal[2] * sumNormal[2]);
            // Catches normals that cancel exactly, which would otherwise divide zero by zero and
            // write NaN.
            if (length <= 0.0)
            {
                return;
            }
            for (int index = 0; index < 3; index++)
            {
                normals[faceId, index] = sumNormal[index] / length;
            }
        }
    }


    /// <summary>
    /// The faces of a part's visualization data, columnar per topology entity.
    /// </summary>
    public class FaceDataAPI : BaseAPI
    {
        private readonly int _count;
        private readonly IntListAPI _ids;
        private readonly IntListAPI _geometryIds;
        private readonly object _areas;
        private readonly object _centroids;
        private readonly object _normals;
        private readonly StringListAPI _types;

        /// <summary>
        /// The number of faces of the part.
        /// </summary>
        [PythonAPI("The number of faces.", Returns = "int")]
        public int count { get { return _count; } }

        /// <summary>
        /// The 1-based face IDs of the part, as the 'surfaces' selection source takes them.
        /// </summary>
        [PythonAPI("The 1-based face IDs of the part, as the 'surfaces' selection source takes them.", Returns = "IntList")]
        public IntListAPI ids { get { return _ids; } }

        /// <summary>
        /// The geometry IDs of the faces, as the 'geometry' selection source takes them.
        /// </summary>
        [PythonAPI("The geometry ID of every face, as the 'geometry' selection source takes them.", Returns = "IntList")]
        public IntListAPI geometry_ids { get { return _geometryIds; } }

        /// <summary>
        /// The canonical areas of the faces, in model units.
        /// </summary>
        [PythonAPI("The canonical area of every face, in model units. Geometry parts use exact CAD values; model and result parts keep their mesh-computed values.", Returns = "numpy.ndarray or NumericArray")]
        public object areas { get { return _areas; } }

        /// <summary>
        /// The centroids of the faces, with shape (count, 3).
        /// </summary>
        [PythonAPI("The centroid of every face with shape (face_count, 3). Geometry parts use the exact CAD centroid when available; mesh parts use the mean of their node coordinates.", Returns = "numpy.ndarray or NumericArray")]
        public object centroids { get { return _centroids; } }

        /// <summary>
        /// The outward normals of the faces, with shape (count, 3).
        /// </summary>
        [PythonAPI("The outward normal of every face with shape (face_count, 3), as the mean of its cell normals. A curved face has no single normal, so this is the direction it faces on average.", Returns = "numpy.ndarray or NumericArray")]
        public object normals { get { return _normals; } }

        /// <summary>
        /// The geometric types of the faces, as text.
        /// </summary>
        [PythonAPI("The geometric type of every face: Plane, Cylinder, Cone, Sphere, Torus, BezierSurface, BSplineSurface, SurfaceOfRevolution, SurfaceOfExtrusion, OffsetSurface, OtherSurface or Unknown.", Returns = "StringList")]
        public StringListAPI types { get { return _types; } }

        internal FaceDataAPI(int[] ids, int[] geometryIds, double[] areas, double[,] centroids, double[,] normals, string[] types)
        {
            // The count comes from ids, and the other arrays are taken to have the same number of
            // rows.
            _count = ids == null ? 0 : ids.Length;
            _ids = new IntListAPI(ids);
            _geometryIds = new IntListAPI(geometryIds);
            // Converted once here, so every read of the property returns this same object.
            _areas = NumPyConverter.ToPythonArray(areas);
            _centroids = NumPyConverter.ToPythonArray(centroids);
            _normals = NumPyConverter.ToPythonArray(normals);
            _types = new StringListAPI(types);
        }

        public override string ToString()
        {
            return "FaceData(count=" + _count + ")";
        }
    }


    /// <summary>
    /// The edges of a part's visualization data, columnar per topology entity.
    /// </summary>
    public class EdgeDataAPI : BaseAPI
    {
        private readonly int _count;
        private readonly IntListAPI _ids;
        private readonly IntListAPI _geometryIds;
        private readonly object _lengths;
        private readonly object _centroids;
        private readonly StringListAPI _types;

        /// <summary>
        /// The number of edges of the part.
        /// </summary>
        [PythonAPI("The number of edges.", Returns = "int")]
        public int count { get { return _count; } }

        /// <summary>
        /// The 1-based edge IDs of the part, as the 'edges' selection source takes them.
        /// </summary>
        [PythonAPI("The 1-based edge IDs of the part, as the 'edges' selection source takes them.", Returns = "IntList")]
        public IntListAPI ids { get { return _ids; } }

        /// <summary>
        /// The geometry IDs of the edges, as the 'geometry' selection source takes them.
        /// </summary>
        [PythonAPI("The geometry ID of every edge, as the 'geometry' selection source takes them.", Returns = "IntList")]
        public IntListAPI geometry_ids { get { return _geometryIds; } }

        /// <summary>
        /// The canonical lengths of the edges, in model units.
        /// </summary>
        [PythonAPI("The canonical length of every edge, in model units. Geometry parts use exact CAD values; model and result parts keep their mesh-computed values.", Returns = "numpy.ndarray or NumericArray")]
        public object lengths { get { return _lengths; } }

        /// <summary>
        /// The centroids of the edges, with shape (count, 3).
        /// </summary>
        [PythonAPI("The centroid of every edge with shape (edge_count, 3). Geometry parts use the exact CAD centroid when available; mesh parts use the mean of their node coordinates.", Returns = "numpy.ndarray or NumericArray")]
        public object centroids { get { return _centroids; } }

        /// <summary>
        /// The geometric types of the edges, as text.
        /// </summary>
        [PythonAPI("The geometric type of every edge: Line, Circle, Ellipse, Hyperbola, Parabola, BezierCurve, BSplineCurve, OffsetCurve, OtherCurve or Unknown.", Returns = "StringList")]
        public StringListAPI types { get { return _types; } }

        internal EdgeDataAPI(int[] ids, int[] geometryIds, double[] lengths, double[,] centroids, string[] types)
        {
            _count = ids == null ? 0 : ids.Length;
            _ids = new IntListAPI(ids);
            _geometryIds = new IntListAPI(geometryIds);
            _lengths = NumPyConverter.ToPythonArray(lengths);
            _centroids = NumPyConverter.ToPythonArray(centroids);
            _types = new StringListAPI(types);
        }

        public override string ToString()
        {
            return "EdgeData(count=" + _count + ")";
        }
    }


    /// <summary>
    /// The vertices of a part's visualization data, columnar per topology entity.
    /// </summary>
    public class VertexDataAPI : BaseAPI
    {
        private readonly int _count;
        private readonly IntListAPI _nodeIds;
        private readonly IntListAPI _geometryIds;
        private readonly object _coordinates;

        /// <summary>
        /// The number of vertices of the part.
        /// </summary>
        [PythonAPI("The number of vertices.", Returns = "int")]
        public int count { get { return _count; } }

        /// <summary>
        /// The node IDs of the vertices, as the 'vertices' selection source takes them.
        /// </summary>
        [PythonAPI("The node ID of every vertex, as the 'vertices' selection source takes them.", Returns = "IntList")]
        public IntListAPI node_ids { get { return _nodeIds; } }

        /// <summary>
        /// The geometry IDs of the vertices, as the 'geometry' selection source takes them.
        /// </summary>
        [PythonAPI("The geometry ID of every vertex, as the 'geometry' selection source takes them.", Returns = "IntList")]
        public IntListAPI geometry_ids { get { return _geometryIds; } }

        /// <summary>
        /// The coordinates of the vertices, with shape (count, 3).
        /// </summary>
        [PythonAPI("The coordinates of every vertex with shape (vertex_count, 3).", Returns = "numpy.ndarray or NumericArray")]
        public object coordinates { get { return _coordinates; } }

        internal VertexDataAPI(int[] nodeIds, int[] geometryIds, double[,] coordinates)
        {
            _count = nodeIds == null ? 0 : nodeIds.Length;
            _nodeIds = new IntListAPI(nodeIds);
            _geometryIds = new IntListAPI(geometryIds);
            _coordinates = NumPyConverter.ToPythonArray(coordinates);
        }

        public override string ToString()
        {
            return "VertexData(count=" + _count + ")";
        }
    }


    /// <summary>
    /// What a geometry repair would remove from one part, and whether the modelling kernel would refuse the edit.
    /// </summary>
    public class RepairPreviewAPI : BaseAPI
    {
        private readonly string _partName;
        private readonly bool _refused;
        private readonly int _edgeCount;
        /// <summary>
        /// Kept as an array of per-edge arrays, which the edges property converts to a Python list
        /// on each read.
        /// </summary>
        private readonly object[] _edges;
        private readonly int _pointCount;
        private readonly object _points;

        /// <summary>
        /// The name of the part the repair would run on; a sub-part is repaired with its compound.
        /// </summary>
        [PythonAPI("The name of the part the repair would run on; a sub-part is repaired with its compound.", Returns = "str")]
        public string part_name { get { return _partName; } }

        /// <summary>
        /// True when the modelling kernel would refuse the repair and leave the part as it was.
        /// </summary>
        [PythonAPI("True when the modelling kernel would refuse the repair and leave the part as it was.", Returns = "bool")]
        public bool refused { get { return _refused; } }

        /// <summary>
        /// The number of edges the repair would remove or sew.
        /// </summary>
        [PythonAPI("The number of edges the repair would remove or sew.", Returns = "int")]
        public int edge_count { get { return _edgeCount; } }

        /// <summary>
        /// The edges the repair would remove or sew as the points sampled on each.
        /// </summary>
        [PythonAPI("The edges the repair would remove or sew, each as the points sampled on it with shape (point_count, 3): the edges between fused faces, small edges, the edges of small faces and the free edges sewing would close.", Returns = "list[numpy.ndarray or NumericArray]")]
        public object edges { get { return PythonListConverter.ToPythonList(_edges); } }

        /// <summary>
        /// The number of vertices the repair would remove.
        /// </summary>
        [PythonAPI("The number of vertices the repair would remove.", Returns = "int")]
        public int point_count { get { return _pointCount; } }

        /// <summary>
        /// The vertices the repair would remove, with shape (point_count, 3).
        /// </summary>
        [PythonAPI("The vertices the repair would remove with shape (point_count, 3), such as the points joining edges takes out.", Returns = "numpy.ndarray or NumericArray")]
        public object points { get { return _points; } }

        internal RepairPreviewAPI(string partName, bool refused, double[][][] edges, double[][] points)
        {
            _partName = partName;
            _refused = refused;
            // edges and points must not be null, since their Length is read here.
            _edgeCount = edges.Length;
            // Each edge gets its own array because edges carry different numbers of sampled
            // points, which one matrix could not hold.
            _edges = edges.Select(edge => (object)NumPyConverter.ToPythonArray(ToMatrix(edge))).ToArray();
            _pointCount = points.Length;
            _points = NumPyConverter.ToPythonArray(ToMatrix(points));
        }

        /// <summary>
        /// Copies the first three numbers of each row into a (row count, 3) matrix: two rows give
        /// shape (2, 3), and no rows give (0, 3). A row with more numbers loses the rest, and one
        /// with fewer throws.
        /// </summary>
        private static double[,] ToMatrix(double[][] rows)
        {
            var matrix = new double[rows.Length, 3];
            for (int row = 0; row < rows.Length; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    matrix[row, column] = rows[row][column];
                }
            }
            return matrix;
        }

        public override string ToString()
        {
            // Writes True and False as Python does, to match how the value prints in Python.
            return "RepairPreview(part_name=" + _partName + ", refused=" + (_refused ? "True" : "False") + ", edge_count=" + _edgeCount + ", point_count=" + _pointCount + ")";
        }
    }
}
