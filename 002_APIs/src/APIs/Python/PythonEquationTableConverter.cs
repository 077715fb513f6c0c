/*
 * Turns Python arguments into EquationString values and tables, and writes them into
 * EquationContainer instances. Python objects are inspected and read only while the GIL is held,
 * while .NET values go straight to PythonValueConverter. ToTable relies on ToRows to turn any
 * Python iterable into a list of rows, then converts each row with a fixed column count. SetTable
 * and SetEquation pass the results on to PythonModelArgumentCheck, with argument names indexed per
 * row for error messages.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using Python.Runtime;

namespace APIs.Python
{
    /// <summary>
    /// Converts a Python value or equation, or a list of rows of them, into equation strings, and fills equation
    /// containers with them, for the detached parts made by pmx.create.
    /// </summary>
    internal static class PythonEquationTableConverter
    {
        #region Methods

        // A number or a string, not a list
        public static bool IsScalar(object value)
        {
            // A .NET bool is IConvertible, so it is turned away here before the IConvertible test
            // below could accept it.
            if (value == null || value is bool)
                return false;
            // A Python object is IConvertible too: a list is not a scalar
            if (value is PyObject pythonValue)
            {
                using (Py.GIL())
                    return PyString.IsStringType(pythonValue) || PyFloat.IsFloatType(pythonValue) || PyInt.IsIntType(pythonValue);
            }
            // A .NET string is also IEnumerable; treating it as scalar keeps ToRows from splitting
            // it into characters.
            return value is string || value is IConvertible;
        }

        public static EquationString ToEquation(object value, string argumentName)
        {
            if (value is PyObject pythonValue)
            {
                using (Py.GIL())
                {
                    // Strings stay equation text, and Python ints and floats both become double.
                    if (PyString.IsStringType(pythonValue))
                        value = pythonValue.As<string>();
                    else if (PyFloat.IsFloatType(pythonValue) || PyInt.IsIntType(pythonValue))
                        value = pythonValue.As<double>();
                    else
                        throw new PythonAPIException("The argument '" + argumentName + "' must be a number or an equation string.");
                }
            }
            return PythonValueConverter.ToEquationString(value, argumentName);
        }

        public static EquationString[][] ToTable(object value, string argumentName, int columnCount)
        {
            List<object> rows = ToRows(value, argumentName);
            if (rows.Count == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must contain at least one row.");
            //
            EquationString[][] table = new EquationString[rows.Count][];
            for (int i = 0; i < rows.Count; i++)
            {
                // The name passed down gets the row index, e.g. "constants[2]", so an error points
                // at the row.
                table[i] = PythonValueConverter.ToEquationArray(rows[i], argumentName + "[" + i + "]", columnCount);
            }
            return table;
        }

        public static void SetEquation(EquationContainer container, object value, string argumentName)
        {
            PythonModelArgumentCheck.SetEquation(container, ToEquation(value, argumentName), argumentName);
        }

        public static void SetTable(EquationContainer[][] table, EquationString[][] equations, string argumentName)
        {
            // Walks the containers' rows, so equations needs at least as many rows as table.
            // CreateFromTable builds both from the same shape.
            for (int i = 0; i < table.Length; i++)
                PythonModelArgumentCheck.SetEquations(table[i], equations[i], argumentName + "[" + i + "]");
        }

        public static double[][] ToValues(EquationContainer[][] table)
        {
            double[][] values = new double[table.Length][];
            for (int i = 0; i < table.Length; i++)
            {
                values[i] = new double[table[i].Length];
                for (int j = 0; j < table[i].Length; j++) values[i][j] = table[i][j].Value;
            }
            return values;
        }

        private static List<object> ToRows(object value, string argumentName)
        {
            // Scalars are refused here even though a string is enumerable.
            if (value == null || IsScalar(value))
                throw new PythonAPIException("The argument '" + argumentName + "' must be a list of rows.");
            //
            List<object> rows = new List<object>();
            if (value is PyObject pythonValue)
            {
                using (Py.GIL())
                using (PyObject builtins = Py.Import("builtins"))
                using (PyObject listType = builtins.GetAttr("list"))
                using (PyObject items = listType.Invoke(pythonValue))
                {
                    for (int i = 0; i < items.Length(); i++) rows.Add(items.GetItem(i));
                }
            }
            else if (value is System.Collections.IEnumerable enumerable)
            {
                foreach (object row in enumerable) rows.Add(row);
            }
            else
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must be a list of rows.");
            }
            return rows;
        }

        #endregion
    }
}
