using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    /// <summary>
    /// Reads the values a model item carries. Each argument names one or more values, and a value name is the
    /// snake case form of a public property of the item.
    /// </summary>
    internal static class ModelItemValueReader
    {
        /// <summary>
        /// Reads the value every argument name names.
        /// </summary>
        public static Dictionary<string, string[]> Arguments(params string[] argumentNames)
        {
            // Each argument maps to a one-element array holding its own name. GetValues then
            // returns it as a single value, not a list.
            Dictionary<string, string[]> argumentValueNames = new Dictionary<string, string[]>();
            AddArguments(argumentValueNames, argumentNames);
            return argumentValueNames;
        }

        /// <summary>
        /// Adds arguments that read a value their own name names.
        /// </summary>
        public static void AddArguments(Dictionary<string, string[]> argumentValueNames, params string[] argumentNames)
        {
            // Dictionary.Add throws an ArgumentException when an argument name is already present.
            // Each argument name may appear only once.
            foreach (string argumentName in argumentNames)
                argumentValueNames.Add(argumentName, new string[] { argumentName });
        }

        /// <summary>
        /// Reads the value each argument names from the item. An argument that reads several values, like a
        /// stabilization's scale factors or a cload's magnitudes, is mapped to a list of those values.
        /// </summary>
        public static Dictionary<string, object> GetValues(object item, Dictionary<string, string[]> argumentValueNames)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string[]> argumentValueName in argumentValueNames)
            {
                object[] argumentValues = new object[argumentValueName.Value.Length];
                for (int i = 0; i < argumentValues.Length; i++)
                    argumentValues[i] = ReadValue(item, argumentValueName.Value[i]);
                // One value stays a plain value, and two or more become a Python list. An argument
                // mapped to no value names gets an empty list, because its length is not 1.
                values[argumentValueName.Key] = (argumentValues.Length == 1) ? argumentValues[0] : PythonListConverter.ToPythonList(argumentValues);
            }
            return values;
        }

        /// <summary>
        /// Returns the equation of each argument that reads a single value which has one, and the value of each that
        /// reads several, if any of those defines one. An argument is left out when none of its values defines one,
        /// so the caller gets the value itself instead. A value that is Not a Number is read as None.
        /// </summary>
        public static Dictionary<string, object> GetEquations(object item, Dictionary<string, string[]> argumentValueNames)
        {
            Dictionary<string, object> equations = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string[]> argumentValueName in argumentValueNames)
            {
                EquationContainer[] containers = new EquationContainer[argumentValueName.Value.Length];
                bool hasAllValues = true;
                // The loop stops at the first value that is not an EquationContainer, and the
                // whole argument is then skipped. A value name that matches no property still
                // throws, from FindProperty.
                for (int i = 0; (i < containers.Length) && hasAllValues; i++)
                    hasAllValues = ((containers[i] = FindProperty(item, argumentValueName.Value[i]).GetValue(item, null) as EquationContainer) != null);
                if (!hasAllValues)
                    continue;

                object[] values = new object[containers.Length];
                bool hasEquation = false;
                for (int i = 0; i < containers.Length; i++)
                {
                    if (containers[i].IsEquation())
                    {
                        values[i] = containers[i].String;
                        hasEquation = true;
                    }
                    else
                        values[i] = double.IsNaN(containers[i].Value) ? null : (object)containers[i].Value;
                }
                // An argument goes in only when at least one of its values is an equation. When
                // all of them are plain numbers, the caller falls back to GetValues.
                if (hasEquation)
                    equations[argumentValueName.Key] = (values.Length == 1) ? values[0] : PythonListConverter.ToPythonList(values);
            }
            return equations;
        }

        /// <summary>
        /// Like GetEquations, every argument must then hold the equation of a single value; an argument that reads
        /// several values raises an exception instead of being left out, because a single value equation cannot hold
        /// the value of several values.
        /// </summary>
        public static Dictionary<string, string> GetScalarEquations(object item, Dictionary<string, string[]> argumentValueNames)
        {
            Dictionary<string, string> equations = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> equation in GetEquations(item, argumentValueNames))
            {
                string equationText = equation.Value as string;
                // An argument that reads several values comes back from GetEquations as a Python
                // list, not a string. The cast then gives null and this raises.
                if (equationText == null)
                    throw new InvalidOperationException("The argument '" + equation.Key + "' of a " + item.GetType().Name + " is not a single value.");
                equations[equation.Key] = equationText;
            }
            return equations;
        }

        /// <summary>
        /// Returns the value a name names among the values of an item, and raises an exception when there is none.
        /// </summary>
        public static object GetValue(Dictionary<string, object> values, string name, string itemDescription)
        {
            if (name == null)
                throw new PythonAPIException("The argument 'name' must not be empty.");
            object value;
            if (!values.TryGetValue(name, out value))
                throw new PythonAPIException("The value '" + name + "' is not defined for a " + itemDescription + ". Possible values are " + string.Join(", ", values.Keys) + ".");
            return value;
        }

        private static object ReadValue(object item, string valueName)
        {
            // The order of the checks matters. Flags enums must be tested before IsEnum, because
            // they are enums too and would otherwise come back as one joined name string. Damping
            // values are deep-cloned, so edits made from Python do not reach the model item.
            object value = FindProperty(item, valueName).GetValue(item, null);
            if (value == null)
                return null;

            EquationContainer equation = value as EquationContainer;
            if (equation != null)
            {
                // an equation that evaluates to Not a Number reads as None
                double result = EvaluateEquation(equation, valueName);
                return double.IsNaN(result) ? null : (object)result;
            }
            Damping damping = value as Damping;
            if (damping != null)
                return new DampingAPI(damping.DeepClone());
            ModalDamping modalDamping = value as ModalDamping;
            if (modalDamping != null)
                return new ModalDampingAPI(modalDamping.DeepClone());
            if (FlagsEnumTypes.Contains(value.GetType()))
            {
                object[] flags = PythonValueConverter.FromFlagsEnum(value.GetType(), value);
                return PythonListConverter.ToPythonList(flags);
            }
            if (value.GetType().IsEnum)
                return value.ToString();
            Array values = value as Array;
            // Only double[] and int[] become lists. Any other array falls through to the
            // simple-type check and raises.
            if ((value is double[]) || (value is int[]))
            {
                object[] valueArray = new object[values.Length];
                values.CopyTo(valueArray, 0);
                return PythonListConverter.ToPythonList(valueArray);
            }
            if (IsSimpleType(value.GetType()))
                return value;
            throw new InvalidOperationException("The value '" + valueName + "' of a " + item.GetType().Name + " is a " + value.GetType().Name + ", which no argument takes.");
        }

        /// <summary>
        /// Evaluates an equation. A failure raises an exception carrying the first line of the error message.
        /// </summary>
        internal static double EvaluateEquation(EquationContainer equation, string valueName)
        {
            try
            {
                return equation.Value;
            }
            catch (Exception e)
            {
                // Only the first non-empty line of the message is kept, so the Python exception
                // stays on one line.
                string message = e.Message.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
                throw new PythonAPIException("The value '" + valueName + "' cannot be evaluated: " + message.Trim());
            }
        }

        private static PropertyInfo FindProperty(object item, string valueName)
        {
            foreach (PropertyInfo property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers are skipped, because GetValue is called with no index arguments.
                if (property.GetIndexParameters().Length != 0)
                    continue;
                if (ToPythonName(property.Name) == valueName)
                    return property;
            }
            throw new InvalidOperationException("A " + item.GetType().Name + " stores no value '" + valueName + "'.");
        }

        private static bool IsSimpleType(Type type)
        {
            return (type == typeof(double)) || (type == typeof(int)) || (type == typeof(bool)) || (type == typeof(string));
        }

        private static readonly HashSet<Type> FlagsEnumTypes = new HashSet<Type>
        {
            typeof(NodalFieldVariable), typeof(ElementFieldVariable), typeof(ContactFieldVariable),
            typeof(NodalHistoryVariable), typeof(ElementHistoryVariable), typeof(SectionHistoryVariableEnum),
            typeof(ContactHistoryVariable)
        };

        /// <summary>
        /// Converts a property name to snake case. For example, MaxIDValue gives max_id_value and
        /// CLoad gives c_load.
        /// </summary>
        private static string ToPythonName(string name)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (char.IsUpper(c) && (result.Length > 0))
                {
                    // An upper-case letter starts a new word after a lower-case letter or digit.
                    // It also starts one when it is the last capital of a run and a lower-case
                    // letter follows, which is how ID in MaxIDValue stays one word.
                    bool startsNewWord = !char.IsUpper(name[i - 1]) || (((i + 1) < name.Length) && char.IsLower(name[i + 1]));
                    if (startsNewWord)
                        result.Append('_');
                }
                result.Append(char.ToLowerInvariant(c));
            }
            string pythonName = result.ToString();
            // The renames run after the conversion. num_of_ is tested before num_, because num_
            // also matches num_of_. NumOfCycles gives number_of_cycles, NumElements gives
            // number_of_elements, and StepNumber gives step_id.
            if (pythonName == "step_number")
                return "step_id";
            if (pythonName.StartsWith("num_of_"))
                return "number_of_" + pythonName.Substring("num_of_".Length);
            if (pythonName.StartsWith("num_"))
                return "number_of_" + pythonName.Substring("num_".Length);
            return pythonName;
        }
    }
}
