// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkIdList: a growable list of point ids.
using System.Collections.Generic;

namespace Kitware.VTK
{
    public class vtkIdList
    {
        #region Variables
        internal List<long> _ids = new List<long>();
        #endregion

        #region Methods
        public static vtkIdList New()
        {
            return new vtkIdList();
        }
        public long InsertNextId(long id)
        {
            _ids.Add(id);
            return _ids.Count - 1;
        }
        #endregion
    }
}
