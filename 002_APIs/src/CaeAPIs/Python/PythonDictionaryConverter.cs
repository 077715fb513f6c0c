/*
 * Converts a script argument into an ordered dictionary with string keys, holding either strings
 * or doubles. A Python dict is read under the GIL in its own key order, while a CLR IDictionary is
 * enumerated directly. Keys must be strings and are compared without regard to case, so names that
 * differ only in case are refused by AddOnce. Errors are raised as PythonAPIException naming the
 * argument, and any other exception from Python.NET is wrapped into one.
 */
using CaeGlobals;
using Python.Runtime;
using System;
using System.Collections;
using System.Globalization;

namespace APIs.Python
{
    internal static class PythonDictionaryConverter
    {
        public static OrderedDictionary<string, string> ToStringStringDictionary(object value, string argumentName)
        {
            OrderedDictionary<string, string> converted = new OrderedDictionary<string, string>("StringStringDictionary", StringComparer.OrdinalIgnoreCase);
            if (value == null)
                throw InvalidDictionary(argumentName);

            if (value is PyObject python)
            {
                try
                {
                    using (Py.GIL())
                    {
                        // Both None and any non-dict object, such as a list of pairs, are refused
                        // here.
                        if (python.IsNone() || !PyDict.IsDictType(python))
                            throw InvalidDictionary(argumentName);

                        using (PyDict dictionary = new PyDict(python))
                        using (PyObject keys = dictionary.Keys())
                        {
                            // Keys are fetched once and read by index, so entries are added in the
                            // dict's insertion order.
                            long length = keys.Length();
                            for (int i = 0; i < length; i++)
                            {
                                using (PyObject key = keys.GetItem(i))
                                using (PyObject item = ((PyObject)dictionary).GetItem(key))
                                {
                                    if (!PyString.IsStringType(key))
                                        throw new PythonAPIException("All keys in '" + argumentName + "' must be strings.");

                                    // The value is stored as its string form, so 1.5 becomes "1.5"
                                    // and None becomes "None".
                                    AddOnce(converted, key.As<string>(), item.ToString(), argumentName);
                                }
                            }
                        }
                    }
                }
                catch (PythonAPIException)
                {
                    // Rethrowing keeps this file's own messages from being wrapped again by the
                    // handler below.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other Python.NET failure becomes an argument error that keeps the
                    // original message.
                    throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to dict[str, str]: " + ex.Message);
                }
                return converted;
            }

            if (!(value is IDictionary clrDictionary))
                throw InvalidDictionary(argumentName);
            foreach (DictionaryEntry entry in clrDictionary)
            {
                if (!(entry.Key is string key))
                    throw new PythonAPIException("All keys in '" + argumentName + "' must be strings.");
                // CLR null values are kept as null rather than turned into text.
                AddOnce(converted, key, entry.Value == null ? null : entry.Value.ToString(), argumentName);
            }
            return converted;
        }

        /// <summary>
        /// Dispatches on the runtime type; Python objects and CLR dictionaries take separate paths
        /// that produce the same case-insensitive, ordered result.
        /// </summary>
        public static OrderedDictionary<string, double> ToStringDoubleDictionary(object value, string argumentName)
        {
            if (value == null)
                throw InvalidDictionary(argumentName);

            if (value is PyObject pyObject)
                return ConvertPythonDictionary(pyObject, argumentName);

            if (value is IDictionary dictionary)
                return ConvertManagedDictionary(dictionary, argumentName);

            throw InvalidDictionary(argumentName);
        }

        /// <summary>
        /// Runs under one GIL acquisition; each key is checked to be a str before its value is
        /// read, so a non-string key fails even when its value is numeric.
        /// </summary>
        private static OrderedDictionary<string, double> ConvertPythonDictionary(PyObject value, string argumentName)
        {
            OrderedDictionary<string, double> converted = new OrderedDictionary<string, double>("StringDoubleDictionary", StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Py.GIL())
                {
                    if (value.IsNone() || !PyDict.IsDictType(value))
                        throw InvalidDictionary(argumentName);

                    using (PyDict dictionary = new PyDict(value))
                    using (PyObject keys = dictionary.Keys())
                    {
                        long length = keys.Length();
                        for (int i = 0; i < length; i++)
                        {
                            using (PyObject key = keys.GetItem(i))
                            {
                                if (!PyString.IsStringType(key))
                                    throw new PythonAPIException("All keys in '" + argumentName + "' must be strings.");

                                string keyName = key.As<string>();
                                using (PyObject item = ((PyObject)dictionary).GetItem(key))
                                {
                                    double number;
                                    try
                                    {
                                        // Python bool derives from int and As<double> would give
                                        // 1.0 or 0.0, so a value whose type is named bool is
                                        // refused; the InvalidCastException lands in the catch
                                        // below.
                                        using (PyObject itemType = item.GetPythonType())
                                        using (PyObject typeName = itemType.GetAttr("__name__"))
                                        {
                                            if (typeName.As<string>() == "bool") throw new InvalidCastException();
                                        }
                                        // Ints, floats and other objects Python.NET can convert to
                                        // double pass; anything else throws and becomes the
                                        // numeric error.
                                        number = item.As<double>();
                                    }
                                    catch
                                    {
                                        throw new PythonAPIException("The value for item '" + keyName + "' in '" + argumentName + "' must be numeric.");
                                    }
                                    AddOnce(converted, keyName, number, argumentName);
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
                throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to dict[str, float]: " + ex.Message);
            }
            return converted;
        }

        private static OrderedDictionary<string, double> ConvertManagedDictionary(IDictionary value, string argumentName)
        {
            OrderedDictionary<string, double> converted = new OrderedDictionary<string, double>("StringDoubleDictionary", StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry entry in value)
            {
                if (!(entry.Key is string key))
                    throw new PythonAPIException("All keys in '" + argumentName + "' must be strings.");
                double number;
                try
                {
                    if (entry.Value is bool) throw new InvalidCastException();
                    number = Convert.ToDouble(entry.Value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    throw new PythonAPIException("The value for item '" + key + "' in '" + argumentName + "' must be numeric.");
                }
                AddOnce(converted, key, number, argumentName);
            }
            return converted;
        }

        /// <summary>
        /// The dictionaries use OrdinalIgnoreCase, so ContainsKey matches "Steel" against "STEEL"
        /// and the second one is refused instead of overwriting the first.
        /// </summary>
        private static void AddOnce<TValue>(OrderedDictionary<string, TValue> converted, string key, TValue value, string argumentName)
        {
            if (converted.ContainsKey(key))
                throw new PythonAPIException("The argument '" + argumentName + "' names '" + key + "' more than once; names are compared regardless of case.");
            converted.Add(key, value);
        }

        private static PythonAPIException InvalidDictionary(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a non-null dict[str, float].");
        }
    }
}
