using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;


namespace CaeMesh {
    /// <summary>
    /// Fill a three sided region with three transfinite blocks of quads around a shared center point.
    /// The sides may be discretized with a different number of elements.
    /// The center divides the region into three blocks. The three interior lines
    /// emanate from the center; the line meeting side k has 0.5 * (sd + se - sk) elements,
    /// sd and se being the other two sides.
    /// The blocks are then relaxed by a barycentric embedding followed by a descent
    /// of the condition number energy.
    /// </summary>
    public static class ThreeBlockMapping {
        private const int MaxNumOfSweeps = 20;
        private const int NumOfStepTrials = 6;
        private const double InitialStepFactor = 0.1;
        private const double MinImprovement = 1e-9;
        private const double SolverTolerance = 1e-13;

        // ---------------------------------------------------------------------
        /// <summary>
        /// Build a three blocks map of one basic face.
        /// </summary>
        /// <param name="sideUv">Parameter space coordinates of the nodes of each side,
        /// ordered from side corner 0 to side corner 1.</param>
        /// <param name="sideXyz">World space coordinates of the nodes of each side.</param>
        /// <param name="evaluate">Evaluation of the model surface for the lifted nodes.
        /// Takes an array of paired parameters and returns an array of triples of world space
        /// coordinates. Pass null to leave all nodes not on the edges without a lifting.</param>
        /// <returns>The meshed face.</returns>
        public static ThreeBlockGrid Map(double[][][] sideUv, double[][][] sideXyz,
                Func<double[], double[]> evaluate) {

            int[] s = new int[3];
            for (int k = 0; k < 3; k++) {
                s[k] = sideUv[k].Length - 1;
                if (sideXyz[k].Length != sideUv[k].Length) {
                    throw new CaeException("Side " + k.ToString() + " of the face has " + sideUv[k].Length.ToString() + " "
                        + "parameters and " + sideXyz[k].Length.ToString() + " coordinates of its nodes.");
                }
            }
            if (!TransfiniteSideTriple.AreCountsValid(s)) {
                throw new CaeException("The sides of the face carry " + String.Join(", ", s) + " elements, which three "
                    + "blocks of quads cannot fill.");
            }
            // The lines emanating from the center, one for each side
            int[] b = new int[3];
            for (int k = 0; k < 3; k++) {
                b[k] = TransfiniteSideTriple.GetInnerLineCount(s, k);
            }
            int numOfBoundaryPoints = s[0] + s[1] + s[2];
            int[] offsets = new int[] { 0, s[0], s[0] + s[1] };
            // Node i of the side k, measured from its first corner. The last node of a side
            // is the first node of the next side
            Func<int, int, int> sideNode = (k, i) => i == s[k] ? offsets[(k + 1) % 3] : offsets[k] + i;

            // Work in a frame in which the Euclidean length of a parameter step approximates
            // the length of the corresponding edge in world space.
            double[] metricFrame = GetMetricFrame(sideUv, sideXyz);
            // Nodes of the three sides first, then the center
            var points = new List<double[]>();
            for (int k = 0; k < 3; k++) {
                for (int i = 0; i < s[k]; i++) {
                    points.Add(ToFrame(metricFrame, sideUv[k][i]));
                }
            }
            int[] corner = new int[3];
            for (int k = 0; k < 3; k++) {
                // Side k is split at its node b[k+2]; the rest of it has b[k+1] elements, since
                // b[k+1] + b[k+2] = s[k]. For sides 4, 4, 2: b = 1, 1, 3 and corner[0] = node 3 of
                // side 0.
                corner[k] = sideNode(k, b[(k + 2) % 3]);
            }
            int center = points.Count;
            // The center starts at the centroid of the three split corners in the metric frame.
            // Its final position comes from the relaxation.
            points.Add(new double[2] { (points[corner[0]][0] + points[corner[1]][0] + points[corner[2]][0]) / 3,
                                       (points[corner[0]][1] + points[corner[1]][1] + points[corner[2]][1]) / 3 });
            // The midlines from the three corners to the center
            int[][] arNodAndMidlines = new int[3][];
            for (int k = 0; k < 3; k++) {
                int numOfSteps = b[k];
                arNodAndMidlines[k] = new int[numOfSteps + 1];
                arNodAndMidlines[k][0] = corner[k];
                arNodAndMidlines[k][numOfSteps] = center;
                double[] start = points[corner[k]];
                double[] end = points[center];
                for (int i = 1; i < numOfSteps; i++) {
                    double t = (double)i / numOfSteps;
                    arNodAndMidlines[k][i] = points.Count;
                    points.Add(new double[2] { start[0] + (end[0] - start[0]) * t,
                                               start[1] + (end[1] - start[1]) * t });
                }
            }

            var quads = new List<int[]>();
            for (int k = 0; k < 3; k++) {
                // The nodes of the sides of the blocks that lie on the sides of the face.
                int la = (k + 2) % 3;
                int ma = b[la];
                int mb = b[k];
                var ids = new int[ma + 1, mb + 1];
                for (int r = 0; r <= ma; r++) {
                    ids[r, 0] = sideNode(k, r);
                    ids[r, mb] = arNodAndMidlines[la][r];
                }
                for (int c = 0; c <= mb; c++) {
                    ids[0, c] = sideNode(la, s[la] - c);
                    ids[ma, c] = arNodAndMidlines[k][c];
                }
                // Only boundary ids of the block are read, so interior nodes can be created in any
                // order.
                for (int r = 1; r < ma; r++) {
                    for (int c = 1; c < mb; c++) {
                        ids[r, c] = points.Count;
                        points.Add(GetTransfinitePoint(points, ids, ma, mb, r, c));
                    }
                }
                for (int r = 0; r < ma; r++) {
                    for (int c = 0; c < mb; c++) {
                        // All quads follow the same r, c winding. The Jacobian checks compare this
                        // with the boundary orientation.
                        quads.Add(new int[] { ids[r, c], ids[r + 1, c], ids[r + 1, c + 1], ids[r, c + 1] });
                    }
                }
            }

            double[][] pointArray = points.ToArray();
            var neighbours = GetNeighbours(pointArray.Length, quads);
            SolveBarycentricEmbedding(pointArray, neighbours, numOfBoundaryPoints);
            // Barycentric relaxation preserves the orientation of the transfinite blocks,
            // but cannot prevent an inner point from wandering through a concave side or corner.
            // Condition number descent starts from those valid blocks. The feasibility barrier
            // keeps the signed Jacobian of every local cell away from zero.
            double orientation = GetSignedArea(pointArray, numOfBoundaryPoints) < 0 ? -1 : 1;
            LowerConditionEnergy(pointArray, neighbours, quads.ToArray(), numOfBoundaryPoints, orientation);
            int numOfInvalidQuads = 0;
            foreach (var quad in quads) {
                for (int c = 0; c < 4; c++) {
                    // A quad counts once, however many of its corners fail.
                    if (GetScaledJacobian(pointArray, quad, c, orientation) <= 0) {
                        numOfInvalidQuads++;
                        break;
                    }
                }
            }

            // Inner nodes are in point order: center, midline interiors, then block interiors.
            // Quad ids at or above numOfBoundaryPoints refer to this array shifted by
            // numOfBoundaryPoints.
            int numOfNodesNotOnEdges = pointArray.Length - numOfBoundaryPoints;
            var uvNotOnEdges = new double[numOfNodesNotOnEdges][];
            for (int k = 0; k < numOfNodesNotOnEdges; k++) {
                uvNotOnEdges[k] = FromFrame(metricFrame, pointArray[numOfBoundaryPoints + k]);
            }
            double[][] xyzNotOnEdges = null;
            if (evaluate != null) {
                // evaluate receives u, v pairs interleaved in inner node order and must return x,
                // y, z triples in the same order.
                double[] uvPairs = uvNotOnEdges.SelectMany(uv => uv).ToArray();
                double[] xyz = numOfNodesNotOnEdges > 0 ? evaluate(uvPairs) : new double[0];
                if (xyz == null || xyz.Length != 3 * numOfNodesNotOnEdges) {
                    throw new CaeException("The inner nodes of the face could not be placed on its surface.");
                }
                xyzNotOnEdges = new double[numOfNodesNotOnEdges][];
                for (int k = 0; k < numOfNodesNotOnEdges; k++) {
                    xyzNotOnEdges[k] = new double[3] { xyz[3 * k], xyz[3 * k + 1], xyz[3 * k + 2] };
                }
            }
            return new ThreeBlockGrid(s, uvNotOnEdges, xyzNotOnEdges, quads.ToArray(), numOfInvalidQuads);
        }

