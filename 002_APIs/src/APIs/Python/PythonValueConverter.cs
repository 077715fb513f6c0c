/*
 * Converts loosely typed Python arguments into checked .NET values and raises PythonAPIException
 * with argument-specific messages when they do not fit. PythonValueConverter handles scalars
 * (numbers, whole numbers, booleans, text, equation strings), enums and flag enums, and
 * fixed-length equation arrays. CoordinateSystemValidator checks a coordinate system's axes, first
 * resolving node-based points against a mesh. PythonObjectListConverter accepts either one wrapped
 * object or a list or tuple of them. Values that arrive as PyObject are inspected inside a
 * Py.GIL() block, while plain .NET values are handled directly. The error helpers strip the API
 * suffix so that messages use Python-facing type names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CaeGlobals;
using CaeMesh;
using Python.Runtime;

namespace APIs.Python
{
   internal static class CoordinateSystemValidator
   {
      /// <summary>
      /// When the coordinate system builds any point from node IDs, checking waits until a mesh is
      /// given and holds every one of those nodes; until then the method returns without error.
      /// Otherwise the points are updated from the mesh before IsProperlyDefined runs.
      /// </summary>
      public static void ValidateAxes(CoordinateSystem coordinateSystem, FeMesh mesh)
      {
         var effectiveCoordinateSystem = coordinateSystem;
         if (UsesSelectedPoints(coordinateSystem))
         {
            // A coordinate system defined from node IDs can only be checked
            // once its nodes exist in the mesh.
            if (mesh == null || !AreCreationIdsInMesh(coordinateSystem, mesh))
               return;
            // The mesh update is applied to the value returned by DeepClone, not to the argument,
            // and only that updated value is checked.
            effectiveCoordinateSystem = coordinateSystem.DeepClone();
            mesh.UpdateCoordinateSystem(effectiveCoordinateSystem);
         }

         if (!effectiveCoordinateSystem.IsProperlyDefined(out var errorMessage))
            throw new PythonAPIException(errorMessage);
      }

      /// <summary>
      /// True as soon as any one of the three points is created from something other than plain
      /// coordinates.
      /// </summary>
      private static bool UsesSelectedPoints(CoordinateSystem coordinateSystem)
         => coordinateSystem.CenterCreatedFrom != CsPointCreatedFromEnum.Coordinates
         || coordinateSystem.PointXCreatedFrom != CsPointCreatedFromEnum.Coordinates
         || coordinateSystem.PointXYCreatedFrom != CsPointCreatedFromEnum.Coordinates;

      private static bool AreCreationIdsInMesh(CoordinateSystem coordinateSystem, FeMesh mesh)
         => AreNodeIdsInMesh(coordinateSystem.CenterCreationIds, mesh)
         && AreNodeIdsInMesh(coordinateSystem.PointXCreationIds, mesh)
         && AreNodeIdsInMesh(coordinateSystem.PointXYCreationIds, mesh);

      /// <summary>
      /// A null ID array counts as present, and so does an empty one, because the loop never runs;
      /// the first ID missing from mesh.Nodes makes it false.
      /// </summary>
      private static bool AreNodeIdsInMesh(int[] nodeIds, FeMesh mesh)
      {
         if (nodeIds == null)
            return true;
         foreach (var nodeId in nodeIds)
         {
            if (!mesh.Nodes.ContainsKey(nodeId))
               return false;
         }
         return true;
      }
   }

    internal static class PythonValueConverter
    {
        /// <summary>
        /// Text becomes an equation, with a leading "=" added if it has none: " 2*a " gives "=2*a".
        /// Any other value must be a finite number and is stored as its round-trip text, so 0.5
        /// gives "0.5".
        /// </summary>
        public static EquationString ToEquationString(object value, string argumentName)
        {
            if (value == null)
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");

            if (value is string stringValue)
            {
                stringValue = stringValue.Trim();
                if (stringValue.Length == 0)
                    throw new PythonAPIException($"The argument '{argumentName}' must not be empty.");
                return new EquationString(stringValue.StartsWith("=") ? stringValue : "=" + stringValue);
            }

            return new EquationString(ToRoundTripString(ToDouble(value, argumentName)));
        }

        /// <summary>
        /// The "R" text is kept only if parsing it back gives exactly the same double. If not,
        /// "G17" is used, which prints 17 significant digits. NaN and infinities skip the check
        /// because NaN never equals itself.
        /// </summary>
        public static string ToRoundTripString(double value)
        {
            var result = value.ToString("R", CultureInfo.InvariantCulture);
            if (double.IsNaN(value) || double.IsInfinity(value))
                return result;
            if (double.TryParse(result, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue) && parsedValue == value)
                return result;
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        public static double ToDouble(object value, string argumentName)
            => ToDouble(value, argumentName, false, false);

        public static double ToDouble(object value, string argumentName, bool allowNaN, bool allowInfinity)
        {
            if (value == null)
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");
            if (value is bool || value is string)
                throw new PythonAPIException($"The argument '{argumentName}' must be a number.");

            double result;
            try
            {
                result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                throw new PythonAPIException($"The argument '{argumentName}' must be a number.");
            }

            // NaN and infinities pass only when their flag allows them, and the message prints the
            // value through ToRoundTripString.
            if ((double.IsNaN(result) && !allowNaN) || (double.IsInfinity(result) && !allowInfinity))
                throw new PythonAPIException($"The argument '{argumentName}' must be a finite number, not {ToRoundTripString(result)}.");
            return result;
        }

        public static int ToInt(object value, string argumentName)
        {
            if (value == null)
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");
            if (value is bool || value is string)
                throw new PythonAPIException($"The argument '{argumentName}' must be a whole number.");

            try
            {
                var result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(result)
                    || double.IsInfinity(result)
                    || result != Math.Truncate(result)
                    || result < int.MinValue
                    || result > int.MaxValue)
                    throw new PythonAPIException($"The argument '{argumentName}' must be a whole 32-bit number.");
                return (int)result;
            }
            catch (PythonAPIException)
            {
                throw;
            }
            catch (Exception)
            {
                throw new PythonAPIException($"The argument '{argumentName}' must be a whole number.");
            }
        }

        /// <summary>
        /// Needs exactly length items, each a number or an equation string. A Python object is
        /// first copied into a Python list so that any iterable can be read by index. Strings and
        /// None are refused up front because a string would otherwise be split into characters.
        /// </summary>
        public static EquationString[] ToEquationArray(object value, string argumentName, int length)
        {
            if (value == null || value is string)
                throw new PythonAPIException($"The argument '{argumentName}' must be a list of values or equations.");

            var results = new List<EquationString>();
            if (value is PyObject pythonValue)
            {
                using (Py.GIL())
                {
                    if (pythonValue.IsNone() || PyString.IsStringType(pythonValue))
                        throw new PythonAPIException($"The argument '{argumentName}' must be a list.");
                    using (var builtins = Py.Import("builtins"))
                    using (var listType = builtins.GetAttr("list"))
                    using (var values = listType.Invoke(pythonValue))
                    {
                        for (var index = 0; index < values.Length(); index++)
                        {
                            using (var item = values.GetItem(index))
                            using (var pythonType = item.GetPythonType())
                            using (var typeName = pythonType.GetAttr("__name__"))
                            {
                                var itemName = $"{argumentName}[{index}]";
                                // Python bool is a subclass of int, so it is refused here by its
                                // type name before As<double>() could read True as 1.
                                if (item.IsNone() || typeName.As<string>() == "bool")
                                    throw new PythonAPIException($"The item '{itemName}' must be a number or an equation string.");
                                object itemValue;
                                try
                                {
                                    // Strings stay text and become equations; everything else must
                                    // convert to double. Each item is then checked again by
                                    // ToEquationString under its indexed name, such as "axis[1]".
                                    itemValue = PyString.IsStringType(item) ? item.As<string>() : item.As<double>();
                                }
                                catch (Exception)
                                {
                                    throw new PythonAPIException($"The item '{itemName}' must be a number or an equation string.");
                                }
                                results.Add(ToEquationString(itemValue, itemName));
                            }
                        }
                    }
                }
            }
            else if (!(value is System.Collections.IEnumerable enumerable))
            {
                throw new PythonAPIException($"The argument '{argumentName}' must be a list.");
            }
            else
            {
                var index = 0;
                foreach (var item in enumerable)
                {
                    results.Add(ToEquationString(item, $"{argumentName}[{index}]"));
                    index++;
                }
            }

            // The count is checked only after every item has converted, so a wrong item is
            // reported before a wrong length.
            if (results.Count != length)
                throw new PythonAPIException($"The argument '{argumentName}' must contain {length} components.");
            return results.ToArray();
        }

        public static double ToFiniteDouble(object value, string argumentName)
            => ToDouble(value, argumentName, false, false);

        public static bool ToBool(object value, string argumentName)
        {
            if (value == null)
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");
            // Only a real .NET bool is accepted; 0, 1 and the strings "True" or "False" are all
            // refused.
            if (value is bool boolValue)
                return boolValue;
            throw new PythonAPIException($"The argument '{argumentName}' must be True or False.");
        }

        /// <summary>
        /// None selects the default; any other value must still be a real bool, so it does not
        /// silently fall back to the default.
        /// </summary>
        public static bool ToBoolOrDefault(object value, bool defaultValue, string argumentName)
        {
            if (value == null)
                return defaultValue;
            return ToBool(value, argumentName);
        }

        public static int ToIntOrDefault(object value, int defaultValue, string argumentName)
        {
            if (value == null)
                return defaultValue;
            return ToInt(value, argumentName);
        }

        /// <summary>
        /// Accepts a .NET string or a PyObject that is a Python string type; anything else is
        /// refused with the Python type it had. A PyObject that is not a string is described
        /// through DescribeKind, which takes the GIL again for it.
        /// </summary>
        public static string ToText(object value, string argumentName, bool allowNone = false)
        {
            if (value == null)
            {
                if (allowNone)
                    return null;
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");
            }
            if (value is string stringValue)
                return stringValue;
            if (value is PyObject pythonValue)
            {
                using (Py.GIL())
                {
                    if (PyString.IsStringType(pythonValue))
                        return pythonValue.As<string>();
                }
            }
            throw new PythonAPIException($"The argument '{argumentName}' must be a string, not {DescribeKind(value)}.");
        }

        public static string ToTextOrDefault(object value, string defaultValue, string argumentName)
        {
            if (value == null)
                return defaultValue;
            return ToText(value, argumentName, allowNone: false);
        }

        // Converts a Python API object argument and names the accepted Python
        // type in the error message.
        public static T ToApiObject<T>(object value, string argumentName, bool allowNone = false) where T : class
        {
            // Failure messages describe the expected type with DescribeApiType, so the caller
            // learns how to obtain the right object.
            if (value == null)
            {
                if (allowNone)
                    return null;
                throw new PythonAPIException($"The argument '{argumentName}' must not be None. It takes {DescribeApiType(typeof(T))}.");
            }
            // Matching is by .NET type only, so a PyObject that wraps a T but is not itself a T is
            // refused here.
            var typed = value as T;
            if (typed != null)
                return typed;
            throw new PythonAPIException($"The argument '{argumentName}' takes {DescribeApiType(typeof(T))}, not {DescribeKind(value)}.");
        }

        // Describes an API type for an error message. Only the implementation
        // class name carries the API suffix, so the suffix is dropped. A type
        // that is made by a method of another object says how it is made.
        private static string DescribeApiType(Type type)
        {
            // These types are produced by methods of other objects, so the message names those
            // methods; every other type is named by its class name without the API suffix.
            if (type == typeof(SelectionAPI))
                return "a Selection made by pmx.create.selection_by_ids, selection_by_pick, selection_by_area, selection_by_box or selection_all";
            if (type == typeof(SplitToolAPI))
                return "a SplitTool made by one of the pmx.create.split_tool_* methods";
            if (type == typeof(ResultFieldOutputFilterAPI))
                return "a FieldOutputFilter made by create_median_filter, create_average_filter or create_smooth_filter of the result field outputs";
            if (type == typeof(ResultHistoryOutputFilterAPI))
                return "a HistoryOutputFilter made by create_minimum_filter, create_maximum_filter, create_sum_filter or create_average_filter of the result history outputs";
            if (type == typeof(ResultFieldOutputDraftAPI))
                return "a field output draft made by one of the create_field_output_* methods of the result field outputs";
            if (type == typeof(ResultHistoryOutputDraftAPI))
                return "a history output draft made by one of the create_history_output_* methods of the result history outputs";
            return $"a {ToPythonTypeName(type)}";
        }

        /// <summary>
        /// Maps .NET numeric types onto the Python names int and float. For a PyObject, the Python
        /// type's __name__ is read under the GIL, so a passed dict reads as "dict".
        /// </summary>
        private static string DescribeKind(object value)
        {
            if (value is string)
                return "str";
            if (value is bool)
                return "bool";
            if (value is int || value is long || value is short || value is byte
               || value is uint || value is ulong)
                return "int";
            if (value is double || value is float || value is decimal)
                return "float";
            if (value is PyObject pythonValue)
            {
                using (Py.GIL())
                using (var pythonType = pythonValue.GetPythonType())
                using (var typeName = pythonType.GetAttr("__name__"))
                    return typeName.As<string>();
            }
            return ToPythonTypeName(value.GetType());
        }

        // Strips the API suffix, so an error names what Python passed rather
        // than the class behind it.
        private static string ToPythonTypeName(Type type)
        {
            var name = type.Name;
            // "SelectionAPI" becomes "Selection"; a type named exactly "API" keeps its name
            // because the length must exceed 3.
            if (name.EndsWith("API") && name.Length > 3)
                name = name.Substring(0, name.Length - 3);
            return name;
        }

        /// <summary>
        /// Takes one name or a list of names, converts each with ToEnum and ORs their numeric
        /// values. Names for 1 and 4 give 5. An empty list is refused rather than returning the
        /// zero value.
        /// </summary>
        public static TEnum ToFlagsEnum<TEnum>(object value, string argumentName) where TEnum : struct
        {
            var flagNames = PythonStringListConverter.ToStringArrayOrSingle(value, argumentName);
            if (flagNames == null || flagNames.Length == 0)
                throw new PythonAPIException($"The argument '{argumentName}' must not be empty.");

            var flags = 0L;
            foreach (var flagName in flagNames)
                flags |= Convert.ToInt64(ToEnum<TEnum>(flagName, argumentName), CultureInfo.InvariantCulture);
            return (TEnum)Enum.ToObject(typeof(TEnum), flags);
        }

        /// <summary>
        /// Lists each non-zero member whose bits are all set in the value, in Enum.GetValues order.
        /// Zero members are never listed, and a combined member appears together with its parts
        /// when all their bits are present.
        /// </summary>
        public static string[] FromFlagsEnum(Type enumType, object value)
        {
            var flags = Convert.ToInt64(value, CultureInfo.InvariantCulture);
            var names = new List<string>();
            foreach (var enumValue in Enum.GetValues(enumType))
            {
                var numericValue = Convert.ToInt64(enumValue, CultureInfo.InvariantCulture);
                if (numericValue != 0 && (flags & numericValue) == numericValue)
                    names.Add(enumValue.ToString());
            }
            return names.ToArray();
        }

        public static TEnum ToEnum<TEnum>(string value, string argumentName) where TEnum : struct
        {
            string[] possible = null;
            // The narrowed names are used only for the error message when the argument name maps
            // to this enum type; matching below always checks every enum name.
            if (PythonEnumVocabulary.GetType(null, null, argumentName) == typeof(TEnum))
                possible = PythonEnumVocabulary.GetNarrowedValues(null, null, argumentName);
            return ToEnum<TEnum>(value, argumentName, possible);
        }

        public static TEnum ToEnum<TEnum>(string value, string argumentName, string[] possibleNames) where TEnum : struct
        {
            if (value == null)
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");
            // Matching trims the input and ignores case, so " Linear " matches a member named
            // LINEAR, but the error repeats the untrimmed input.
            var trimmedValue = value.Trim();
            var names = System.Enum.GetNames(typeof(TEnum));
            foreach (var enumName in names)
            {
                if (string.Equals(enumName, trimmedValue, StringComparison.OrdinalIgnoreCase))
                    return (TEnum)System.Enum.Parse(typeof(TEnum), enumName);
            }
            // Without a narrowed list, the error lists every enum name.
            if (possibleNames == null)
                possibleNames = System.Enum.GetNames(typeof(TEnum));
            var possibleValues = String.Join(", ", possibleNames);
            throw new PythonAPIException($"The value '{value}' is not supported for the argument '{argumentName}'. Possible values are {possibleValues}.");
        }
    }

    internal static class PythonObjectListConverter
    {
        /// <summary>
        /// Accepts a single T, a PyObject, or a .NET sequence whose items must all be T. A single
        /// object gives a one-element list; any mismatch gives one "must be {expectation}" error.
        /// </summary>
        public static List<TPart> ToList<TPart>(object value, string argumentName, string expectation) where TPart : class
        {
            if (value == null)
                throw new PythonAPIException($"The argument '{argumentName}' must not be None.");

            var results = new List<TPart>();
            if (value is TPart part)
            {
                results.Add(part);
                return results;
            }

            if (value is PyObject pythonValue)
                return ToListFromPython<TPart>(pythonValue, argumentName, expectation);

            if (!(value is System.Collections.IEnumerable enumerable))
                throw Invalid(argumentName, expectation);

            foreach (var item in enumerable)
            {
                if (!(item is TPart itemPart))
                    throw Invalid(argumentName, expectation);
                results.Add(itemPart);
            }
            return results;
        }

        private static List<TPart> ToListFromPython<TPart>(PyObject value, string argumentName, string expectation) where TPart : class
        {
            var results = new List<TPart>();
            using (Py.GIL())
            {
                // A PyObject that is neither a list nor a tuple is treated as one item, so other
                // Python iterables are not expanded.
                if (!PyList.IsListType(value) && !PyTuple.IsTupleType(value))
                {
                    results.Add(Unwrap<TPart>(value, argumentName, expectation));
                    return results;
                }

                // The list or tuple is copied through builtins.list so that items can be read by
                // index with one code path for both.
                using (var builtins = Py.Import("builtins"))
                using (var listType = builtins.GetAttr("list"))
                using (var values = listType.Invoke(value))
                {
                    var count = values.Length();
                    for (var index = 0; index < count; index++)
                    {
                        using (var item = values[index])
                            results.Add(Unwrap<TPart>(item, argumentName, expectation));
                    }
                }
            }
            return results;
        }

        private static TPart Unwrap<TPart>(PyObject value, string argumentName, string expectation) where TPart : class
        {
            // None inside a list is refused, and so is any item that As<TPart>() cannot convert;
            // both give the same expectation message.
            if (value.IsNone())
                throw Invalid(argumentName, expectation);
            try
            {
                return value.As<TPart>();
            }
            catch (Exception)
            {
                throw Invalid(argumentName, expectation);
            }
        }

        private static PythonAPIException Invalid(string argumentName, string expectation)
        {
            return new PythonAPIException($"The argument '{argumentName}' must be {expectation}.");
        }
    }
}
