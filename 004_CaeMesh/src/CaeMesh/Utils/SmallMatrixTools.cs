/*
 * Two independent routines for small dense matrices held as arrays of rows. Both work on copies,
 * cloning every row, so the caller's arrays are left unchanged. SymmetricEigen applies Jacobi
 * rotations sweep by sweep until the off-diagonal part is negligible, then sorts the diagonal.
 * Solve runs Gaussian elimination with row pivoting and back substitution.
 */
using System;

namespace CaeMesh
{
    /// <summary>
    /// Dense linear algebra of small matrices given as arrays of rows.
    /// </summary>
    public static class SmallMatrixTools
    {
        /// <summary>
        /// Sweep limit of SymmetricEigen; past it the result is still filled in.
        /// </summary>
        private const int _maxSweeps = 100;

        /// <summary>
        /// Eigenvalues and eigenvectors of a symmetric matrix by the cyclic Jacobi method. The eigenvalues
        /// are sorted from the largest to the smallest; eigenVectors[i] is the unit eigenvector of
        /// eigenValues[i]. Returns false if the iteration does not converge.
        /// </summary>
        public static bool SymmetricEigen(double[][] matrix, out double[] eigenValues, out double[][] eigenVectors)
        {
            // n comes from the row count, and every row is taken to hold n values. v starts as the
            // identity and collects every rotation, so its columns end up as the eigenvectors.
            int n = matrix.Length;
            double[][] a = new double[n][];
            double[][] v = new double[n][];
            for (int i = 0; i < n; i++)
            {
                a[i] = (double[])matrix[i].Clone();
                v[i] = new double[n];
                v[i][i] = 1;
            }
            //
            bool converged = false;
            for (int sweep = 0; sweep < _maxSweeps && !converged; sweep++)
            {
                double offDiagonal = 0;
                double diagonal = 0;
                for (int i = 0; i < n; i++)
                {
                    diagonal += a[i][i] * a[i][i];
                    for (int j = i + 1; j < n; j++) offDiagonal += a[i][j] * a[i][j];
                }
                // The test is relative: off-diagonal squares against diagonal squares. Math.Max
                // keeps a zero matrix from dividing nothing; it then compares 0 with 0 and
                // converges at once.
                if (offDiagonal <= 1e-30 * Math.Max(diagonal, 1e-300))
                {
                    converged = true;
                    break;
                }
                //
                for (int p = 0; p < n - 1; p++)
                {
                    for (int q = p + 1; q < n; q++)
                    {
                        // An entry that is already zero needs no rotation and would divide by zero
                        // in theta.
                        if (a[p][q] == 0) continue;
                        // Rotation that zeroes a[p][q]
                        double theta = (a[q][q] - a[p][p]) / (2 * a[p][q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        // Math.Sign(0) is 0, so equal diagonal entries need t = 1 set here. For
                        // example, [[1, 2], [2, 1]] gives c = s = 1/√2 and diagonal -1 and 3.
                        if (theta == 0) t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1);
                        double s = t * c;
                        // The column update multiplies A by the rotation, the row update then
                        // applies its transpose, and the last loop adds the rotation to v.
                        for (int k = 0; k < n; k++)
                        {
                            double akp = a[k][p];
                            double akq = a[k][q];
                            a[k][p] = c * akp - s * akq;
                            a[k][q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double apk = a[p][k];
                            double aqk = a[q][k];
                            a[p][k] = c * apk - s * aqk;
                            a[q][k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < n; k++)
                        {
                            double vkp = v[k][p];
                            double vkq = v[k][q];
                            v[k][p] = c * vkp - s * vkq;
                            v[k][q] = s * vkp + c * vkq;
                        }
                    }
                }
            }
            //
            int[] order = new int[n];
            for (int i = 0; i < n; i++) order[i] = i;
            // The comparison is reversed, so larger diagonal entries come first; [[1, 2], [2, 1]]
            // yields eigenvalues 3 and -1.
            Array.Sort(order, (i, j) => a[j][j].CompareTo(a[i][i]));
            eigenValues = new double[n];
            eigenVectors = new double[n][];
            for (int i = 0; i < n; i++)
            {
                eigenValues[i] = a[order[i]][order[i]];
                eigenVectors[i] = new double[n];
                // Column order[i] of v is copied into a row, so eigenVectors[i] pairs with
                // eigenValues[i].
                for (int k = 0; k < n; k++) eigenVectors[i][k] = v[k][order[i]];
            }
            if (!converged)
            {
                // the last sweep may still have reached the tolerance
                double offDiagonal = 0;
                double diagonal = 0;
                for (int i = 0; i < n; i++)
                {
                    diagonal += a[i][i] * a[i][i];
                    for (int j = i + 1; j < n; j++) offDiagonal += a[i][j] * a[i][j];
                }
                // This test uses 1e-20, while the loop uses 1e-30.
                converged = offDiagonal <= 1e-20 * Math.Max(diagonal, 1e-300);
            }
            return converged;
        }

        /// <summary>
        /// Solves the linear system matrix * solution = vector by Gaussian elimination with partial
        /// pivoting. Returns false if the matrix is singular.
        /// </summary>
        public static bool Solve(double[][] matrix, double[] vector, out double[] solution)
        {
            // The size comes from vector, and matrix is taken to be n by n.
            int n = vector.Length;
            double[][] a = new double[n][];
            double[] b = (double[])vector.Clone();
            // scale is the largest absolute entry. An all-zero matrix returns false with solution
            // null.
            double scale = 0;
            for (int i = 0; i < n; i++)
            {
                a[i] = (double[])matrix[i].Clone();
                for (int j = 0; j < n; j++) scale = Math.Max(scale, Math.Abs(a[i][j]));
            }
            solution = null;
            if (scale == 0) return false;
            //
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                {
                    if (Math.Abs(a[row][col]) > Math.Abs(a[pivot][col])) pivot = row;
                }
                // The singular test is relative to scale; for example, with scale 1000 a pivot of
                // magnitude 1e-11 or less returns false.
                if (Math.Abs(a[pivot][col]) <= 1e-14 * scale) return false;
                if (pivot != col)
                {
                    // Whole row references are swapped, together with the matching entries of b.
                    // For example, [[0, 1], [1, 0]] with b = [2, 3] swaps its rows and solves to
                    // [3, 2].
                    double[] tmpRow = a[pivot]; a[pivot] = a[col]; a[col] = tmpRow;
                    double tmp = b[pivot]; b[pivot] = b[col]; b[col] = tmp;
                }
                for (int row = col + 1; row < n; row++)
                {
                    double factor = a[row][col] / a[col][col];
                    if (factor == 0) continue;
                    // Starting at col is enough, because the entries left of it are already zero.
                    for (int k = col; k < n; k++) a[row][k] -= factor * a[col][k];
                    b[row] -= factor * b[col];
                }
            }
            //
            solution = new double[n];
            // Back substitution from the last row upwards; every diagonal entry has passed the
            // pivot test, so none is zero.
            for (int row = n - 1; row >= 0; row--)
            {
                double sum = b[row];
                for (int k = row + 1; k < n; k++) sum -= a[row][k] * solution[k];
                solution[row] = sum / a[row][row];
            }
            return true;
        }
    }
}