        // ---------------------------------------------------------------------
        private static double[] GetMetricFrame(double[][][] sideUv, double[][][] sideXyz) {
            // Least-squares fit of a constant metric A, B, C such that A du² + 2B du dv + C dv²
            // matches the squared world length of every side segment. Each row holds the normal
            // equations for one unknown; column 3 is the right-hand side.
            double[,] normalMatrix = new double[3, 4];
            for (int k = 0; k < 3; k++) {
                for (int i = 1; i < sideUv[k].Length; i++) {
                    double du = sideUv[k][i][0] - sideUv[k][i - 1][0];
                    double dv = sideUv[k][i][1] - sideUv[k][i - 1][1];
                    double dx = sideXyz[k][i][0] - sideXyz[k][i - 1][0];
                    double dy = sideXyz[k][i][1] - sideXyz[k][i - 1][1];
                    double dz = sideXyz[k][i][2] - sideXyz[k][i - 1][2];
                    var basis = new double[3] { du * du, 2 * du * dv, dv * dv };
                    double edge = dx * dx + dy * dy + dz * dz;
                    for (int r = 0; r < 3; r++) {
                        for(int c = 0; c < 3; c++) {
                            normalMatrix[r, c] += basis[r] * basis[c];
                        }
                        normalMatrix[r, 3] += basis[r] * edge;
                    }
                }
            }
            double[] afCoef;
            if (!TrySolve3(normalMatrix, out afCoef) || !(afCoef[0] > 0)) {
                // Singular normal equations or a non-positive A (also NaN) fall back to the
                // identity frame, so the mesh is built directly in parameter space.
                return new double[] { 1, 0, 1 };
            }
            // Factor the metric as LᵀL with L = [[a, b], [0, c]]: A = a², B = a b, C = b² + c².
            // ToFrame applies L, so a parameter step's squared frame length equals the fitted
            // squared world length. For example, A = 4, B = 2, C = 5 gives a = 2, b = 1, c = 2.
            double a = Math.Sqrt(afCoef[0]);
            double b = afCoef[1] / a;
            double discriminant = afCoef[2] - b * b;
            // The discriminant is C − B²/A, i.e. det/A. If it is not clearly positive relative to
            // the larger diagonal, the fitted metric is near-singular and the identity frame is
            // used. Written as !(x > y) so a NaN also falls back.
            if (!(discriminant > 1E-12 * Math.Max(afCoef[0], afCoef[2]))) {
                return new double[] { 1, 0, 1 };
            }
            return new double[] { a, b, Math.Sqrt(discriminant) };
        }

