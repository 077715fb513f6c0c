/*
 * Finds where a point lies relative to the surface cells of the first mesh and reproduces that
 * position on a second mesh that uses the same node ids. TryMapPoint splits each visualization
 * cell into triangles through GetTriangles, asks GetClosestPointWeights for the closest point and
 * its barycentric weights on each one, and keeps the nearest triangle. It then applies those
 * weights to the same node ids in the second mesh's nodes and adds the point's offset from the
 * first surface. The static index tables are read-only and shared by all calls.
 */
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// Maps positions from a first surface mesh to the corresponding parametric positions
    /// on matching surfaces of a second mesh.
    /// </summary>
    public static class SurfacePointMapper
    {

        #region Fields (static)

        /// <summary>
        /// Each table lists triangles as consecutive triples of local node indices into a cell's
        /// node id array.
        /// </summary>
        private static readonly int[] _triangle = new[] { 0, 1, 2 };

        /// <summary>
        /// Splits the four-node cell along the 0-2 diagonal into triangles (0,1,2) and (0,2,3).
        /// </summary>
        private static readonly int[] _quadrilateral = new[] { 0, 1, 2, 0, 2, 3 };

        /// <summary>
        /// Splits the six-node cell into four triangles; the last one, (3,4,5), uses only the
        /// indices after the first three.
        /// </summary>
        private static readonly int[] _parabolicTriangle =
        {
            0, 3, 5, 3, 1, 4, 5, 4, 2, 3, 4, 5
        };

        /// <summary>
        /// Splits the eight-node cell into six triangles; the last two, (4,5,7) and (5,6,7), use
        /// only indices 4 to 7.
        /// </summary>
        private static readonly int[] _parabolicQuadrilateral =
        {
            0, 4, 7, 4, 1, 5, 5, 2, 6,
            6, 3, 7, 4, 5, 7, 5, 6, 7
        };
        #endregion

        #region Methods (static)

        /// <summary>
        /// Maps a point on the first mesh to the corresponding point on the second mesh.
        /// </summary>
        /// <param name="point">Point on the first mesh.</param>
        /// <param name="parts">Parts belonging to the first mesh.</param>
        /// <param name="fromNodes">Nodes of the first mesh keyed by node id.</param>
        /// <param name="toNodes">Nodes of the second mesh keyed by node id.</param>
        /// <param name="mappedPoint">Mapped point.</param>
        /// <returns>True if the point was mapped successfully.</returns>
        public static bool TryMapPoint(
            double[] point,
            IEnumerable<BasePart> parts,
            Dictionary<int, FeNode> fromNodes,
            Dictionary<int, FeNode> toNodes,
            out double[] mappedPoint)
        {
            // Every false return leaves mappedPoint null.
            mappedPoint = null;

            if (point == null || parts == null || fromNodes == null || toNodes == null)
            {
                return false;
            }

            // Scratch buffer that GetClosestPointWeights overwrites for each triangle, so the best
            // weights are cloned at the moment they win.
            double[] weights = new double[3];
            double[] bestWeights = null;
            int[] bestNodeIds = null;
            // Because the comparison below is strict, the first triangle found at the smallest
            // distance is kept on ties.
            double bestDistanceSquared = double.MaxValue;

            foreach (BasePart part in parts)
            {
                if (part == null || part.Visualization == null || part.Visualization.Cells == null)
                {
                    continue;
                }

                for (int i = 0; i < part.Visualization.Cells.Length; i++)
                {
                    int[] nodeIds = part.Visualization.Cells[i];
                    // Cells with fewer than three node ids cannot form a triangle. This check also
                    // keeps GetTriangles from producing an empty or negative-length fan.
                    if (nodeIds == null || nodeIds.Length < 3)
                    {
                        continue;
                    }

                    int[] triangles = GetTriangles(nodeIds.Length);
                    for (int j = 0; j < triangles.Length; j += 3)
                    {
                        // A triangle is skipped if any of its nodes is missing from fromNodes.
                        if (!fromNodes.TryGetValue(nodeIds[triangles[j]], out FeNode a) ||
                            !fromNodes.TryGetValue(nodeIds[triangles[j + 1]], out FeNode b) ||
                            !fromNodes.TryGetValue(nodeIds[triangles[j + 2]], out FeNode c))
                        {
                            continue;
                        }

                        double distanceSquared = GetClosestPointWeights(point, a, b, c, weights);
                        if (distanceSquared < bestDistanceSquared)
                        {
                            bestDistanceSquared = distanceSquared;
                            // Node ids rather than local indices are stored, because they are
                            // looked up again in toNodes and fromNodes.
                            bestNodeIds = new[] { a.Id, b.Id, c.Id };
                            bestWeights = (double[])weights.Clone();
                        }
                    }
                }
            }

            if (bestNodeIds == null)
            {
                return false;
            }

            mappedPoint = new double[3];
            for (int i = 0; i < 3; i++)
            {
                // If the second mesh lacks any of the three ids, mapping fails, even though a
                // first-mesh triangle was found.
                if (!toNodes.TryGetValue(bestNodeIds[i], out FeNode mappedNode))
                {
                    mappedPoint = null;
                    return false;
                }
                mappedPoint[0] += bestWeights[i] * mappedNode.X;
                mappedPoint[1] += bestWeights[i] * mappedNode.Y;
                mappedPoint[2] += bestWeights[i] * mappedNode.Z;
            }

            // Rebuilds the closest point on the first mesh from the best weights. Point minus this
            // value is the distance the point lies off the surface.
            double[] interpolatedFromPoint = new double[3];
            for (int i = 0; i < 3; i++)
            {
                FeNode interpolatedFromNode = fromNodes[bestNodeIds[i]];
                interpolatedFromPoint[0] += bestWeights[i] * interpolatedFromNode.X;
                interpolatedFromPoint[1] += bestWeights[i] * interpolatedFromNode.Y;
                interpolatedFromPoint[2] += bestWeights[i] * interpolatedFromNode.Z;
            }

            // The offset of the point from the closest point on the first mesh is
            // transferred as well.
            mappedPoint[0] += point[0] - interpolatedFromPoint[0];
            mappedPoint[1] += point[1] - interpolatedFromPoint[1];
            mappedPoint[2] += point[2] - interpolatedFromPoint[2];
            return true;
        }

        /// <summary>
        /// Maps a linear or second-order GMSH surface element to triangles with identical
        /// parametric winding.
        /// </summary>
        /// <param name="numOfNodes">Number of nodes in the part element.</param>
        /// <returns>Triangle node indices.</returns>
        private static int[] GetTriangles(int numOfNodes)
        {
            if (numOfNodes == 3)
            {
                return _triangle;
            }

            if (numOfNodes == 4)
            {
                return _quadrilateral;
            }

            if (numOfNodes == 6)
            {
                return _parabolicTriangle;
            }

            if (numOfNodes == 8)
            {
                return _parabolicQuadrilateral;
            }

            // Any other node count becomes a fan around node 0. For five nodes this gives (0,1,2),
            // (0,2,3) and (0,3,4).
            int[] triangles = new int[3 * (numOfNodes - 2)];
            for (int i = 0; i < numOfNodes - 2; i++)
            {
                triangles[3 * i] = 0;
                triangles[3 * i + 1] = i + 1;
                triangles[3 * i + 2] = i + 2;
            }

            return triangles;
        }

        /// <summary>
        /// Finds the closest point on a triangle and its normalized barycentric weights.
        /// </summary>
        /// <param name="p">Point.</param>
        /// <param name="a">First triangle node.</param>
        /// <param name="b">Second triangle node.</param>
        /// <param name="c">Third triangle node.</param>
        /// <param name="weights">Barycentric weights.</param>
        /// <returns>Squared distance between the point and the triangle.</returns>
        private static double GetClosestPointWeights(
            double[] p,
            FeNode a,
            FeNode b,
            FeNode c,
            double[] weights)
        {
            // Edge vectors from a, and p relative to a. The tests below find the vertex region,
            // edge region or interior that contains p's projection.
            double abx = b.X - a.X;
            double aby = b.Y - a.Y;
            double abz = b.Z - a.Z;
            double acx = c.X - a.X;
            double acy = c.Y - a.Y;
            double acz = c.Z - a.Z;
            double ax = p[0] - a.X;
            double ay = p[1] - a.Y;
            double az = p[2] - a.Z;

            double d1 = abx * ax + aby * ay + abz * az;
            double d2 = acx * ax + acy * ay + acz * az;
            // p lies behind a along both edges, so a is closest.
            if (d1 <= 0.0 && d2 <= 0.0)
            {
                return SetWeights(p, a, b, c, 1.0, 0.0, 0.0, weights);
            }

            double bx = p[0] - b.X;
            double by = p[1] - b.Y;
            double bz = p[2] - b.Z;
            double d3 = abx * bx + aby * by + abz * bz;
            double d4 = acx * bx + acy * by + acz * bz;
            // p lies beyond b along ab and no further along ac than along ab, so b is closest.
            if (d3 >= 0.0 && d4 <= d3)
            {
                return SetWeights(p, a, b, c, 0.0, 1.0, 0.0, weights);
            }

            double d1d4MinusD3d2 = d1 * d4 - d3 * d2;
            // The projection falls on edge ab; v is the fraction of the way from a to b.
            if (d1d4MinusD3d2 <= 0.0 && d1 >= 0.0 && d3 <= 0.0)
            {
                double v = d1 / (d1 - d3);
                return SetWeights(p, a, b, c, 1.0 - v, v, 0.0, weights);
            }

            double cx = p[0] - c.X;
            double cy = p[1] - c.Y;
            double cz = p[2] - c.Z;
            double d5 = abx * cx + aby * cy + abz * cz;
            double d6 = acx * cx + acy * cy + acz * cz;
            // The mirror of the test for b, applied to vertex c.
            if (d6 >= 0.0 && d5 <= d6)
            {
                return SetWeights(p, a, b, c, 0.0, 0.0, 1.0, weights);
            }

            double d5d2MinusD1d6 = d5 * d2 - d1 * d6;
            // The projection falls on edge ac; w is the fraction of the way from a to c.
            if (d5d2MinusD1d6 <= 0.0 && d2 >= 0.0 && d6 <= 0.0)
            {
                double w = d2 / (d2 - d6);
                return SetWeights(p, a, b, c, 1.0 - w, 0.0, w, weights);
            }

            double d3d6MinusD5d4 = d3 * d6 - d5 * d4;
            // The projection falls on edge bc; w is the fraction of the way from b to c.
            if (d3d6MinusD5d4 <= 0.0 && d4 - d3 >= 0.0 && d5 - d6 >= 0.0)
            {
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return SetWeights(p, a, b, c, 0.0, 1.0 - w, w, weights);
            }

            double denominator = d3d6MinusD5d4 + d5d2MinusD1d6 + d1d4MinusD3d2;
            // A degenerate triangle, for example one with coincident or collinear nodes, gives a
            // zero denominator and falls back to node a.
            if (denominator == 0.0)
            {
                return SetWeights(p, a, b, c, 1.0, 0.0, 0.0, weights);
            }

            // Interior case. For a=(0,0,0), b=(1,0,0), c=(0,1,0) and p=(0.25,0.25,1), the three
            // terms are 0.5, 0.25 and 0.25, so v2=w2=0.25 and wa=0.5. The closest point is
            // (0.25,0.25,0), at squared distance 1.
            double v2 = d5d2MinusD1d6 / denominator;
            double w2 = d1d4MinusD3d2 / denominator;
            return SetWeights(p, a, b, c, 1.0 - v2 - w2, v2, w2, weights);
        }
        private static double SetWeights(
            double[] p,
            FeNode a,
            FeNode b,
            FeNode c,
            double wa,
            double wb,
            double wc,
            double[] weights)
        {
            // Writes into the caller's buffer and returns the squared distance from p to the
            // weighted point, which is the quantity TryMapPoint compares.
            weights[0] = wa;
            weights[1] = wb;
            weights[2] = wc;

            double x = wa * a.X + wb * b.X + wc * c.X - p[0];
            double y = wa * a.Y + wb * b.Y + wc * c.Y - p[1];
            double z = wa * a.Z + wb * b.Z + wc * c.Z - p[2];
            return x * x + y * y + z * z;
        }
        #endregion
    }
}
