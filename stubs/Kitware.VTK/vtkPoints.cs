// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkPoints: a growable list of 3-D points.
using System.Collections.Generic;

namespace Kitware.VTK
{
    /// <summary>
    /// Keeps each point as a separate three-value array in a list, and GetPoint hands back a copy.
    /// </summary>
    public class vtkPoints
    {
        #region Variables
        internal List<double[]> _points = new List<double[]>();
        #endregion

        #region Methods
        public static vtkPoints New()
        {
            return new vtkPoints();
        }
        public long GetNumberOfPoints()
        {
            return _points.Count;
        }
        public void SetNumberOfPoints(long numberOfPoints)
        {
            while (_points.Count < numberOfPoints) _points.Add(new double[3]);
            if (_points.Count > numberOfPoints) _points.RemoveRange((int)numberOfPoints, _points.Count - (int)numberOfPoints);
        }
        public void SetPoint(long id, double x, double y, double z)
        {
            _points[(int)id] = new double[] { x, y, z };
        }
        public long InsertNextPoint(double x, double y, double z)
        {
            _points.Add(new double[] { x, y, z });
            return _points.Count - 1;
        }
        public double[] GetPoint(long id)
        {
            return (double[])_points[(int)id].Clone();
        }
        #endregion
    }
}