        // Gaussian elimination with partial pivoting
        private static bool TrySolve3(double[,] matrix, out double[] solution) {
            solution = null;
            double scale = 0;
            for (int r = 0; r < 3; r++) {
                for (int c = 0; c < 3; c++) {
                    scale = Math.Max(scale, Math.Abs(matrix[r, c]));
                }
            }
            if (!(scale > 0)) {
                return false;
            }
            for (int k = 0; k < 3; k++) {
                int pivot = k;
                for (int r = k + 1; r < 3; r++) {
                    if (Math.Abs(matrix[r, k]) > Math.Abs(matrix[pivot, k])) {
                        pivot = r;
                    }
                }
                // The pivot threshold is relative to the largest entry, so the test does not
                // depend on the units of the sides.
                if (!(Math.Abs(matrix[pivot, k]) > 1E-14 * scale)) {
                    return false;
                }
                if (pivot != k) {
                    for (int c = 0; c < 4; c++) {
                        double tmp = matrix[k, c];
                        matrix[k, c] = matrix[pivot, c];
                        matrix[pivot, c] = tmp;
                    }
                }
                for (int r = k + 1; r < 3; r++) {
                    double factor = matrix[r, k] / matrix[k, k];
                    for (int c = k; c < 4; c++) {
                        matrix[r, c] -= factor * matrix[k, c];
                    }
                }
            }
            solution = new double[3];
            for (int r = 2; r >= 0; r--) {
                double value = matrix[r, 3];
                for (int c = r + 1; c < 3; c++) {
                    value -= matrix[r, c] * solution[c];
                }
                solution[r] = value / matrix[r, r];
            }
            return true;
        }

