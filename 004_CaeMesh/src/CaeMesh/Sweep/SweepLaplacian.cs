/*
 * Builds a weighted graph Laplacian from the source layer's element connectivity, stored in
 * compressed rows, and solves Dirichlet problems on it. Create first records every node pair that
 * shares an element. It then adds each triangle's or quad's local stiffness, computed in the
 * element's own plane, into the pair weights. Finally it clips negative weights and sets each
 * diagonal to its row sum. SolveHarmonic takes x, y, z values interleaved per node, keeps boundary
 * entries fixed and runs a Jacobi-preconditioned conjugate gradient over the free entries through
 * Multiply and ApplyJacobi, both of which zero every boundary row. Nothing after Create writes to
 * the matrix arrays, so one instance can serve many solves.
 */
using System;
using System.Collections.Generic;
using GmshCommon;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Graph Laplacian of the sweep mesh's source element connectivity, weighted by the membrane
    /// stiffness of the elements, solved harmonically with the values of the boundary nodes fixed.
    /// </summary>
    public class SweepLaplacian
    {
        /// <summary>
        /// Number of source nodes; rows and columns are indexed by source node number.
        /// </summary>
        private readonly int _numNodes;
        /// <summary>
        /// Row offsets: the neighbors of node i are _columns[_rowStart[i]] up to but not including
        /// _columns[_rowStart[i + 1]]; the length is _numNodes + 1.
        /// </summary>
        private readonly int[] _rowStart;
        /// <summary>
        /// Neighbor node of each stored entry, in no particular order within a row; every pair is
        /// stored in both of its rows.
        /// </summary>
        private readonly int[] _columns;

        /// <summary>
        /// Non-negative stiffness of each stored edge. Two nodes that share more than one element
        /// accumulate the stiffness of each of them.
        /// </summary>
        private readonly double[] _weights;

        /// <summary>
        /// Row sum of the clipped weights of each node, counting neighbors that are boundary nodes,
        /// or 1 when that sum is zero.
        /// </summary>
        private readonly double[] _diagonal;

        /// <summary>Parametric coordinates of the reference quad's corners.</summary>
        private static readonly double[] _xiCorner =
            new double[] { -1.0, 1.0, 1.0, -1.0 };

        /// <summary>
        /// Together with _xiCorner, lists the reference corners counterclockwise from (-1, -1); a
        /// quad's local corner a is taken at position a of these arrays.
        /// </summary>
        private static readonly double[] _etaCorner =
            new double[] { -1.0, -1.0, 1.0, 1.0 };

        public int NumNodes
        {
            get
            {
                return _numNodes;
            }
        }

        private SweepLaplacian(int numNodes, int[] rowStart, int[] columns, double[] weights,
            double[] diagonal)
        {
            _numNodes = numNodes;
            _rowStart = rowStart;
            _columns = columns;
            _weights = weights;
            _diagonal = diagonal;
        }

        /// <summary>
        /// Sizes the matrix by data.NumNodes, so every index in data.SourceElements must be below
        /// it; each index also addresses three entries of data.Coords at 3 × index.
        /// </summary>
        public static SweepLaplacian Create(SweepMeshData data)
        {
            int numNodes = data.NumNodes;
            int[][] elements = data.SourceElements;

            //
            // 1. edge list
            //
            HashSet<int>[] neighbors = new HashSet<int>[numNodes];
            for (int i = 0; i < numNodes; i++)
            {
                neighbors[i] = new HashSet<int>();
            }
            // Every ordered pair of distinct nodes of an element becomes a neighbor pair, so a
            // quad also links its diagonal corners; the sets merge pairs that several elements
            // share.
            for (int e = 0; e < elements.Length; e++)
            {
                int[] element = elements[e];
                for (int a = 0; a < element.Length; a++)
                {
                    for (int b = 0; b < element.Length; b++)
                    {
                        if (a != b)
                        {
                            neighbors[element[a]].Add(element[b]);
                        }
                    }
                }
            }
            // Prefix sum of row sizes: rows with 2, 3 and 2 neighbors give rowStart 0, 2, 5, 7.
            int[] rowStart = new int[numNodes + 1];
            for (int i = 0; i < numNodes; i++)
            {
                rowStart[i + 1] = rowStart[i] + neighbors[i].Count;
            }
            int[] columns = new int[rowStart[numNodes]];
            for (int i = 0; i < numNodes; i++)
            {
                // Rows keep whatever order the set yields; AddWeight scans a row linearly, so
                // nothing depends on that order.
                neighbors[i].CopyTo(columns, rowStart[i]);
            }

            // Weights start at zero; a pair seen only in elements skipped below keeps weight zero.
            double[] weights = new double[columns.Length];

            //
            // 2. Assemble the membrane stiffness of each source element on its own plane,
            //    with E = 1, nu = 0, t = 1
            //
            double[] localX = new double[4];
            double[] localY = new double[4];
            double[,] stiffness = new double[4, 4];
            for (int e = 0; e < elements.Length; e++)
            {
                int[] element = elements[e];
                // Only triangles and quads contribute stiffness; nodes of other elements stay
                // neighbors with zero weight.
                if (element.Length != 3 && element.Length != 4)
                {
                    continue;
                }
                // Elements with a zero normal or a zero-length first side add nothing.
                if (!ProjectToElementPlane(data, element, localX, localY))
                {
                    continue;
                }
                if (element.Length == 3)
                {
                    TriangleStiffness(localX, localY, stiffness);
                }
                else if (element.Length == 4)
                {
                    QuadrilateralStiffness(localX, localY, stiffness);
                }
                else
                {
                    continue;
                }
                for (int a = 0; a < element.Length; a++)
                {
                    for (int b = 0; b < element.Length; b++)
                    {
                        if (a != b)
                        {
                            // A pair's weight is its negated off-diagonal stiffness, summed over
                            // elements. For the right triangle (0,0), (1,0), (0,1), the
                            // right-angle corner gets weight 0.5 to each other corner and the two
                            // acute corners get 0 to each other. A unit square quad gives 1/6
                            // along its sides and 1/3 across its diagonals.
                            AddWeight(rowStart, columns, weights, element[a], element[b], -stiffness[a, b]);
                        }
                    }
                }
            }

            //
            // A node without any stiffness gets a unit diagonal so that the solve is still defined
            //
            double[] diagonal = new double[numNodes];
            for (int i = 0; i < numNodes; i++)
            {
                double sum = 0.0;
                for (int k = rowStart[i]; k < rowStart[i + 1]; k++)
                {
                    // An obtuse triangle angle gives positive off-diagonal stiffness and so a
                    // negative share here; clipping happens only after all elements are summed, so
                    // a neighbor element's positive share can cancel it first.
                    if (weights[k] < 0.0)
                    {
                        // Dropping negative weights keeps the Laplacian an M-matrix
                        weights[k] = 0.0;
                    }
                    sum += weights[k];
                }
                // With a positive sum, each row of the matrix adds up to zero. A node with no
                // positive weight gets 1, so its equation holds only its own value with no
                // coupling.
                diagonal[i] = (sum > 0.0) ? sum : 1.0;
            }

            return new SweepLaplacian(numNodes, rowStart, columns, weights, diagonal);
        }

        /// <summary>
        /// Finds the entry by a linear scan of the row; when the column is absent, nothing is
        /// added.
        /// </summary>
        private static void AddWeight(int[] rowStart, int[] columns, double[] weights, int row, int column,
            double value)
        {
            for (int k = rowStart[row]; k < rowStart[row + 1]; k++)
            {
                if (columns[k] == column)
                {
                    weights[k] += value;
                    return;
                }
            }
        }

        /// <summary>
        /// Expresses a (possibly three-dimensional) source element's corner coordinates in the
        /// plane through its first corner, normal to the sum of the element's edge cross products,
        /// with the first edge as the local x axis.
        /// </summary>
        /// <returns>False when the element is degenerate.</returns>
        private static bool ProjectToElementPlane(SweepMeshData data, int[] element, double[] localX,
            double[] localY)
        {
            int count = element.Length;
            double[] coords = data.Coords;

            //
            // 1. normal: sum of the cross products of the sides
            //
            double nx = 0.0;
            double ny = 0.0;
            double nz = 0.0;
            for (int i = 0; i < count; i++)
            {
                int a = 3 * element[i];
                int b = 3 * element[(i + 1) % count];
                // Newell's method: over the closed polygon these sums give twice the vector area,
                // so a slightly warped quad still gets a normal, while collinear corners give
                // length zero.
                nx += (coords[a + 1] - coords[b + 1]) * (coords[a + 2] + coords[b + 2]);
                ny += (coords[a + 2] - coords[b + 2]) * (coords[a] + coords[b]);
                nz += (coords[a] - coords[b]) * (coords[a + 1] + coords[b + 1]);
            }
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (length < 1.0e-30)
            {
                return false;
            }
            nx /= length;
            ny /= length;
            nz /= length;

            //
            // 2. axes
            //
            int first = 3 * element[0];
            int second = 3 * element[1];
            double ax = coords[second] - coords[first];
            double ay = coords[second + 1] - coords[first + 1];
            double az = coords[second + 2] - coords[first + 2];
            double xLength = Math.Sqrt(ax * ax + ay * ay + az * az);
            if (xLength < 1.0e-30)
            {
                return false;
            }
            ax /= xLength;
            ay /= xLength;
            az /= xLength;
            // Local y axis is normal × x axis, so corners counterclockwise about the Newell normal
            // keep a positive signed area in the local frame.
            double ox = ny * az - nz * ay;
            double oy = nz * ax - nx * az;
            double oz = nx * ay - ny * ax;

            //
            // 3. coordinates
            //
            for (int i = 0; i < count; i++)
            {
                int a = 3 * element[i];
                double dx = coords[a] - coords[first];
                double dy = coords[a + 1] - coords[first + 1];
                double dz = coords[a + 2] - coords[first + 2];
                // Dot products of the offset from the first corner, so corner 0 lands at (0, 0)
                // and corner 1 at (first side length, 0).
                localX[i] = dx * ax + dy * ay + dz * az;
                localY[i] = dx * ox + dy * oy + dz * oz;
            }
            return true;
        }

        /// <summary>Stiffness of a linear triangular membrane with E = 1, nu = 0, t = 1.</summary>
        private static void TriangleStiffness(double[] x, double[] y, double[,] ke)
        {
            // Shape function a of the linear triangle has gradient (b[a], c[a]) / determinant.
            double[] b = new double[3];
            double[] c = new double[3];
            b[0] = y[1] - y[2];
            b[1] = y[2] - y[0];
            b[2] = y[0] - y[1];
            c[0] = x[2] - x[1];
            c[1] = x[0] - x[2];
            c[2] = x[1] - x[0];
            // x · b is twice the signed area: 1 for the triangle (0,0), (1,0), (0,1).
            double determinant = x[0] * b[0] + x[1] * b[1] + x[2] * b[2];
            Array.Clear(ke, 0, ke.Length);
            // A degenerate triangle leaves ke all zero, so it adds no weight.
            if (Math.Abs(determinant) < 1.0e-30)
            {
                return;
            }
            // Area times the product of two gradients is (b b + c c) / (2 |determinant|); the
            // absolute value makes clockwise corners give the same matrix.
            double factor = 1.0 / (2.0 * Math.Abs(determinant));
            for (int a = 0; a < 3; a++)
            {
                for (int b1 = 0; b1 < 3; b1++)
                {
                    ke[a, b1] = factor * (b[a] * b[b1] + c[a] * c[b1]);
                }
            }
        }

        /// <summary>Stiffness of a bilinear quadrilateral membrane with E = 1, nu = 0, t = 1.</summary>
        private static void QuadrilateralStiffness(double[] x, double[] y, double[,] ke)
        {
            //
            // 2x2 Gauss quadrature of B^T B
            //
            double gp = 1.0 / Math.Sqrt(3.0);
            // Gauss points at ±1/√3 in the same corner order; each has unit weight, so only
            // |determinant| scales its share.
            double[] pointXi = new double[] { -gp, gp, gp, -gp };
            double[] pointEta = new double[] { -gp, -gp, gp, gp };
            double[] dxi = new double[4];
            double[] deta = new double[4];
            double[] dx = new double[4];
            double[] dy = new double[4];
            Array.Clear(ke, 0, ke.Length);

            for (int p = 0; p < 4; p++)
            {
                double xi = pointXi[p];
                double eta = pointEta[p];
                for (int i = 0; i < 4; i++)
                {
                    // Derivatives of the bilinear shape functions N_i = (1 + xi_i xi)(1 + eta_i
                    // eta) / 4 at this Gauss point.
                    dxi[i] = 0.25 * _xiCorner[i] * (1.0 + _etaCorner[i] * eta);
                    deta[i] = 0.25 * _etaCorner[i] * (1.0 + _xiCorner[i] * xi);
                }

                //
                // Jacobian
                //
                double jxi = 0.0;
                double jyi = 0.0;
                double je = 0.0;
                double jy = 0.0;
                for (int i = 0; i < 4; i++)
                {
                    jxi += dxi[i] * x[i];
                    jyi += dxi[i] * y[i];
                    je += deta[i] * x[i];
                    jy += deta[i] * y[i];
                }
                // jxi, jyi are dx/dxi, dy/dxi and je, jy are dx/deta, dy/deta; the determinant is
                // positive when the local corners run counterclockwise.
                double determinant = jxi * jy - jyi * je;
                if (Math.Abs(determinant) < 1.0e-30)
                {
                    // A Gauss point with a singular Jacobian is left out, and the remaining points
                    // still add their share.
                    continue;
                }

                for (int i = 0; i < 4; i++)
                {
                    // Chain rule through the inverse Jacobian gives each shape function's gradient
                    // in local x and y.
                    dx[i] = (jy * dxi[i] - jyi * deta[i]) / determinant;
                    dy[i] = (-je * dxi[i] + jxi * deta[i]) / determinant;
                }
                double weight = Math.Abs(determinant);
                for (int a = 0; a < 4; a++)
                {
                    for (int b = 0; b < 4; b++)
                    {
                        ke[a, b] += weight * (dx[a] * dx[b] + dy[a] * dy[b]);
                    }
                }
            }
        }

        /// <summary>
        /// Jacobi-preconditioned conjugate gradient solve of the Laplace equation, independently
        /// in the three components of the field, with the values of the boundary nodes fixed.
        /// Writes the solution of the free nodes back to <paramref name="values"/>.
        /// </summary>
        /// <returns>Number of iterations used.</returns>
        public int SolveHarmonic(double[] values, bool[] isBoundaryNode, int maxIterations,
            double tolerance)
        {
            // values and isBoundaryNode are indexed by source node, with x, y, z of node i at 3i,
            // 3i+1, 3i+2. Boundary entries of values are read but never written.
            int numNodes = _numNodes;

            //
            // The boundary entries of the solve vectors stay zero
            //
            double[] x = new double[3 * numNodes];
            double[] residual = new double[3 * numNodes];
            double[] z = new double[3 * numNodes];
            double[] p = new double[3 * numNodes];
            double[] q = new double[3 * numNodes];

            // Free entries of values are the starting guess, so a caller can start from an earlier
            // solution.
            for (int i = 0; i < numNodes; i++)
            {
                if (!isBoundaryNode[i])
                {
                    x[3 * i] = values[3 * i];
                    x[3 * i + 1] = values[3 * i + 1];
                    x[3 * i + 2] = values[3 * i + 2];
                }
            }

            //
            // residual = -(boundary part of A * values)
            //
            for (int i = 0; i < numNodes; i++)
            {
                // Right-hand side: moving the known boundary columns to the right gives +weight ×
                // boundary value, because the matrix holds -weight off the diagonal.
                if (isBoundaryNode[i])
                {
                    continue;
                }
                double bx = 0.0;
                double by = 0.0;
                double bz = 0.0;
                for (int k = _rowStart[i]; k < _rowStart[i + 1]; k++)
                {
                    int column = _columns[k];
                    if (isBoundaryNode[column])
                    {
                        bx += _weights[k] * values[3 * column];
                        by += _weights[k] * values[3 * column + 1];
                        bz += _weights[k] * values[3 * column + 2];
                    }
                }
                residual[3 * i] = bx;
                residual[3 * i + 1] = by;
                residual[3 * i + 2] = bz;
            }

            // A near-zero right-hand side means a zero solution, so the free entries are cleared
            // and no iteration runs; this also covers the case of no free nodes.
            double referenceNorm = Math.Sqrt(Dot(residual, residual));
            if (referenceNorm < 1.0e-300)
            {
                //
                // Zero boundary values give a zero solution
                //
                for (int i = 0; i < numNodes; i++)
                {
                    if (!isBoundaryNode[i])
                    {
                        values[3 * i] = 0.0;
                        values[3 * i + 1] = 0.0;
                        values[3 * i + 2] = 0.0;
                    }
                }
                return 0;
            }

            //
            // residual = right-hand side - free part of A * x
            //
            Multiply(x, q, isBoundaryNode);
            for (int i = 0; i < residual.Length; i++)
            {
                residual[i] -= q[i];
            }
            // z = r / diagonal becomes the first search direction, and rho = r · z.
            ApplyJacobi(residual, z, isBoundaryNode);
            Array.Copy(z, p, p.Length);
            double rho = Dot(residual, z);

            int iteration = 0;
            // Converged when |r| <= tolerance × |b|; for example, tolerance 1e-8 with |b| = 2
            // stops once |r| <= 2e-8.
            double target = tolerance * referenceNorm;
            for (; iteration < maxIterations; iteration++)
            {
                if (Math.Sqrt(Dot(residual, residual)) <= target)
                {
                    break;
                }
                Multiply(p, q, isBoundaryNode);
                double pq = Dot(p, q);
                // A vanishing p · Ap ends the iteration with the current iterate instead of
                // dividing by it.
                if (Math.Abs(pq) < 1.0e-300)
                {
                    break;
                }
                // Dot sums over all three components, so alpha and beta are shared by x, y and z
                // rather than computed per component.
                double alpha = rho / pq;
                for (int i = 0; i < x.Length; i++)
                {
                    x[i] += alpha * p[i];
                    residual[i] -= alpha * q[i];
                }
                ApplyJacobi(residual, z, isBoundaryNode);
                double rhoNew = Dot(residual, z);
                double beta = rhoNew / rho;
                rho = rhoNew;
                for (int i = 0; i < p.Length; i++)
                {
                    p[i] = z[i] + beta * p[i];
                }
            }

            // Only free entries are copied back, including the last iterate when maxIterations ran
            // out.
            for (int i = 0; i < numNodes; i++)
            {
                if (!isBoundaryNode[i])
                {
                    values[3 * i] = x[3 * i];
                    values[3 * i + 1] = x[3 * i + 1];
                    values[3 * i + 2] = x[3 * i + 2];
                }
            }
            // Completed steps; 0 also when the starting guess already met the tolerance, and
            // maxIterations when it never did.
            return iteration;
        }

        /// <summary>
        /// <paramref name="result"/> = Laplacian of <paramref name="v"/>, restricted to the free
        /// nodes of all three components: boundary rows are zero.
        /// </summary>
        private void Multiply(double[] v, double[] result, bool[] isBoundaryNode)
        {
            // result = diagonal × v minus the weighted free neighbors. Boundary columns are left
            // out because their values sit in the right-hand side, while _diagonal still counts
            // their weights.
            for (int i = 0; i < _numNodes; i++)
            {
                if (isBoundaryNode[i])
                {
                    result[3 * i] = 0.0;
                    result[3 * i + 1] = 0.0;
                    result[3 * i + 2] = 0.0;
                    continue;
                }
                double ax = _diagonal[i] * v[3 * i];
                double ay = _diagonal[i] * v[3 * i + 1];
                double az = _diagonal[i] * v[3 * i + 2];
                for (int k = _rowStart[i]; k < _rowStart[i + 1]; k++)
                {
                    int column = _columns[k];
                    if (!isBoundaryNode[column])
                    {
                        ax -= _weights[k] * v[3 * column];
                        ay -= _weights[k] * v[3 * column + 1];
                        az -= _weights[k] * v[3 * column + 2];
                    }
                }
                result[3 * i] = ax;
                result[3 * i + 1] = ay;
                result[3 * i + 2] = az;
            }
        }

        /// <summary>
        /// Diagonal preconditioner on free rows. Boundary rows are zero, so p and x never change
        /// their boundary entries.
        /// </summary>
        private void ApplyJacobi(double[] v, double[] result, bool[] isBoundaryNode)
        {
            for (int i = 0; i < _numNodes; i++)
            {
                if (isBoundaryNode[i])
                {
                    result[3 * i] = 0.0;
                    result[3 * i + 1] = 0.0;
                    result[3 * i + 2] = 0.0;
                    continue;
                }
                double d = _diagonal[i];
                result[3 * i] = v[3 * i] / d;
                result[3 * i + 1] = v[3 * i + 1] / d;
                result[3 * i + 2] = v[3 * i + 2] / d;
            }
        }

        /// <summary>
        /// Sums products over a's length; b must be at least as long.
        /// </summary>
        private static double Dot(double[] a, double[] b)
        {
            double result = 0.0;
            for (int i = 0; i < a.Length; i++)
            {
                result += a[i] * b[i];
            }
            return result;
        }
    }
}
