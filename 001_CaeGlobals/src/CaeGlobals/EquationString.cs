/*
 * Holds the text of a value and tells whether it is an equation. Leading whitespace is ignored for
 * that test, so "  =a+1" counts as an equation while "5", "" and null do not. The text is stored
 * exactly as given, untrimmed, and may be null.
 */
using System;

namespace CaeGlobals
{
    /// <summary>
    /// The text of a value: a number, or an equation of parameters that starts with '='.
    /// </summary>
    [Serializable]
    public class EquationString
    {
        // Variables                                                                                                                
        private string _equation;


        // Properties                                                                                                               
        public string Equation { get { return _equation; } set { _equation = value; } }


        // Constructors                                                                                                             
        public EquationString(string equation)
        {
            _equation = equation;
        }


        // Methods                                                                                                                  
        public bool IsEquation()
        {
            // Only leading whitespace is skipped; "a=1" does not count as an equation.
            return _equation != null && _equation.TrimStart().StartsWith("=");
        }
        public override string ToString()
        {
            return _equation;
        }
    }
}