        // Coordinates in which a parameter step has about the length of its edge in world space.
        private static double[] ToFrame(double[] metricFrame, double[] uv) {
            return new double[2] {
                metricFrame[0] * uv[0] + metricFrame[1] * uv[1],
                metricFrame[2] * uv[1]
            };
        }

        // The converse of ToFrame
        private static double[] FromFrame(double[] metricFrame, double[] point) {
            // metricFrame[0] and metricFrame[2] are never zero: they are either 1 or square roots
            // of positive values.
            double v = point[1] / metricFrame[2];
            return new double[2] {
                (point[0] - metricFrame[1] * v) / metricFrame[0],
                v
            };
        }

        private static double[] GetTransfinitePoint(List<double[]> points, int[,] ids,
                int numOfCondSteps, int numOfMidSteps, int condStep, int midStep) {

            double fs1 = (double)condStep / numOfCondSteps;
            double fs2 = (double)midStep / numOfMidSteps;
            var result = new double[2];
            for (int k = 0; k < 2; k++) {
                result[k] = (1 - fs2) * points[ids[condStep, 0]][k]
                    + fs2 * points[ids[condStep, numOfMidSteps]][k]
                    + (1 - fs1) * points[ids[0, midStep]][k]
                    + fs1 * points[ids[numOfCondSteps, midStep]][k]
                    - ((1 - fs1) * (1 - fs2) * points[ids[0, 0]][k]
                    + fs1 * (1 - fs2) * points[ids[numOfCondSteps, 0]][k]
                    + fs1 * fs2 * points[ids[numOfCondSteps, numOfMidSteps]][k]
                    + (1 - fs1) * fs2 * points[ids[0, numOfMidSteps]][k]);
            }
            return result;
        }

        private static int[][] GetNeighbours(int numOfNodes, List<int[]> quads) {
            var sets = new SortedSet<int>[numOfNodes];
            for (int k = 0; k < numOfNodes; k++) {
                sets[k] = new SortedSet<int>();
            }
            foreach (var quad in quads) {
                for (int c = 0; c < 4; c++) {
                    sets[quad[c]].Add(quad[(c + 1) % 4]);
                    sets[quad[c]].Add(quad[(c + 3) % 4]);
                }
            }
            // Only edge neighbours are collected, no diagonals. The sorted set removes the
            // duplicates from edges shared by two quads.
            return sets.Select(set => set.ToArray()).ToArray();
        }

