using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace APIs.Python
{
    /// <summary>
    /// The base of the detached parts the pmx.create methods make (material properties, surface interaction properties,
    /// damping and step control parameters): a copy that belongs to no model item until it is passed to one.
    /// </summary>
    public abstract class DetachedPartAPI : BaseAPI
    {
        #region Methods

        /// <summary>
        /// Builds the values afresh through GetValues on every call.
        /// </summary>
        [PythonAPI("Returns the values of the part under the argument names of the pmx.create method that makes it.", Returns = "dict[str, object]")]
        public Dictionary<string, object> get_values()
        {
            return GetValues();
        }

        /// <summary>
        /// The keys must be the argument names of the pmx.create method, since ToCallString writes
        /// them as key=value.
        /// </summary>
        protected abstract Dictionary<string, object> GetValues();

        protected abstract string GetTypeName();

        protected abstract string GetMakerName();

        protected abstract string GetPartDescription();

        /// <summary>
        /// Writes the Python literal of a value: None, True and False.
        /// </summary>
        protected static string FormatValue(object value)
        {
            if (value == null)
                return "None";
            // Strings are tested before IEnumerable, since a string is also a sequence of chars.
            if (value is string text)
                return StringListAPI.ToDisplayString(text);
            if (value is bool boolean)
                return boolean ? "True" : "False";
            if (value is double number)
                return PythonValueConverter.ToRoundTripString(number);
            // API objects are tested before IEnumerable, so an API object that enumerates is still
            // written as itself.
            if (value is BaseAPI api)
                return api.ToString();
            // Items are formatted recursively, so nested lists come out as nested Python lists.
            if (value is IEnumerable items)
                return "[" + string.Join(", ", items.Cast<object>().Select(FormatValue)) + "]";
            // The invariant culture keeps a '.' as the decimal point for the remaining numeric
            // types.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // The part as its pmx.create call: Name(key=value, ...), the leading entries first
        protected string ToCallString(params string[] leadingEntries)
        {
            return GetTypeName() + "(" + string.Join(", ", leadingEntries.Concat(GetValues().Select(entry => entry.Key + "=" +
                   FormatValue(entry.Value)))) + ")";
        }

        public override string ToString()
        {
            return ToCallString();
        }

        // The pmx.create maker name of a part type, from a table of them
        protected static string FindMakerName(Dictionary<Type, string> makerNames, object part, string partKind)
        {
            // Matches the exact runtime type only, so a subclass missing from the table throws
            // even if its base is listed.
            if (makerNames.TryGetValue(part.GetType(), out string result))
                return result;
            throw new PythonAPIException("The " + partKind + " " + part.GetType().Name + " is not made by any pmx.create method.");
        }

        protected override string ToFullString()
        {
            return GetTypeName() + ": " + GetPartDescription() + " made by pmx.create." + GetMakerName() + Environment.NewLine +
                   string.Join(Environment.NewLine, GetValues().Select(entry => "  " + entry.Key + " = " + FormatValue(entry.Value)));
        }

        #endregion
    }
}
