using Kitware.VTK;
using System;
using System.Collections.Generic;

namespace vtkControl
{
    /// <summary>
    /// Creates planar cap faces that close a model cut by a section plane.
    /// The contour loops of the cut are projected into the plane,
    /// triangulated with a constrained Delaunay triangulation, and the
    /// triangles inside the loops are kept and oriented consistently.
    /// </summary>
    public static class SectionViewCap
    {
        /// <summary>
        /// Builds the cap polygons that close the section view.
        /// </summary>
        /// <param name="closedSurface">Closed surface of the model to be cut.</param>
        /// <param name="plane">Section plane used by the cut.</param>
        public static vtkPolyData GetCap(vtkPolyData closedSurface, vtkPlane plane)
        {
            // Cutting the closed surface with the plane gives line segments that form the contour
            // loops of the section.
            vtkCutter cutter = vtkCutter.New();
            cutter.SetCutFunction(plane);
            cutter.SetInput(closedSurface);
            cutter.GenerateCutScalarsOff();
            cutter.Update();

            vtkCleanPolyData clean = vtkCleanPolyData.New();
            clean.SetInput(cutter.GetOutput());

            //Merge coincident points so that neighbouring line segments of
            //the contour share their points.
            clean.PointMergingOn();
            clean.ConvertLinesToPointsOff();
            clean.ConvertPolysToLinesOff();
            clean.ConvertStripsToPolysOff();
            clean.Update();

            vtkPolyData cut = clean.GetOutput();
            int numberOfPoints = (int)cut.GetNumberOfPoints();
            // Fewer than three points cannot enclose any area.
            if (numberOfPoints < 3)
            {
                return null;
            }

            double[][] planePoints = GetPlanePoints(cut, plane);

            //Collect every distinct edge of the cut as a loop edge.
            int[] degrees = new int[numberOfPoints];
            // Edge keys do not depend on direction. A segment that appears in two cells is counted
            // once, and zero-length segments are skipped.
            HashSet<long> loopEdges = new HashSet<long>();
            vtkCellArray lines = vtkCellArray.New();
            double area = 0.0;
            for (int cellIndex = 0; cellIndex < cut.GetNumberOfCells(); cellIndex++)
            {
                vtkCell cell = cut.GetCell(cellIndex);
                for (int pointIndex = 0; pointIndex < cell.GetNumberOfPoints() - 1; pointIndex++)
                {
                    int firstPointId = (int)cell.GetPointId(pointIndex);
                    int secondPointId = (int)cell.GetPointId(pointIndex + 1);
                    if (firstPointId == secondPointId || !loopEdges.Add(GetEdgeKey(firstPointId, secondPointId)))
                    {
                        continue;
                    }

                    degrees[firstPointId]++;
                    degrees[secondPointId]++;
                    // Shoelace term in plane coordinates. Summed over a consistently directed
                    // closed loop it gives the signed area. For the unit square
                    // (0,0),(1,0),(1,1),(0,1) the terms are 0, 0.5, 0.5 and 0, for a total of 1.
                    area += 0.5 * ((planePoints[firstPointId][0] * planePoints[secondPointId][1])
                                   - (planePoints[secondPointId][0] * planePoints[firstPointId][1]));

                    vtkIdList lineCell = vtkIdList.New();
                    lineCell.InsertNextId(firstPointId);
                    lineCell.InsertNextId(secondPointId);
                    lines.InsertNextCell(lineCell);
                }
            }

            //A closed cut loop uses every point it visits exactly twice.
            for (int pointId = 0; pointId < numberOfPoints; pointId++)
            {
                // Degree 0 marks a point used by no edge, which is allowed. Any other count means
                // an open or branching contour, and no cap is built.
                if (degrees[pointId] != 0 && degrees[pointId] != 2)
                {
                    return null;
                }
            }

            // The sign depends only on the loop direction, so only the magnitude is compared with
            // the covered area later.
            area = Math.Abs(area);
            if (area <= 0.0)
            {
                return null;
            }

            //The points are placed at their in-plane coordinates with a zero
            //third coordinate.
            vtkPoints planeCoordinates = vtkPoints.New();
            // The input points and the constraint lines share one point set. Triangle point IDs
            // are therefore cut point IDs, so loopEdges, planePoints and the final cap points can
            // all be indexed by them.
            planeCoordinates.SetNumberOfPoints(numberOfPoints);
            for (int pointId = 0; pointId < numberOfPoints; pointId++)
            {
                planeCoordinates.SetPoint(pointId, planePoints[pointId][0], planePoints[pointId][1], 0.0);
            }

            vtkPolyData flatSurface = vtkPolyData.New();
            flatSurface.SetPoints(planeCoordinates);

            vtkPolyData flatLines = vtkPolyData.New();
            flatLines.SetPoints(planeCoordinates);
            flatLines.SetLines(lines);

            //Constraining the Delaunay triangulation with the cut edges
            //recovers the cut loops as triangle edges.
            vtkDelaunay2D delaunay = vtkDelaunay2D.New();
            delaunay.SetInput(flatSurface);
            delaunay.SetSource(flatLines);
            // Mode 0 projects onto the XY plane. This is exact here because every point was given
            // a zero third coordinate.
            delaunay.SetProjectionPlaneMode(0);
            // Zero tolerance keeps close points from being merged, so every cut point stays
            // available to the triangles.
            delaunay.SetTolerance(0.0);
            // Without the bounding triangulation the output covers only the convex hull of the cut
            // points. Its outer edges seed the inside/outside classification.
            delaunay.BoundingTriangulationOff();
            delaunay.Update();

            vtkPolyData fill = delaunay.GetOutput();
            int numberOfFillPolys = (int)fill.GetNumberOfPolys();
            if (numberOfFillPolys == 0)
            {
                return null;
            }

            int[][] fillPolys = new int[numberOfFillPolys][];
            for (int fillIndex = 0; fillIndex < numberOfFillPolys; fillIndex++)
            {
                vtkCell polygon = fill.GetCell(fillIndex);
                // vtkDelaunay2D outputs only triangles, so three point IDs are read from each
                // cell.
                fillPolys[fillIndex] = new int[]
                {
                    (int)polygon.GetPointId(0),
                    (int)polygon.GetPointId(1),
                    (int)polygon.GetPointId(2)
                };
            }

            int[] insideCap = GetTrianglesInsideTheCut(fillPolys, loopEdges);
            if (insideCap == null)
            {
                return null;
            }

            //Keep the triangles inside the loops and orient them consistently.
            vtkCellArray polys = vtkCellArray.New();
            double coveredArea = 0.0;
            for (int fillIndex = 0; fillIndex < numberOfFillPolys; fillIndex++)
            {
                if (insideCap[fillIndex] != 1)
                {
                    continue;
                }

                double triangleArea = GetSignedArea(planePoints, fillPolys[fillIndex]);
                coveredArea += Math.Abs(triangleArea);

                vtkIdList polygonCell = vtkIdList.New();
                polygonCell.InsertNextId(fillPolys[fillIndex][0]);
                // With secondAxis equal to normal cross firstAxis, positive area means
                // counterclockwise about the plane normal. Swapping corners 1 and 2 makes every
                // kept triangle clockwise, so all cap normals point against the plane normal.
                if (triangleArea > 0.0)
                {
                    polygonCell.InsertNextId(fillPolys[fillIndex][2]);
                    polygonCell.InsertNextId(fillPolys[fillIndex][1]);
                }
                else
                {
                    polygonCell.InsertNextId(fillPolys[fillIndex][1]);
                    polygonCell.InsertNextId(fillPolys[fillIndex][2]);
                }
                polys.InsertNextCell(polygonCell);
            }

            //The covered area must match the area enclosed by the loops.
            if (Math.Abs(coveredArea - area) > 1.0e-3 * area)
            {
                return null;
            }

            vtkPolyData cap = vtkPolyData.New();
            // The cap uses the original 3D cut points. Only the triangulation was done in plane
            // coordinates.
            cap.SetPoints(cut.GetPoints());
            cap.SetPolys(polys);

            return cap;
        }