        // Each interior node becomes the arithmetic mean of its polygonal neighbourhood.
        // The linear system is solved by conjugate gradients, one coordinate at a time.
        private static void SolveBarycentricEmbedding(double[][] points, int[][] neighbours, int numOfBoundaryPoints) {
            int numOfInteriorNodes = points.Length - numOfBoundaryPoints;
            if(numOfInteriorNodes == 0) {
                return;
            }
            // rhs starts as the current coordinates and is updated as the conjugate gradient
            // iterate; laplacian holds the sums over boundary neighbours, which form the right
            // side of the system.
            var rhs = new double[numOfInteriorNodes];
            var residual = new double[numOfInteriorNodes];
            var direction = new double[numOfInteriorNodes];
            var laplacian = new double[numOfInteriorNodes];
            var product = new double[numOfInteriorNodes];
            // Row k of the system: degree(k) · x_k minus the sum of its interior neighbours.
            // Boundary neighbours are fixed and moved to the right side, which makes the operator
            // symmetric and positive definite when every interior node connects to the boundary.
            Action<double[], double[]> applyOperator = (vector, result) => {
                for (int k = 0; k < numOfInteriorNodes; k++) {
                    int[] nodes = neighbours[numOfBoundaryPoints + k];
                    double value = nodes.Length * vector[k];
                    foreach (int n in nodes) {
                        if (n >= numOfBoundaryPoints) {
                            value -= vector[n - numOfBoundaryPoints];
                        }
                    }
                    result[k] = value;
                }
            };
            for (int d = 0; d < 2; d++) {
                double rhsNorm = 0;
                for (int k = 0; k < numOfInteriorNodes; k++) {
                    rhs[k] = points[numOfBoundaryPoints + k][d];
                    double boundarySum = 0;
                    foreach (int n in neighbours[numOfBoundaryPoints + k]) {
                        if (n < numOfBoundaryPoints) {
                            boundarySum += points[n][d];
                        }
                    }
                    laplacian[k] = boundarySum;
                    rhsNorm += boundarySum * boundarySum;
                }
                applyOperator(rhs, product);
                double residualNorm = 0;
                for (int k = 0; k < numOfInteriorNodes; k++) {
                    residual[k] = laplacian[k] - product[k];
                    direction[k] = residual[k];
                    residualNorm += residual[k] * residual[k];
                }
                // Both norms are squared, so this asks for a residual about 1e-13 times the size
                // of the right side. When every boundary neighbour has coordinate 0 in this
                // direction, the target is 0 and only the iteration cap ends the loop.
                double target = 1E-26 * rhsNorm;
                for (int iter = 0; iter < 10 * numOfInteriorNodes + 100 && residualNorm > target; iter++) {
                    applyOperator(direction, product);
                    double curvature = 0;
                    for (int k = 0; k < numOfInteriorNodes; k++) {
                        curvature += direction[k] * product[k];
                    }
                    // A non-positive or NaN curvature means the direction cannot reduce the
                    // residual. Stop and keep the current iterate.
                    if (!(curvature > 0)) {
                        break;
                    }
                    double step = residualNorm / curvature;
                    double newResidualNorm = 0;
                    for (int k = 0; k < numOfInteriorNodes; k++) {
                        rhs[k] += step * direction[k];
                        residual[k] -= step * product[k];
                        newResidualNorm += residual[k] * residual[k];
                    }
                    double beta = newResidualNorm / residualNorm;
                    for (int k = 0; k < numOfInteriorNodes; k++) {
                        direction[k] = residual[k] + beta * direction[k];
                    }
                    residualNorm = newResidualNorm;
                }
                for (int k = 0; k < numOfInteriorNodes; k++) {
                    points[numOfBoundaryPoints + k][d] = rhs[k];
                }
            }
        }

