using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeGlobals
{
    /// <summary>
    /// Evaluates the equations of named parameters, which may use each other in any order.
    /// </summary>
    public static class EquationParameterResolver
    {
        // Methods                                                                                                                  
        /// <summary>
        /// Evaluates the equations (name, equation) with the property parameters. Returns the errors of the parameters
        /// that cannot be evaluated, by name; the values of the others are returned in values. The evaluated
        /// parameters are left in MyNCalc.ExistingParameters.
        /// </summary>
        public static Dictionary<string, string> Evaluate(List<KeyValuePair<string, string>> nameEquations,
                                                          IDictionary<string, double> propertyParameters,
                                                          out Dictionary<string, double> values)
        {
            OrderedDictionary<string, object> parameters = MyNCalc.CreateParameters();
            if (propertyParameters != null)
            {
                foreach (KeyValuePair<string, double> entry in propertyParameters) parameters[entry.Key] = entry.Value;
            }
            MyNCalc.ExistingParameters = parameters;
            //
            values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> unresolved = nameEquations.ToList();
            // Each pass evaluates the parameters whose parameters are known
            bool resolved = true;
            while (resolved && unresolved.Count > 0)
            {
                resolved = false;
                errors.Clear();
                foreach (KeyValuePair<string, string> nameEquation in unresolved.ToArray())
                {
                    try
                    {
                        double value = new StringDoubleConverter().ConvertToDouble(nameEquation.Value ?? "");
                        if (double.IsNaN(value) || double.IsInfinity(value))
                            throw new CaeException("The value of the parameter is not a finite number.");
                        values[nameEquation.Key] = value;
                        parameters[nameEquation.Key] = value;
                        unresolved.Remove(nameEquation);
                        resolved = true;
                    }
                    catch (CaeException ex)
                    {
                        errors[nameEquation.Key] = ex.Message;
                    }
                }
            }
            if (unresolved.Count == 0) errors.Clear();
            return errors;
        }
    }
}
