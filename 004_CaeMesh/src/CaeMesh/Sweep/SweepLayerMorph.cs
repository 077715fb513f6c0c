/*
 * Positions the interior nodes of every layer after the source layer by carrying the source
 * layer's interior along. For each layer, FitAffine fits a linear map about the boundary centroids
 * from the source boundary positions to that layer's boundary positions. The boundary nodes'
 * misfit under that map becomes a fixed displacement, which SolveHarmonic spreads over the free
 * nodes. Each interior node then lands at its mapped source position plus the solved displacement.
 * Boundary nodes and the source layer are only read.
 */
using System;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Re-points the interior nodes of the sweep mesh onto a new extrusion ray.
    /// </summary>
    public static class SweepLayerMorph
    {
        /// <summary>
        /// Places the interior nodes of every layer above the source layer: a least squares
        /// affine map of the source layer's boundary nodes onto the layer's boundary nodes, plus
        /// a harmonic correction of the remaining boundary mismatch spread over the interior
        /// through the <paramref name="laplacian"/>.
        /// </summary>
        public static void MorphLayers(SweepMeshData data, SweepLaplacian laplacian, int maxIterations,
            double tolerance)
        {
            int numNodes = data.NumNodes;
            double[] coords = data.Coords;
            bool[] isBoundaryNode = data.IsBoundaryNode;
            int[] interiorNodes = data.InteriorNodes;

            double[,] transform = new double[3, 3];
            double[] sourceCenter = new double[3];
            double[] layerCenter = new double[3];
            // Indexed by source node and allocated once, so from the second layer on the free
            // entries hold the previous layer's solution and SolveHarmonic starts from it.
            double[] displacement = new double[3 * numNodes];

            // Layer 0 is the source and is left as it is.
            for (int layer = 1; layer < data.NumLayers; layer++)
            {
                // Must run before the loop below, which reads the transform and both centroids
                // this call fills.
                FitAffine(data, layer, transform, sourceCenter, layerCenter);

                for (int i = 0; i < numNodes; i++)
                {
                    if (!isBoundaryNode[i])
                    {
                        continue;
                    }
                    // The source position is read at 3i of Coords, the layer's position at 3 ×
                    // data.Index(layer, i).
                    int p = 3 * i;
                    int q = 3 * data.Index(layer, i);
                    double dx = coords[p] - sourceCenter[0];
                    double dy = coords[p + 1] - sourceCenter[1];
                    double dz = coords[p + 2] - sourceCenter[2];
                    // Boundary misfit is the actual layer position minus the affine image of the
                    // source position; if every misfit is zero, the harmonic solve gives zero
                    // interior displacement too.
                    displacement[p] = coords[q] - (transform[0, 0] * dx + transform[0, 1] * dy +
                        transform[0, 2] * dz + layerCenter[0]);
                    displacement[p + 1] = coords[q + 1] - (transform[1, 0] * dx + transform[1, 1] * dy +
                        transform[1, 2] * dz + layerCenter[1]);
                    displacement[p + 2] = coords[q + 2] - (transform[2, 0] * dx + transform[2, 1] * dy +
                        transform[2, 2] * dz + layerCenter[2]);
                }
                // Overwrites only the free entries of displacement; the iteration count is not
                // used.
                laplacian.SolveHarmonic(displacement, isBoundaryNode, maxIterations, tolerance);

                // Only nodes listed in data.InteriorNodes are written in this layer.
                for (int k = 0; k < interiorNodes.Length; k++)
                {
                    int node = interiorNodes[k];
                    int p = 3 * node;
                    int q = 3 * data.Index(layer, node);
                    double dx = coords[p] - sourceCenter[0];
                    double dy = coords[p + 1] - sourceCenter[1];
                    double dz = coords[p + 2] - sourceCenter[2];
                    // Same affine image as the boundary step plus the correction. A rigid shift of
                    // all boundary nodes by (0, 0, h) gives C = S, hence an identity transform and
                    // zero misfit, so each interior node also moves by (0, 0, h).
                    coords[q] = transform[0, 0] * dx + transform[0, 1] * dy + transform[0, 2] * dz +
                        layerCenter[0] + displacement[p];
                    coords[q + 1] = transform[1, 0] * dx + transform[1, 1] * dy + transform[1, 2] * dz +
                        layerCenter[1] + displacement[p + 1];
                    coords[q + 2] = transform[2, 0] * dx + transform[2, 1] * dy + transform[2, 2] * dz +
                        layerCenter[2] + displacement[p + 2];
                }
            }
        }

        /// <summary>
        /// Least squares linear transform, about the boundary nodes' centroids, taking the
        /// positions of the source layer's boundary nodes to those in <paramref name="layer"/>,
        /// regularized by a small ridge. Falls back to the identity when the fit is singular.
        /// </summary>
        private static void FitAffine(SweepMeshData data, int layer, double[,] transform,
            double[] sourceCenter, double[] layerCenter)
        {
            int numNodes = data.NumNodes;
            double[] coords = data.Coords;
            bool[] isBoundaryNode = data.IsBoundaryNode;

            // Centroids are means over the boundary nodes only, so at least one boundary node is
            // needed.
            int count = 0;
            sourceCenter[0] = 0.0;
            sourceCenter[1] = 0.0;
            sourceCenter[2] = 0.0;
            layerCenter[0] = 0.0;
            layerCenter[1] = 0.0;
            layerCenter[2] = 0.0;
            for (int i = 0; i < numNodes; i++)
            {
                if (!isBoundaryNode[i])
                {
                    continue;
                }
                int p = 3 * i;
                int q = 3 * data.Index(layer, i);
                sourceCenter[0] += coords[p];
                sourceCenter[1] += coords[p + 1];
                sourceCenter[2] += coords[p + 2];
                layerCenter[0] += coords[q];
                layerCenter[1] += coords[q + 1];
                layerCenter[2] += coords[q + 2];
                count++;
            }
            for (int i = 0; i < 3; i++)
            {
                sourceCenter[i] /= count;
                layerCenter[i] /= count;
            }

            // S = Σ s sᵀ over centered source positions and C = Σ t sᵀ with the matching centered
            // layer positions; the transform C S⁻¹ minimizes Σ |t - T s|².
            double[,] sourceCovariance = new double[3, 3];
            double[,] cross = new double[3, 3];
            double[] source = new double[3];
            double[] target = new double[3];
            for (int i = 0; i < numNodes; i++)
            {
                if (!isBoundaryNode[i])
                {
                    continue;
                }
                int p = 3 * i;
                int q = 3 * data.Index(layer, i);
                source[0] = coords[p] - sourceCenter[0];
                source[1] = coords[p + 1] - sourceCenter[1];
                source[2] = coords[p + 2] - sourceCenter[2];
                target[0] = coords[q] - layerCenter[0];
                target[1] = coords[q + 1] - layerCenter[1];
                target[2] = coords[q + 2] - layerCenter[2];
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        sourceCovariance[a, b] += source[a] * source[b];
                        cross[a, b] += target[a] * source[b];
                    }
                }
            }

            // The ridge is 1e-6 of S's trace and goes onto the diagonals of both S and C, which
            // pulls the result toward the identity. For a flat source layer with normal n, S n = 0
            // and C n = 0, so T n = (C + rI) n / r = n.
            double ridge = 1.0e-06 * (sourceCovariance[0, 0] + sourceCovariance[1, 1] +
                sourceCovariance[2, 2]);
            // A zero trace means every boundary node sits at its centroid; a tiny positive ridge
            // still leaves S invertible.
            if (ridge <= 0.0)
            {
                ridge = 1.0e-30;
            }
            for (int i = 0; i < 3; i++)
            {
                sourceCovariance[i, i] += ridge;
                cross[i, i] += ridge;
            }

            double[,] sourceInverse = new double[3, 3];
            if (!Invert3x3(sourceCovariance, sourceInverse))
            {
                // A singular fit uses the identity, so interior nodes then follow only the
                // centroid shift plus the harmonic correction.
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++)
                    {
                        transform[a, b] = (a == b) ? 1.0 : 0.0;
                    }
                }
                return;
            }
            for (int a = 0; a < 3; a++)
            {
                for (int b = 0; b < 3; b++)
                {
                    // transform = C × S⁻¹: row a of C against column b of the inverse.
                    transform[a, b] = cross[a, 0] * sourceInverse[0, b] + cross[a, 1] * sourceInverse[1, b] +
                        cross[a, 2] * sourceInverse[2, b];
                }
            }
        }

        /// <summary>Writes the inverse of <paramref name="m"/> to <paramref name="inverse"/>.</summary>
        /// <returns>False when the matrix is singular.</returns>
        private static bool Invert3x3(double[,] m, double[,] inverse)
        {
            // Cofactors of the first row; their dot product with that row is the determinant.
            double c00 = m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1];
            double c01 = m[1, 2] * m[2, 0] - m[1, 0] * m[2, 2];
            double c02 = m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0];
            double determinant = m[0, 0] * c00 + m[0, 1] * c01 + m[0, 2] * c02;
            double largest = 0.0;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    largest = Math.Max(largest, Math.Abs(m[i, j]));
                }
            }
            // The singularity test is relative to the largest entry cubed, so it does not depend
            // on the coordinates' scale; an all-zero matrix counts as singular.
            if (largest <= 0.0 || Math.Abs(determinant) < 1.0e-12 * largest * largest * largest)
            {
                return false;
            }
            double factor = 1.0 / determinant;
            // The inverse is the transposed cofactor matrix over the determinant: inverse[j, i] =
            // cofactor(i, j) / determinant.
            inverse[0, 0] = c00 * factor;
            inverse[1, 0] = c01 * factor;
            inverse[2, 0] = c02 * factor;
            inverse[0, 1] = (m[0, 2] * m[2, 1] - m[0, 1] * m[2, 2]) * factor;
            inverse[1, 1] = (m[0, 0] * m[2, 2] - m[0, 2] * m[2, 0]) * factor;
            inverse[2, 1] = (m[0, 1] * m[2, 0] - m[0, 0] * m[2, 1]) * factor;
            inverse[0, 2] = (m[0, 1] * m[1, 2] - m[0, 2] * m[1, 1]) * factor;
            inverse[1, 2] = (m[0, 2] * m[1, 0] - m[0, 0] * m[1, 2]) * factor;
            inverse[2, 2] = (m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) * factor;
            return true;
        }
    }
}