        private static void LowerConditionEnergy(double[][] points, int[][] neighbours, int[][] quads,
                int numOfBoundaryPoints, double orientation) {
            // Compressed rows: for each interior node, the (quad, corner) pairs whose Jacobian
            // changes when that node moves. These are its own corner and the corners of its two
            // edge neighbours in that quad. Counts are stored at node + 1 so the prefix sum gives
            // start offsets. An interior node in four quads gets 12 entries.
            var cornerStart = new int[points.Length + 1];
            foreach (var quad in quads) {
                for (int c = 0; c < 4; c++) {
                    if (quad[c] >= numOfBoundaryPoints) {
                        cornerStart[quad[c] + 1]++;
                    }
                    if (quad[(c + 1) % 4] >= numOfBoundaryPoints) {
                        cornerStart[quad[(c + 1) % 4] + 1]++;
                    }
                    if (quad[(c + 3) % 4] >= numOfBoundaryPoints) {
                        cornerStart[quad[(c + 3) % 4] + 1]++;
                    }
                }
            }
            for (int k = 0; k < points.Length; k++) {
                cornerStart[k + 1] += cornerStart[k];
            }
            var cornerQuads = new int[cornerStart[points.Length]];
            var cornerIndices = new int[cornerQuads.Length];
            // Fill cursor per node. After filling, cornerNext[node] equals cornerStart[node + 1].
            var cornerNext = (int[])cornerStart.Clone();
            for (int qi = 0; qi < quads.Length; qi++) {
                var quad = quads[qi];
                for (int c = 0; c < 4; c++) {
                    int[] affectedNodes = new int[3] {
                        quad[c],
                        quad[(c + 1) % 4],
                        quad[(c + 3) % 4]
                    };
                    foreach (int node in affectedNodes) {
                        if (node >= numOfBoundaryPoints) {
                            cornerQuads[cornerNext[node]] = qi;
                            cornerIndices[cornerNext[node]] = c;
                            cornerNext[node]++;
                        }
                    }
                }
            }
            double diagonal = Math.Sqrt(0.5);
            double[][] directions = new double[8][] {
                new double[2] { 1, 0 }, new double[2] { -1, 0 },
                new double[2] { 0, 1 }, new double[2] { 0, -1 },
                new double[2] { diagonal, diagonal }, new double[2] { -diagonal, diagonal },
                new double[2] { diagonal, -diagonal }, new double[2] { -diagonal, -diagonal }
            };
            // Nodes are updated in place, so later nodes see earlier moves within a sweep. Sweeps
            // stop early once no node moves.
            for (int sweep = 0; sweep < MaxNumOfSweeps; sweep++) {
                bool updated = false;
                for (int k = numOfBoundaryPoints; k < points.Length; k++) {
                    if (cornerStart[k] == cornerStart[k + 1]) {
                        continue;
                    }
                    var point = points[k];
                    double neighbourDistance = 0;
                    foreach (int n in neighbours[k]) {
                        double dx = points[n][0] - point[0];
                        double dy = points[n][1] - point[1];
                        neighbourDistance += Math.Sqrt(dx * dx + dy * dy);
                    }
                    // A tenth of the local mean edge length.
                    double step = InitialStepFactor * neighbourDistance / neighbours[k].Length;
                    double quality = GetNodeQuality(points, quads, cornerStart, cornerQuads,
                        cornerIndices, k, orientation);
                    for (int attempt = 0; attempt < NumOfStepTrials; attempt++) {
                        double x = point[0];
                        double y = point[1];
                        // A move must beat the current quality by a relative margin, so rounding
                        // noise never counts as progress. If a corner is already inverted (−∞),
                        // any move that makes every affected corner positive is accepted.
                        double bestQuality = double.IsNegativeInfinity(quality)
                            ? double.MinValue : quality + MinImprovement * Math.Max(1.0, Math.Abs(quality));
                        int bestDirection = -1;
                        for (int d = 0; d < directions.Length; d++) {
                            point[0] = x + directions[d][0] * step;
                            point[1] = y + directions[d][1] * step;
                            double candidateQuality = GetNodeQuality(points, quads, cornerStart,
                                cornerQuads, cornerIndices, k, orientation);
                            if (candidateQuality > bestQuality) {
                                bestQuality = candidateQuality;
                                bestDirection = d;
                            }
                        }
                        if (bestDirection >= 0) {
                            point[0] = x + directions[bestDirection][0] * step;
                            point[1] = y + directions[bestDirection][1] * step;
                            quality = bestQuality;
                            updated = true;
                        } else {
                            point[0] = x;
                            point[1] = y;
                            // Halve the step when none of the eight directions improves. After six
                            // attempts the step is at least 1/64 of the initial one.
                            step *= 0.5;
                        }
                    }
                }
                if (!updated) {
                    break;
                }
            }
        }

        private static double GetScaledJacobian(double[][] points, int[] quad, int cornerIndex, double orientation) {
            var p = points[quad[cornerIndex]];
            var q = points[quad[(cornerIndex + 1) % 4]];
            var r = points[quad[(cornerIndex + 3) % 4]];
            double x1 = q[0] - p[0], y1 = q[1] - p[1];
            double x2 = r[0] - p[0], y2 = r[1] - p[1];
            double denominator = Math.Sqrt((x1 * x1 + y1 * y1) * (x2 * x2 + y2 * y2));
            if (!(denominator > 0)) {
                // A zero-length edge scores −1, so the quad is counted as invalid.
                return -1.0;
            }
            return orientation * (x1 * y2 - y1 * x2) / denominator;
        }

