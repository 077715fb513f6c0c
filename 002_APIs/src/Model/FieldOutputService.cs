using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Holds the add, replace, propagate and remove operations of the step
    /// field output repository and the helpers that turn Python values into
    /// field output settings. A field output belongs to a step, so these
    /// operations take the step name as their first argument.
    /// </summary>
    internal class FieldOutputService : StepItemService<FieldOutput>
    {
        /// <summary>
        /// Null is passed for the file name resolver because no field output argument names a file.
        /// </summary>
        public FieldOutputService(ModelResolver modelResolver,
                                  SelectionService selectionService,
                                  StepService stepService,
                                  IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, stepService, modelGateway,
                   "field output", null) { }

        /// <summary>
        /// The item type named after the add_* method that makes the
        /// field output.
        /// </summary>
        public override string GetItemType(FieldOutput fieldOutput)
        {
            return FieldOutputAPI.GetItemType(fieldOutput);
        }

        /// <summary>
        /// Sets the options every field output has on an object of any
        /// type: the new field output of add and the clone of replace.
        /// </summary>
        public void ApplyCommonValues(FieldOutput fieldOutput,
                                      object lastIterations,
                                      object contactElements, object global)
        {
            // A null argument means "not given" and keeps the current value. Each value is
            // converted under the Python argument name, so global is reported as global_output.
            if (lastIterations != null)
                fieldOutput.LastIterations =
                    PythonValueConverter.ToBool(lastIterations,
                                                "last_iterations");
            if (contactElements != null)
                fieldOutput.ContactElements =
                    PythonValueConverter.ToBool(contactElements,
                                                "contact_elements");
            if (global != null)
                fieldOutput.Global =
                    PythonValueConverter.ToBool(global, "global_output");
        }

        /// <summary>
        /// Adds the fully checked field output to the step.
        /// </summary>
        public void Add(string stepName, FieldOutput fieldOutput)
        {
            // Unlike defined fields, there is no check that the step supports the field output.
            EnsureCommandsAvailable();
            ModelGateway.AddFieldOutput(stepName, fieldOutput);
        }

        /// <summary>
        /// Replaces an existing field output with a full model object,
        /// keeping its registered name.
        /// </summary>
        public void Replace(string stepName, string oldName,
                            FieldOutput fieldOutput)
        {
            // The stored name, not the name as given, is what the new name is validated against
            // and what the gateway replaces. Passing it to ValidateName lets the replacement keep
            // its own name without clashing with itself.
            string currentName = ResolveItem(stepName, oldName).Name;
            ValidateName(stepName, fieldOutput.Name, currentName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceFieldOutput(stepName, currentName,
                                            fieldOutput);
        }

        /// <summary>
        /// Duplicates the named field outputs in the step.
        /// </summary>
        public void Duplicate(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateFieldOutputs(stepName, names);
        }

        /// <summary>
        /// Copies the field output to every following step.
        /// </summary>
        public void Propagate(string stepName, string name)
        {
            // Resolving the name first makes an unknown name throw before any command runs.
            // Duplicate and Remove hand their names straight to the gateway instead.
            string currentName = ResolveItem(stepName, name).Name;
            EnsureCommandsAvailable();
            ModelGateway.PropagateFieldOutput(stepName, currentName);
        }

        /// <summary>
        /// Removes the named field outputs from the step.
        /// </summary>
        public void Remove(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveFieldOutputs(stepName, names);
        }

        protected override OrderedDictionary<string, FieldOutput> GetItems(
            Step step)
        {
            // The ordered collection of the step is the repository that the base class reads names
            // and items from.
            return step.FieldOutputs;
        }
    }
}
