using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Holds the add, replace, propagate, remove, hide and show operations of
    /// the defined field repository and the helpers that turn Python values
    /// into defined field settings, shared by the step defined field
    /// repository. A defined field belongs to a step, so these operations
    /// take the step name as their first argument.
    /// </summary>
    internal class DefinedFieldService : StepItemService<DefinedField>
    {
        /// <summary>
        /// The file name resolver goes to the base class because add_temperature_from_file and
        /// replace_temperature_from_file resolve file names through this service. The field output
        /// service passes null here.
        /// </summary>
        public DefinedFieldService(ModelResolver modelResolver,
                                   SelectionService selectionService,
                                   StepService stepService,
                                   IPythonModelGateway modelGateway,
                                   PythonFileNameResolver fileNameResolver)
            : base(modelResolver, selectionService, stepService, modelGateway,
                   "defined field", fileNameResolver) { }

        /// <summary>
        /// The item type named after the add_* method that makes the
        /// defined field.
        /// </summary>
        public override string GetItemType(DefinedField definedField)
        {
            return DefinedFieldAPI.GetItemType(definedField);
        }

        /// <summary>
        /// Sets the amplitude and the symbol color of a defined field that
        /// every defined field has, on an object of any type: the new item
        /// of add and the clone of replace.
        /// </summary>
        public void ApplyCommonValues(DefinedField definedField,
                                      object amplitudeName,
                                      object color)
        {
            // A null argument means "not given" and keeps the current value. On add that is the
            // constructor default, and on replace it is the value cloned from the existing item.
            if (amplitudeName != null)
                definedField.AmplitudeName =
                    ResolveAmplitudeName(amplitudeName, "amplitude_name");
            if (color != null)
                definedField.Color =
                    PythonColorConverter.ToColor(color, "color");
        }

        /// <summary>
        /// Adds the fully checked defined field to the step, after checking
        /// that the step supports it.
        /// </summary>
        public void Add(string stepName, DefinedField definedField)
        {
            Step step = StepService.ResolveStep(stepName);
            // Checked on add only. Replace does not repeat this check, because the replacing item
            // stays in the same step under the same type family.
            if (!step.IsDefinedFieldSupported(definedField))
                throw new PythonAPIException("A " +
                    DefinedFieldAPI.GetItemType(definedField) +
                    " defined field is not supported by the step '" +
                    stepName + "', which is a " + StepAPI.GetItemType(step) +
                    " step.");
            // Every check above runs before the command availability check, so an invalid argument
            // is reported first.
            EnsureCommandsAvailable();
            ModelGateway.AddDefinedField(stepName, definedField);
        }

        /// <summary>
        /// Replaces an existing defined field with a full model object,
        /// keeping its registered name.
        /// </summary>
        public void Replace(string stepName, string oldName,
                            DefinedField definedField)
        {
            // The stored name, not the name as given, is what the new name is validated against
            // and what the gateway replaces. Passing it to ValidateName lets the replacement keep
            // its own name without clashing with itself.
            string currentName = ResolveItem(stepName, oldName).Name;
            ValidateName(stepName, definedField.Name, currentName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceDefinedField(stepName, currentName,
                                             definedField);
        }

        /// <summary>
        /// Duplicates the named defined fields in the step.
        /// </summary>
        public void Duplicate(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateDefinedFields(stepName, names);
        }

        /// <summary>
        /// Copies the defined field to every following step.
        /// </summary>
        public void Propagate(string stepName, string name)
        {
            // Resolving the name first makes an unknown name throw before any command runs.
            // Duplicate, Remove, Hide and Show hand their names straight to the gateway instead.
            string currentName = ResolveItem(stepName, name).Name;
            EnsureCommandsAvailable();
            ModelGateway.PropagateDefinedField(stepName, currentName);
        }

        /// <summary>
        /// Removes the named defined fields from the step.
        /// </summary>
        public void Remove(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveDefinedFields(stepName, names);
        }

        /// <summary>
        /// Hides the symbols of the named defined fields.
        /// </summary>
        public void Hide(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.HideDefinedFields(stepName, names);
        }

        /// <summary>
        /// Shows the symbols of the named defined fields.
        /// </summary>
        public void Show(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.ShowDefinedFields(stepName, names);
        }

        protected override OrderedDictionary<string, DefinedField> GetItems(
            Step step)
        {
            // The ordered collection of the step is the repository that the base class reads names
            // and items from.
            return step.DefinedFields;
        }
    }
}
