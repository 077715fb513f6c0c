/*
 * Returns a CLR value to Python as a NumPy array when the embedded interpreter can import NumPy,
 * viewed as a small ndarray subclass that prints compactly. If NumPy is missing or any step
 * throws, int[] is wrapped in IntListAPI, other numeric arrays in NumericArrayAPI, and anything
 * else is returned unchanged.
 */
using CaeGlobals;
using Python.Runtime;
using System;

namespace APIs.Python
{
    internal static class NumPyConverter
    {
        private const string ArrayClassName = "_PrePoMaxArray";
        /// <summary>
        /// Python source of the subclass: repr summarises arrays of more than 8 items, showing 3 at
        /// each end, while str sets the threshold above the size so every element is printed.
        /// </summary>
        private const string ArrayClassCode = 
@"class _PrePoMaxArray(_np.ndarray):
    def __repr__(self):
        return _np.array2string(self, threshold=8, edgeitems=3)
    def __str__(self):
        return _np.array2string(self, threshold=self.size + 1)
";

        public static object ToPythonArray(object values)
        {
            if (values == null) return null;
            try
            {
                using (Py.GIL())
                using (PyObject importlibUtil = Py.Import("importlib.util"))
                using (PyObject findSpec = importlibUtil.GetAttr("find_spec"))
                using (PyObject numpyName = new PyString("numpy"))
                using (PyObject numpySpec = findSpec.Invoke(numpyName))
                {
                    // find_spec returns None when numpy cannot be found, so availability is
                    // checked without raising ImportError.
                    if (numpySpec.IsNone())
                        return ReturnArray(values);

                    using (PyObject numpy = Py.Import("numpy"))
                    using (PyObject numpyArray = numpy.GetAttr("array"))
                    using (PyObject pythonValues = values.ToPython())
                    using (PyObject arrayType = GetArrayType(numpy))
                    using (PyObject numpyValues = numpyArray.Invoke(pythonValues))
                        return numpyValues.InvokeMethod("view", arrayType);
                }
            }
            catch
            {
                return ReturnArray(values);
            }
        }

        private static object ReturnArray(object values)
        {
            // Tested before the general case, so int[] goes to IntListAPI rather than
            // NumericArrayAPI.
            if (values is int[] integers)
                return new IntListAPI(integers);

            if (values is Array array && IsNumeric(array.GetType().GetElementType()))
                return new NumericArrayAPI(array);

            return values;
        }

        private static PyObject GetArrayType(PyObject numpy)
        {
            using (PyObject builtins = Py.Import("builtins"))
            {
                // The class is defined once per interpreter and stored on builtins, so later calls
                // reuse the same type object.
                if (!builtins.HasAttr(ArrayClassName))
                {
                    using (PyDict scope = new PyDict())
                    {
                        // The class methods look up _np in their globals, so the module must be
                        // bound in the scope that Exec uses.
                        scope.SetItem("_np", numpy);
                        PythonEngine.Exec(ArrayClassCode, scope, scope);
                        using (PyObject arrayType = scope.GetItem(ArrayClassName))
                        {
                            builtins.SetAttr(ArrayClassName, arrayType);
                        }
                    }
                }
                return builtins.GetAttr(ArrayClassName);
            }
        }

        private static bool IsNumeric(Type type)
        {
            // bool and char are not counted as numeric, so arrays of them are returned unchanged.
            return type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) ||
                   type == typeof(ushort) || type == typeof(int) || type == typeof(uint) ||
                   type == typeof(long) || type == typeof(ulong) || type == typeof(float) ||
                   type == typeof(double) || type == typeof(decimal);
        }
    }
}
