// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkDataSet: the base of the data sets; only vtkPolyData derives from it here.
namespace Kitware.VTK
{
    public abstract class vtkDataSet
    {
        public abstract long GetNumberOfPoints();
        public abstract long GetNumberOfCells();
        public abstract double[] GetPoint(long id);
        public abstract vtkCell GetCell(long cellId);
    }
}
