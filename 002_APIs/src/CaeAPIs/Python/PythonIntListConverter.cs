/*
 * Converts script arguments into sorted lists of positive 32-bit IDs, and single values into whole
 * numbers. Python iterables are materialised with builtins.list and each item is checked under the
 * GIL, while CLR enumerables and single values take a managed path. Both paths end in an int range
 * check or ToWholeNumberOfDouble, and list results are then deduplicated, sorted and required by
 * Normalize to be non-empty and above 0. ToWholeNumber is also used by the part-ID map converter.
 */
using Python.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace APIs.Python
{
    internal static class PythonIntListConverter
    {
        public static int[] ToIntArray(object value, string argumentName)
        {
            // A string is refused up front because it is itself enumerable.
            if (value == null || value is string)
                throw InvalidList(argumentName);

            if (value is PyObject python)
                return ConvertPythonIterable(python, argumentName);

            if (value is IEnumerable enumerable)
                return ConvertManagedEnumerable(enumerable, argumentName);

            throw InvalidList(argumentName);
        }

        private static int[] ConvertPythonIterable(PyObject value, string argumentName)
        {
            List<int> ids = new List<int>();

            try
            {
                using (Py.GIL())
                {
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
                            // The True and False handles are created once for the whole list
                            // rather than once per item.
                            using (PyObject item = list.GetItem(i))
                                ids.Add(ToWholeNumberWithGIL(item, pyTrue.Handle, pyFalse.Handle, argumentName));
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
                throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to list[int]: " + ex.Message);
            }

            return Normalize(ids, argumentName);
        }

        private static int[] ConvertManagedEnumerable(IEnumerable value, string argumentName)
        {
            List<int> ids = new List<int>();
            foreach (object item in value)
                ids.Add(ToWholeNumber(item, argumentName));

            return Normalize(ids, argumentName);
        }

        /// <summary>
        /// Entry point for a single Python value outside a list: it takes the GIL and builds the
        /// True and False references that the checker compares against.
        /// </summary>
        private static int ToWholeNumber(PyObject item, string argumentName)
        {
            using (Py.GIL())
            using (PyObject pyTrue = true.ToPython())
            using (PyObject pyFalse = false.ToPython())
            {
                return ToWholeNumberWithGIL(item, pyTrue.Handle, pyFalse.Handle, argumentName);
            }
        }

        /// <summary>
        /// Requires the GIL. Whole numbers, also NumPy scalars, are accepted, while fractions,
        /// strings, None and booleans are refused.
        /// </summary>
        private static int ToWholeNumberWithGIL(PyObject item, IntPtr trueHandle, IntPtr falseHandle, string argumentName)
        {
            double number;
            try
            {
                // Identity with the True and False singletons catches bools before the int check,
                // which would accept them since bool derives from int.
                if (item.Handle == trueHandle || item.Handle == falseHandle)
                    throw NotWholeNumbers(argumentName);
                if (PyInt.IsIntType(item))
                {
                    // As<long> throws on ints beyond 64 bits, which the catch below reports; 2**31
                    // fits a long but exceeds int.MaxValue and is refused on the next line.
                    long integer = item.As<long>();
                    if (integer < int.MinValue || integer > int.MaxValue)
                        throw NotWholeNumbers(argumentName);
                    return (int)integer;
                }
                if (PyFloat.IsFloatType(item))
                {
                    // Floats are accepted only if whole, so 4.0 becomes 4 and 4.5 is refused after
                    // the try.
                    number = item.As<double>();
                }
                else
                {
                    // Other objects, such as NumPy scalars, are tried as doubles after refusing
                    // None, strings and types named bool.
                    if (item.IsNone() || PyString.IsStringType(item))
                        throw NotWholeNumbers(argumentName);
                    using (PyObject itemType = item.GetPythonType())
                    using (PyObject typeName = itemType.GetAttr("__name__"))
                    {
                        if (typeName.As<string>() == "bool") throw NotWholeNumbers(argumentName);
                    }
                    number = item.As<double>();
                }
            }
            catch (PythonAPIException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any Python.NET failure, such as an unconvertible object, is reported with the
                // same whole-number message.
                throw NotWholeNumbers(argumentName);
            }
            return ToWholeNumberOfDouble(number, argumentName);
        }

        /// <summary>
        /// Converts a whole 32-bit number. Python True and False are deliberately refused.
        /// </summary>
        public static int ToWholeNumber(object item, string argumentName)
        {
            // A PyObject goes to the overload that acquires the GIL.
            if (item is PyObject python)
                return ToWholeNumber(python, argumentName);
            if (item is bool || !(item is sbyte || item is byte || item is short || item is ushort ||
                item is int || item is uint || item is long || item is ulong || item is float ||
                item is double || item is decimal))
            {
                throw NotWholeNumbers(argumentName);
            }

            double number;
            try
            {
                // Each accepted primitive converts to double; precision lost on large long or
                // ulong values does not matter because anything past the int range is refused
                // afterwards.
                number = Convert.ToDouble(item, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw NotWholeNumbers(argumentName);
            }
            return ToWholeNumberOfDouble(number, argumentName);
        }

        private static int ToWholeNumberOfDouble(double number, string argumentName)
        {
            // Trace: 7.0 passes and returns 7; 7.25 differs from Math.Truncate(7.25), which is 7,
            // and is refused; 3e9 exceeds int.MaxValue and is refused; NaN and infinity are
            // refused first.
            if (double.IsNaN(number) || double.IsInfinity(number) ||
                number != Math.Truncate(number) || number < int.MinValue || number > int.MaxValue)
            {
                throw NotWholeNumbers(argumentName);
            }
            return (int)number;
        }

        private static PythonAPIException NotWholeNumbers(string argumentName)
        {
            return new PythonAPIException("All items in '" + argumentName +
                                          "' must be whole 32-bit numbers, not fractions, bools or strings.");
        }

        private static int[] Normalize(IEnumerable<int> values, string argumentName)
        {
            // For [5, 2, 5, 3] this gives [2, 3, 5]; emptiness is checked after duplicates are
            // removed, then IDs of 0 or below are refused.
            int[] ids = values.Distinct().OrderBy(id => id).ToArray();
            if (ids.Length == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must contain at least one ID.");
            if (ids.Any(id => id <= 0))
                throw new PythonAPIException("All IDs in '" + argumentName + "' must be greater than 0.");
            return ids;
        }

        private static PythonAPIException InvalidList(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a non-null list[int].");
        }
    }
}