        private static double GetNodeQuality(double[][] points, int[][] quads, int[] cornerStart,
                int[] cornerQuads, int[] cornerIndices, int node, double orientation) {

            double energy = 0;
            for (int c = cornerStart[node]; c < cornerStart[node + 1]; c++) {
                double cornerEnergy = GetConditionEnergy(points, quads[cornerQuads[c]],
                    cornerIndices[c], orientation);
                if (double.IsPositiveInfinity(cornerEnergy)) {
                    return double.NegativeInfinity;
                }
                energy += cornerEnergy;
            }
            return -energy;
        }

        private static double GetConditionEnergy(double[][] points, int[] quad, int cornerIndex, double orientation) {
            var p = points[quad[cornerIndex]];
            var q = points[quad[(cornerIndex + 1) % 4]];
            var r = points[quad[(cornerIndex + 3) % 4]];
            double x1 = q[0] - p[0], y1 = q[1] - p[1];
            double x2 = r[0] - p[0], y2 = r[1] - p[1];
            double jacobian = orientation * (x1 * y2 - y1 * x2);
            // Barrier: a corner that is flat or folded has infinite energy. GetNodeQuality then
            // returns −∞, which never beats bestQuality, so a move that inverts a corner is never
            // accepted.
            if (!(jacobian > 0)) {
                return double.PositiveInfinity;
            }
            // Energy is (|e1|² + |e2|²) / (2J), which is at least 1 and equals 1 only for a right
            // angle with equal edges. Edges (1, 0) and (0, 2) give 5 / 4 = 1.25.
            return (x1 * x1 + y1 * y1 + x2 * x2 + y2 * y2) / (2.0 * jacobian);
        }

        private static double GetSignedArea(double[][] points, int numOfBoundaryPoints) {
            double area = 0;
            for (int k = 0; k < numOfBoundaryPoints; k++) {
                var p0 = points[k];
                // The modulo closes the polygon from the last boundary point back to point 0.
                var p1 = points[(k + 1) % numOfBoundaryPoints];
                area += p0[0] * p1[1] - p1[0] * p0[1];
            }
            return 0.5 * area;
        }
    }

    // -------------------------------------------------------------------------
    /// <summary>
    /// An assembly of three consecutive sides of the boundary of a basic face.
    /// </summary>
    public class TransfiniteSideTriple {
        /// <summary>
        /// The face the assembly belongs to.
        /// </summary>
        public int FaceId;
        /// <summary>
        /// The ids of the points of the three consecutive sides.
        /// </summary>
        public int[][] Sides;

        public TransfiniteSideTriple(int faceId, int[][] sides) {
            FaceId = faceId;
            Sides = sides;
        }

        /// <summary>
        /// The number of elements of the line that emanates from the center of three
        /// blocks of quads filling a region whose three sides carry these numbers of
        /// elements and meets side k. It is 0.5 * (s_d + s_e - s_k), s_d and s_e being
        /// the other two sides.
        /// </summary>
        public static int GetInnerLineCount(int[] sideCounts, int k) {
            // For sides 4, 4, 2 the line meeting side 2 has (4 + 4 − 2) / 2 = 3 elements. Integer
            // division truncates, which is why AreCountsValid checks the parity first.
            return (sideCounts[(k + 2) % 3] + sideCounts[(k + 1) % 3] - sideCounts[k]) / 2;
        }

        /// <summary>
        /// It tells whether the numbers of elements of the sides of a face can be filled
        /// by three blocks of quads sharing a common point at the center, that is, the
        /// total number of elements is even and all of the lines emanating from the
        /// center have at least one element.
        /// </summary>
        public static bool AreCountsValid(int[] sideCounts) {
            // The inner lines hold half of all side elements in total (2 · Σb = Σs), so an odd
            // total cannot be split.
            if (sideCounts.Sum() % 2 != 0) {
                return false;
            }
            for (int k = 0; k < 3; k++) {
                // A count below one means one side is too long for the other two: s_k must be at
                // most s_d + s_e − 2.
                if (GetInnerLineCount(sideCounts, k) < 1) {
                    return false;
                }
            }
            return true;
        }
    }

