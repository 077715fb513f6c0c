/*
 * Wraps plain doubles in equation containers and measures a vector of such containers by its
 * Euclidean length.
 */
using CaeGlobals;

namespace CaeModel
{
    /// <summary>
    /// Creates the equation containers the model items hold their values in.
    /// </summary>
    internal static class EquationValues
    {
        // Methods                                                                                                                  
        public static EquationContainer Create(double value)
        {
            return new EquationContainer(typeof(StringDoubleConverter), value, null, false);
        }
        public static double Length(params EquationContainer[] components)
        {
            double sum = 0;
            // Sums the squares of the current values, so no components give 0; for example, 3 and
            // 4 give sqrt(25) = 5.
            foreach (EquationContainer component in components) sum += component.Value * component.Value;
            return System.Math.Sqrt(sum);
        }
    }
}
