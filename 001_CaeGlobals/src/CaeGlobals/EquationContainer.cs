using System;
using System.ComponentModel;

namespace CaeGlobals
{
    /// <summary>
    /// A value given as a number or as an equation of parameters. The value of an equation is evaluated with the
    /// existing parameters (MyNCalc) each time it is read.
    /// </summary>
    [Serializable]
    public class EquationContainer
    {
        // Variables                                                                                                                
        private Type _stringDoubleConverterType;
        private EquationString _equation;
        private Func<double, double> _checkValue;
        private bool _allowNaN;


        // Properties                                                                                                               
        public EquationString Equation
        {
            get { return _equation; }
            set { SetEquation(value.Equation, true); }
        }
        /// <summary>
        /// The text of the value: a number or an equation.
        /// </summary>
        public string String { get { return _equation.Equation; } }
        public double Value { get { return GetValue(_equation.Equation); } }


        // Constructors                                                                                                             
        /// <summary>
        /// A value with the converter of its text, its initial value, the check that returns a value to be stored in
        /// its place or throws, and whether a value that is not a number (a blank value) is allowed.
        /// </summary>
        public EquationContainer(Type stringDoubleConverterType, double value, Func<double, double> checkValue = null,
                                 bool allowNaN = false)
        {
            _stringDoubleConverterType = stringDoubleConverterType;
            _checkValue = checkValue;
            _allowNaN = allowNaN;
            _equation = new EquationString(GetConverter().ConvertToString(value));
        }


        // Methods                                                                                                                  
        public bool IsEquation()
        {
            return _equation.IsEquation();
        }
        /// <summary>
        /// Sets the equation after evaluating it; the value is checked if checkValue is set. Throws a CaeException if
        /// the equation cannot be evaluated or the value is refused, and then the container keeps its equation.
        /// </summary>
        public void SetEquation(string equation, bool checkValue = true)
        {
            if (equation == null) throw new CaeException("The equation must not be empty.");
            //
            equation = equation.Trim();
            double value = GetValue(equation);
            if (checkValue)
            {
                if (double.IsNaN(value) && !_allowNaN) throw new CaeException("The value '" + equation +
                                                                               "' is not a number.");
                if (_checkValue != null && !double.IsNaN(value))
                {
                    double checkedValue = _checkValue(value);
                    if (checkedValue != value && !equation.StartsWith("="))
                        equation = GetConverter().ConvertToString(checkedValue);
                }
            }
            _equation = new EquationString(equation);
        }
        public void SetEquationFromValue(double value, bool checkValue = true)
        {
            SetEquation(GetConverter().ConvertToString(value), checkValue);
        }
        private double GetValue(string equation)
        {
            return GetConverter().ConvertToDouble(equation);
        }
        private StringDoubleConverter GetConverter()
        {
            StringDoubleConverter converter = null;
            if (_stringDoubleConverterType != null && typeof(StringDoubleConverter).IsAssignableFrom(_stringDoubleConverterType))
                converter = Activator.CreateInstance(_stringDoubleConverterType) as StringDoubleConverter;
            return converter ?? new StringDoubleConverter();
        }
        public override string ToString()
        {
            return _equation.Equation;
        }
    }
}