        /// <summary>
        /// Projects the points of the cut onto two in-plane axes.
        /// </summary>
        /// <returns>Two coordinates for every cut point.</returns>
        private static double[][] GetPlanePoints(vtkPolyData cut, vtkPlane plane)
        {
            // Coordinates are measured from the plane origin along two orthonormal in-plane axes.
            // The component along the normal is dropped.
            double[] origin = plane.GetOrigin();

            double[] firstAxis;
            double[] secondAxis;
            GetPlaneAxes(plane, out firstAxis, out secondAxis);

            int numberOfPoints = (int)cut.GetNumberOfPoints();
            double[][] planePoints = new double[numberOfPoints][];
            for (int pointId = 0; pointId < numberOfPoints; pointId++)
            {
                double[] point = cut.GetPoint(pointId);
                double[] relative = new double[]
                {
                    point[0] - origin[0],
                    point[1] - origin[1],
                    point[2] - origin[2]
                };

                planePoints[pointId] = new double[]
                {
                    relative[0] * firstAxis[0] + relative[1] * firstAxis[1] + relative[2] * firstAxis[2],
                    relative[0] * secondAxis[0] + relative[1] * secondAxis[1] + relative[2] * secondAxis[2]
                };
            }

            return planePoints;
        }

        /// <summary>
        /// Returns two unit vectors that lie in the plane.
        /// </summary>
        public static void GetPlaneAxes(vtkPlane plane, out double[] firstAxis, out double[] secondAxis)
        {
            double[] normal = plane.GetNormal();
            double normalLength = Math.Sqrt((normal[0] * normal[0]) + (normal[1] * normal[1]) + (normal[2] * normal[2]));
            double[] unitNormal = new double[]
            {
                normal[0] / normalLength,
                normal[1] / normalLength,
                normal[2] / normalLength
            };

            // The X axis is used as the reference unless the normal lies close to it. This keeps
            // the remainder after removing the normal component from becoming nearly zero.
            double[] reference = Math.Abs(unitNormal[0]) < 0.9 ? new double[] { 1.0, 0.0, 0.0 } : new double[] { 0.0, 1.0, 0.0 };
            double projection = (reference[0] * unitNormal[0]) + (reference[1] * unitNormal[1]) + (reference[2] * unitNormal[2]);
            firstAxis = new double[]
            {
                reference[0] - (projection * unitNormal[0]),
                reference[1] - (projection * unitNormal[1]),
                reference[2] - (projection * unitNormal[2])
            };
            double firstAxisLength = Math.Sqrt((firstAxis[0] * firstAxis[0]) + (firstAxis[1] * firstAxis[1]) + (firstAxis[2] * firstAxis[2]));
            firstAxis = new double[]
            {
                firstAxis[0] / firstAxisLength,
                firstAxis[1] / firstAxisLength,
                firstAxis[2] / firstAxisLength
            };

            // secondAxis is unitNormal cross firstAxis. Both are unit vectors and orthogonal, so
            // secondAxis is a unit vector too, and firstAxis cross secondAxis gives the normal
            // back.
            secondAxis = new double[]
            {
                (unitNormal[1] * firstAxis[2]) - (unitNormal[2] * firstAxis[1]),
                (unitNormal[2] * firstAxis[0]) - (unitNormal[0] * firstAxis[2]),
                (unitNormal[0] * firstAxis[1]) - (unitNormal[1] * firstAxis[0])
            };
        }

