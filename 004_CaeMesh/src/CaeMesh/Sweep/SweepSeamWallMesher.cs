/*
 * Builds a structured quadrilateral mesh by hand on a Gmsh surface that wraps around between two
 * closed edges joined by a single seam edge. Mesh gathers the existing nodes of the seam and of
 * both closed edges, adding evenly spaced seam points when the seam has only its two end nodes. It
 * maps all these nodes to surface parameters and places interior rows of nodes by interpolating
 * between the two rings in ring order. It then clears the surface mesh and adds the new nodes and
 * one quadrilateral per grid cell, ordered to match the orientation of the surface's previous
 * elements. The edges must therefore already be meshed, and the surface's old elements are read
 * before they are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using GmshCommon;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Fills a wall of a revolved sector that meets a seam of the revolved solid.
    /// 
    /// The seam is crossed by the proscribed node filling, which needs quadrilateral walls all along,
    /// and the mesh of a seam of a revolved solid is then kept structured by hand, also the surfaces
    /// meeting it between the two.
    /// </summary>
    public static class SweepSeamWallMesher
    {
        /// <summary>
        /// Whether the wall sits on a seam of a revolved sector.
        /// </summary>
        public static bool IsSeamWall(SweepWall wall)
        {
            // Needs exactly one seam edge, one source edge and one target edge, with the source
            // and target each bounded by a single vertex, that is, closed loops.
            return wall.DirectionEdgeIds.Length == 1 &&
                   wall.SourceEdgeIds.Length == 1 &&
                   wall.TargetEdgeIds.Length == 1 &&
                   IsClosedEdge(wall.SourceEdgeIds[0]) && IsClosedEdge(wall.TargetEdgeIds[0]);
        }

        /// <summary>
        /// the points that divide a seam into the given number of equal elements
        /// </summary>
        static List<double[]> GetSeamLevels(int seamId, double[] start, int numOfElements)
        {
            double[] parametricMin, parametricMax, coor;
            Gmsh.Model.GetParametrizationBounds(1, seamId, out parametricMin, out parametricMax);

            // The seam is sampled at 201 evenly spaced parameters, so arc length is measured on a
            // polyline rather than assumed proportional to the parameter.
            const int samples = 200;
            double[] t = new double[samples + 1];
            for (int i = 0; i <= samples; i++)
                t[i] = parametricMin[0] + (parametricMax[0] - parametricMin[0]) * i / samples;
            Gmsh.Model.GetValue(1, seamId, t, out coor);
            double[][] sample = Enumerable.Range(0, samples + 1).Select((i) =>
                new double[] { coor[3 * i], coor[3 * i + 1], coor[3 * i + 2] }).ToArray();

            // The samples are turned to run from the end nearer the start point, so the levels
            // come out in order from that end.
            if (Distance(sample.Last(), start) < Distance(sample.First(), start))
                Array.Reverse(sample);

            // dist[i] is the polyline length up to sample i, and dist[samples] is the length of
            // the whole seam.
            double[] dist = new double[samples + 1];
            for (int i = 1; i <= samples; i++)
                dist[i] = dist[i - 1] + Distance(sample[i - 1], sample[i]);

            List<double[]> levels = new List<double[]>();
            // k only moves forward because the target lengths grow with j, so one pass over the
            // samples serves all levels.
            int k = 1;
            // Only the numOfElements − 1 interior points are produced; for example, 4 elements on
            // a seam of length 10 give points at lengths 2.5, 5 and 7.5.
            for (int j = 1; j < numOfElements; j++)
            {
                double d = dist[samples] * j / numOfElements;
                while (k < samples && dist[k] < d)
                    k++;
                // Linear position inside the sample segment, guarded against a zero-length
                // segment; with dist[k-1] = 2.4 and dist[k] = 2.6, a target of 2.5 gives f = 0.5.
                double f = dist[k] > dist[k - 1] ? (d - dist[k - 1]) / (dist[k] - dist[k - 1]) : 0;
                double[] linear = new double[3];
                for (int m = 0; m < 3; m++)
                    linear[m] = sample[k - 1][m] + (sample[k][m] - sample[k - 1][m]) * f;

                // The interpolated point lies on a chord, so it is projected onto the seam; if
                // Gmsh returns no point, the chord point is kept.
                Gmsh.Model.GetClosestPoint(1, seamId, linear, out double[] onSeam, out _);
                levels.Add(onSeam.Length >= 3 ? onSeam : linear);
            }
            return levels;
        }

        /// <summary>
        /// Fills the wall with structured quadrilateral elements.
        /// </summary>
        /// <remarks>
        /// The elements are quadrilaterals over a transfinite grid on the wall,
        /// spaced along both the seam and the two edges.
        /// </remarks>
        public static void Mesh(SweepWall wall, int seamNumOfElements)
        {
            int surface = wall.SurfaceId;
            int seam = wall.DirectionEdgeIds[0];
            // A closed edge has one vertex, so First takes it; a0 and b0 are the two ends between
            // which the seam nodes are gathered.
            int a0 = GetVertexIds(wall.SourceEdgeIds[0]).First();
            int b0 = GetVertexIds(wall.TargetEdgeIds[0]).First();

            //---------
            // The nodes along the seam - when the seam carries none between its two ends,
            // it is divided into the given number of elements.

            GmshThreeBlockMesher.GetSideNodes(surface, a0, b0, new int[] { seam },
                                              out List<IntPtr> levelTags, out List<double[]> levelXyz);
            int numOfNewLevels = 0;
            // Two nodes means the seam carries only its ends. The new points are inserted between
            // them with IntPtr.Zero tags until real tags are assigned below.
            if (levelTags.Count == 2 && seamNumOfElements > 1)
            {
                List<double[]> levels = GetSeamLevels(seam, levelXyz[0], seamNumOfElements);
                for (int m = 0; m < levels.Count; m++)
                {
                    levelTags.Insert(1 + m, IntPtr.Zero);
                    levelXyz.Insert(1 + m, levels[m]);
                }
                numOfNewLevels = levels.Count;
            }

            GetRingNodes(wall.SourceEdgeIds[0], a0, out List<IntPtr> arcTags, out List<double[]> arcXyz);
            GetRingNodes(wall.TargetEdgeIds[0], b0, out List<IntPtr> endTags, out List<double[]> endXyz);
            // Each interior row takes one node per ring node, so both rings need the same count.
            // That count also serves as the number of elements around the ring, since the cells
            // wrap from the last node back to the first.
            if (arcTags.Count != endTags.Count)
                throw new CaeException("The source and the target edges of Surface " + surface +
                                       " carry " + arcTags.Count + " and " + endTags.Count +
                                       " elements, which a structured wall around its seam cannot join.");
            // Fewer than three ring nodes cannot close a ring of quadrilaterals.
            if (arcTags.Count < 3)
                throw new CaeException("The source edge of Surface " + surface + " carries fewer than three elements.");

            double[][] arc = GetParametricCoordinates(surface, arcXyz);
            double[][] end = GetParametricCoordinates(surface, endXyz);
            double[][] level = GetParametricCoordinates(surface, levelXyz);
            Gmsh.Model.GetParametrizationBounds(2, surface, out double[] range0, out double[] range1);

            // The parameter that varies more along the source ring is taken as the wrapping
            // direction, with its full parametric range as the period; r is the other direction,
            // which is interpolated directly.
            int s = GetSpread(arc, 0) >= GetSpread(arc, 1) ? 0 : 1; // the direction the wall wraps about
            int r = 1 - s;
            double period = range1[s] - range0[s];

            int arcNumOfElements = arcTags.Count;
            // w and v hold each ring node's offset from that ring's first node, wrapped into [0,
            // period); for example, with period 2π, a node at 0.1 after a start at 6.2 gets about
            // 0.18.
            double[] w = GetUnwrapped(arc, s, period);
            double[] v = GetUnwrapped(end, s, period);
            // Sorting the offsets puts each ring's nodes in order around it with the start node
            // first, so index i on the two rings gives matching positions.
            int[] arcOfw = GetRingOrder(w);
            int[] arcOfv = GetRingOrder(v);

            // numOfLevels is the number of seam elements, and dist is the cumulative straight-line
            // length through the seam nodes, used as the interpolation fraction of each row.
            int numOfLevels = levelXyz.Count - 1;
            double[] dist = new double[numOfLevels + 1];
            for (int m = 1; m <= numOfLevels; m++)
                dist[m] = dist[m - 1] + Distance(levelXyz[m - 1], levelXyz[m]);

            //---------
            // The nodes on the parametric coordinates,
            // set at the parameters themselves so the mesh keeps the seam side on the seam.

            Gmsh.Model.Mesh.GetMaxNodeTag(out IntPtr tag0);
            // New node tags continue from the model's highest tag, so they do not collide with
            // existing nodes.
            long nextTag = tag0.ToInt64();
            IntPtr[][] node = new IntPtr[numOfLevels + 1][];
            List<IntPtr> newTags = new List<IntPtr>();
            List<double> newXyz = new List<double>();
            List<double> newParam = new List<double>();

            // The added seam points get their tags first, so levelTags[m] is real before row m
            // uses it as its first node.
            for (int m = 1; m <= numOfNewLevels; m++)
            {
                levelTags[m] = new IntPtr(++nextTag);
                newTags.Add(levelTags[m]);
                newXyz.AddRange(levelXyz[m]);
                newParam.AddRange(level[m]);
            }

            // The end rows reuse the existing ring nodes in ring order; only the interior rows
            // create nodes.
            node[0] = arcOfw.Select((a) => arcTags[a]).ToArray();
            node[numOfLevels] = arcOfv.Select((b) => endTags[b]).ToArray();
            for (int m = 1; m < numOfLevels; m++)
            {
                // The fraction of seam length covered so far, for example 0.25 at the first of
                // four equal levels.
                double f = dist[m] / dist[numOfLevels];
                node[m] = new IntPtr[arcNumOfElements];
                node[m][0] = levelTags[m];
                for (int i = 1; i < arcNumOfElements; i++)
                {
                    int da = arcOfw[i];
                    int dz = arcOfv[i];
                    // The offset is interpolated between the matching nodes of the two rings and
                    // added to the seam node's wrapping parameter, so every row starts at the
                    // seam. The sum is wrapped back into the surface's range.
                    double dist_ = w[da] + (v[dz] - w[da]) * f;
                    double[] param = new double[2];
                    param[s] = Wrap(level[m][s] + dist_, range0[s], period);
                    // The other parameter runs straight from the source ring to the target ring.
                    param[r] = arc[da][r] + (end[dz][r] - arc[da][r]) * f;

                    // Evaluating the surface at the parameters keeps each node on it, with the
                    // same parameters stored alongside.
                    Gmsh.Model.GetValue(2, surface, param, out double[] point);
                    node[m][i] = new IntPtr(++nextTag);
                    newTags.Add(node[m][i]);
                    newXyz.AddRange(point);
                    newParam.AddRange(param);
                }
            }

            // Maps every tag in the grid to its coordinates; it is used only to measure the
            // orientation of the first element.
            Dictionary<IntPtr, double[]> coorOfTag = new Dictionary<IntPtr, double[]>();
            for (int k = 0; k < levelTags.Count; k++)
                coorOfTag[levelTags[k]] = levelXyz[k];
            for (int i = 0; i < arcNumOfElements; i++)
            {
                coorOfTag[arcTags[i]] = arcXyz[i];
                coorOfTag[endTags[i]] = endXyz[i];
            }
            for (int k = 0; k < newTags.Count; k++)
                coorOfTag[newTags[k]] = new double[] { newXyz[3 * k], newXyz[(3 * k) + 1], newXyz[(3 * k) + 2] };

            // Four corners per cell. The index (i + 1) % arcNumOfElements closes each row back
            // onto its seam node, so L levels and N ring nodes give L·N quadrilaterals.
            IntPtr[] element = new IntPtr[4 * numOfLevels * arcNumOfElements];
            int e = 0;
            for (int m = 0; m < numOfLevels; m++)
                for (int i = 0; i < arcNumOfElements; i++)
                {
                    element[e++] = node[m][i];
                    element[e++] = node[m][(i + 1) % arcNumOfElements];
                    element[e++] = node[m + 1][(i + 1) % arcNumOfElements];
                    element[e++] = node[m + 1][i];
                }

            // Read before Clear, while the surface still holds its previous elements; without any
            // triangle or quadrilateral the turn defaults to +1.
            int gmshTurn = GetGmshTurn(surface);
            double[] coor = new double[12];
            for (int i = 0; i < 4; i++)
                Array.Copy(coorOfTag[element[i]], 0, coor, 3 * i, 3);
            // Only the first element is measured, since all cells are built the same way. If its
            // turn disagrees with Gmsh's, swapping corners 1 and 3 reverses every quadrilateral.
            if (GetTurn(surface, coor, 4) != gmshTurn)
                for (int f = 0; f < numOfLevels * arcNumOfElements; f++)
                {
                    IntPtr swapped = element[4 * f + 1];
                    element[4 * f + 1] = element[4 * f + 3];
                    element[4 * f + 3] = swapped;
                }

            //---------

            Gmsh.Model.Mesh.Clear(new Tuple<int, int>[] { new Tuple<int, int>(2, surface) });
            // Only the created nodes are added to the surface. The ring and seam nodes stay on
            // their edges and are referred to by tag.
            Gmsh.Model.Mesh.AddNodes(2, surface, newTags.ToArray(), newXyz.ToArray(), newParam.ToArray());

            Gmsh.Model.Mesh.GetMaxElementTag(out IntPtr tag1);
            long nextElementTag = tag1.ToInt64();
            IntPtr[] elementTag = new IntPtr[numOfLevels * arcNumOfElements];
            for (int f = 0; f < elementTag.Length; f++)
                elementTag[f] = new IntPtr(++nextElementTag);

            // Element type 3 is Gmsh's four-node quadrilateral.
            Gmsh.Model.Mesh.AddElements(2, surface, new int[] { 3 },
                                        new IntPtr[][] { elementTag }, new IntPtr[][] { element });
        }

        static bool IsClosedEdge(int edgeId)
        {
            // An edge whose ends meet reports a single distinct vertex.
            return GetVertexIds(edgeId).Length == 1;
        }

        static int[] GetVertexIds(int edgeId)
        {
            Gmsh.Model.GetAdjacencies(1, edgeId, out _, out int[] vertices);
            return vertices.Distinct().ToArray();
        }

        /// <summary>
        /// the nodes of an edge, starting at one of the vertices it is bound by
        /// </summary>
        static void GetRingNodes(int edgeId, int vertexId, out List<IntPtr> tags,
                                 out List<double[]> xyz)
        {
            // The ring starts with the vertex node, followed by the curve nodes in the order
            // GetCurveNodes returns them; the vertex is not repeated at the end.
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] vertexTags, out double[] vertexXyz,
                                     0, vertexId, false, false);
            tags = new List<IntPtr> { vertexTags[0] };
            xyz = new List<double[]> { new double[] { vertexXyz[0], vertexXyz[1], vertexXyz[2] } };

            SweepQuadWildInput.GetCurveNodes(edgeId, out IntPtr[] nodeTags, out double[] nodeXyz);
            for (int i = 0; i < nodeTags.Length; i++)
            {
                tags.Add(nodeTags[i]);
                xyz.Add(new double[] { nodeXyz[3 * i], nodeXyz[(3 * i) + 1], nodeXyz[(3 * i) + 2] });
            }
        }

        static double[][] GetParametricCoordinates(int surfaceId, List<double[]> xyz)
        {
            Gmsh.Model.GetParametrization(2, surfaceId, xyz.SelectMany((point) => point).ToArray(),
                                          out double[] uv);
            // Fails when Gmsh does not return two parameters for every point.
            if (uv.Length != 2 * xyz.Count)
                throw new CaeException("The nodes on the edges of Surface " + surfaceId +
                                       " could not be placed on it.");
            return Enumerable.Range(0, xyz.Count).Select((i) => new double[] { uv[2 * i], uv[(2 * i) + 1] }).ToArray();
        }

        /// <summary>
        /// the extent of the given parameter along a ring
        /// </summary>
        static double GetSpread(double[][] uv, int k)
        {
            return uv.Max((point) => point[k]) - uv.Min((point) => point[k]);
        }

        /// <summary>
        /// the parameter of each point from the given one, advancing the shortest way along the wrapping,
        /// as the points go around a ring
        /// </summary>
        static double[] GetUnwrapped(double[][] uv, int p, double period)
        {
            double start = uv[0][p];
            // The first point is 0 by definition, and every other point is a wrapped offset in [0,
            // period).
            return uv.Select((point, k) => k == 0 ? 0 : Wrap(point[p] - start, 0, period)).ToArray();
        }

        /// <summary>
        /// the order the points follow around the wrapping, starting at the given one
        /// </summary>
        static int[] GetRingOrder(double[] w)
        {
            // Index 0 stays first even when another offset is also 0.
            return new int[] { 0 }.Concat(Enumerable.Range(1, w.Length - 1).OrderBy((i) => w[i])).ToArray();
        }

        /// <summary>
        /// the value, moved by a whole number of periods, which falls between the start
        /// and the start plus the period
        /// </summary>
        static double Wrap(double value, double start, double period)
        {
            // In C#, % keeps the sign of the dividend, so a negative remainder is moved up by one
            // period; for example, value −1 with start 0 and period 6 gives 5.
            double wrapped = (value - start) % period;
            if (wrapped < 0)
                wrapped += period;
            return start + wrapped;
        }

        static double Distance(double[] p, double[] q)
        {
            return Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) +
                             (p[1] - q[1]) * (p[1] - q[1]) +
                             (p[2] - q[2]) * (p[2] - q[2]));
        }

        /// <summary>
        /// the way Gmsh numbers a surface - counterclockwise about the normal wherever +1,
        /// the same way a positive Newell turn means
        /// </summary>
        static int GetGmshTurn(int surfaceId)
        {
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] tags, out double[] xyz, 2, surfaceId, true, false);
            Dictionary<IntPtr, int> index = new Dictionary<IntPtr, int>();
            for (int i = 0; i < tags.Length; i++)
                index[tags[i]] = i;

            Gmsh.Model.Mesh.GetElements(out int[] elementTypes, out _, out IntPtr[][] elementNodeTags,
                                        2, surfaceId);
            for (int t = 0; t < elementTypes.Length; t++)
            {
                // Type 2 is a triangle and type 3 a quadrilateral. Other types are skipped, and
                // the first usable element block decides the turn.
                int n = elementTypes[t] == 2 ? 3 : elementTypes[t] == 3 ? 4 : 0;
                if (n == 0 || elementNodeTags[t].Length < n)
                    continue;
                double[] corner = new double[3 * n];
                for (int i = 0; i < n; i++)
                    Array.Copy(xyz, 3 * index[elementNodeTags[t][i]], corner, 3 * i, 3);
                return GetTurn(surfaceId, corner, n);
            }
            return 1;
        }

        static int GetTurn(int surfaceId, double[] polygon, int numOfNodes)
        {
            // Sums Newell's cross products about the centroid to get the polygon's normal, then
            // compares it with the surface normal at the first corner. It returns +1 when the dot
            // product is at least 0, and −1 otherwise, including when the product is NaN.
            double[] centroid = new double[3];
            for (int i = 0; i < numOfNodes; i++)
                for (int k = 0; k < 3; k++)
                    centroid[k] += polygon[3 * i + k] / numOfNodes;

            double[] newell = new double[3];
            for (int i = 0; i < numOfNodes; i++)
            {
                int j = (i + 1) % numOfNodes;
                double[] di = { polygon[3 * i] - centroid[0],
                                polygon[3 * i + 1] - centroid[1],
                                polygon[3 * i + 2] - centroid[2] };
                double[] dj = { polygon[3 * j] - centroid[0],
                                polygon[3 * j + 1] - centroid[1],
                                polygon[3 * j + 2] - centroid[2] };
                newell[0] += di[1] * dj[2] - di[2] * dj[1];
                newell[1] += di[2] * dj[0] - di[0] * dj[2];
                newell[2] += di[0] * dj[1] - di[1] * dj[0];
            }

            Gmsh.Model.GetParametrization(2, surfaceId, polygon.Take(3).ToArray(), out double[] uv);
            Gmsh.Model.GetNormal(surfaceId, uv, out double[] normal);
            return !(newell[0] * normal[0] + newell[1] * normal[1] + newell[2] * normal[2] >= 0) ? -1 : +1;
        }
    }
}
