/*
 * Manages the field outputs of one step for Python: nodal, element and contact. Each add_* method
 * checks the name, builds the concrete class from the variables converted to its flags enum, and
 * for element outputs sets the output mode. Each replace_* method edits the object from
 * CloneForReplace and changes only the values that are given. The private Add and Replace set the
 * three common flags, send the object to the service and return a handle through the indexer. The
 * protected overrides route the base class operations to the same service with this step's name.
 */
using System;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Exposes the field outputs of one step indexed by field output name,
    /// answering for the nodal, element and contact field outputs the
    /// solver writes. The model and the step it belongs to are resolved
    /// from their names each time a field output of the repository is
    /// accessed.
    /// </summary>
    public class FieldOutputsAPI : StepItemsAPI<FieldOutput, FieldOutputAPI>
    {
        /// <summary>
        /// Shared with every handle that CreateItemAPI makes, so handles and repository resolve
        /// items the same way.
        /// </summary>
        private readonly FieldOutputService _service;

        internal FieldOutputsAPI(string stepName,
                                 FieldOutputService service)
            : base("field output", stepName)
        {
            _service = service;
        }

        [PythonAPI("Adds a nodal field output using command history. " +
                   "Possible variables are RF, U, PU, V, NT, PNT and RFL.",
                   Arguments = "name: str, variables: list[str] or str, " +
                   "last_iterations: bool = None, contact_elements: bool = " +
                   "None, global_output: bool = None",
                   Returns = "FieldOutput",
                   Example = "step.field_outputs.add_nodal(" +
                             "'NF-Output-1', ['U', 'RF'])")]
        public FieldOutputAPI add_nodal(object name, object variables,
                                        object last_iterations = null,
                                        object contact_elements = null,
                                        object global_output = null)
        {
            string fieldOutputName = PythonValueConverter.ToText(
                name, "name", false);
            // The name is checked before the variables are converted, so a bad name fails first.
            // The null third argument marks a new item.
            _service.ValidateName(StepName, fieldOutputName, null);

            // Variables are required here and are converted from a string or a list of names into
            // one combined flags value of NodalFieldVariable.
            NodalFieldOutput fieldOutput =
                new NodalFieldOutput(fieldOutputName,
                                     PythonValueConverter.ToFlagsEnum<NodalFieldVariable>(variables, "variables"));
            // The three common options are applied in Add before the output is stored.
            return Add(fieldOutput, last_iterations, contact_elements,
                       global_output);
        }

        [PythonAPI("Replaces an existing nodal field output using command " +
                   "history.", Arguments = "old_name: str, name: str = " +
                   "None, variables: list[str] or str = None, and the " +
                   "arguments of add_nodal", Returns = "FieldOutput")]
        public FieldOutputAPI replace_nodal(object old_name,
                                            object name = null,
                                            object variables = null,
                                            object last_iterations = null,
                                            object contact_elements = null,
                                            object global_output = null)
        {
            // Only old_name is required; a null newName keeps the current name.
            string oldName = PythonValueConverter.ToText(
                old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(
                name, "name", true);
            // The clone is requested as a NodalFieldOutput under the item type name "nodal".
            NodalFieldOutput fieldOutput =
                _service.CloneForReplace<NodalFieldOutput>(
                    StepName, oldName, "nodal");

            // If variables is given, it replaces the whole set rather than adding to it; if
            // omitted, the cloned set stays.
            if (variables != null)
                fieldOutput.Variables = PythonValueConverter.ToFlagsEnum<NodalFieldVariable>(variables, "variables");
            return Replace(oldName, newName, fieldOutput, last_iterations,
                           contact_elements, global_output);
        }

        [PythonAPI("Adds an element field output using command history. " +
                   "Possible variables are S, PHS, E, ME, PEEQ, ENER, HFL, " +
                   "ERR, HER, ZZS and SDV. Possible output values are " +
                   "Default, TwoD and ThreeD.", Arguments = "name: str, " +
                   "variables: list[str] or str, output: str = None, and " +
                   "the shared field output arguments",
                   Returns = "FieldOutput",
                   Example = "step.field_outputs.add_element(" +
                             "'EF-Output-1', ['S', 'E'])")]
        public FieldOutputAPI add_element(object name, object variables,
                                          object output = null,
                                          object last_iterations = null,
                                          object contact_elements = null,
                                          object global_output = null)
        {
            string fieldOutputName = PythonValueConverter.ToText(
                name, "name", false);
            _service.ValidateName(StepName, fieldOutputName, null);

            // Same pattern as add_nodal, with ElementFieldVariable as the flags enum.
            ElementFieldOutput fieldOutput =
                new ElementFieldOutput(fieldOutputName,
                                     PythonValueConverter.ToFlagsEnum<ElementFieldVariable>(variables, "variables"));
            // Returns without change when output is None, so the constructor's output mode stays.
            ApplyElementOutput(fieldOutput, output);
            return Add(fieldOutput, last_iterations, contact_elements,
                       global_output);
        }

        [PythonAPI("Replaces an existing element field output using " +
                   "command history.", Arguments = "old_name: str, name: " +
                   "str = None, and the arguments of add_element with " +
                   "variables optional", Returns = "FieldOutput")]
        public FieldOutputAPI replace_element(object old_name,
                                              object name = null,
                                              object variables = null,
                                              object output = null,
                                              object last_iterations = null,
                                              object contact_elements =
                                                  null,
                                              object global_output = null)
        {
            string oldName = PythonValueConverter.ToText(
                old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(
                name, "name", true);
            // The clone is requested as an ElementFieldOutput under the item type name "element".
            ElementFieldOutput fieldOutput =
                _service.CloneForReplace<ElementFieldOutput>(
                    StepName, oldName, "element");

            if (variables != null)
                fieldOutput.Variables = PythonValueConverter.ToFlagsEnum<ElementFieldVariable>(variables, "variables");
            // When output is omitted, the clone keeps its output mode, because ApplyElementOutput
            // does nothing on null.
            ApplyElementOutput(fieldOutput, output);
            return Replace(oldName, newName, fieldOutput, last_iterations,
                           contact_elements, global_output);
        }

        [PythonAPI("Adds a contact field output using command history. " +
                   "Possible variables are CDIS, CSTR, CELS and PCON.",
                   Arguments = "name: str, variables: list[str] or str, " +
                   "and the shared field output arguments",
                   Returns = "FieldOutput")]
        public FieldOutputAPI add_contact(object name, object variables,
                                          object last_iterations = null,
                                          object contact_elements = null,
                                          object global_output = null)
        {
            string fieldOutputName = PythonValueConverter.ToText(
                name, "name", false);
            _service.ValidateName(StepName, fieldOutputName, null);

            // Same pattern as add_nodal, with ContactFieldVariable as the flags enum.
            ContactFieldOutput fieldOutput =
                new ContactFieldOutput(fieldOutputName,
                                     PythonValueConverter.ToFlagsEnum<ContactFieldVariable>(variables, "variables"));
            return Add(fieldOutput, last_iterations, contact_elements,
                       global_output);
        }

        [PythonAPI("Replaces an existing contact field output using " +
                   "command history.", Arguments = "old_name: str, name: " +
                   "str = None, and the arguments of add_contact with " +
                   "variables optional", Returns = "FieldOutput")]
        public FieldOutputAPI replace_contact(object old_name,
                                              object name = null,
                                              object variables = null,
                                              object last_iterations = null,
                                              object contact_elements =
                                                  null,
                                              object global_output = null)
        {
            string oldName = PythonValueConverter.ToText(
                old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(
                name, "name", true);
            // The clone is requested as a ContactFieldOutput under the item type name "contact".
            ContactFieldOutput fieldOutput =
                _service.CloneForReplace<ContactFieldOutput>(
                    StepName, oldName, "contact");

            // Given variables replace the whole set; omitted variables keep the cloned set.
            if (variables != null)
                fieldOutput.Variables = PythonValueConverter.ToFlagsEnum<ContactFieldVariable>(variables, "variables");
            return Replace(oldName, newName, fieldOutput, last_iterations,
                           contact_elements, global_output);
        }

        [PythonAPI("Copies the field output to every following step using " +
                   "command history. From the last step nothing changes, " +
                   "as in the dialog.", Arguments = "name: str", Returns =
                   "None")]
        public void propagate(object name)
        {
            string fieldOutputName = PythonValueConverter.ToText(
                name, "name", false);
            // The service resolves the given name to the stored name before it calls the gateway.
            _service.Propagate(StepName, fieldOutputName);
        }

        /// <summary>
        /// This override and the ones below bind the base class operations to this step by passing
        /// StepName.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames(StepName);
        }

        protected override FieldOutput GetItem(string name)
        {
            return _service.GetItem(StepName, name);
        }

        protected override FieldOutputAPI CreateItemAPI(string name)
        {
            // The handle holds names, not the object, and shares this service.
            return new FieldOutputAPI(StepName, name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(StepName, names);
        }

        protected override void SetItemsActive(FieldOutput[] items,
                                               bool active)
        {
            _service.SetActive(StepName, items, active);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(StepName, names);
        }

        protected override void RenameItem(FieldOutput item,
                                           string newName)
        {
            _service.Rename(StepName, item, newName);
        }

        public override string ToString()
        {
            // It lists the names once so the count and the names printed agree.
            string[] names = GetItemNames();
            return "FieldOutputs(step=" +
                   StringListAPI.ToDisplayString(StepName) + ", count=" +
                   names.Length + ", names=" + new StringListAPI(names) +
                   ")";
        }

        private static void ApplyElementOutput(ElementFieldOutput fieldOutput,
                                               object output)
        {
            if (output == null)
                return;
            // Output must be a Python str, and any other type is rejected before the enum
            // conversion. A string such as "ThreeD" is then converted with ToEnum.
            string value = output as string;
            if (value == null)
                throw new PythonAPIException(
                    "The argument 'output' must be a string.");
            fieldOutput.Output =
                PythonValueConverter.ToEnum<ElementFieldOutputOutputEnum>(
                    value, "output");
        }

        /// <summary>
        /// Sets the common options on the new field output, adds it to the
        /// step and returns the stored field output.
        /// </summary>
        private FieldOutputAPI Add(FieldOutput fieldOutput,
                                   object lastIterations,
                                   object contactElements, object global)
        {
            // Common options are set before the service Add, so the stored output has them, and
            // the handle is looked up by the name just stored.
            _service.ApplyCommonValues(fieldOutput, lastIterations,
                                       contactElements, global);
            _service.Add(StepName, fieldOutput);
            return this[fieldOutput.Name];
        }

        /// <summary>
        /// Sets the common options on the replacing field output, renames
        /// it when a name is given, and replaces the named field output
        /// with it, returning the stored replacing field output.
        /// </summary>
        private FieldOutputAPI Replace(string oldName, string name,
                                       FieldOutput fieldOutput,
                                       object lastIterations,
                                       object contactElements, object global)
        {
            // The options are applied, and a new name is checked against the old one and set,
            // before the service Replace. The returned handle uses the new name.
            _service.ApplyCommonValues(fieldOutput, lastIterations,
                                       contactElements, global);
            if (name != null)
            {
                _service.ValidateName(StepName, name, oldName);
                fieldOutput.Name = name;
            }
            _service.Replace(StepName, oldName, fieldOutput);
            return this[fieldOutput.Name];
        }
    }
}