    // -------------------------------------------------------------------------
    /// <summary>
    /// Logic of an imprint of the swept boundary of a face on the sources of a swept volume,
    /// that is, the pairing of every shared edge of the boundary with one edge of those sources.
    /// </summary>
    public static class SweepImprintPairing {
        /// <summary>
        /// Pair every shared edge with one edge of the sources, the ends of which lie on the same pair
        /// of curves of the sources as the ends of the shared edge, or null when there is not one, so
        /// the sweep over the volume is not well defined
        /// </summary>
        /// <param name="targetEdgeIdEnds">The shared edges, with their two ends.</param>
        /// <param name="sourceEdgeIdEnds">The curves of the sources not consumed by the legs,
        /// with their two ends.</param>
        /// <param name="getVertexWallIds">The curves of the sources the end vertex of the
        /// argument lies on.</param>
        /// <param name="getVertexCoor">The world space coordinates of the argument.</param>
        public static Dictionary<int, int> PairByWalls(Dictionary<int, int[]> targetEdgeIdEnds,
                Dictionary<int, int[]> sourceEdgeIdEnds,
                Func<int, HashSet<int>> getVertexWallIds, Func<int, double[]> getVertexCoor) {
            // Equal counts mean a complete pairing uses every source edge exactly once.
            if (targetEdgeIdEnds.Count == 0 || targetEdgeIdEnds.Count != sourceEdgeIdEnds.Count) {
                return null;
            }
            var candidateEntries = new List<Tuple<double, int, int>>();
            foreach (var targetEntry in targetEdgeIdEnds) {
                if (targetEntry.Value.Length != 2) {
                    return null;
                }
                foreach (var sourceEntry in sourceEdgeIdEnds) {
                    if (sourceEntry.Value.Length != 2) {
                        continue;
                    }
                    double cost = double.MaxValue;
                    for (int orientation = 0; orientation < 2; orientation++) {
                        int forward = sourceEntry.Value[orientation];
                        int reversed = sourceEntry.Value[1 - orientation];
                        // The wall sets are copied before intersecting, so the sets returned by
                        // getVertexWallIds are never modified.
                        var wallsAtTargetBegin = new HashSet<int>(
                            getVertexWallIds(targetEntry.Value[0]));
                        wallsAtTargetBegin.IntersectWith(getVertexWallIds(forward));
                        var wallsAtTargetEnd = new HashSet<int>(
                            getVertexWallIds(targetEntry.Value[1]));
                        wallsAtTargetEnd.IntersectWith(getVertexWallIds(reversed));
                        // Both ends must share a curve with their paired source end. The pair is
                        // rejected only when both ends share exactly one curve, and it is the same
                        // one.
                        if (wallsAtTargetBegin.Count > 0 && wallsAtTargetEnd.Count > 0
                                && (wallsAtTargetBegin.Count > 1
                                || !wallsAtTargetEnd.SetEquals(wallsAtTargetBegin))) {
                            // The cost is the summed end-to-end distance in the better of the two
                            // orientations of the source edge.
                            cost = Math.Min(cost,
                                Distance(getVertexCoor(targetEntry.Value[0]), getVertexCoor(forward))
                                + Distance(getVertexCoor(targetEntry.Value[1]), getVertexCoor(reversed)));
                        }
                    }
                    if (cost < double.MaxValue) {
                        candidateEntries.Add(new Tuple<double, int, int>
                            (cost, targetEntry.Key, sourceEntry.Key));
                    }
                }
            }
            var pairing = new Dictionary<int, int>();
            var sourceIdsUsed = new HashSet<int>();
            // Greedy by ascending cost; each target and each source is taken at most once. Ties
            // keep the dictionaries' enumeration order, because OrderBy is stable.
            foreach (var entry in candidateEntries.OrderBy(entry => entry.Item1)) {
                if (!pairing.ContainsKey(entry.Item2) && !sourceIdsUsed.Contains(entry.Item3)) {
                    pairing.Add(entry.Item2, entry.Item3);
                    sourceIdsUsed.Add(entry.Item3);
                }
            }
            // If the greedy pass leaves any shared edge unpaired, the result is null.
            if (pairing.Count != targetEdgeIdEnds.Count) {
                return null;
            }
            return pairing;
        }

        private static double Distance(double[] a, double[] b) {
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0])
                + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
        }
    }
}
