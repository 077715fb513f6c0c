using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    public static class TransfiniteFaceDetector
    {
        /// <summary>
        /// Slack on both corner angle limits, in degrees.
        /// </summary>
        private const double _cornerAngleToleranceDeg = 0.1;
        /// <summary>
        /// Each side is resampled to 16 segments, so the fold check builds a 16 x 16 quad grid.
        /// </summary>
        private const int _foldCheckDivisions = 16;

        /// <summary>
        /// A cell whose normal is within about 87° of the plane normal on either side is treated as
        /// lying across the plane.
        /// </summary>
        private const double _heightFieldMinCosine = 0.05;

        // Detects transfinite faces in the visualization data of the part
        public static TransfiniteFace[] Detect(FeMesh mesh, BasePart part, TransfiniteThreeSidedEnum threeSided, bool fourSided,
          double transfiniteAngleDeg)
        {
            VisualizationData vis = part.Visualization;
            // No faces, no edge data, or neither face kind enabled gives an empty result without
            // visiting any face.
            if (vis == null || vis.FaceCount == 0 || vis.FaceEdgeIds == null
              || threeSided == TransfiniteThreeSidedEnum.No && !fourSided)
                return new TransfiniteFace[0];
            // Cache of the two end vertex node ids of the edges
            Dictionary<int, int[]> edgeIdVertexIds = new Dictionary<int, int[]>();
            List<TransfiniteFace> transfiniteFaces = new List<TransfiniteFace>();
            for (int i = 0; i < vis.FaceCount; i++)
            {
                TransfiniteFace transfiniteFace = DetectFace(mesh, vis, i, threeSided,
                  fourSided, transfiniteAngleDeg, edgeIdVertexIds);
                if (transfiniteFace != null)
                    transfiniteFaces.Add(transfiniteFace);
            }
            return transfiniteFaces.ToArray();
        }

        // Detects transfinite faces and returns an array indexed by face id, true indicating a transfinite face
        public static bool[] GetTransfiniteFaceFlags(FeMesh mesh, BasePart part,
          TransfiniteThreeSidedEnum threeSided, bool fourSided, double transfiniteAngleDeg)
        {
            // The array is sized by the face count, so every detected FaceId must be a valid face
            // index.
            bool[] flags = new bool[part.Visualization.FaceCount];
            foreach (TransfiniteFace f in Detect(mesh, part, threeSided, fourSided, transfiniteAngleDeg))
                flags[f.FaceId] = true;
            return flags;
        }

        // Returns the polar corner index of a 3-sided transfinite face, or -1 for a 4-sided transfinite face
        public static int GetPolarCornerIndex(FeMesh mesh, BasePart part, TransfiniteFace face)
        {
            if (face.NumberOfSides != 3)
                return -1;
            VisualizationData vis = part.Visualization;
            Func<int, double> getEdgeLength = edgeId =>
            {
                // Precomputed lengths are used when present; otherwise the chord lengths of the
                // edge cells are summed, using only their end nodes.
                if (vis.EdgeLengths != null && edgeId < vis.EdgeLengths.Length)
                    return vis.EdgeLengths[edgeId];
                double length = 0;
                foreach (int cellId in vis.EdgeCellIdsByEdge[edgeId])
                {
                    int[] cellNodeIds = vis.EdgeCells[cellId];
                    double[] startCoor = mesh.Nodes[cellNodeIds[0]].Coor;
                    double[] endCoor = mesh.Nodes[cellNodeIds[cellNodeIds.Length - 1]].Coor;
                    length += Math.Sqrt((endCoor[0] - startCoor[0]) * (endCoor[0] - startCoor[0])
                      + (endCoor[1] - startCoor[1]) * (endCoor[1] - startCoor[1])
                      + (endCoor[2] - startCoor[2]) * (endCoor[2] - startCoor[2]));
                }
                return length;
            };
            double[] sideLengths = face.SideEdgeIds
              .Select(side => side.Sum(getEdgeLength)).ToArray();
            return face.GetPolarCornerIndex(sideLengths);
        }

        private static TransfiniteFace DetectFace(FeMesh mesh, VisualizationData vis, int faceId,
          TransfiniteThreeSidedEnum threeSided, bool fourSided, double transfiniteAngleDeg,
          Dictionary<int, int[]> edgeIdVertexIds)
        {
            int[] faceEdgeIds = vis.FaceEdgeIds[faceId];
            if (faceEdgeIds == null || faceEdgeIds.Length < 3)
                return null;
            // Order the boundary edges of the face in a closed loop by walking the loop
            if (!GetBoundaryLoop(vis, faceEdgeIds, edgeIdVertexIds, out int[] loopEdgeIds, out int[] loopVertexIds))
                return null;
            int n = loopEdgeIds.Length;
            // For every loop vertex find the angle between the edges meeting at it
            double[] anglesDeg = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The tangent vectors are radiating away from the vertex
                double[] p = GetEdgeTangent(mesh, vis, loopEdgeIds[(i + n - 1) % n], loopVertexIds[i]);
                double[] q = GetEdgeTangent(mesh, vis, loopEdgeIds[i], loopVertexIds[i]);
                anglesDeg[i] = GetAngleDeg(p, q);
                // A zero-length tangent gives NaN and the face is rejected.
                if (double.IsNaN(anglesDeg[i]))
                    return null;
            }
            // A corner angle may not exceed the transfinite angle and may not fall below its supplement
            double transfiniteCornerTol = transfiniteAngleDeg + _cornerAngleToleranceDeg;
            double nonTransfiniteCornerTol = 180 - transfiniteAngleDeg - _cornerAngleToleranceDeg;
            List<int> corners = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (anglesDeg[i] <= transfiniteCornerTol)
                    corners.Add(i);
            }
            // Only faces with four corners or, if allowed, three corners are accepted
            if (!(corners.Count == 4 && fourSided)
              && !(corners.Count == 3 && threeSided != TransfiniteThreeSidedEnum.No))
                return null;
            // For a 3-sided face the corner with the smallest angle may fall below the lower limit
            int maxCornerAngleIdx = corners.OrderBy(i => anglesDeg[i]).First();
            foreach (int i in corners)
            {
                if (anglesDeg[i] >= nonTransfiniteCornerTol)
                    continue;
                // Only that one corner of a 3-sided face is allowed below the lower limit; any
                // other corner below it rejects the face.
                if (!(corners.Count == 3 && i == maxCornerAngleIdx))
                    return null;
            }
            // Gather the corner vertices, their angles and the edges of the sides between consecutive corners
            int c = corners.Count;
            int[] cornerVertexIds = new int[c];
            double[] cornerAnglesDeg = new double[c];
            int[][] sideEdgeIds = new int[c][];
            // Corners are in ascending loop order, so side j runs from corner j forward to corner
            // j + 1, wrapping past the loop end.
            for (int j = 0; j < c; j++)
            {
                cornerVertexIds[j] = loopVertexIds[corners[j]];
                cornerAnglesDeg[j] = anglesDeg[corners[j]];
                // The side between this corner and the next one along the loop
                List<int> side = new List<int>();
                int nextCorner = corners[(j + 1) % c];
                for (int k = corners[j]; k != nextCorner; k = (k + 1) % n)
                    side.Add(loopEdgeIds[k]);
                sideEdgeIds[j] = side.ToArray();
            }
            TransfiniteFace face = new TransfiniteFace(faceId, cornerVertexIds, cornerAnglesDeg, sideEdgeIds);
            bool isPolarThreeSided = threeSided == TransfiniteThreeSidedEnum.Polar;
            // Refuse the face if the grid built from its side curves folds
            if (DoesGridFold(mesh, vis, loopEdgeIds, loopVertexIds, corners, face, isPolarThreeSided))
                return null;
            return face;
        }

        // Checks whether a grid built from the resampled side curves of the face folds
        private static bool DoesGridFold(FeMesh mesh, VisualizationData vis,
          int[] loopEdgeIds, int[] loopVertexIds, List<int> corners, TransfiniteFace transfiniteFace, bool polarThreeSided)
        {
            const int n = _foldCheckDivisions;
            int nLoop = loopEdgeIds.Length;
            int c = corners.Count;
            // Gather the coordinates of each side and resample it equidistantly to n divisions
            List<double[]>[] polylines = new List<double[]>[c];
            double[][][] sides = new double[c][][];
            double[] sideLengths = new double[c];
            for (int j = 0; j < c; j++)
            {
                List<double[]> coors = new List<double[]>();
                int nextCorner = corners[(j + 1) % c];
                int k = corners[j];
                do
                {
                    // Edge points run from the loop vertex, so they follow the loop direction.
                    List<double[]> edgeCoors = GetEdgePoints(mesh, vis, loopEdgeIds[k], loopVertexIds[k]);
                    // A side that cannot be traced or has zero length counts as not folding, and
                    // the face is kept.
                    if (edgeCoors == null)
                        return false;
                    if (0 < coors.Count)
                        edgeCoors.RemoveAt(0);
                    coors.AddRange(edgeCoors);
                    k = (k + 1) % nLoop;
                } while (k != nextCorner);
                polylines[j] = coors;
                sides[j] = Resample(coors, n, out sideLengths[j]);
                if (sides[j] == null)
                    return false;
            }
            if (c == 4)
                return DoesTransfiniteGridFold(sides[0], sides[1], sides[2].Reverse().ToArray(), sides[3].Reverse().ToArray());
            if (!polarThreeSided)
                return DoesThreeBlockGridFold(mesh, vis, transfiniteFace.FaceId, polylines, sideLengths);
            // For a polar 3-sided face one side of the grid collapses into the polar corner
            int polarCornerIdx = transfiniteFace.GetPolarCornerIndex(sideLengths);
            // Side j starts at corner j, so the collapsed left curve is the polar corner repeated
            // n + 1 times.
            double[][] tip = Enumerable.Repeat(sides[polarCornerIdx][0], n + 1).ToArray();
            // The side ending at the polar corner, reversed, starts at the polar corner like
            // bottom and ends where right ends.
            double[][] opposite = sides[(polarCornerIdx + 2) % 3].Reverse().ToArray();
            return DoesTransfiniteGridFold(sides[polarCornerIdx], sides[(polarCornerIdx + 1) % 3], opposite, tip);
        }

        // Three-block grid fold check for a 3-sided face. The side counts are distributed proportionally to the side lengths.
        private static bool DoesThreeBlockGridFold(FeMesh mesh, VisualizationData vis, int faceId,
          List<double[]>[] polylines, double[] sideLengths)
        {
            // 48 segments are distributed around the whole boundary.
            int[] sideCounts = GetThreeBlockSideCounts(sideLengths, 48);
            if (sideCounts == null)
                return false;
            // Resample each side equidistantly to its own side count
            double[][][] sides3d = new double[3][][];
            for (int j = 0; j < 3; j++)
            {
                // Segment counts differ per side, so the raw polylines are resampled again rather
                // than reusing the 16-division sides.
                sides3d[j] = Resample(polylines[j], sideCounts[j], out _);
                if (sides3d[j] == null)
                    return false;
            }
            // Best-fit plane over the boundary node line segments, the normal is defined modulo sign
            double[] normal = new double[3];
            double[] centre = new double[3];
            int nBoundaryNodes = 0;
            // Each side adds its own segments but not its last node, which is the next side's
            // first, so the closed polygon is summed once and each node averaged once.
            for (int j = 0; j < 3; j++)
            {
                int nNodes = sideCounts[j];
                for (int i = 0; i < nNodes; i++)
                {
                    double[] p0 = sides3d[j][i];
                    double[] p1 = sides3d[j][i + 1];
                    // Newell's method; the summed vector is twice the projected area, so it is
                    // zero for a degenerate boundary.
                    normal[0] += (p0[1] - p1[1]) * (p0[2] + p1[2]);
                    normal[1] += (p0[2] - p1[2]) * (p0[0] + p1[0]);
                    normal[2] += (p0[0] - p1[0]) * (p0[1] + p1[1]);
                    for (int k = 0; k < 3; k++)
                        centre[k] += p0[k];
                    ++nBoundaryNodes;
                }
            }
            double normalLength = System.Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
            if (normalLength == 0)
                return false;
            for (int k = 0; k < 3; k++)
            {
                normal[k] /= normalLength;
                centre[k] /= nBoundaryNodes;
            }
            // Only check the grid if the face is a height field over the plane
            if (!IsHeightFieldOverPlane(mesh, vis, faceId, normal))
                return false;
            // Two mutually orthogonal in-plane axes
            double[] axis1 = System.Math.Abs(normal[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            double axis1Component = axis1[0] * normal[0] + axis1[1] * normal[1] + axis1[2] * normal[2];
            for (int k = 0; k < 3; k++)
                axis1[k] -= axis1Component * normal[k];
            double axis1Length = System.Math.Sqrt(axis1[0] * axis1[0] + axis1[1] * axis1[1] + axis1[2] * axis1[2]);
            for (int k = 0; k < 3; k++)
                axis1[k] /= axis1Length;
            // normal x axis1 completes a right-handed frame, so the in-plane parameters keep the
            // boundary orientation seen along the normal.
            double[] axis2 = new double[] { normal[1] * axis1[2] - normal[2] * axis1[1],
                normal[2] * axis1[0] - normal[0] * axis1[2], normal[0] * axis1[1] - normal[1] * axis1[0] };
            // Parameters of the boundary nodes in the best-fit plane
            double[][][] sidesParam = new double[3][][];
            for (int j = 0; j < 3; j++)
                sidesParam[j] = sides3d[j].Select(point =>
                {
                    double[] d = new double[] { point[0] - centre[0], point[1] - centre[1], point[2] - centre[2] };
                    return new double[] { d[0] * axis1[0] + d[1] * axis1[1] + d[2] * axis1[2],
                        d[0] * axis2[0] + d[1] * axis2[1] + d[2] * axis2[2] };
                }).ToArray();
            ThreeBlockGrid mapping = ThreeBlockMapping.Map(sidesParam, sides3d, null);
            return 0 < mapping.NumberOfFoldedQuads;
        }

        /// <summary>
        /// Example: lengths 1, 1, 2 give 12, 12, 24; 24 needs at most 12 + 12 - 2 = 22, and the sum
        /// 46 is even. Math.Round rounds halves to even. Every count is at least 1 before the cap.
        /// </summary>
        private static int[] GetThreeBlockSideCounts(double[] sideLengths, int total)
        {
            // The counts are set proportionally to the side lengths, the largest is limited to the sum of the other two minus 2, and the smallest is increased to make the sum even
            double sumLengths = sideLengths.Sum();
            if (!(0 < sumLengths))
                return null;
            int[] counts = sideLengths.Select(length => Math.Max(1, (int)Math.Round(total * length / sumLengths))).ToArray();
            int maxIdx = 0, minIdx = 0;
            for (int j = 1; j < 3; j++)
            {
                if (counts[maxIdx] < counts[j])
                    maxIdx = j;
                if (counts[j] < counts[minIdx])
                    minIdx = j;
            }
            // Sum of the two counts other than the largest.
            int nextCounts = counts.Sum() - counts[maxIdx];
            if (nextCounts < counts[maxIdx] + 2)
                counts[maxIdx] = nextCounts - 2;
            if (counts.Sum() % 2 != 0)
                counts[minIdx]++;
            if (!TransfiniteSideTriple.AreCountsValid(counts))
                return null;
            return counts;
        }

        // Checks whether the cells of the face are all facing the same side of the given plane, i.e. the face is a height field over the plane. Degenerate cells are skipped.
        private static bool IsHeightFieldOverPlane(FeMesh mesh, VisualizationData vis, int faceId, double[] normal)
        {
            if (vis.CellIdsByFace == null || faceId >= vis.CellIdsByFace.Length)
                return false;
            // Only the first three nodes of each cell are used for its normal.
            bool isAbove = false, isBelow = false;
            foreach (int cellId in vis.CellIdsByFace[faceId])
            {
                int[] nodeIds = vis.Cells[cellId];
                double[] v0 = mesh.Nodes[nodeIds[0]].Coor;
                double[] v1 = mesh.Nodes[nodeIds[1]].Coor;
                double[] v2 = mesh.Nodes[nodeIds[2]].Coor;
                double[] a = new double[] { v1[0] - v0[0], v1[1] - v0[1], v1[2] - v0[2] };
                double[] b = new double[] { v2[0] - v0[0], v2[1] - v0[1], v2[2] - v0[2] };
                double[] cross = new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
                double crossLength = System.Math.Sqrt(cross[0] * cross[0] + cross[1] * cross[1] + cross[2] * cross[2]);
                if (crossLength != 0)
                {
                    double crossCosine = (cross[0] * normal[0] + cross[1] * normal[1] + cross[2] * normal[2]) / crossLength;
                    if (_heightFieldMinCosine < crossCosine)
                        isAbove = true;
                    else if (crossCosine < -_heightFieldMinCosine)
                        isBelow = true;
                    else
                        // A cell which is nearly perpendicular to the plane
                        return false;
                }
            }
            // Cells facing both sides of the plane indicate a folded face
            return isAbove != isBelow;
        }

        private static bool DoesTransfiniteGridFold(double[][] bottom, double[][] right, double[][] top,
          double[][] left)
        {
            // All four curves must have the same number of points, n + 1, and meet at the corners.
            int n = bottom.Length - 1;
            // Coons patch over the unit parametric domain
            double[][,] grid = new double[3][,];
            for (int j = 0; j < 3; j++)
                grid[j] = new double[n + 1, n + 1];
            for (int i1 = 0; i1 <= n; i1++)
            {
                double u = (double)i1 / n;
                for (int j1 = 0; j1 <= n; j1++)
                {
                    double v = (double)j1 / n;
                    for (int k = 0; k < 3; k++)
                        grid[k][i1, j1] = (1 - v) * bottom[i1][k] + v * top[i1][k]
                          + (1 - u) * left[j1][k] + u * right[j1][k]
                          - ((1 - u) * (1 - v) * bottom[0][k] + u * (1 - v) * bottom[n][k]
                          + (1 - u) * v * top[0][k] + u * v * top[n][k]);
                }
            }
            // The normals of the quads formed by the grid nodes
            double[][,] normals = new double[3][,];
            for (int j = 0; j < 3; j++)
                normals[j] = new double[n, n];
            for (int i1 = 0; i1 < n; i1++)
            {
                for (int j1 = 0; j1 < n; j1++)
                {
                    double[] a = new double[3], b = new double[3];
                    for (int k = 0; k < 3; k++)
                    {
                        // The cross product of the two diagonals gives a quad normal even for a
                        // non-planar quad.
                        a[k] = grid[k][i1 + 1, j1 + 1] - grid[k][i1, j1];
                        b[k] = grid[k][i1, j1 + 1] - grid[k][i1 + 1, j1];
                    }
                    normals[0][i1, j1] = a[1] * b[2] - a[2] * b[1];
                    normals[1][i1, j1] = a[2] * b[0] - a[0] * b[2];
                    normals[2][i1, j1] = a[0] * b[1] - a[1] * b[0];
                }
            }
            // A folded grid leaves adjacent quads whose normals oppose
            Func<int, int, int, int, double> dotNormals = (i1, j1, i2, j2) =>
              normals[0][i1, j1] * normals[0][i2, j2] + normals[1][i1, j1] * normals[1][i2, j2]
              + normals[2][i1, j1] * normals[2][i2, j2];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    // Only neighbours in u and in v are compared. A zero normal from a collapsed
                    // quad gives dot 0 and is never a fold.
                    if (i + 1 < n && dotNormals(i, j, i + 1, j) < 0)
                        return true;
                    if (j + 1 < n && dotNormals(i, j, i, j + 1) < 0)
                        return true;
                }
            }
            return false;
        }

        private static List<double[]> GetEdgePoints(FeMesh mesh, VisualizationData vis, int edgeId, int startNodeId)
        {
            // The edge cells may be in any order, so each step searches all unused cells for one
            // touching the current node. This is quadratic in the cell count.
            int[] cellIds = vis.EdgeCellIdsByEdge[edgeId];
            bool[] used = new bool[cellIds.Length];
            List<double[]> coors = new List<double[]>() { mesh.Nodes[startNodeId].Coor };
            int currNodeId = startNodeId;
            for (int i = 0; i < cellIds.Length; i++)
            {
                int nextNodeId = -1;
                for (int j = 0; j < cellIds.Length && nextNodeId < 0; j++)
                {
                    if (used[j])
                        continue;
                    int[] cellNodeIds = vis.EdgeCells[cellIds[j]];
                    // Only the end nodes of a cell are used; inner cell nodes are skipped.
                    if (cellNodeIds[0] == currNodeId)
                        nextNodeId = cellNodeIds[cellNodeIds.Length - 1];
                    else if (cellNodeIds[cellNodeIds.Length - 1] == currNodeId)
                        nextNodeId = cellNodeIds[0];
                    if (0 <= nextNodeId)
                        used[j] = true;
                }
                // A break in the chain of cells returns null.
                if (nextNodeId < 0)
                    return null;
                coors.Add(mesh.Nodes[nextNodeId].Coor);
                currNodeId = nextNodeId;
            }
            // On success the list holds one more point than the edge has cells.
            return coors;
        }

        // Resamples the points equidistantly along the polyline to the given number of divisions and returns their coordinates
        private static double[][] Resample(List<double[]> polyline, int divisions, out double length)
        {
            double[] lengths = new double[polyline.Count];
            for (int i = 1; i < polyline.Count; i++)
            {
                double[] c0 = polyline[i - 1];
                double[] c1 = polyline[i];
                lengths[i] = lengths[i - 1] + System.Math.Sqrt((c1[0] - c0[0]) * (c1[0] - c0[0])
                  + (c1[1] - c0[1]) * (c1[1] - c0[1]) + (c1[2] - c0[2]) * (c1[2] - c0[2]));
            }
            // A polyline of one point gives a total length of 0 and returns null.
            double totalLength = lengths[polyline.Count - 1];
            length = totalLength;
            if (totalLength <= 0)
                return null;
            double[][] resampled = new double[divisions + 1][];
            int j = 1;
            for (int i = 0; i <= divisions; i++)
            {
                // For 4 divisions of length 10 the targets are 0, 2.5, 5, 7.5 and 10.
                double param = totalLength * i / divisions;
                // Targets increase, so the segment index j only moves forward.
                while (j < polyline.Count - 1 && lengths[j] < param)
                    ++j;
                double segmentLength = lengths[j] - lengths[j - 1];
                // The clamp keeps rounding in the last target from overshooting the end;
                // zero-length segments take their start point.
                double t = 0 < segmentLength ? System.Math.Max(0, System.Math.Min(1, (param - lengths[j - 1]) / segmentLength)) : 0;
                double[] c0 = polyline[j - 1];
                double[] c1 = polyline[j];
                resampled[i] = new double[] { c0[0] + t * (c1[0] - c0[0]), c0[1] + t * (c1[1] - c0[1]), c0[2] + t * (c1[2] - c0[2]) };
            }
            return resampled;
        }

        // Orders the boundary edges of a face into a closed loop by walking through the connected vertex ids. Returns the edge ids and the corresponding loop vertex ids. Returns false if the boundary is not a single closed loop of simple edges.
        private static bool GetBoundaryLoop(VisualizationData vis, int[] faceEdgeIds,
          Dictionary<int, int[]> edgeIdVertexIds, out int[] loopEdgeIds, out int[] loopVertexIds)
        {
            loopEdgeIds = null;
            loopVertexIds = null;
            Dictionary<int, List<int>> vertexNodeIdEdgeIds = new Dictionary<int, List<int>>();
            foreach (int edgeId in faceEdgeIds)
            {
                if (!edgeIdVertexIds.TryGetValue(edgeId, out int[] vertexNodeIds))
                {
                    vertexNodeIds = vis.GetVertexNodeIdsForEdgeId(edgeId);
                    edgeIdVertexIds.Add(edgeId, vertexNodeIds);
                }
                // An edge without exactly two distinct end vertices, such as a closed edge,
                // rejects the face.
                if (vertexNodeIds.Length != 2 || vertexNodeIds[0] == vertexNodeIds[1])
                    return false;
                foreach (int vertexNodeId in vertexNodeIds)
                {
                    if (!vertexNodeIdEdgeIds.TryGetValue(vertexNodeId, out List<int> nodeEdgeIds))
                    {
                        nodeEdgeIds = new List<int>();
                        vertexNodeIdEdgeIds.Add(vertexNodeId, nodeEdgeIds);
                    }
                    nodeEdgeIds.Add(edgeId);
                }
            }
            // Every vertex must join exactly two edges, or the boundary cannot be a simple loop.
            if (vertexNodeIdEdgeIds.Values.Any(edgeIds => edgeIds.Count != 2))
                return false;
            List<int> edgeIds1 = new List<int>();
            List<int> vertexIds1 = new List<int>();
            int currEdgeId = faceEdgeIds[0];
            int currVertexNodeId = edgeIdVertexIds[currEdgeId][0];
            do
            {
                vertexIds1.Add(currVertexNodeId);
                edgeIds1.Add(currEdgeId);
                int[] vertexNodeIds = edgeIdVertexIds[currEdgeId];
                currVertexNodeId = vertexNodeIds[0] == currVertexNodeId ? vertexNodeIds[1] : vertexNodeIds[0];
                List<int> candidateEdgeIds = vertexNodeIdEdgeIds[currVertexNodeId];
                currEdgeId = candidateEdgeIds[0] == currEdgeId ? candidateEdgeIds[1] : candidateEdgeIds[0];
            } while (currEdgeId != faceEdgeIds[0] && edgeIds1.Count <= faceEdgeIds.Length);
            // Fewer walked edges than face edges means the boundary has more than one loop.
            if (edgeIds1.Count != faceEdgeIds.Length)
                return false;
            loopEdgeIds = edgeIds1.ToArray();
            loopVertexIds = vertexIds1.ToArray();
            return true;
        }

        // Returns the tangent vector of the edge at the given vertex pointing away from the vertex
        private static double[] GetEdgeTangent(FeMesh mesh, VisualizationData vis, int edgeId, int vertexNodeId)
        {
            double[] vertexCoor = mesh.Nodes[vertexNodeId].Coor;
            // The tangent is the chord of the first edge cell touching the vertex, not a curve
            // derivative.
            foreach (int cellId in vis.EdgeCellIdsByEdge[edgeId])
            {
                int[] cellNodeIds = vis.EdgeCells[cellId];
                double[] otherCoor = null;
                if (cellNodeIds[0] == vertexNodeId)
                    otherCoor = mesh.Nodes[cellNodeIds[cellNodeIds.Length - 1]].Coor;
                else if (cellNodeIds[cellNodeIds.Length - 1] == vertexNodeId)
                    otherCoor = mesh.Nodes[cellNodeIds[0]].Coor;
                if (otherCoor != null)
                    return new double[] { otherCoor[0] - vertexCoor[0], otherCoor[1] - vertexCoor[1],
                        otherCoor[2] - vertexCoor[2] };
            }
            // No touching cell gives a zero vector, which GetAngleDeg turns into NaN.
            return new double[3];
        }

        private static double GetAngleDeg(double[] a, double[] b)
        {
            double aLen = System.Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
            double bLen = System.Math.Sqrt(b[0] * b[0] + b[1] * b[1] + b[2] * b[2]);
            if (aLen == 0 || bLen == 0)
                return double.NaN;
            double cos = (a[0] * b[0] + a[1] * b[1] + a[2] * b[2]) / (aLen * bLen);
            // The cosine is clamped to [-1, 1] so rounding cannot make Acos return NaN.
            return System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, cos))) * 180.0 / System.Math.PI;
        }
    }
}
