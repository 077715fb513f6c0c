/*
 * Builds Python lists from CAE results under the GIL: doubles become floats, rows become nested
 * lists, and objects go through Python.NET's ToPython with null mapped to None. A null input gives
 * an empty list, and the returned list belongs to the caller.
 */
using Python.Runtime;

namespace APIs.Python
{
    /// <summary>
    /// Converts CAE sequences back to Python lists.
    /// </summary>
    internal static class PythonListConverter
    {
        public static object ToPythonList(double[] values)
        {
            using (Py.GIL())
                return CreateList(values);
        }

        /// <summary>Converts a list of rows, for example points.</summary>
        public static object ToPythonList(double[][] rows)
        {
            using (Py.GIL())
            {
                PyList result = new PyList();
                // A null array of rows gives [], and a null row inside it gives an empty inner
                // list.
                if (rows == null) return result;
                foreach (double[] row in rows)
                {
                    using (PyList pyRow = CreateList(row))
                        result.Append(pyRow);
                }
                return result;
            }
        }

        public static object ToPythonList(object[] values)
        {
            using (Py.GIL())
            {
                PyList result = new PyList();
                if (values == null) return result;
                foreach (object value in values)
                {
                    if (value == null)
                    {
                        // Null entries become None so positions in the list match the array.
                        result.Append(PyObject.None);
                        continue;
                    }
                    using (PyObject python = value.ToPython())
                        result.Append(python);
                }
                return result;
            }
        }

        private static PyList CreateList(double[] values)
        {
            PyList result = new PyList();
            if (values == null) return result;
            foreach (double value in values)
            {
                using (PyFloat item = new PyFloat(value))
                    result.Append(item);
            }
            return result;
        }
    }
}
