using System;
using System.Linq;
using CaeMesh;
using CaeResults;

namespace CaeModel
{
    /// <summary>
    /// The material axes of the elements a material orientation applies to.
    /// </summary>
    public static class MaterialOrientationCalculator
    {
        // Methods                                                                                                                  
        /// <summary>
        /// A material orientation sets the axes of shell elements: the triangles and quadrilaterals of a three
        /// dimensional model.
        /// </summary>
        public static bool IsShellElement(FeElement element)
        {
            return element is FeElement2D;
        }
        /// <summary>
        /// The material axes 1, 2 and the normal of the shell element: the reference axis of the orientation's coordinate
        /// system (radial, circumferential, axial for a cylindrical one, at the element center) projected onto the element
        /// and turned by the rotation angle about its normal; without an orientation the default axes of a shell.
        /// </summary>
        public static double[][] GetShellMaterialAxes(FeMesh mesh, FeElement element, MaterialOrientation orientation)
        {
            double[][] p = element.NodeIds.Take(element.NumOfCornerNodes).Select(nodeId => mesh.Nodes[nodeId].Coor).ToArray();
            double[] u = p.Length == 4 ? Subtract(p[2], p[0]) : Subtract(p[1], p[0]);
            double[] v = p.Length == 4 ? Subtract(p[3], p[1]) : Subtract(p[2], p[0]);
            double[] normal = { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
            //
            if (orientation == null) return ShellElementData.GetShellAxes(normal, null, 0);
            // The global coordinate system is not one of the mesh
            CoordinateSystem coordinateSystem;
            double[][] axes = { new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 }, new double[] { 0, 0, 1 } };
            if (mesh.CoordinateSystems.TryGetValue(orientation.CoordinateSystemName ?? "", out coordinateSystem))
                axes = coordinateSystem.GetAxes();
            if (coordinateSystem != null && coordinateSystem.Type == CoordinateSystemTypeEnum.Cylindrical)
            {
                double[] center = Enumerable.Range(0, 3).Select(i => p.Average(point => point[i])).ToArray();
                axes = ResultFieldOutputCoordinateSystemTransform.GetCylindricalAxes(axes, coordinateSystem.Center(), center);
            }
            // An axis within 0.1 degrees of the normal is replaced by the z axis, or by the x axis when it is the z axis
            int axis = (int)orientation.ReferenceAxis;
            double length = Math.Sqrt(normal.Sum(value => value * value));
            if (Math.Abs(axes[axis].Select((value, i) => value * normal[i]).Sum()) > Math.Cos(0.1 * Math.PI / 180) * length)
                axis = axis == 2 ? 0 : 2;
            return ShellElementData.GetShellAxes(normal, axes[axis], orientation.RotationAngle.Value);
        }
        private static double[] Subtract(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }
    }
}
