/*
 * Gives Python a handle to one defined field of a step that stores only the step name, the defined
 * field name and the shared service, never the model object. Each property and method looks the
 * field up again through Resolve, so it reads whatever the model holds at that moment. The item
 * type comes from the exact runtime type and the temperature mode, and it chooses the argument
 * names that get_value_names, get_value and get_equations pass to ModelItemValueReader. A defined
 * field of any other class makes those members and ToString throw.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Exposes one defined field, answering for the defined temperature.
    /// </summary>
    public class DefinedFieldAPI : BaseAPI
    {
        /// <summary>
        /// Returned as is by step_name, which is the only property that reads a value without
        /// resolving the defined field.
        /// </summary>
        private readonly string _stepName;
        private readonly string _definedFieldName;
        private readonly DefinedFieldService _service;

        [PythonAPI("The defined field name.", Returns = "str")]
        public string name
        {
            // Each getter resolves again instead of caching, so two reads can differ if the model
            // changes between them.
            get { return Resolve().Name; }
        }

        [PythonAPI("The name of the step the defined field belongs to.", Returns = "str")]
        public string step_name
        {
            get { return _stepName; }
        }

        [PythonAPI("The defined field type, named after the add_* method " +
                   "that makes it without the add_ prefix: temperature or " +
                   "temperature_from_file.", Returns = "str")]
        public string item_type
        {
            // This throws a PythonAPIException for a defined field class that no add_* method
            // makes, so item_type can fail where name and active still work.
            get { return GetItemType(Resolve()); }
        }

        [PythonAPI("True when the defined field is written to the solver " +
                   "input file.", Returns = "bool")]
        public bool active
        {
            get { return Resolve().Active; }
        }

        [PythonAPI("True when the defined field symbols are drawn.",
                   Returns = "bool")]
        public bool visible
        {
            get { return Resolve().Visible; }
        }

        [PythonAPI("True when the defined field resolved during the last " +
                   "regeneration: its region, distribution and equations.",
                   Returns = "bool")]
        public bool valid
        {
            get { return Resolve().Valid; }
        }

        [PythonAPI("The region type, for example NodeSetName.",
                   Returns = "str")]
        public string region_type
        {
            get { return Resolve().RegionType.ToString(); }
        }

        [PythonAPI("The name of the region the defined field is applied " +
                   "to.", Returns = "str")]
        public string region_name
        {
            get { return Resolve().RegionName; }
        }

        [PythonAPI("The amplitude name.", Returns = "str")]
        public string amplitude_name
        {
            get { return Resolve().AmplitudeName; }
        }

        [PythonAPI("The symbol color as a list [R, G, B, A] of channel " +
                   "values, which the color argument takes back.",
                   Returns = "list[int]")]
        public object color
        {
            // The channel list uses the same form that the color argument of add_* and replace_*
            // accepts, so a read value can be passed straight back.
            get { return PythonColorConverter.ToChannels(Resolve().Color); }
        }

        internal DefinedFieldAPI(string stepName,
                                 string definedFieldName,
                                 DefinedFieldService service)
        {
            _stepName = stepName;
            _definedFieldName = definedFieldName;
            _service = service;
        }

        /// <summary>
        /// The item type named after the add_* method that makes the
        /// defined field.
        /// </summary>
        internal static string GetItemType(DefinedField definedField)
        {
            // The as-cast accepts subclasses, but the exact-type test that follows rejects them,
            // so only a plain DefinedTemperature gets a name.
            DefinedTemperature temperature =
                definedField as DefinedTemperature;
            // The File mode gives temperature_from_file, and any other mode value gives
            // temperature; for example, Type Value returns "temperature".
            if (temperature != null &&
                temperature.GetType() == typeof(DefinedTemperature))
                return temperature.Type != DefinedTemperatureTypeEnum.File
                    ? "temperature"
                    : "temperature_from_file";
            // Any other defined field class ends here. The message names its runtime class so the
            // user can see what the model holds.
            throw new PythonAPIException(
                "The defined field '" + definedField.Name + "' is a " +
                definedField.GetType().Name + ", which no add_* method " +
                "of the Python API makes.");
        }

        /// <summary>
        /// The add_*/replace_* parameter names that set the values of the
        /// defined field on top of the amplitude and color every defined
        /// field has.
        /// </summary>
        private static Dictionary<string, string[]> GetArgumentValueNames(
            DefinedField definedField)
        {
            // The argument names follow the item type: a file-based temperature gives file_name
            // and step_id, and any other gives temperature and distribution_name. GetItemType runs
            // first, so an unsupported class throws before any value is read.
            return GetItemType(definedField) == "temperature_from_file"
                ? ModelItemValueReader.Arguments(
                    "file_name", "step_id")
                : ModelItemValueReader.Arguments(
                    "temperature", "distribution_name");
        }

        [PythonAPI("Returns the names of the values that are specific to " +
                   "this defined field type: the names of the replace_* " +
                   "arguments that set them, and nothing else, so the " +
                   "values go back into the replace_* method of the " +
                   "defined field.", Returns = "StringList")]
        public StringListAPI get_value_names()
        {
            // It resolves once, so the value names and the argument map come from the same object.
            DefinedField definedField = Resolve();
            return new StringListAPI(
                ModelItemValueReader.GetValues(
                    definedField,
                    GetArgumentValueNames(definedField)).Keys);
        }

        [PythonAPI("Returns a value that is specific to this defined field " +
                   "type by the name of the add_* argument that sets it: " +
                   "temperature and distribution_name, or file_name and " +
                   "step_id for a temperature read from a file. Use " +
                   "get_value_names to list them.", Arguments = "name: str",
                   Returns = "float, int or str")]
        public object get_value(object name)
        {
            // The name is converted with false as the last flag, as the required name arguments
            // are, while the optional name of replace_* passes true.
            string value = PythonValueConverter.ToText(name, "name", false);
            DefinedField definedField = Resolve();
            // The last argument gives the reader a label such as "temperature defined field" to
            // use in its messages.
            return ModelItemValueReader.GetValue(
                ModelItemValueReader.GetValues(
                    definedField,
                    GetArgumentValueNames(definedField)),
                value,
                GetItemType(definedField) + " defined field");
        }

        [PythonAPI("Returns the expressions the defined field was entered " +
                   "with, without evaluating them, under the names " +
                   "get_value uses, for example temperature. Only a value " +
                   "entered as an expression is returned, with its leading " +
                   "equals sign; a value entered as a plain number is left " +
                   "out, and get_value returns it as a number.",
                   Returns = "dict[str, str]")]
        public Dictionary<string, string> get_equations()
        {
            DefinedField definedField = Resolve();
            // Equations use the same argument names as get_value, so a key here can be looked up
            // with get_value.
            return ModelItemValueReader.GetScalarEquations(
                definedField, GetArgumentValueNames(definedField));
        }

        public override string ToString()
        {
            // It resolves once so the name and the type in the text describe the same object,
            // while the step name comes from the stored field.
            DefinedField definedField = Resolve();
            return "DefinedField(name=" +
                   StringListAPI.ToDisplayString(definedField.Name) +
                   ", type=" + GetItemType(definedField) + ", step=" +
                   StringListAPI.ToDisplayString(_stepName) + ")";
        }

        private DefinedField Resolve()
        {
            // All member reads go through this single lookup by the two stored names.
            return _service.ResolveItem(_stepName, _definedFieldName);
        }
    }
}
