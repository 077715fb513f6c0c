/*
 * Converts a mapping of part IDs to ID lists into a SortedDictionary ordered by part ID. A Python
 * dict is read under the GIL and a CLR IDictionary is enumerated; in both, each key goes through
 * ToPartId and must be above 0. Each value goes through PythonIntListConverter.ToIntArray, so
 * value lists come back deduplicated, sorted and positive. An empty map is refused after
 * conversion.
 */
using Python.Runtime;
using System;
using System.Collections;
using System.Collections.Generic;

namespace APIs.Python
{
    internal static class PythonIntListMapConverter
    {
        public static SortedDictionary<int, int[]> ToIntListMap(object value, string argumentName)
        {
            if (value == null)
                throw InvalidMap(argumentName);

            if (value is PyObject pyObject)
                return ConvertPythonDictionary(pyObject, argumentName);

            if (value is IDictionary dictionary)
                return ConvertManagedDictionary(dictionary, argumentName);

            throw InvalidMap(argumentName);
        }

        private static SortedDictionary<int, int[]> ConvertPythonDictionary(PyObject value, string argumentName)
        {
            SortedDictionary<int, int[]> result = new SortedDictionary<int, int[]>();

            try
            {
                using (Py.GIL())
                {
                    if (value.IsNone() || !PyDict.IsDictType(value))
                        throw InvalidMap(argumentName);

                    using (PyDict dictionary = new PyDict(value))
                    using (PyObject keys = dictionary.Keys())
                    {
                        long length = keys.Length();
                        for (int i = 0; i < length; i++)
                        {
                            using (PyObject pyKey = keys.GetItem(i))
                            {
                                // ToPartId gets the PyObject key and ToWholeNumber takes the GIL
                                // again on this thread, so 3 and 3.0 both give part 3 while True
                                // and 2.5 are refused.
                                int key = ToPartId(pyKey, argumentName);
                                if (key <= 0)
                                    throw new PythonAPIException("All part IDs in '" + argumentName + "' must be greater than 0.");

                                using (PyObject pyValue = ((PyObject)dictionary).GetItem(pyKey))
                                    result.Add(key, PythonIntListConverter.ToIntArray(pyValue, argumentName + "[" + key + "]"));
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
                // Other Python.NET failures are wrapped with the dict[int, list[int]] message; the
                // converters' own errors pass through unchanged.
                throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to dict[int, list[int]]: " + ex.Message);
            }

            // Checked after the loop, so {} is refused with the same message as null.
            if (result.Count == 0)
                throw InvalidMap(argumentName);

            return result;
        }

        private static SortedDictionary<int, int[]> ConvertManagedDictionary(IDictionary value, string argumentName)
        {
            SortedDictionary<int, int[]> result = new SortedDictionary<int, int[]>();
            foreach (DictionaryEntry entry in value)
            {
                int key = ToPartId(entry.Key, argumentName);
                if (key <= 0)
                    throw new PythonAPIException("All part IDs in '" + argumentName + "' must be greater than 0.");

                // Managed entries follow the same key and value rules as the Python path.
                result.Add(key, PythonIntListConverter.ToIntArray(entry.Value, argumentName + "[" + key + "]"));
            }

            if (result.Count == 0)
                throw InvalidMap(argumentName);
            return result;
        }

        /// <summary>
        /// Keys must be whole 32-bit numbers. True and False are refused deliberately.
        /// </summary>
        private static int ToPartId(object key, string argumentName)
        {
            try
            {
                return PythonIntListConverter.ToWholeNumber(key, argumentName);
            }
            catch (PythonAPIException)
            {
                throw new PythonAPIException("All keys in '" + argumentName + "' must be part IDs, which are whole 32-bit numbers.");
            }
        }

        private static PythonAPIException InvalidMap(string argumentName)
        {
            return new PythonAPIException("The argument '" + argumentName + "' must be a non-empty dict[int, list[int]].");
        }
    }
}
