// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkCell: one cell of a data set given by its point ids.
namespace Kitware.VTK
{
    public class vtkCell
    {
        #region Variables
        private long[] _pointIds;
        #endregion

        #region Constructors
        internal vtkCell(long[] pointIds)
        {
            _pointIds = pointIds;
        }
        #endregion

        #region Methods
        public long GetNumberOfPoints()
        {
            return _pointIds.Length;
        }
        public long GetPointId(int index)
        {
            return _pointIds[index];
        }
        #endregion
    }
}
