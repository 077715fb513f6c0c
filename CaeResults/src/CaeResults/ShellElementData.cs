using System;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// A layer of a shell section: its thickness, the angle in degrees of its material axes about the shell normal from
    /// the axes of the element, the plane stress constants E1, E2, nu12 and G12 of its material and its composite
    /// strengths Xt, Xc, Yt, Yc, S12, S23 and the Tsai-Wu coefficient (null when the material has none).
    /// </summary>
    [Serializable]
    public class ShellLayerData
    {
        // Properties                                                                                                               
        public double Thickness { get; set; }
        public double Angle { get; set; }
        public double[] PlaneStressConstants { get; set; }
        public double[] Strengths { get; set; }
    }

    /// <summary>
    /// A shell element of the model the results were solved from: its material axes 1 and 2 and its normal, and its
    /// layers from the bottom to the top.
    /// </summary>
    [Serializable]
    public class ShellElementData
    {
        // Properties                                                                                                               
        public double[][] Axes { get; set; }
        public ShellLayerData[] Layers { get; set; }


        // Methods                                                                                                                  
        /// <summary>
        /// The index of the layer at the distance from the bottom of the shell; a point between two layers is in the lower.
        /// </summary>
        public int GetLayerIndex(double distance)
        {
            double top = 0;
            for (int i = 0; i < Layers.Length - 1; i++)
            {
                top += Layers[i].Thickness;
                if (distance <= top * (1 + 1E-6)) return i;
            }
            return Layers.Length - 1;
        }
        /// <summary>
        /// The material axes of the layer: the axes of the element turned about the normal by the angle of the layer.
        /// </summary>
        public double[][] GetLayerAxes(int layerIndex)
        {
            double angle = Layers[layerIndex].Angle * Math.PI / 180;
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double[] a1 = Enumerable.Range(0, 3).Select(i => c * Axes[0][i] + s * Axes[1][i]).ToArray();
            double[] a2 = Enumerable.Range(0, 3).Select(i => -s * Axes[0][i] + c * Axes[1][i]).ToArray();
            return new double[][] { a1, a2, Axes[2] };
        }
        /// <summary>
        /// The material axes of a shell: the reference direction projected onto the shell plane is axis 1 (the global x
        /// axis when none is given, or the global z axis for a shell normal to x), turned about the normal by the angle in
        /// degrees; axis 2 completes the right-handed axes with the normal as axis 3.
        /// </summary>
        public static double[][] GetShellAxes(double[] normal, double[] reference, double angle)
        {
            double[] n = Normalize(normal);
            double[] r = reference ?? new double[] { 1, 0, 0 };
            if (reference == null && Math.Abs(n[0]) > Math.Cos(0.1 * Math.PI / 180)) r = new double[] { 0, 0, 1 };
            double rn = r[0] * n[0] + r[1] * n[1] + r[2] * n[2];
            double[] a1 = Normalize(new double[] { r[0] - rn * n[0], r[1] - rn * n[1], r[2] - rn * n[2] });
            double[] a2 = Cross(n, a1);
            ShellElementData data = new ShellElementData { Axes = new double[][] { a1, a2, n },
                                                           Layers = new[] { new ShellLayerData { Angle = angle } } };
            return data.GetLayerAxes(0);
        }
        private static double[] Normalize(double[] v)
        {
            double length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return new double[] { v[0] / length, v[1] / length, v[2] / length };
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
    }
}
