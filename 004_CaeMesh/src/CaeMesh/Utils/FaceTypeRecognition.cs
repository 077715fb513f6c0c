using CaeGlobals;
using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// Classifies each face as a plane, sphere, cylinder, cone, torus, surface of revolution,
    /// surface of extrusion or other surface by fitting node positions and normals. The tolerances
    /// below are static and are read from parallel tasks, so changing them during GetFaceTypes can
    /// classify faces with different values.
    /// </summary>
    public static class FaceTypeRecognition
    {
        public static bool AutoDetect = true;

        /// <summary>
        /// The relative tolerances are ratios to the face extent (the largest node distance from
        /// the centroid) or to a fitted radius. For example, PlaneRelTol with an extent of 100
        /// allows an RMS out-of-plane distance of 0.1.
        /// </summary>
        public static double PlaneRelTol = 0.001;
        public static double FitRelTol = 0.005;
        public static double NormalRankRelTol = 0.02;
        public static double CylinderAngleTolDeg = 0.5;
        public static double SphereOffAxisRelTol = 0.05;
        public static double RevolutionBandRelTol = 0.005;

        /// <summary>
        /// Below this a determinant, eigenvalue or radius is treated as zero.
        /// </summary>
        private const double _tiny = 1e-30;

        /// <summary>
        /// Returns null when any input is null, otherwise one type per entry of CellIdsByFace. A
        /// given faceData must hold at least that many entries; each one is overwritten.
        /// </summary>
        public static GeomFaceType[] GetFaceTypes(VisualizationData visualization, Dictionary<int, FeNode> nodes, GeomFaceData[] faceData = null)
        {
            if (visualization == null || visualization.CellIdsByFace == null || visualization.Cells == null || nodes == null)
            {
                return null;
            }

            int numOfFaces = visualization.CellIdsByFace.Length;
            GeomFaceType[] faceTypes = new GeomFaceType[numOfFaces];
            // Each task writes only its own index of faceTypes and faceData, so no locking is
            // needed as long as GetFaceData keeps no shared mutable state.
            System.Threading.Tasks.Parallel.For(0, numOfFaces, faceId =>
            {
                GeomFaceData currface;
                // A face whose evaluation throws, such as one with a node id missing from nodes,
                // gets a default GeomFaceData instead of failing the whole call.
                try { currface = GetFaceData(visualization, nodes, faceId); }
                catch { currface = new GeomFaceData(); }
                faceTypes[faceId] = currface.Type;
                if (faceData != null) { faceData[faceId] = currface; }
            });

            return faceTypes;
        }

        /// <summary>
        /// Classifies one face; the first test that accepts returns. The order is: plane,
        /// revolution about the axis from the normal covariance, sphere, revolution about a
        /// searched axis, extrusion, other. Invalid arguments, an empty face or a cell with an
        /// unsupported node count give a default GeomFaceData.
        /// </summary>
        public static GeomFaceData GetFaceData(VisualizationData visualization, Dictionary<int, FeNode> nodes, int faceId)
        {
            GeomFaceData faceData = new GeomFaceData();

            if (visualization == null || visualization.CellIdsByFace == null || visualization.Cells == null || nodes == null ||
                faceId < 0 || faceId >= visualization.CellIdsByFace.Length)
            {
                return faceData;
            }

            int[] cellIds = visualization.CellIdsByFace[faceId];
            if (cellIds == null || cellIds.Length == 0)
            {
                return faceData;
            }

            int numOfCells = cellIds.Length;

            // Accumulate the geometry of the face: the total area and the area-weighted normal for every cell, and the
            // area-weighted normal for every face node
            double surfaceArea = 0;
            double[] cellAreas = new double[numOfCells];
            double[][] cellNormals = new double[numOfCells][];
            double[][] coor = new double[4][];
            Dictionary<int, int> nodeIndexById = new Dictionary<int, int>(numOfCells * 3);
            List<double[]> points = new List<double[]>(numOfCells * 3);
            List<double[]> normals = new List<double[]>(numOfCells * 3);
            for (int i = 0; i < numOfCells; i++)
            {
                int[] cell = visualization.Cells[cellIds[i]];
                // Only the first three or four nodes of a cell, taken as its corners, are read.
                int numOfCorners = GetNumOfCorners(cell.Length);
                if (numOfCorners == 0) { return faceData; }
                for (int j = 0; j < numOfCorners; j++)
                {
                    // A node id not present in nodes throws here.
                    FeNode node = nodes[cell[j]];
                    // A new array per cell is required because points keeps the reference of the
                    // first occurrence of each node; overwriting coor[j] in place would move
                    // stored points.
                    coor[j] = new double[] { node.X, node.Y, node.Z };
                }
                double cellArea = GetCellAreaAndNormal(coor, numOfCorners, out double[] normal);
                cellAreas[i] = cellArea;
                cellNormals[i] = normal;
                surfaceArea += cellArea;
                for (int j = 0; j < numOfCorners; j++)
                {
                    // Each node is stored once, and its normal sums the unit normal times the area
                    // of every cell that uses it, so larger cells weigh more.
                    if (!nodeIndexById.TryGetValue(cell[j], out int index))
                    {
                        index = points.Count;
                        nodeIndexById.Add(cell[j], index);
                        points.Add(coor[j]);
                        normals.Add(new double[] { 0, 0, 0 });
                    }
                    double[] pointNormal = normals[index];
                    pointNormal[0] += normal[0] * cellArea;
                    pointNormal[1] += normal[1] * cellArea;
                    pointNormal[2] += normal[2] * cellArea;
                }
            }

            int numOfPoints = points.Count;
            faceData.CellCount = numOfCells;
            faceData.NodeCount = numOfPoints;
            // Size is the side of a square of equal area; an area of 25 gives 5.
            faceData.Size = Math.Sqrt(surfaceArea);
            if (numOfPoints < 3 || surfaceArea <= 0) { return faceData; } // not enough geometry to classify the face

            // The vertices and the unit area-weighted face normals
            double[][] pts = points.ToArray();
            double[][] nrm = normals.ToArray();
            // Each node normal becomes the area-weighted mean direction of its cells; a node whose
            // cell normals cancel keeps a zero normal.
            for (int j = 0; j < numOfPoints; j++) { Normalize(nrm[j]); }

            // Used only to orient the plane normal towards the side the cells face.
            double[] averageNormal = new double[3];
            for (int i = 0; i < numOfCells; i++)
            {
                averageNormal[0] += cellNormals[i][0] * cellAreas[i];
                averageNormal[1] += cellNormals[i][1] * cellAreas[i];
                averageNormal[2] += cellNormals[i][2] * cellAreas[i];
            }
            Normalize(averageNormal);

            double[] centroid = new double[3];
            for (int j = 0; j < numOfPoints; j++)
            {
                centroid[0] += pts[j][0];
                centroid[1] += pts[j][1];
                centroid[2] += pts[j][2];
            }
            centroid[0] /= numOfPoints;
            centroid[1] /= numOfPoints;
            centroid[2] /= numOfPoints;
            // extent is the length scale for all relative tolerances and for the scaled fits.
            double extent = 0;
            for (int j = 0; j < numOfPoints; j++) { extent = Math.Max(extent, Distance(pts[j], centroid)); }
            if (extent <= 0) { return faceData; } // all nodes are coincident

            // Plane: the smallest eigenvalue of the covariance of the shape of the points is (nearly) zero
            if (SmallMatrixTools.SymmetricEigen(GetPointCovariance(pts, centroid), out double[] pointEigenValues, out double[][] pointEigenVectors))
            {
                // The covariance is not divided by the point count, so the smallest eigenvalue
                // (index 2) is divided here to give the RMS distance of the nodes from the best
                // plane.
                double planeResidual = Math.Sqrt(Math.Max(pointEigenValues[2], 0) / numOfPoints);
                if (planeResidual <= PlaneRelTol * extent)
                {
                    faceData.Type = GeomFaceType.Plane;
                    faceData.Point = centroid;
                    // The eigenvector sign is arbitrary; it is turned towards the area-weighted
                    // normal so the axis follows the face orientation.
                    faceData.Axis = Oriented(pointEigenVectors[2], averageNormal);
                    faceData.Residual = planeResidual / extent;
                    return faceData;
                }
            }

            // Surface of revolution or extrusion: the face normals are normal to a common direction, which is the axis
            // of revolution of a surface of revolution or the direction of the extrusion of a surface of extrusion
            double[] axis = null;
            bool isExtrusion = false;
            double extrusionResidual = 0;
            // Three conditions apply. The largest eigenvalue must be non-zero, meaning the normals
            // vary. The smallest must be at most NormalRankRelTol of it, meaning the normals are
            // normal to one direction. The middle one must exceed that, meaning the normals spread
            // in two directions; otherwise the common direction is not unique.
            if (SmallMatrixTools.SymmetricEigen(GetNormalCovariance(cellNormals, cellAreas, surfaceArea), out double[] normalEigenValues, out double[][] normalEigenVectors) &&
                normalEigenValues[0] > _tiny && normalEigenValues[2] <= NormalRankRelTol * normalEigenValues[0] && normalEigenValues[1] > NormalRankRelTol * normalEigenValues[0])
            {
                isExtrusion = true;
                axis = normalEigenVectors[2];
                // Eigenvalues 0.5 and 0.002 give a residual of sqrt(0.004), about 0.063.
                extrusionResidual = Math.Sqrt(Math.Max(normalEigenValues[2], 0) / normalEigenValues[0]);
                // A failed fit leaves isExtrusion set, so the face becomes a surface of extrusion
                // if no later test accepts it.
                if (TryFitRevolution(faceData, pts, nrm, axis, centroid, extent))
                {
                    return faceData;
                }
            }

            // The common geometries which are not based on an axis of revolution: the sphere.
            // If none of the above applies, a cylinder, a cone, a torus or a surface of revolution may be falsely
            // detected for a saddle like surface when the axis of revolution is searched for more leniently.
            if (TryFitSphere(faceData, pts, nrm, centroid, extent))
            {
                return faceData;
            }

            // The axis of revolution is also sought independently of the normal covariance, since e.g. the normals of
            // a cone or a torus are not normal to a common direction
            double[] revolutionAxis = GetRevolutionAxisDirection(pts, nrm, centroid, extent);
            if (revolutionAxis != null && TryFitRevolution(faceData, pts, nrm, revolutionAxis, centroid, extent))
            {
                return faceData;
            }

            if (isExtrusion)
            {
                faceData.Type = GeomFaceType.SurfaceOfExtrusion;
                faceData.Point = centroid;
                faceData.Axis = axis;
                faceData.Residual = extrusionResidual;
                return faceData;
            }

            faceData.Type = GeomFaceType.OtherSurface;
            faceData.Point = centroid;
            return faceData;
        }

        /// <summary>
        /// Accepts a sphere when the RMS distance of the nodes from it is within FitRelTol of the
        /// smaller of the radius and the extent. At least four nodes are needed.
        /// </summary>
        private static bool TryFitSphere(GeomFaceData faceData, double[][] points, double[][] normals, double[] centroid, double extent)
        {
            int numOfPoints = points.Length;
            if (numOfPoints < 4) { return false; }

            // The equation of a sphere is linear in the coordinates of its center, which are fitted in the least square sense
            double[] t = new double[3];
            double[] vec = new double[4];
            double[] vecNormalEq = new double[4];
            double[][] matNormalEq = GetZeroMatrix(4);
            for (int i = 0; i < numOfPoints; i++)
            {
                t[0] = (points[i][0] - centroid[0]) / extent;
                t[1] = (points[i][1] - centroid[1]) / extent;
                t[2] = (points[i][2] - centroid[2]) / extent;
                vec[0] = 2 * t[0];
                vec[1] = 2 * t[1];
                vec[2] = 2 * t[2];
                vec[3] = 1;
                double tt = Dot(t, t);
                for (int j = 0; j < 4; j++)
                {
                    for (int k = 0; k < 4; k++) { matNormalEq[j][k] += vec[j] * vec[k]; }
                    vecNormalEq[j] += vec[j] * tt;
                }
            }
            if (!SmallMatrixTools.Solve(matNormalEq, vecNormalEq, out double[] sol))
            {
                return false;
            }
            // The scaled squared radius is r^2 = sol[3] + |c|^2.
            double tmp = sol[3] + sol[0] * sol[0] + sol[1] * sol[1] + sol[2] * sol[2];
            if (tmp <= 0) { return false; } // a sphere with an imaginary radius
            double radius = Math.Sqrt(tmp) * extent;
            double[] center = new double[] { centroid[0] + sol[0] * extent, centroid[1] + sol[1] * extent, centroid[2] + sol[2] * extent };

            double residual2 = 0;
            for (int i = 0; i < numOfPoints; i++)
            {
                tmp = Distance(points[i], center) - radius;
                residual2 += tmp * tmp;
            }
            double residual = Math.Sqrt(residual2 / numOfPoints);
            // A radius of 10 and an extent of 4 allow an RMS deviation of 0.02.
            if (residual > FitRelTol * Math.Min(radius, extent))
            {
                return false;
            }

            faceData.Type = GeomFaceType.Sphere;
            faceData.Point = center;
            faceData.Axis = null;
            faceData.Radius = radius;
            faceData.Residual = residual / radius;
            faceData.Convex = IsConvexAroundPoint(points, normals, center);
            return true;
        }

        /// <summary>
        /// Tries a cylinder, a cone, a sphere, a torus and a general surface of revolution about
        /// the given direction. The direction is copied, so flipping it never changes the caller's
        /// array.
        /// </summary>
        private static bool TryFitRevolution(GeomFaceData faceData, double[][] points, double[][] normals, double[] axisDirection, double[] centroid, double extent)
        {
            double[] a = new double[] { axisDirection[0], axisDirection[1], axisDirection[2] };
            if (Normalize(a) <= 0)
            {
                return false;
            }
            // Null when fewer than three normals are inclined to the axis.
            double[] q = GetAxisPoint(points, normals, a, centroid);
            if (q == null)
            {
                return false;
            }

            double[] z = new double[points.Length];
            double[] r = new double[points.Length];
            double meanR, zMin, zMax;

            // A cylinder and a cone have a linear distance of the points from the axis
            double[] q2 = GetRefinedAxisPointForCone(points, a, q, extent);
            GetMeridianCoordinates(points, q2, a, z, r, out meanR, out zMin, out zMax);
            if (meanR > _tiny)
            {
                // double.MaxValue when the band cannot be estimated, which leaves only the
                // FitRelTol bound in IsAccepted.
                double bandWidth = GetMeridianBandWidth(z, r, extent);

                // A cylinder, defined by R = meanR
                double delta;
                double tmp1 = 0;
                for (int i = 0; i < points.Length; i++)
                {
                    delta = r[i] - meanR;
                    tmp1 += delta * delta;
                }
                double cylResidual = Math.Sqrt(tmp1 / points.Length);
                if (IsAccepted(cylResidual, meanR, bandWidth))
                {
                    faceData.Type = GeomFaceType.Cylinder;
                    faceData.Axis = a;
                    faceData.Point = PointOnAxisClosestTo(q2, a, centroid);
                    faceData.Radius = meanR;
                    faceData.Residual = cylResidual / meanR;
                    faceData.Convex = IsConvexAroundAxis(points, normals, q2, a);
                    return true;
                }

                // A cone, defined by R = alpha * Z + beta
                if (zMax - zMin > 1e-6 * extent && FitLine(z, r, out double alpha, out double beta, out double cnResidual) && IsAccepted(cnResidual, meanR, bandWidth))
                {
                    // Turns the axis towards increasing radius so alpha and the half angle are
                    // positive. beta is unchanged because Z only changes sign.
                    if (alpha < 0)
                    {
                        a[0] = -a[0];
                        a[1] = -a[1];
                        a[2] = -a[2];
                        alpha = -alpha;
                    }

                    // A cone with a very small half angle is treated as a cylinder
                    if (alpha <= Math.Tan(CylinderAngleTolDeg * Math.PI / 180))
                    {
                        faceData.Type = GeomFaceType.Cylinder;
                        faceData.Axis = a;
                        faceData.Point = PointOnAxisClosestTo(q2, a, centroid);
                        faceData.Radius = meanR;
                        faceData.Residual = cnResidual / meanR;
                    }
                    else
                    {
                        faceData.Type = GeomFaceType.Cone;
                        faceData.Axis = a;
                        // The apex lies where R = 0, at Z = -beta/alpha. For example, alpha 0.5
                        // and beta 2 put it 4 units back along the axis from q2, with a half angle
                        // of about 26.6 deg.
                        faceData.Point = new double[] { q2[0] - beta / alpha * a[0], q2[1] - beta / alpha * a[1], q2[2] - beta / alpha * a[2] };
                        faceData.HalfAngleDeg = Math.Atan(alpha) * 180 / Math.PI;
                        faceData.Radius = meanR;
                        faceData.Residual = cnResidual / meanR;
                    }
                    faceData.Convex = IsConvexAroundAxis(points, normals, q2, a);
                    return true;
                }
            }

            // A sphere, a torus or a surface of revolution which is not a cylinder or a cone
            GetMeridianCoordinates(points, q, a, z, r, out meanR, out zMin, out zMax);
            double revBandWidth = GetMeridianBandWidth(z, r, extent);
            // The circle lies in the (Z, R) plane: x0 is its center along the axis and y0 its
            // distance from the axis.
            if (FitCircle(z, r, extent, out double x0, out double y0, out double radius, out double circResidual) && radius > _tiny && IsAccepted(circResidual, Math.Min(radius, extent), revBandWidth))
            {
                double[] center = new double[] { q[0] + x0 * a[0], q[1] + x0 * a[1], q[2] + x0 * a[2] };
                // A meridian circle centered on the axis sweeps a sphere; a radius of 10 allows
                // |y0| up to 0.5.
                if (Math.Abs(y0) <= SphereOffAxisRelTol * radius)
                {
                    faceData.Type = GeomFaceType.Sphere;
                    faceData.Axis = null;
                    faceData.Point = center;
                    faceData.Radius = radius;
                    faceData.Residual = circResidual / radius;
                    faceData.Convex = IsConvexAroundPoint(points, normals, center);
                }
                else
                {
                    if (y0 < 0)
                    {
                        a[0] = -a[0];
                        a[1] = -a[1];
                        a[2] = -a[2];
                        y0 = -y0;
                    }
                    // The major radius is |y0|; the minor radius is that of the meridian circle.
                    faceData.Type = GeomFaceType.Torus;
                    faceData.Axis = a;
                    faceData.Point = center;
                    faceData.Radius = y0;
                    faceData.MinorRadius = radius;
                    faceData.Residual = circResidual / radius;
                    faceData.Convex = IsConvexAroundTorusTube(points, normals, center, a, y0);
                }
                return true;
            }

            // Without an analytic meridian, the nodes must lie on one meridian curve within
            // RevolutionBandRelTol of the extent.
            if (revBandWidth <= RevolutionBandRelTol * extent)
            {
                faceData.Type = GeomFaceType.SurfaceOfRevolution;
                faceData.Axis = a;
                faceData.Point = PointOnAxisClosestTo(q, a, centroid);
                faceData.Residual = revBandWidth / extent;
                faceData.Convex = IsConvexAroundAxis(points, normals, q, a);
                return true;
            }

            return false;
        }

        // The normal lines of a surface of revolution all intersect its axis, therefore their coordinates (p x n, n)
        // satisfy a common linear equation. The eigenvector of the last eigenvalue of their covariance gives the
        // direction of the axis in its first three components.
        private static double[] GetRevolutionAxisDirection(double[][] points, double[][] normals, double[] centroid, double extent)
        {
            int numOfPoints = points.Length;
            double[] cross = new double[6];
            double[] point = new double[3];
            double[][] matCov = GetZeroMatrix(6);
            for (int i = 0; i < numOfPoints; i++)
            {
                // Positions relative to the centroid and divided by the extent keep the moment
                // part and the normal part of comparable size.
                point[0] = (points[i][0] - centroid[0]) / extent;
                point[1] = (points[i][1] - centroid[1]) / extent;
                point[2] = (points[i][2] - centroid[2]) / extent;
                cross[0] = point[1] * normals[i][2] - point[2] * normals[i][1];
                cross[1] = point[2] * normals[i][0] - point[0] * normals[i][2];
                cross[2] = point[0] * normals[i][1] - point[1] * normals[i][0];
                cross[3] = normals[i][0];
                cross[4] = normals[i][1];
                cross[5] = normals[i][2];
                // Only the upper triangle is accumulated; the next loop mirrors it.
                for (int j = 0; j < 6; j++) { for (int k = j; k < 6; k++) matCov[j][k] += cross[j] * cross[k]; }
            }
            for (int j = 0; j < 6; j++) { for (int k = 0; k < j; k++) matCov[j][k] = matCov[k][j]; }
            if (!SmallMatrixTools.SymmetricEigen(matCov, out double[] eigenValues, out double[][] eigenVectors))
            {
                return null;
            }

            double[] direction = new double[] { eigenVectors[5][0], eigenVectors[5][1], eigenVectors[5][2] };
            // When the first three components have a length below 0.01, the direction carries no
            // axis and null is returned.
            if (Normalize(direction) < 0.01)
            {
                return null;
            }
            return direction;
        }

        // A point on the axis: the normal lines which intersect the axis satisfy (n x a) . (p - q) = 0,
        // and the position of the point along the axis is fixed by the centroid
        private static double[] GetAxisPoint(double[][] points, double[][] normals, double[] a, double[] centroid)
        {
            int numOfPoints = 0;
            double aPt, n;
            double[] x = new double[3];
            double[] y = new double[3];
            double[][] matNormalEq = GetZeroMatrix(3);
            for (int i = 0; i < points.Length; i++)
            {
                // x = n x a. A normal parallel to the axis gives x near zero and no condition on
                // q, so it is skipped.
                x[0] = normals[i][1] * a[2] - normals[i][2] * a[1];
                x[1] = normals[i][2] * a[0] - normals[i][0] * a[2];
                x[2] = normals[i][0] * a[1] - normals[i][1] * a[0];
                n = Math.Abs(x[0]) + Math.Abs(x[1]) + Math.Abs(x[2]);
                if (n < 1e-8)
                {
                    continue;
                }
                aPt = Dot(x, points[i]);
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < 3; k++) { matNormalEq[j][k] += x[j] * x[k]; }
                    y[j] += x[j] * aPt;
                }
                numOfPoints++;
            }
            // Fewer than three inclined normals cannot fix q in the plane normal to the axis.
            if (numOfPoints < 3)
            {
                return null;
            }
            // Every x is normal to a, so the system leaves q free along the axis. The added
            // equation a.q = a.centroid, weighted by the mean diagonal entry to match the others,
            // makes it solvable.
            double matDiagMax = (matNormalEq[0][0] + matNormalEq[1][1] + matNormalEq[2][2]) / 3;
            if (matDiagMax <= _tiny) return null;
            double axisDotCentroid = Dot(a, centroid);
            for (int j = 0; j < 3; j++)
            {
                for (int k = 0; k < 3; k++) { matNormalEq[j][k] += matDiagMax * a[j] * a[k]; }
                y[j] += matDiagMax * a[j] * axisDotCentroid;
            }
            if (!SmallMatrixTools.Solve(matNormalEq, y, out double[] q))
            {
                return null;
            }
            return q;
        }

        // A cone around an axis shifted by (x0, y0) in the plane normal to the axis satisfies
        // (u - x0)^2 + (v - y0)^2 = (alpha * z + beta)^2, which is linear in its coefficients
        // and is fitted in the least square sense to refine the point on the axis
        private static double[] GetRefinedAxisPointForCone(double[][] points, double[] a, double[] q, double extent)
        {
            GetPerpendicularBasis(a, out double[] u, out double[] v);
            double radU, radV, radA;
            double[] x = new double[3];
            double[] y = new double[5];
            double[] vecNormalEq = new double[5];
            double[][] matNormalEq = GetZeroMatrix(5);
            for (int i = 0; i < points.Length; i++)
            {
                x[0] = (points[i][0] - q[0]) / extent;
                x[1] = (points[i][1] - q[1]) / extent;
                x[2] = (points[i][2] - q[2]) / extent;
                radU = Dot(x, u);
                radV = Dot(x, v);
                radA = Dot(x, a);
                // The scaled unknowns are -2 x0, -2 y0, x0^2 + y0^2 - beta^2, alpha^2 and 2 alpha
                // beta; only the first two are used.
                y[0] = radU;
                y[1] = radV;
                y[2] = 1;
                y[3] = -radA * radA;
                y[4] = -radA;
                double b = -(radU * radU + radV * radV);
                for (int k = 0; k < 5; k++)
                {
                    for (int l = 0; l < 5; l++)
                    {
                        matNormalEq[k][l] += y[k] * y[l];
                    }
                    vecNormalEq[k] += y[k] * b;
                }
            }
            // A singular system keeps q.
            if (!SmallMatrixTools.Solve(matNormalEq, vecNormalEq, out double[] point))
            {
                return q;
            }
            double x0 = -point[0] / 2 * extent;
            double y0 = -point[1] / 2 * extent;
            // A NaN or a shift beyond 10000 extents is treated as a failed fit and q is kept.
            if (double.IsNaN(x0) || double.IsNaN(y0) || Math.Abs(x0) + Math.Abs(y0) > 10000 * extent)
            {
                return q;
            }

            // The shift lies in the u, v plane, so q2 stays in the plane through q normal to the
            // axis.
            double[] point2 = new double[] { q[0] + x0 * u[0] + y0 * v[0],
                                                     q[1] + x0 * u[1] + y0 * v[1],
                                                     q[2] + x0 * u[2] + y0 * v[2] };
            return point2;
        }

        // Z: the coordinate of the points along the axis measured from the point q on the axis
        // R: the distance of the points from the axis
        private static void GetMeridianCoordinates(double[][] points, double[] q, double[] a, double[] z, double[] r,
                                                   out double meanR, out double zMin, out double zMax)
        {
            meanR = 0;
            zMin = double.MaxValue;
            zMax = double.MinValue;
            double[] vec = new double[3];
            for (int i = 0; i < points.Length; i++)
            {
                vec[0] = points[i][0] - q[0];
                vec[1] = points[i][1] - q[1];
                vec[2] = points[i][2] - q[2];
                z[i] = Dot(vec, a);
                // a must be unit length for R to be correct. The clamp stops rounding from giving
                // a negative square root argument.
                r[i] = Math.Sqrt(Math.Max(Dot(vec, vec) - z[i] * z[i], 0));
                meanR += r[i];
                zMin = Math.Min(zMin, z[i]);
                zMax = Math.Max(zMax, z[i]);
            }
            // An empty point array would give a NaN mean.
            meanR /= points.Length;
        }

        // The characteristics of the line R = alpha * Z + beta which fits the points best in the least square sense
        private static bool FitLine(double[] x, double[] y, out double alpha, out double beta, out double residual)
        {
            alpha = 0;
            beta = 0;
            residual = 0;
            int numOfPoints = x.Length;
            double sumX = 0;
            double sumY = 0;
            double sumXX = 0;
            double sumXY = 0;
            for (int i = 0; i < numOfPoints; i++)
            {
                sumX += x[i];
                sumY += y[i];
                sumXX += x[i] * x[i];
                sumXY += x[i] * y[i];
            }
            double denominator = numOfPoints * sumXX - sumX * sumX;
            // All x equal makes the system singular and the fit is refused.
            if (Math.Abs(denominator) <= _tiny)
            {
                return false;
            }
            alpha = (numOfPoints * sumXY - sumX * sumY) / denominator;
            beta = (sumY - alpha * sumX) / numOfPoints;
            double delta, tmp = 0;
            for (int i = 0; i < numOfPoints; i++)
            {
                delta = y[i] - alpha * x[i] - beta;
                tmp += delta * delta;
            }
            // Divides the vertical residual by sqrt(1 + alpha^2) to give the distance normal to
            // the line; alpha 1 divides it by about 1.41.
            residual = Math.Sqrt(tmp / numOfPoints) / Math.Sqrt(1 + alpha * alpha);
            return true;
        }

        // The characteristics of the circle (x - x0)ˆ2 + (y - y0)ˆ2 = radius * radius which fits the points best
        // in the least square sense
        private static bool FitCircle(double[] x, double[] y, double scale, out double x0, out double y0, out double radius, out double residual)
        {
            x0 = 0;
            y0 = 0;
            radius = 0;
            residual = 0;
            int numOfPoints = x.Length;
            // Any three points fit a circle exactly, so at least four are needed for a meaningful
            // residual.
            if (numOfPoints < 4 || scale <= 0)
            {
                return false;
            }

            // The circle is written as x^2 + y^2 + D * x + E * y + F = 0, which is linear in D, E and F;
            // the coordinates are divided by the scale for a better numerical condition
            double tmpx, tmpy, tmpxx;
            double[] vec = new double[3];
            double[][] mat = GetZeroMatrix(3);
            for (int i = 0; i < numOfPoints; i++)
            {
                tmpx = x[i] / scale;
                tmpy = y[i] / scale;
                tmpxx = tmpx * tmpx + tmpy * tmpy;
                // Only the upper triangle is accumulated; it is mirrored after the loop.
                mat[0][0] += tmpx * tmpx; mat[0][1] += tmpx * tmpy; mat[0][2] += tmpx;
                mat[1][1] += tmpy * tmpy; mat[1][2] += tmpy;
                mat[2][2] += 1;
                vec[0] -= tmpxx * tmpx; // (x * x + y * y) * x 
                vec[1] -= tmpxx * tmpy; // (x * x + y * y) * y
                vec[2] -= tmpxx;        // x * x + y * y
            }
            mat[1][0] = mat[0][1]; mat[2][0] = mat[0][2]; mat[2][1] = mat[1][2];
            if (!SmallMatrixTools.Solve(mat, vec, out double[] sol))
            {
                return false;
            }
            x0 = -sol[0] / 2; y0 = -sol[1] / 2;
            // With D = -2 x0 and E = -2 y0, the squared radius is x0^2 + y0^2 - F.
            double tmp = x0 * x0 + y0 * y0 - sol[2];
            if (tmp <= 0)
            {
                return false; // imaginary radius
            }
            radius = Math.Sqrt(tmp);

            // Returns the center and the radius on the original interval
            x0 = x0 * scale;
            y0 = y0 * scale;
            radius = radius * scale;

            // Residual
            double delta;
            double tmp2 = 0;
            for (int i = 0; i < numOfPoints; i++)
            {
                // The residual is the RMS distance from the circle, not the algebraic error of the
                // fit.
                delta = Math.Sqrt((x[i] - x0) * (x[i] - x0) + (y[i] - y0) * (y[i] - y0)) - radius;
                tmp2 += delta * delta;
            }
            residual = Math.Sqrt(tmp2 / numOfPoints);

            return true;
        }

        // The width of the band of the meridian points: the residual scale of partitionwise linear fits of R on Z.
        // A narrow band means that the points lie on a single meridian curve.
        private static double GetMeridianBandWidth(double[] z, double[] r, double extent)
        {
            int numOfPoints = z.Length;
            // Fewer than 12 points, a zero Z span or fewer than three usable partitions give
            // double.MaxValue, meaning no estimate.
            if (numOfPoints < 12)
            {
                return double.MaxValue;
            }

            // Ordered partitions
            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            for (int i = 0; i < numOfPoints; i++)
            {
                minZ = Math.Min(minZ, z[i]);
                maxZ = Math.Max(maxZ, z[i]);
            }
            if (maxZ - minZ <= 1e-6 * extent)
            {
                return double.MaxValue;
            }
            // 57 points give 5 partitions; 20 points give 3.
            int numOfSets = Math.Max(3, numOfPoints / 10); // about 10 points per partition on average

            int[] sizeZ = new int[numOfSets];
            double[] sumZ = new double[numOfSets];
            double[] sumR = new double[numOfSets];
            double[] sumZZ = new double[numOfSets];
            double[] sumZR = new double[numOfSets];
            double[] sumRR = new double[numOfSets];
            // Partitions have equal Z length, not equal point counts.
            double factor = numOfSets / (maxZ - minZ);
            int id;
            for (int i = 0; i < numOfPoints; i++)
            {
                // Partition to which the point belongs
                id = (int)((z[i] - minZ) * factor);
                // Clamps rounding at min Z and puts the point at max Z, which maps to numOfSets,
                // into the last partition.
                if (id < 0) { id = 0; }
                else if (id >= numOfSets) { id = numOfSets - 1; } // max(Z)
                sizeZ[id]++;
                sumZ[id] += z[i];
                sumR[id] += r[i];
                sumZZ[id] += z[i] * z[i];
                sumZR[id] += z[i] * r[i];
                sumRR[id] += r[i] * r[i];
            }

            // Residual assuming a partitionwise linear fit in R on Z (each partition gets its distinct line)
            int freedom = 0;
            double tmp = 0;
            double tmp1, alpha1, beta1;
            int numSetsSrv = 0; // number of the partitions used for the residual scale
            for (int i = 0; i < numOfSets; i++)
            {
                // At least 4 points leave at least 2 degrees of freedom after the two line
                // coefficients.
                if (sizeZ[i] < 4)
                {
                    continue;
                }
                tmp1 = sizeZ[i] * sumZZ[i] - sumZ[i] * sumZ[i];
                if (Math.Abs(tmp1) <= _tiny)
                {
                    continue;
                }
                alpha1 = (sizeZ[i] * sumZR[i] - sumZ[i] * sumR[i]) / tmp1;
                beta1 = (sumR[i] - alpha1 * sumZ[i]) / sizeZ[i];
                // This is the partition's sum of (R - alpha1 Z - beta1)^2 expanded in the
                // accumulated sums. Rounding can make the total slightly negative, hence the clamp
                // below.
                tmp += sumRR[i] + alpha1 * alpha1 * sumZZ[i] + sizeZ[i] * beta1 * beta1 - 2 * alpha1 * sumZR[i] - 2 * beta1 * sumR[i] +
                    2 * alpha1 * beta1 * sumZ[i];
                freedom += sizeZ[i] - 2; // n - p
                numSetsSrv++;
            }

            // The pooled residual scale estimator of the partition fits
            double estimator;
            if (numSetsSrv < 3 || freedom <= 0)
            {
                return double.MaxValue;
            }
            else
            {
                // A pooled RMS over the usable partitions, with two degrees of freedom removed per
                // partition.
                estimator = Math.Sqrt(Math.Max(tmp, 0) / freedom);
            }

            return estimator;
        }

        // Two unit vectors normal to the axis and to each other
        private static void GetPerpendicularBasis(double[] a, out double[] u, out double[] v)
        {
            // The helper is never nearly parallel to the axis, so the cross product keeps a usable
            // length; a must be unit length.
            double[] b = Math.Abs(a[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            u = new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; Normalize(u);
            v = new double[] { a[1] * u[2] - a[2] * u[1], a[2] * u[0] - a[0] * u[2], a[0] * u[1] - a[1] * u[0] }; Normalize(v);
        }

        // The criterion for the residuals of the fits of the meridian points
        private static bool IsAccepted(double residual, double scale, double bandWidth)
        {
            // The residual must be within FitRelTol of the scale and at most three times the band
            // width. A floor of a tenth of FitRelTol keeps exact meshes with near-zero band width
            // from being refused. For example, scale 10 and band 0.01 give a limit of 0.03, and
            // band 0 gives 0.005.
            return residual <= FitRelTol * scale && residual <= Math.Max(3 * bandWidth, 0.1 * FitRelTol * scale);
        }

        // A surface is convex when its normals point away from the axis on average
        private static bool IsConvexAroundAxis(double[][] points, double[][] normals, double[] q, double[] a)
        {
            double z;
            double vote = 0;
            double[] radial = new double[3];
            for (int i = 0; i < points.Length; i++)
            {
                radial[0] = points[i][0] - q[0]; radial[1] = points[i][1] - q[1]; radial[2] = points[i][2] - q[2];
                z = Dot(radial, a); radial[0] -= z * a[0]; radial[1] -= z * a[1]; radial[2] -= z * a[2];
                if (Normalize(radial) <= 0) { continue; }
                vote += Dot(radial, normals[i]); // a positive value votes for the convexity, a negative value against it
            }
            // A zero vote counts as convex; nodes on the axis are skipped.
            return vote >= 0;
        }

        // A surface is convex when its normals point away from the center on average
        private static bool IsConvexAroundPoint(double[][] points, double[][] normals, double[] center)
        {
            double vote = 0;
            double[] radial = new double[3];
            for (int i = 0; i < points.Length; i++)
            {
                radial[0] = points[i][0] - center[0]; radial[1] = points[i][1] - center[1]; radial[2] = points[i][2] - center[2];
                if (Normalize(radial) <= 0) { continue; }
                vote += Dot(radial, normals[i]); // a positive value votes for the convexity, a negative value against it
            }
            return vote >= 0;
        }

        // A torus is convex when its normals point away from the nearest point of its center line on average
        // (the center line is a circle of the major radius R of the torus with the center on the axis of the torus)
        private static bool IsConvexAroundTorusTube(double[][] points, double[][] normals, double[] center, double[] a, double R)
        {
            double z;
            double arg;
            double vote = 0;
            double[] radial = new double[3];
            double[] radial1 = new double[3];
            for (int i = 0; i < points.Length; i++)
            {
                radial[0] = points[i][0] - center[0]; radial[1] = points[i][1] - center[1]; radial[2] = points[i][2] - center[2];
                z = Dot(radial, a);
                radial1[0] = radial[0] - z * a[0]; radial1[1] = radial[1] - z * a[1]; radial1[2] = radial[2] - z * a[2];
                if (Normalize(radial1) <= 0) { continue; }
                // radial becomes the vector from the nearest point of the center circle to the
                // node.
                radial[0] -= R * radial1[0]; radial[1] -= R * radial1[1]; radial[2] -= R * radial1[2];
                arg = Normalize(radial);
                if (arg <= 0) continue;
                vote += Dot(radial, normals[i]); // a positive value votes for the convexity, a negative value against it
            }
            return vote >= 0;
        }

        // The covariance matrix of the positions of the points relatively to the centroid
        private static double[][] GetPointCovariance(double[][] points, double[] centroid)
        {
            double[] a = new double[3];
            double[][] matCov = GetZeroMatrix(3);
            for (int i = 0; i < points.Length; i++)
            {
                // Unlike GetNormalCovariance, the sum is not divided by the point count.
                a[0] = points[i][0] - centroid[0]; a[1] = points[i][1] - centroid[1]; a[2] = points[i][2] - centroid[2];
                for (int j = 0; j < 3; j++) { for (int k = 0; k < 3; k++) matCov[j][k] += a[j] * a[k]; }
            }
            return matCov;
        }

        // The covariance matrix of the area weighted normals of the cells
        private static double[][] GetNormalCovariance(double[][] normals, double[] areas, double totalArea)
        {
            double[] normalMean = new double[3];
            for (int i = 0; i < normals.Length; i++)
            {
                normalMean[0] += normals[i][0] * areas[i];
                normalMean[1] += normals[i][1] * areas[i];
                normalMean[2] += normals[i][2] * areas[i];
            }
            // totalArea must be positive; GetFaceData checks this before the call.
            normalMean[0] /= totalArea; normalMean[1] /= totalArea; normalMean[2] /= totalArea;

            double[] a = new double[3];
            double[][] matCov = GetZeroMatrix(3);
            for (int i = 0; i < normals.Length; i++)
            {
                a[0] = normals[i][0] - normalMean[0];
                a[1] = normals[i][1] - normalMean[1];
                a[2] = normals[i][2] - normalMean[2];
                for (int j = 0; j < 3; j++) { for (int k = 0; k < 3; k++) matCov[j][k] += a[j] * a[k] * areas[i]; }
            }
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) matCov[i][j] /= totalArea; }
            return matCov;
        }

        /// <summary>
        /// Any node count other than 3, 4, 6 or 8 returns 0, which ends the classification of the
        /// face.
        /// </summary>
        private static int GetNumOfCorners(int numOfCellNodes)
        {
            switch (numOfCellNodes)
            {
                case 3:
                case 6: return 3;
                case 4:
                case 8: return 4;
                default: return 0;
            }
        }

        // The area and the unit normal of a triangle or of a quadrilateral split into two triangles
        private static double GetCellAreaAndNormal(double[][] coor, int numOfCorners, out double[] normal)
        {
            normal = new double[3];
            // The quadrilateral is split along the diagonal 0-2; for a planar cell the summed
            // cross products have twice its area as length. A degenerate cell gets zero area and a
            // zero normal.
            AddTriangleNormal(coor[0], coor[1], coor[2], normal);
            if (numOfCorners == 4) { AddTriangleNormal(coor[0], coor[2], coor[3], normal); }
            double area = 0.5 * Length(normal);
            Normalize(normal);
            return area;
        }

        /// <summary>
        /// Adds (p2 - p1) x (p3 - p1), whose length is twice the triangle area; (0,0,0), (1,0,0),
        /// (0,1,0) add (0,0,1).
        /// </summary>
        private static void AddTriangleNormal(double[] p1, double[] p2, double[] p3, double[] normal)
        {
            double a = p2[0] - p1[0];
            double b = p2[1] - p1[1];
            double c = p2[2] - p1[2];
            double d = p3[0] - p1[0];
            double e = p3[1] - p1[1];
            double f = p3[2] - p1[2];
            normal[0] += b * f - c * e;
            normal[1] += c * d - a * f;
            normal[2] += a * e - b * d;
        }

        private static double[][] GetZeroMatrix(int n)
        {
            double[][] mat = new double[n][];
            for (int i = 0; i < n; i++)
            {
                mat[i] = new double[n];
            }
            return mat;
        }

        // The point on the axis closest to the specified point
        private static double[] PointOnAxisClosestTo(double[] q, double[] a, double[] point)
        {
            // a must be unit length.
            double tmp = (point[0] - q[0]) * a[0] + (point[1] - q[1]) * a[1] + (point[2] - q[2]) * a[2];
            return new double[] { q[0] + tmp * a[0], q[1] + tmp * a[1], q[2] + tmp * a[2] };
        }

        // A copy of the vector turned to the side of the given reference direction
        private static double[] Oriented(double[] vector, double[] reference)
        {
            double[] result = new double[] { vector[0], vector[1], vector[2] };
            if (Dot(result, reference) < 0)
            {
                result[0] = -result[0];
                result[1] = -result[1];
                result[2] = -result[2];
            }
            return result;
        }

        private static double Dot(double[] u, double[] v)
        {
            return u[0] * v[0] + u[1] * v[1] + u[2] * v[2];
        }

        private static double Length(double[] v)
        {
            return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        }

        private static double Distance(double[] u, double[] v)
        {
            double tmp1 = u[0] - v[0];
            double tmp2 = u[1] - v[1];
            double tmp3 = u[2] - v[2];
            return Math.Sqrt(tmp1 * tmp1 + tmp2 * tmp2 + tmp3 * tmp3);
        }

        /// <summary>
        /// Returns the original length; a zero vector is left unchanged, so callers test the
        /// returned value.
        /// </summary>
        private static double Normalize(double[] v)
        {
            double mag = Length(v);
            if (mag > 0)
            {
                v[0] /= mag;
                v[1] /= mag;
                v[2] /= mag;
            }
            return mag;
        }
    }
}
