// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkCutter: cuts the polygons of the input with the cut function plane at each contour value
// (value = plane.EvaluateFunction, i.e. the distance along a unit normal) and gives line segments.
// Points on a cut edge are shared; each segment runs along planeNormal x polygonNormal, so the
// segments of a consistently oriented closed surface form oriented loops. Lines and strips are not cut.
using System.Collections.Generic;

namespace Kitware.VTK
{
    public class vtkCutter
    {
        #region Variables
        private vtkPlane _cutFunction;
        private vtkDataSet _input;
        private bool _generateCutScalars;
        private List<double> _values = new List<double> { 0.0 };
        private vtkPolyData _output = vtkPolyData.New();
        #endregion

        #region Methods
        public static vtkCutter New()
        {
            return new vtkCutter();
        }
        public void SetCutFunction(vtkPlane cutFunction)
        {
            _cutFunction = cutFunction;
        }
        public void SetInput(vtkDataSet input)
        {
            _input = input;
        }
        public void GenerateCutScalarsOff()
        {
            _generateCutScalars = false;
        }
        public void SetNumberOfContours(int numberOfContours)
        {
            while (_values.Count < numberOfContours) _values.Add(0.0);
            if (_values.Count > numberOfContours) _values.RemoveRange(numberOfContours, _values.Count - numberOfContours);
        }
        public void SetValue(int index, double value)
        {
            _values[index] = value;
        }
        public vtkPolyData GetOutput()
        {
            return _output;
        }
        public void Update()
        {
            vtkPoints points = vtkPoints.New();
            vtkCellArray lines = vtkCellArray.New();
            Dictionary<(int, long, long), long> edgePointIds = new Dictionary<(int, long, long), long>();
            double[] planeNormal = _cutFunction.GetNormal();
            //
            int numberOfPoints = (int)_input.GetNumberOfPoints();
            double[][] coor = new double[numberOfPoints][];
            double[] distance = new double[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                coor[i] = _input.GetPoint(i);
                distance[i] = _cutFunction.EvaluateFunction(coor[i]);
            }
            //
            for (int cellId = 0; cellId < _input.GetNumberOfCells(); cellId++)
            {
                vtkCell cell = _input.GetCell(cellId);
                int n = (int)cell.GetNumberOfPoints();
                // Cells of fewer than three points are skipped, and every other cell is treated as
                // one polygon through its point ids. So lines give no cut points and a 3D cell is
                // not cut as a volume, whereas VTK's vtkCutter cuts lines into vertices and 3D
                // cells into polygons.
                if (n < 3) continue;
                long[] ids = new long[n];
                for (int i = 0; i < n; i++) ids[i] = cell.GetPointId(i);
                // Newell normal of the polygon
                double[] polyNormal = new double[3];
                for (int i = 0; i < n; i++)
                {
                    double[] a = coor[ids[i]];
                    double[] b = coor[ids[(i + 1) % n]];
                    polyNormal[0] += (a[1] - b[1]) * (a[2] + b[2]);
                    polyNormal[1] += (a[2] - b[2]) * (a[0] + b[0]);
                    polyNormal[2] += (a[0] - b[0]) * (a[1] + b[1]);
                }
                double[] direction = Cross(planeNormal, polyNormal);
                //
                for (int valueIndex = 0; valueIndex < _values.Count; valueIndex++)
                {
                    List<long> crossings = new List<long>();
                    for (int i = 0; i < n; i++)
                    {
                        long i0 = ids[i];
                        long i1 = ids[(i + 1) % n];
                        double d0 = distance[i0] - _values[valueIndex];
                        double d1 = distance[i1] - _values[valueIndex];
                        if ((d0 < 0) == (d1 < 0)) continue;
                        //
                        var key = (valueIndex, System.Math.Min(i0, i1), System.Math.Max(i0, i1));
                        long pointId;
                        if (!edgePointIds.TryGetValue(key, out pointId))
                        {
                            double t = d0 / (d0 - d1);
                            pointId = points.InsertNextPoint(coor[i0][0] + t * (coor[i1][0] - coor[i0][0]),
                                                             coor[i0][1] + t * (coor[i1][1] - coor[i0][1]),
                                                             coor[i0][2] + t * (coor[i1][2] - coor[i0][2]));
                            edgePointIds.Add(key, pointId);
                        }
                        crossings.Add(pointId);
                    }
                    // Pair the crossings in their order around the polygon
                    for (int i = 0; i + 1 < crossings.Count; i += 2)
                    {
                        double[] a = points.GetPoint(crossings[i]);
                        double[] b = points.GetPoint(crossings[i + 1]);
                        double dot = direction[0] * (b[0] - a[0]) + direction[1] * (b[1] - a[1]) + direction[2] * (b[2] - a[2]);
                        vtkIdList line = vtkIdList.New();
                        line.InsertNextId(dot >= 0 ? crossings[i] : crossings[i + 1]);
                        line.InsertNextId(dot >= 0 ? crossings[i + 1] : crossings[i]);
                        lines.InsertNextCell(line);
                    }
                }
            }
            //
            _output = vtkPolyData.New();
            _output.SetPoints(points);
            _output.SetLines(lines);
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        #endregion
    }
}
