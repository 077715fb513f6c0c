// Stand-in for Kitware's VTK wrapper (ActiViz, namespace Kitware.VTK), written from the calls in
// 008_CaeGlobals/src/CaeGlobals/Section/SectionViewCap.cs and SectionViewHatch.cs.
// vtkPlane: a plane given by an origin and a normal; as in VTK the normal is kept as given.
namespace Kitware.VTK
{
    public class vtkPlane
    {
        #region Variables
        private double[] _origin = new double[] { 0, 0, 0 };
        private double[] _normal = new double[] { 0, 0, 1 };
        #endregion

        #region Methods
        public static vtkPlane New()
        {
            return new vtkPlane();
        }
        public void SetOrigin(double x, double y, double z)
        {
            _origin = new double[] { x, y, z };
        }
        public double[] GetOrigin()
        {
            return (double[])_origin.Clone();
        }
        public void SetNormal(double x, double y, double z)
        {
            _normal = new double[] { x, y, z };
        }
        public double[] GetNormal()
        {
            return (double[])_normal.Clone();
        }
        public double EvaluateFunction(double[] point)
        {
            return _normal[0] * (point[0] - _origin[0]) + _normal[1] * (point[1] - _origin[1]) + _normal[2] * (point[2] - _origin[2]);
        }
        #endregion
    }
}
