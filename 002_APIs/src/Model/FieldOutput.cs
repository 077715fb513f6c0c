/*
 * Gives Python a handle to one field output of a step that stores only the step name, the field
 * output name and the shared service, and looks the item up again on each access. The item type
 * comes from an exact-type table of nodal, element and contact outputs. get_variables turns each
 * type's flags enum into a list of names, and the value methods pass argument names to
 * ModelItemValueReader: element outputs have variables and output, while the other types have only
 * variables.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Exposes one field output, answering for the nodal, element and
    /// contact field outputs. A field output is put on its model type.
    /// </summary>
    public class FieldOutputAPI : BaseAPI
    {
        /// <summary>
        /// The item types named after the add_* methods that make the
        /// field outputs.
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes =
            new Dictionary<Type, string>()
            {
                { typeof(NodalFieldOutput), "nodal" },
                { typeof(ElementFieldOutput), "element" },
                { typeof(ContactFieldOutput), "contact" }
            };

        /// <summary>
        /// Returned by step_name without a lookup, while every other property resolves the field
        /// output first.
        /// </summary>
        private readonly string _stepName;
        private readonly string _fieldOutputName;
        private readonly FieldOutputService _service;

        [PythonAPI("The field output name.", Returns = "str")]
        public string name
        {
            // Each getter resolves again, so a read reflects the model at that moment.
            get { return Resolve().Name; }
        }

        [PythonAPI("The name of the step the field output belongs to.",
                   Returns = "str")]
        public string step_name
        {
            get { return _stepName; }
        }

        [PythonAPI("The field output type, named after the add_* method " +
                   "that makes it without the add_ prefix: nodal, element " +
                   "or contact.", Returns = "str")]
        public string item_type
        {
            // This throws for a field output class that is not in ItemTypes.
            get { return GetItemType(Resolve()); }
        }

        [PythonAPI("True when the field output is written to the solver " +
                   "input file.", Returns = "bool")]
        public bool active
        {
            get { return Resolve().Active; }
        }

        [PythonAPI("True when the results are written for the last " +
                   "iteration of a diverged increment.", Returns = "bool")]
        public bool last_iterations
        {
            get { return Resolve().LastIterations; }
        }

        [PythonAPI("True when the results are written for the contact " +
                   "elements.", Returns = "bool")]
        public bool contact_elements
        {
            get { return Resolve().ContactElements; }
        }

        [PythonAPI("True when the results are written in the global " +
                   "coordinate system.", Returns = "bool")]
        public bool global_output
        {
            // The model's Global flag is exposed under the name global_output, which is also the
            // argument name that sets it.
            get { return Resolve().Global; }
        }

        internal FieldOutputAPI(string stepName, string fieldOutputName,
                                FieldOutputService service)
        {
            _stepName = stepName;
            _fieldOutputName = fieldOutputName;
            _service = service;
        }

        /// <summary>
        /// The item type named after the add_* method that makes the field
        /// output.
        /// </summary>
        internal static string GetItemType(FieldOutput fieldOutput)
        {
            string itemType;
            // The lookup uses the exact runtime type, so a subclass of one of the three classes is
            // not found and reaches the throw.
            if (ItemTypes.TryGetValue(fieldOutput.GetType(), out itemType))
                return itemType;
            throw new PythonAPIException("The field output '" +
                fieldOutput.Name + "' is a " +
                fieldOutput.GetType().Name + ", which no add_* method of " +
                "the Python API makes.");
        }

        /// <summary>
        /// The add_* parameter names that set the values of the field
        /// output on top of the options every field output has.
        /// </summary>
        private static Dictionary<string, string[]> GetArgumentValueNames(
            FieldOutput fieldOutput)
        {
            // An element output reports variables and output, and a nodal or contact output
            // reports only variables.
            return fieldOutput is ElementFieldOutput
                ? ModelItemValueReader.Arguments("variables", "output")
                : ModelItemValueReader.Arguments("variables");
        }

        [PythonAPI("Returns the names of the requested output variables.",
                   Returns = "StringList")]
        public StringListAPI get_variables()
        {
            // Each concrete class has its own flags enum, so the output is cast to each class in
            // turn and its Variables are turned into names with the matching enum type.
            FieldOutput fieldOutput = Resolve();

            NodalFieldOutput nodalFieldOutput = fieldOutput as NodalFieldOutput;
            // For example, a nodal output with U and RF requested gives a list with the names U
            // and RF, the form the variables argument takes.
            if (nodalFieldOutput != null)
                return new StringListAPI(
                    PythonValueConverter.FromFlagsEnum(
                        typeof(NodalFieldVariable), nodalFieldOutput.Variables));

            ElementFieldOutput elementFieldOutput =
                fieldOutput as ElementFieldOutput;
            if (elementFieldOutput != null)
                return new StringListAPI(
                    PythonValueConverter.FromFlagsEnum(
                        typeof(ElementFieldVariable),
                        elementFieldOutput.Variables));

            ContactFieldOutput contactFieldOutput =
                fieldOutput as ContactFieldOutput;
            if (contactFieldOutput != null)
                return new StringListAPI(
                    PythonValueConverter.FromFlagsEnum(
                        typeof(ContactFieldVariable),
                        contactFieldOutput.Variables));

            // A FieldOutput that matches none of the three classes is rejected here.
            throw new PythonAPIException("The field output type " +
                fieldOutput.GetType().Name + " is not supported.");
        }

        [PythonAPI("Returns the names of the values that are specific to " +
                   "this field output type: the names of the replace_* " +
                   "arguments that set them, and nothing else, so the " +
                   "values go back into the replace_* method of the " +
                   "field output.", Returns = "StringList")]
        public StringListAPI get_value_names()
        {
            FieldOutput fieldOutput = Resolve();
            // The value names are the keys of the map that the reader builds from the argument
            // names.
            return new StringListAPI(
                ModelItemValueReader.GetValues(
                    fieldOutput,
                    GetArgumentValueNames(fieldOutput)).Keys);
        }

        [PythonAPI("Returns a value that is specific to this field output " +
                   "type by the name of the add_* argument that sets it, " +
                   "for example output. Use get_value_names to list them. " +
                   "The variables are returned as a list of names, the " +
                   "form the variables argument takes.", Arguments =
                   "name: str", Returns = "float, int, bool, str or " +
                   "list[str]")]
        public object get_value(object name)
        {
            // The name is required (flag false); a non-text value is rejected by the converter.
            string value = PythonValueConverter.ToText(
                name, "name", false);
            FieldOutput fieldOutput = Resolve();
            // The label passed last, such as "element field output", gives the item kind for the
            // reader's messages.
            return ModelItemValueReader.GetValue(
                ModelItemValueReader.GetValues(
                    fieldOutput,
                    GetArgumentValueNames(fieldOutput)),
                value,
                GetItemType(fieldOutput) + " field output");
        }

        public override string ToString()
        {
            FieldOutput fieldOutput = Resolve();
            // It resolves once so the name and type in the text come from the same object.
            return "FieldOutput(name=" +
                   StringListAPI.ToDisplayString(fieldOutput.Name) +
                   ", type=" + GetItemType(fieldOutput) + ", step=" +
                   StringListAPI.ToDisplayString(_stepName) + ")";
        }

        private FieldOutput Resolve()
        {
            // All reads go through this single lookup by the stored step and field output names.
            return _service.ResolveItem(_stepName, _fieldOutputName);
        }
    }
}
