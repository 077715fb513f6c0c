// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkPolyData: points with lines and polygons; as in VTK the cell ids count the lines first, then the polygons.
namespace Kitware.VTK
{
    /// <summary>
    /// Holds the given points, line and polygon arrays by reference and answers counts and cells
    /// from them.
    /// </summary>
    public class vtkPolyData : vtkDataSet
    {
        #region Variables
        private vtkPoints _points = vtkPoints.New();
        private vtkCellArray _lines = vtkCellArray.New();
        private vtkCellArray _polys = vtkCellArray.New();
        #endregion

        #region Methods
        public static vtkPolyData New()
        {
            return new vtkPolyData();
        }
        public void SetPoints(vtkPoints points)
        {
            _points = points;
        }
        public vtkPoints GetPoints()
        {
            return _points;
        }
        public void SetLines(vtkCellArray lines)
        {
            _lines = lines;
        }
        public vtkCellArray GetLines()
        {
            return _lines;
        }
        public void SetPolys(vtkCellArray polys)
        {
            _polys = polys;
        }
        public vtkCellArray GetPolys()
        {
            return _polys;
        }
        public long GetNumberOfLines()
        {
            return _lines.GetNumberOfCells();
        }
        public long GetNumberOfPolys()
        {
            return _polys.GetNumberOfCells();
        }
        public override long GetNumberOfPoints()
        {
            return _points.GetNumberOfPoints();
        }
        /// <summary>
        /// Lines and polygons only: VTK's vtkPolyData also counts vertex and strip cells, which
        /// this stub does not keep.
        /// </summary>
        public override long GetNumberOfCells()
        {
            return GetNumberOfLines() + GetNumberOfPolys();
        }
        public override double[] GetPoint(long id)
        {
            return _points.GetPoint(id);
        }
        public override vtkCell GetCell(long cellId)
        {
            long numberOfLines = GetNumberOfLines();
            if (cellId < numberOfLines) return new vtkCell(_lines._cells[(int)cellId]);
            return new vtkCell(_polys._cells[(int)(cellId - numberOfLines)]);
        }
        #endregion
    }
}