        /// <summary>
        /// Classifies every fill triangle as inside or outside the section.
        /// Starting at the boundary of the triangulation, the classification
        /// is passed to neighbouring triangles and flips across loop edges.
        /// </summary>
        /// <returns>
        /// One value per triangle: 1 when inside, 0 when outside.  The array
        /// is null when the triangles cannot be classified consistently or
        /// some triangles are not reached.
        /// </returns>
        private static int[] GetTrianglesInsideTheCut(int[][] triangles, HashSet<long> loopEdges)
        {
            // Maps each undirected edge to the triangles that use it. An edge used by a single
            // triangle lies on the outer boundary of the triangulation.
            Dictionary<long, List<int>> edgeToTriangles = new Dictionary<long, List<int>>();
            for (int triangleIndex = 0; triangleIndex < triangles.Length; triangleIndex++)
            {
                for (int corner = 0; corner < 3; corner++)
                {
                    long edgeKey = GetEdgeKey(triangles[triangleIndex][corner], triangles[triangleIndex][(corner + 1) % 3]);
                    List<int> sharingTriangles;
                    if (!edgeToTriangles.TryGetValue(edgeKey, out sharingTriangles))
                    {
                        sharingTriangles = new List<int>();
                        edgeToTriangles.Add(edgeKey, sharingTriangles);
                    }
                    sharingTriangles.Add(triangleIndex);
                }
            }

            int[] isInside = new int[triangles.Length];
            for (int triangleIndex = 0; triangleIndex < isInside.Length; triangleIndex++)
            {
                // -1 marks a triangle that has not been classified yet.
                isInside[triangleIndex] = -1;
            }

            Queue<int> triangleQueue = new Queue<int>();

            //A triangle on the boundary of the triangulation is inside when
            //its boundary edge is a loop edge.
            foreach (KeyValuePair<long, List<int>> edgeToTriangle in edgeToTriangles)
            {
                if (edgeToTriangle.Value.Count == 1 && isInside[edgeToTriangle.Value[0]] < 0)
                {
                    isInside[edgeToTriangle.Value[0]] = loopEdges.Contains(edgeToTriangle.Key) ? 1 : 0;
                    triangleQueue.Enqueue(edgeToTriangle.Value[0]);
                }
            }

            while (triangleQueue.Count > 0)
            {
                int triangleIndex = triangleQueue.Dequeue();
                for (int corner = 0; corner < 3; corner++)
                {
                    long edgeKey = GetEdgeKey(triangles[triangleIndex][corner], triangles[triangleIndex][(corner + 1) % 3]);
                    // Crossing a loop edge flips between inside and outside. Crossing any other
                    // edge keeps the state. Example: from an inside triangle (1), the neighbour
                    // across a loop edge gets 0.
                    int neighborIsInside = loopEdges.Contains(edgeKey) ? 1 - isInside[triangleIndex] : isInside[triangleIndex];

                    List<int> sharingTriangles = edgeToTriangles[edgeKey];
                    for (int index = 0; index < sharingTriangles.Count; index++)
                    {
                        int neighborIndex = sharingTriangles[index];
                        if (neighborIndex == triangleIndex)
                        {
                            continue;
                        }

                        // A triangle that was already classified must agree with the value reached
                        // by this path.
                        if (isInside[neighborIndex] >= 0)
                        {
                            if (isInside[neighborIndex] != neighborIsInside)
                            {
                                //The classification contradicts itself.
                                return null;
                            }
                            continue;
                        }

                        isInside[neighborIndex] = neighborIsInside;
                        triangleQueue.Enqueue(neighborIndex);
                    }
                }
            }

            //Every triangle must have been classified.
            for (int triangleIndex = 0; triangleIndex < isInside.Length; triangleIndex++)
            {
                // A triangle still at -1 was never reached from any boundary seed.
                if (isInside[triangleIndex] < 0)
                {
                    return null;
                }
            }

            return isInside;
        }

        private static double GetSignedArea(double[][] planePoints, int[] triangle)
        {
            double[] p0 = planePoints[triangle[0]];
            double[] p1 = planePoints[triangle[1]];
            double[] p2 = planePoints[triangle[2]];

            // Half the 2D cross product, positive for counterclockwise corners. Example:
            // (0,0),(1,0),(0,1) gives 0.5.
            return 0.5 * (((p1[0] - p0[0]) * (p2[1] - p0[1])) - ((p2[0] - p0[0]) * (p1[1] - p0[1])));
        }

        /// <summary>
        /// Packs an edge into a key that does not depend on the point order.
        /// </summary>
        private static long GetEdgeKey(int firstPointId, int secondPointId)
        {
            // The smaller ID goes into the upper 32 bits. Example: (7,3) and (3,7) both give 3 *
            // 2^32 + 7 = 12884901895.
            if (firstPointId >= secondPointId)
            {
                return (((long)secondPointId) << 32) + firstPointId;
            }

            return (((long)firstPointId) << 32) + secondPointId;
        }
    }
}
