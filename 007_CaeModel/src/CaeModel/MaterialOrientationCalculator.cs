using CaeMesh;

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
    }
}
