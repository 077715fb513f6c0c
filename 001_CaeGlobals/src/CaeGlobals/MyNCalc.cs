using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NCalc;
using NCalc.Handlers;

namespace CaeGlobals
{
    /// <summary>
    /// Evaluates the equations of values (NCalc) with the parameters the model defines.
    /// </summary>
    public static class MyNCalc
    {
        // Variables                                                                                                                
        private static readonly string[] _constantNames = new string[] { "Pi", "E" };
        private static readonly string[] _functionNames = new string[]
        {
            "Abs", "Acos", "Asin", "Atan", "Atan2", "Ceiling", "Cos", "Exp", "Floor", "IEEERemainder", "Ln", "Log",
            "Log10", "Max", "Min", "Pow", "Round", "Sign", "Sin", "Sqrt", "Tan", "Truncate", "if", "ifs", "in"
        };
        private static OrderedDictionary<string, object> _existingParameters = CreateParameters();


        // Properties                                                                                                               
        /// <summary>
        /// The parameters, by name, the equations are evaluated with; names are compared regardless of case.
        /// </summary>
        public static OrderedDictionary<string, object> ExistingParameters
        {
            get { return _existingParameters; }
            set { _existingParameters = value ?? CreateParameters(); }
        }


        // Methods                                                                                                                  
        public static OrderedDictionary<string, object> CreateParameters()
        {
            return new OrderedDictionary<string, object>("Parameters", StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The names an equation gives a meaning to on its own: the constants and the functions.
        /// </summary>
        public static string[] GetReservedParameterNames()
        {
            return _constantNames.Concat(_functionNames).ToArray();
        }
        /// <summary>
        /// Evaluates the equation, without its leading '=', with the existing parameters. Throws a CaeException if the
        /// equation cannot be evaluated, also when it names a parameter that does not exist.
        /// </summary>
        public static double SolveEquation(string equation)
        {
            return SolveEquation(equation, _existingParameters);
        }
        public static double SolveEquation(string equation, IDictionary<string, object> parameters)
        {
            if (string.IsNullOrWhiteSpace(equation)) throw new CaeException("The equation is empty.");
            //
            object result;
            try
            {
                Expression expression = new Expression(equation, ExpressionOptions.IgnoreCaseAtBuiltInFunctions);
                expression.EvaluateParameter += delegate (string name, ParameterEventArgs args)
                {
                    if (parameters.TryGetValue(name, out object value)) args.Result = value;
                    else if (string.Equals(name, "Pi", StringComparison.OrdinalIgnoreCase)) args.Result = Math.PI;
                    else if (string.Equals(name, "E", StringComparison.OrdinalIgnoreCase)) args.Result = Math.E;
                    else throw new CaeException("The parameter '" + name + "' does not exist.");
                };
                result = expression.Evaluate();
            }
            catch (CaeException)
            {
                throw;
            }
            catch (Exception ex)
            {
                CaeException inner = ex.InnerException as CaeException;
                if (inner != null) throw inner;
                throw new CaeException("The equation '" + equation + "' cannot be evaluated: " + ex.Message, ex);
            }
            //
            try
            {
                return Convert.ToDouble(result, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new CaeException("The equation '" + equation + "' does not evaluate to a number.", ex);
            }
        }
    }
}
