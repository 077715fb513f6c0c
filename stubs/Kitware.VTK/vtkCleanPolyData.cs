// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkCleanPolyData: merges coincident points (tolerance 0), drops unused points, repeated ids
// in a row and the degenerate lines (< 2 points) and polygons (< 3 points). Only the settings the
// callers make are built: point merging on, no conversion of lines, polygons or strips.
using System.Collections.Generic;

namespace Kitware.VTK
{
    public class vtkCleanPolyData
    {
        #region Variables
        private vtkPolyData _input;
        private bool _pointMerging;
        private bool _convertLinesToPoints;
        private bool _convertPolysToLines;
        private bool _convertStripsToPolys;
        private vtkPolyData _output = vtkPolyData.New();
        #endregion

        #region Methods
        public static vtkCleanPolyData New()
        {
            return new vtkCleanPolyData();
        }
        public void SetInput(vtkPolyData input)
        {
            _input = input;
        }
        public void PointMergingOn()
        {
            _pointMerging = true;
        }
        public void ConvertLinesToPointsOff()
        {
            _convertLinesToPoints = false;
        }
        public void ConvertPolysToLinesOff()
        {
            _convertPolysToLines = false;
        }
        public void ConvertStripsToPolysOff()
        {
            _convertStripsToPolys = false;
        }
        public vtkPolyData GetOutput()
        {
            return _output;
        }
        /// <summary>
        /// Only lines and polygons reach the output, and the point and cell data of the input are
        /// not carried over. VTK's vtkCleanPolyData also passes on vertices and triangle strips
        /// with their attribute data.
        /// </summary>
        public void Update()
        {
            vtkPoints points = vtkPoints.New();
            Dictionary<(double, double, double), long> coorToId = new Dictionary<(double, double, double), long>();
            Dictionary<long, long> oldToNew = new Dictionary<long, long>();
            //
            _output = vtkPolyData.New();
            _output.SetPoints(points);
            _output.SetLines(CleanCells(_input.GetLines(), 2, points, coorToId, oldToNew));
            _output.SetPolys(CleanCells(_input.GetPolys(), 3, points, coorToId, oldToNew));
        }
        private vtkCellArray CleanCells(vtkCellArray cells, int minNumberOfPoints, vtkPoints points,
                                        Dictionary<(double, double, double), long> coorToId, Dictionary<long, long> oldToNew)
        {
            vtkCellArray cleanCells = vtkCellArray.New();
            foreach (long[] cell in cells._cells)
            {
                List<long> ids = new List<long>();
                foreach (long oldId in cell)
                {
                    long newId;
                    if (!oldToNew.TryGetValue(oldId, out newId))
                    {
                        double[] p = _input.GetPoint(oldId);
                        if (!_pointMerging || !coorToId.TryGetValue((p[0], p[1], p[2]), out newId))
                        {
                            newId = points.InsertNextPoint(p[0], p[1], p[2]);
                            coorToId[(p[0], p[1], p[2])] = newId;
                        }
                        oldToNew.Add(oldId, newId);
                    }
                    if (ids.Count == 0 || ids[ids.Count - 1] != newId) ids.Add(newId);
                }
                if (minNumberOfPoints == 3 && ids.Count > 1 && ids[0] == ids[ids.Count - 1]) ids.RemoveAt(ids.Count - 1);
                if (ids.Count < minNumberOfPoints) continue;
                //
                vtkIdList cleanCell = vtkIdList.New();
                foreach (long id in ids) cleanCell.InsertNextId(id);
                cleanCells.InsertNextCell(cleanCell);
            }
            return cleanCells;
        }
        #endregion
    }
}
