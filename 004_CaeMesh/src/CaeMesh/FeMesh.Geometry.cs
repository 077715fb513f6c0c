using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    public partial class FeMesh
    {
        #region Shared items

        /// <summary>
        /// The faces of the parts that coincide with a face of another part: faces whose edges coincide, as the parts
        /// triangulate a shared face each in its own way inside. A key is the GmshTopologyId of a face and
        /// its value the GmshTopologyId of the coinciding face of the first part that has it. If onlyToEarlierParts is
        /// false, the first faces are also mapped to a coinciding face of a later part.
        /// </summary>
        public Dictionary<int, int> GetSharedSurfaceIds(IEnumerable<BasePart> parts, bool onlyToEarlierParts)
        {
            return GetSharedItemIds(parts, onlyToEarlierParts, true);
        }
        /// <summary>
        /// The edges of the parts that coincide with an edge of another part, in the form of GetSharedSurfaceIds.
        /// </summary>
        public Dictionary<int, int> GetSharedEdgeIds(IEnumerable<BasePart> parts, bool onlyToEarlierParts)
        {
            return GetSharedItemIds(parts, onlyToEarlierParts, false);
        }
        private Dictionary<int, int> GetSharedItemIds(IEnumerable<BasePart> parts, bool onlyToEarlierParts, bool faces)
        {
            BasePart[] partArray = parts.ToArray();
            Func<int, long> nodeKey = GetCoincidentNodeKeyFunction(partArray);
            Dictionary<string, int> signatureFirstId = new Dictionary<string, int>();
            Dictionary<int, int> sharedIds = new Dictionary<int, int>();
            foreach (BasePart part in partArray)
            {
                VisualizationData visualization = part.Visualization;
                int count = faces ? visualization.FaceCount : visualization.EdgeCount;
                for (int itemId = 0; itemId < count; itemId++)
                {
                    int[] nodeIds = !faces ? visualization.GetNodeIdsForEdgeId(itemId).ToArray()
                                    : visualization.FaceEdgeIds != null && visualization.FaceEdgeIds[itemId].Length > 0
                                      ? visualization.FaceEdgeIds[itemId].SelectMany(visualization.GetNodeIdsForEdgeId).ToArray()
                                      : visualization.GetNodeIdsForFaceId(itemId);
                    string signature = string.Join(" ", nodeIds.Select(nodeKey).Distinct().OrderBy(key => key));
                    int id = GmshTopologyId(itemId, part.PartId);
                    if (signatureFirstId.TryGetValue(signature, out int firstId))
                    {
                        if (GetPartIdFromGmshTopologyId(firstId) == part.PartId) continue;
                        sharedIds.Add(id, firstId);
                        if (!onlyToEarlierParts && !sharedIds.ContainsKey(firstId)) sharedIds.Add(firstId, id);
                    }
                    else signatureFirstId.Add(signature, id);
                }
            }
            return sharedIds;
        }
        /// <summary>
        /// A key of the node position: nodes closer than a millionth of the size of the parts share it.
        /// </summary>
        private Func<int, long> GetCoincidentNodeKeyFunction(BasePart[] parts)
        {
            BoundingBox box = new BoundingBox();
            foreach (BasePart part in parts)
            {
                foreach (int nodeId in part.Visualization.GetNodeIds()) box.IncludeCoor(_nodes[nodeId].Coor);
            }
            double tolerance = Math.Max(box.GetDiagonal() * 1e-6, 1e-12);
            Dictionary<(long, long, long), long> positionKey = new Dictionary<(long, long, long), long>();
            Dictionary<int, long> nodeIdKey = new Dictionary<int, long>();
            return nodeId =>
            {
                if (nodeIdKey.TryGetValue(nodeId, out long key)) return key;
                FeNode node = _nodes[nodeId];
                var position = ((long)Math.Round(node.X / tolerance), (long)Math.Round(node.Y / tolerance),
                                (long)Math.Round(node.Z / tolerance));
                if (!positionKey.TryGetValue(position, out key)) positionKey.Add(position, key = positionKey.Count);
                nodeIdKey.Add(nodeId, key);
                return key;
            };
        }

        #endregion

        #region Surface angles

        /// <summary>
        /// For each pair of neighbouring faces {lower id, higher id} the smallest and the largest angle in degrees
        /// between the normals of the cells meeting at their common edges.
        /// </summary>
        public Dictionary<int[], double[]> GetSurfaceIdPairAngles(BasePart part)
        {
            VisualizationData visualization = part.Visualization;
            int[] cellFaceIds = new int[visualization.Cells.Length];
            for (int faceId = 0; faceId < visualization.FaceCount; faceId++)
            {
                foreach (int cellId in visualization.CellIdsByFace[faceId]) cellFaceIds[cellId] = faceId;
            }
            double[][] normals = new double[visualization.Cells.Length][];
            for (int i = 0; i < normals.Length; i++) GetCellAreaAndNormal(visualization.Cells[i], out normals[i]);
            //
            Dictionary<int[], double[]> pairAngles = new Dictionary<int[], double[]>(new CompareIntArray());
            foreach (var entry in GetCellEdgeCellIds(visualization.Cells))
            {
                if (entry.Value.Count != 2) continue;
                int c1 = entry.Value[0];
                int c2 = entry.Value[1];
                if (cellFaceIds[c1] == cellFaceIds[c2]) continue;
                int[] key = new int[] { Math.Min(cellFaceIds[c1], cellFaceIds[c2]), Math.Max(cellFaceIds[c1], cellFaceIds[c2]) };
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, Dot(normals[c1], normals[c2])))) * 180 / Math.PI;
                if (pairAngles.TryGetValue(key, out double[] minMax))
                {
                    minMax[0] = Math.Min(minMax[0], angle);
                    minMax[1] = Math.Max(minMax[1], angle);
                }
                else pairAngles.Add(key, new double[] { angle, angle });
            }
            return pairAngles;
        }
        /// <summary>
        /// Groups the faces that meet their neighbours smoothly: at no more than the angle in degrees along all their
        /// common edges.
        /// </summary>
        public List<HashSet<int>> GetSmoothSurfaceIdGroups(BasePart part, double angleDeg)
        {
            int numOfFaces = part.Visualization.FaceCount;
            int[] parent = Enumerable.Range(0, numOfFaces).ToArray();
            Func<int, int> find = null;
            find = i => parent[i] == i ? i : (parent[i] = find(parent[i]));
            foreach (var entry in GetSurfaceIdPairAngles(part))
            {
                if (entry.Value[1] > angleDeg) continue;
                int r1 = find(entry.Key[0]);
                int r2 = find(entry.Key[1]);
                if (r1 != r2) parent[Math.Max(r1, r2)] = Math.Min(r1, r2);
            }
            return Enumerable.Range(0, numOfFaces).GroupBy(find).OrderBy(group => group.Key)
                             .Select(group => new HashSet<int>(group)).ToList();
        }

        #endregion

        #region Mass properties

        /// <summary>
        /// Computes the mass properties of the part for a unit density from its visualization cells: the area, and for
        /// a solid part (a closed surface) the volume, the center of mass and the inertia matrices about the center of
        /// mass and about the origin; for other parts the center of the area. A second order cell is taken as the flat
        /// triangles through its midside nodes.
        /// </summary>
        public MassProperties ComputeMassProperties(BasePart part)
        {
            VisualizationData visualization = part.Visualization;
            double area = 0;
            double volume = 0;
            double[] areaMoment = new double[3];
            double[] volumeMoment = new double[3];
            double[,] secondMoment = new double[3, 3];
            Dictionary<int, int[][]> numOfNodesTriangles = new Dictionary<int, int[][]>()
            {
                { 3, new[] { new[] { 0, 1, 2 } } }, { 4, new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } } },
                { 6, new[] { new[] { 0, 3, 5 }, new[] { 3, 1, 4 }, new[] { 5, 4, 2 }, new[] { 3, 4, 5 } } },
                { 8, new[] { new[] { 0, 4, 7 }, new[] { 4, 1, 5 }, new[] { 5, 2, 6 }, new[] { 7, 6, 3 }, new[] { 4, 5, 6 },
                             new[] { 4, 6, 7 } } }
            };
            foreach (int[] cell in visualization.Cells)
            {
                foreach (int[] triangle in numOfNodesTriangles[cell.Length])
                {
                    double[][] p = triangle.Select(i => _nodes[cell[i]].Coor).ToArray();
                    double[] n = Cross(Subtract(p[1], p[0]), Subtract(p[2], p[0]));
                    double triangleArea = 0.5 * Math.Sqrt(Dot(n, n));
                    area += triangleArea;
                    // The tetrahedron of the triangle and the origin
                    double tetraVolume = Dot(p[0], Cross(p[1], p[2])) / 6;
                    volume += tetraVolume;
                    for (int j = 0; j < 3; j++)
                    {
                        double sum = p[0][j] + p[1][j] + p[2][j];
                        areaMoment[j] += triangleArea * sum / 3;
                        volumeMoment[j] += tetraVolume * sum / 4;
                        for (int k = 0; k < 3; k++)
                        {
                            double products = p[0][j] * p[0][k] + p[1][j] * p[1][k] + p[2][j] * p[2][k];
                            secondMoment[j, k] += tetraVolume / 20 * (products + sum * (p[0][k] + p[1][k] + p[2][k]));
                        }
                    }
                }
            }
            MassProperties properties = new MassProperties();
            properties.Area = area;
            if (part.PartType == PartType.Solid && Math.Abs(volume) > 0)
            {
                properties.Volume = volume;
                double[] center = volumeMoment.Select(value => value / volume).ToArray();
                properties.CenterOfMass = center;
                properties.InertiaMatrixOrigin = GetInertiaMatrix(secondMoment);
                double[,] centerMoment = new double[3, 3];
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < 3; k++) centerMoment[j, k] = secondMoment[j, k] - volume * center[j] * center[k];
                }
                properties.InertiaMatrixCG = GetInertiaMatrix(centerMoment);
            }
            else if (area > 0)
            {
                properties.CenterOfMass = areaMoment.Select(value => value / area).ToArray();
            }
            return properties;
        }
        /// <summary>
        /// The inertia matrix from the second moments of the volume.
        /// </summary>
        private static double[][] GetInertiaMatrix(double[,] secondMoment)
        {
            double trace = secondMoment[0, 0] + secondMoment[1, 1] + secondMoment[2, 2];
            double[][] inertia = new double[3][];
            for (int j = 0; j < 3; j++)
            {
                inertia[j] = new double[3];
                for (int k = 0; k < 3; k++) inertia[j][k] = (j == k ? trace : 0) - secondMoment[j, k];
            }
            return inertia;
        }

        #endregion

        #region Geometry types

        /// <summary>
        /// Recognizes the shapes of the edges of the part (line, circle or another curve); only if they are not known
        /// yet unless redetect is set.
        /// </summary>
        public void DetectPartEdgeTypes(BasePart part, bool redetect)
        {
            VisualizationData visualization = part.Visualization;
            if (visualization == null || (!redetect && visualization.EdgeTypes != null)) return;
            GeomCurveType[] edgeTypes = new GeomCurveType[visualization.EdgeCount];
            for (int edgeId = 0; edgeId < edgeTypes.Length; edgeId++)
            {
                edgeTypes[edgeId] = GetEdgeType(visualization, edgeId);
            }
            visualization.EdgeTypes = edgeTypes;
        }
        private GeomCurveType GetEdgeType(VisualizationData visualization, int edgeId)
        {
            List<double[]> points = new List<double[]>();
            foreach (int edgeCellId in visualization.EdgeCellIdsByEdge[edgeId])
            {
                int[] edgeCell = visualization.EdgeCells[edgeCellId];
                if (points.Count == 0) points.Add(_nodes[edgeCell[0]].Coor);
                if (edgeCell.Length == 3) points.Add(_nodes[edgeCell[2]].Coor);
                points.Add(_nodes[edgeCell[1]].Coor);
            }
            if (points.Count < 2) return GeomCurveType.Unknown;
            double length = 0;
            for (int i = 1; i < points.Count; i++) length += Math.Sqrt(Dot(Subtract(points[i], points[i - 1]),
                                                                            Subtract(points[i], points[i - 1])));
            if (length <= 0) return GeomCurveType.Unknown;
            double tolerance = 1e-3 * length;
            // Line: all points on the line through the two most distant points
            double[] start = points[0];
            double[] end = points.OrderByDescending(p => Dot(Subtract(p, start), Subtract(p, start))).First();
            double[] direction = Subtract(end, start);
            double directionLength = Math.Sqrt(Dot(direction, direction));
            if (directionLength > tolerance)
            {
                direction = direction.Select(value => value / directionLength).ToArray();
                bool line = points.All(p =>
                {
                    double[] c = Cross(Subtract(p, start), direction);
                    return Math.Sqrt(Dot(c, c)) <= tolerance;
                });
                if (line) return GeomCurveType.Line;
            }
            // Circle: the circle through the first, a middle and a farthest point holds all points
            if (points.Count < 3) return GeomCurveType.OtherCurve;
            double[] a = points[0];
            double[] b = points[points.Count / 3];
            double[] c3 = points[2 * points.Count / 3];
            if (!GetCircumcenter(a, b, c3, out double[] center, out double[] normal)) return GeomCurveType.OtherCurve;
            double radius = Math.Sqrt(Dot(Subtract(a, center), Subtract(a, center)));
            bool circle = points.All(p =>
            {
                double[] d = Subtract(p, center);
                return Math.Abs(Dot(d, normal)) <= tolerance && Math.Abs(Math.Sqrt(Dot(d, d)) - radius) <= tolerance;
            });
            return circle ? GeomCurveType.Circle : GeomCurveType.OtherCurve;
        }
        public static bool GetCircumcenter(double[] a, double[] b, double[] c, out double[] center, out double[] normal)
        {
            double[] ab = Subtract(b, a);
            double[] ac = Subtract(c, a);
            double[] n = Cross(ab, ac);
            double nn = Dot(n, n);
            center = null;
            normal = null;
            if (nn <= 1e-300) return false;
            // center = a + ((|ac|^2 (n x ab)) + (|ab|^2 (ac x n))) / (2 |n|^2)
            double[] t1 = Cross(n, ab);
            double[] t2 = Cross(ac, n);
            double abab = Dot(ab, ab);
            double acac = Dot(ac, ac);
            center = new double[3];
            for (int i = 0; i < 3; i++) center[i] = a[i] + (acac * t1[i] + abab * t2[i]) / (2 * nn);
            double length = Math.Sqrt(nn);
            normal = new double[] { n[0] / length, n[1] / length, n[2] / length };
            return true;
        }

        #endregion
    }
}
