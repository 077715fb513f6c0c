// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkCellArray: a list of cells, each an array of point ids.
using System.Collections.Generic;

namespace Kitware.VTK
{
    public class vtkCellArray
    {
        #region Variables
        internal List<long[]> _cells = new List<long[]>();
        #endregion

        #region Methods
        public static vtkCellArray New()
        {
            return new vtkCellArray();
        }
        public long InsertNextCell(vtkIdList ids)
        {
            _cells.Add(ids._ids.ToArray());
            return _cells.Count - 1;
        }
        public long GetNumberOfCells()
        {
            return _cells.Count;
        }
        #endregion
    }
}
