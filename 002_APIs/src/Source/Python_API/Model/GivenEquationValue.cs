using CaeGlobals;

namespace APIs.Python.Model
{
    /// <summary>
    /// Applies the boundary condition and load expression values given from
    /// Python, which accept a number or equation string rather than a
    /// constant.
    /// </summary>
    internal static class GivenEquationValue
    {
        /// <summary>
        /// Evaluates an equation against the equations of a container, through
        /// a copy, so that the container itself is left unchanged.
        /// </summary>
        /// <param name="container">
        /// The container holding the equations, such as a boundary condition.
        /// </param>
        /// <param name="equation">
        /// The equation to evaluate.
        /// </param>
        /// <param name="argumentName">
        /// The name of the argument, for the error message.
        /// </param>
        /// <returns>
        /// The evaluated value.
        /// </returns>
        public static double Evaluate(
            EquationContainer container,
            EquationString equation,
            string argumentName)
        {
            // Setting the equation is what evaluates it, so it is done on a copy. The caller's
            // container keeps its own equation even when the given one fails.
            EquationContainer copy = container.DeepClone();
            try
            {
                // A CaeException from the setter is rethrown as a PythonAPIException that names
                // the Python argument, so the caller sees which argument failed.
                copy.Equation = equation;
            }
            catch (CaeException exception)
            {
                throw new PythonAPIException(
                    "The argument '" + argumentName + "' is not valid: " +
                    exception.Message);
            }
            return copy.Value;
        }

        /// <summary>
        /// Refuses a component value of a distributed load that acts out of a
        /// two dimensional model's plane and therefore is not stored.
        /// </summary>
        /// <param name="container">
        /// The distributed load.
        /// </param>
        /// <param name="equation">
        /// The given value.
        /// </param>
        /// <param name="argumentName">
        /// The name of the argument, for the error message.
        /// </param>
        /// <param name="component">
        /// The name of the component, for the error message.
        /// </param>
        public static void RefuseOutOfPlaneValue(
            EquationContainer container,
            EquationString equation,
            string argumentName,
            string component)
        {
            double value = Evaluate(container, equation, argumentName);
            // The comparison is exact, so any nonzero result is refused however small it is. An
            // equation that evaluates to 0 passes just as the number 0 does.
            if (value != 0.0)
            {
                throw new PythonAPIException(
                    component + " is " + value.ToString() +
                    ", but a two dimensional model has no value out of its " +
                    "plane. Give 0 or leave it out.");
            }
        }
    }
}
