/*
 * Turns script arguments into double[] or double[][] for the CAE API. Python objects go through
 * builtins.list, so tuples, ranges and other iterables are accepted, while CLR enumerables are
 * read directly; strings, dicts and None are refused as containers. Each item must be a real
 * number: booleans and strings are refused even though Python treats bool as int. The Finite
 * variants convert first and then reject NaN and infinity, and every error is a PythonAPIException
 * naming the argument.
 */
using Python.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace APIs.Python
{
    internal static class PythonDoubleListConverter
    {
        /// <summary>
        /// PyObject is tested first so Python values take the path that holds the GIL and checks
        /// for bools.
        /// </summary>
        public static double[] ToDoubleArray(object value, string argumentName)
        {
            // A string is an enumerable of chars, so it is refused before the enumerable branch
            // could read it as a list.
            if (value == null || value is string)
                throw InvalidList(argumentName);

            if (value is PyObject python)
                return ConvertPythonIterable(python, argumentName);

            if (value is IEnumerable enumerable)
                return ConvertManagedEnumerable(enumerable, argumentName);

            throw InvalidList(argumentName);
        }

        /// <summary>
        /// A list of points. Every row can be any Python sequence of floats, for example
        /// [[0, 0, 0], [1, 0, 0]] or [(0, 0, 0), (1, 0, 0)].
        /// </summary>
        public static double[][] ToDoubleArray2D(object value, string argumentName)
        {
            if (value == null || value is string)
                throw InvalidList2D(argumentName);

            if (value is PyObject python)
                return ConvertPythonRows(python, argumentName);

            if (value is IEnumerable enumerable)
            {
                List<double[]> rows = new List<double[]>();
                foreach (object row in enumerable)
                    rows.Add(ToDoubleArray(row, argumentName));
                return rows.ToArray();
            }

            throw InvalidList2D(argumentName);
        }

        /// <summary>
        /// Converts a double array and refuses NaN and infinite values.
        /// </summary>
        public static double[] ToFiniteDoubleArray(object value, string argumentName)
        {
            double[] values = ToDoubleArray(value, argumentName);
            RefuseNonFinite(values, argumentName);
            return values;
        }

        /// <summary>
        /// Converts a list of double arrays and refuses NaN and infinite values.
        /// </summary>
        /// <param name="value">
        /// A list of points. Every row can be any Python sequence of floats, for example
        /// [[0, 0, 0], [1, 0, 0]] or [(0, 0, 0), (1, 0, 0)].
        /// </param>
        /// <param name="argumentName">The parameter name will be used in error messages.</param>
        public static double[][] ToFiniteDoubleArray2D(object value, string argumentName)
        {
            double[][] rows = ToDoubleArray2D(value, argumentName);
            foreach (double[] row in rows)
                RefuseNonFinite(row, argumentName);
            return rows;
        }

        private static void RefuseNonFinite(double[] values, string argumentName)
        {
            if (values == null) return;
            foreach (double value in values)
            {
                // For [1.0, float('nan')] the message ends with "contains NaN.".
                if (double.IsNaN(value) || double.IsInfinity(value))
                    throw new PythonAPIException("The argument '" + argumentName + "' must contain finite numbers, but it contains " +
                                                 value.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }

        private static double[] ConvertPythonIterable(PyObject value, string argumentName)
        {
            List<double> values = new List<double>();
            try
            {
                using (Py.GIL())
                {
                    // A dict iterates over its keys, so it is refused explicitly rather than read
                    // as a list of keys.
                    if (value.IsNone() || PyString.IsStringType(value) || PyDict.IsDictType(value))
                        throw InvalidList(argumentName);

                    using (PyObject builtins = Py.Import("builtins"))
                    using (PyObject listFunction = builtins.GetAttr("list"))
                    using (PyObject list = listFunction.Invoke(value))
                    using (PyObject pyTrue = true.ToPython())
                    using (PyObject pyFalse = false.ToPython())
                    {
                        long length = list.Length();
                        for (int i = 0; i < length; i++)
                        {
                            using (PyObject item = list.GetItem(i))
                            {
                                // True and False are singletons, so comparing handles catches them
                                // even though an int-type check would accept them, since bool
                                // derives from int.
                                if (item.Handle == pyTrue.Handle || item.Handle == pyFalse.Handle)
                                    throw InvalidNumber(argumentName);
                                // Objects that are neither int nor float get extra checks: strings
                                // are refused, and so is any type whose name is bool, before
                                // As<double> tries a conversion.
                                if (!PyFloat.IsFloatType(item) && !PyInt.IsIntType(item))
                                {
                                    if (PyString.IsStringType(item))
                                        throw InvalidNumber(argumentName);
                                    using (PyObject itemType = item.GetPythonType())
                                    using (PyObject typeName = itemType.GetAttr("__name__"))
                                    {
                                        if (typeName.As<string>() == "bool") throw InvalidNumber(argumentName);
                                    }
                                }
                                try
                                {
                                    // A conversion that fails, such as on a nested list, becomes
                                    // the item error.
                                    values.Add(item.As<double>());
                                }
                                catch
                                {
                                    throw InvalidNumber(argumentName);
                                }
                            }
                        }
                    }
                }
            }
            catch (PythonAPIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Failures outside the item checks, such as a non-iterable argument raising
                // TypeError in list(), are wrapped here.
                throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to list[float]: " + ex.Message);
            }
            return values.ToArray();
        }

        /// <summary>
        /// Each row is converted by ConvertPythonIterable, whose nested GIL acquisition on the same
        /// thread is re-entrant; a row that is a number rather than a sequence fails inside list()
        /// and surfaces with the list[float] message.
        /// </summary>
        private static double[][] ConvertPythonRows(PyObject value, string argumentName)
        {
            List<double[]> rows = new List<double[]>();
            try
            {
                using (Py.GIL())
                {
                    if (value.IsNone() || PyString.IsStringType(value) || PyDict.IsDictType(value))
                        throw InvalidList2D(argumentName);

                    using (PyObject builtins = Py.Import("builtins"))
                    using (PyObject listFunction = builtins.GetAttr("list"))
                    using (PyObject list = listFunction.Invoke(value))
                    {
                        long length = list.Length();
                        for (int i = 0; i < length; i++)
                        {
                            using (PyObject row = list.GetItem(i))
                                rows.Add(ConvertPythonIterable(row, argumentName));
                        }
                    }
                }
            }
            catch (PythonAPIException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to list[list[float]]: " + ex.Message);
            }
            return rows.ToArray();
        }

        private static double[] ConvertManagedEnumerable(IEnumerable value, string argumentName)
        {
            List<double> values = new List<double>();
            foreach (object item in value)
            {
                // Only the CLR numeric primitives are accepted; bool and string are named
                // explicitly to keep them out.
                if (item is bool || item is string || !(item is sbyte || item is byte || item is short || item is ushort ||
                    item is int || item is uint || item is long || item is ulong || item is float || item is double || item is decimal))
                    throw InvalidNumber(argumentName);
                // decimal converts to the nearest double, so very precise decimals may round.
                try { values.Add(Convert.ToDouble(item, CultureInfo.InvariantCulture)); }
                catch { throw InvalidNumber(argumentName); }
            }
            return values.ToArray();
        }

        private static PythonAPIException InvalidNumber(string argumentName)
        {
            return new PythonAPIException("All items in '" + argumentName + "' must be numbers.");
        }

        private static PythonAPIException InvalidList(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a non-null list[float].");
        }

        private static PythonAPIException InvalidList2D(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a non-null list of rows, each a list[float].");
        }

    }
}
