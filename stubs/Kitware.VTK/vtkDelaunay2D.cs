// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkDelaunay2D: the plainest version the callers need - a Bowyer-Watson Delaunay triangulation of
// the input points projected on z = 0 (projection plane mode 0) inside a large bounding triangle
// whose triangles are dropped at the end (bounding triangulation off). The source lines are kept
// but NOT recovered as constraint edges, and the tolerance is not used to merge points; so only
// loops whose edges are Delaunay edges (e.g. convex loops) come out as triangle edges.
using System;
using System.Collections.Generic;

namespace Kitware.VTK
{
    public class vtkDelaunay2D
    {
        #region Variables
        private vtkPolyData _input;
        private vtkPolyData _source;
        private int _projectionPlaneMode;
        private double _tolerance;
        private bool _boundingTriangulation;
        private vtkPolyData _output = vtkPolyData.New();
        #endregion

        #region Methods
        public static vtkDelaunay2D New()
        {
            return new vtkDelaunay2D();
        }
        public void SetInput(vtkPolyData input)
        {
            _input = input;
        }
        public void SetSource(vtkPolyData source)
        {
            _source = source;
        }
        public void SetProjectionPlaneMode(int projectionPlaneMode)
        {
            _projectionPlaneMode = projectionPlaneMode;
        }
        public void SetTolerance(double tolerance)
        {
            _tolerance = tolerance;
        }
        public void BoundingTriangulationOff()
        {
            _boundingTriangulation = false;
        }
        public vtkPolyData GetOutput()
        {
            return _output;
        }
        public void Update()
        {
            int n = (int)_input.GetNumberOfPoints();
            double[][] p = new double[n + 3][];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                p[i] = _input.GetPoint(i);
                minX = Math.Min(minX, p[i][0]);
                minY = Math.Min(minY, p[i][1]);
                maxX = Math.Max(maxX, p[i][0]);
                maxY = Math.Max(maxY, p[i][1]);
            }
            // Bounding triangle far around the points
            double cx = 0.5 * (minX + maxX);
            double cy = 0.5 * (minY + maxY);
            double size = 1000.0 * Math.Max(Math.Max(maxX - minX, maxY - minY), 1e-12);
            p[n] = new double[] { cx - 2 * size, cy - size };
            p[n + 1] = new double[] { cx + 2 * size, cy - size };
            p[n + 2] = new double[] { cx, cy + 2 * size };
            List<int[]> triangles = new List<int[]> { new int[] { n, n + 1, n + 2 } };
            //
            for (int i = 0; i < n; i++)
            {
                // The triangles whose circumcircle holds the point form a cavity
                List<int[]> bad = triangles.FindAll(t => InCircle(p[t[0]], p[t[1]], p[t[2]], p[i]));
                Dictionary<(int, int), int> edgeCount = new Dictionary<(int, int), int>();
                foreach (int[] t in bad)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        var key = (Math.Min(t[j], t[(j + 1) % 3]), Math.Max(t[j], t[(j + 1) % 3]));
                        edgeCount[key] = edgeCount.TryGetValue(key, out int count) ? count + 1 : 1;
                    }
                }
                triangles.RemoveAll(t => bad.Contains(t));
                // Connect the cavity boundary (counter-clockwise edges) to the point
                foreach (int[] t in bad)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        if (edgeCount[(Math.Min(t[j], t[(j + 1) % 3]), Math.Max(t[j], t[(j + 1) % 3]))] == 1)
                            triangles.Add(new int[] { t[j], t[(j + 1) % 3], i });
                    }
                }
            }
            //
            vtkCellArray polys = vtkCellArray.New();
            foreach (int[] t in triangles)
            {
                if (t[0] >= n || t[1] >= n || t[2] >= n) continue;
                vtkIdList poly = vtkIdList.New();
                foreach (int id in t) poly.InsertNextId(id);
                polys.InsertNextCell(poly);
            }
            _output = vtkPolyData.New();
            _output.SetPoints(_input.GetPoints());
            _output.SetPolys(polys);
        }
        // True when d lies strictly inside the circumcircle of the counter-clockwise triangle a, b, c
        private static bool InCircle(double[] a, double[] b, double[] c, double[] d)
        {
            double adx = a[0] - d[0], ady = a[1] - d[1];
            double bdx = b[0] - d[0], bdy = b[1] - d[1];
            double cdx = c[0] - d[0], cdy = c[1] - d[1];
            double det = (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy)
                       - (bdx * bdx + bdy * bdy) * (adx * cdy - cdx * ady)
                       + (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
            return det > 0;
        }
        #endregion
    }
}
