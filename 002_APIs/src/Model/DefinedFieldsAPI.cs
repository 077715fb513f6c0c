/*
 * Manages the defined fields of one step for Python and hands out DefinedFieldAPI handles that
 * share one service. The add_* methods build a new DefinedTemperature after checking the name, and
 * the replace_* methods edit the object from CloneForReplace and can switch it between value mode
 * and file mode. Both paths end in the private Add or Replace, which set amplitude and color, send
 * the object to the service and return a fresh handle through the indexer. The protected overrides
 * route the base class operations (listing, lookup, duplicate, activate, remove, rename) to the
 * same service with this step's name.
 */
using System;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Exposes the defined fields of one step indexed by defined field name,
    /// answering for the defined temperature. The model and the step it
    /// belongs to are resolved from their names each time a defined field
    /// of the repository is accessed.
    /// </summary>
    public class DefinedFieldsAPI : StepItemsAPI<DefinedField, DefinedFieldAPI>
    {
        /// <summary>
        /// The same service instance goes to every handle from CreateItemAPI, so handles and
        /// repository resolve items the same way.
        /// </summary>
        private readonly DefinedFieldService _service;

        internal DefinedFieldsAPI(string stepName,
                                  DefinedFieldService service)
            : base("defined field", stepName)
        {
            _service = service;
        }

        /// <summary>
        /// The selection targets accepted for the region of a defined
        /// temperature.
        /// </summary>
        private static readonly string[] NodeTargets =
            { "nodes", "geometry" };

        /// <summary>
        /// The steps run in this order: check the name, create the item, set value mode and the
        /// temperature, then the region and the optional distribution, then amplitude and color in
        /// Add. A bad name fails before any argument is converted.
        /// </summary>
        [PythonAPI("Adds a defined temperature using command history. The " +
                   "selection target is geometry, as the dialog picks it, " +
                   "or nodes.", Arguments = "name: str, region: Selection " +
                   "or Region, temperature: float, distribution_name: str " +
                   "= None, amplitude_name: str = None, color: list[int] " +
                   "or str = None",
                   Returns = "DefinedField",
                   Example = "step.defined_fields.add_temperature(" +
                             "'DF-1', selection, 100)")]
        public DefinedFieldAPI add_temperature(object name, object region,
                                               object temperature,
                                               object distribution_name =
                                                   null,
                                               object amplitude_name = null,
                                               object color = null)
        {
            string fieldName = PythonValueConverter.ToText(
                name, "name", false);
            // The null third argument marks a new item; Replace passes the name being replaced
            // there instead.
            _service.ValidateName(StepName, fieldName, null);

            DefinedTemperature definedField =
                new DefinedTemperature(fieldName);
            // Value mode is set so that GetItemType reports this item as "temperature" and not
            // "temperature_from_file".
            definedField.Type = DefinedTemperatureTypeEnum.Value;
            // The temperature goes into the Temperature equation of the item, with "temperature"
            // as the argument name for error messages.
            PythonModelArgumentCheck.SetEquation(definedField.Temperature,
                                                 temperature, "temperature");
            // The region must be a node or geometry selection, per NodeTargets.
            _service.ApplyRegion(definedField, region, NodeTargets);
            // When distribution_name is omitted, the item keeps the distribution name it was
            // created with.
            if (distribution_name != null)
                definedField.DistributionName =
                    _service.ResolveScalarDistributionName(
                        distribution_name, "a temperature");
            // Amplitude and color are applied inside Add, so they are set before the item reaches
            // the step.
            return Add(definedField, amplitude_name, color);
        }

        [PythonAPI("Replaces an existing defined temperature using command " +
                   "history, keeping every value that is not given. A " +
                   "defined temperature read from a file becomes one given " +
                   "by value, which needs a region and a temperature.",
                   Arguments = "old_name: str, name: str = None, and the " +
                   "arguments of add_temperature with region and " +
                   "temperature optional", Returns = "DefinedField")]
        public DefinedFieldAPI replace_temperature(object old_name,
                                                   object name = null,
                                                   object region = null,
                                                   object temperature = null,
                                                   object distribution_name =
                                                       null,
                                                   object amplitude_name =
                                                       null,
                                                   object color = null)
        {
            string oldName = PythonValueConverter.ToText(
                old_name, "old_name", false);
            // True lets name be omitted; a null newName then makes Replace keep the old name.
            string newName = PythonValueConverter.ToText(
                name, "name", true);
            // Changes are made on this object, and the model only receives it through the service
            // Replace call at the end.
            DefinedTemperature definedField =
                _service.CloneForReplace<DefinedTemperature>(
                    StepName, oldName, "temperature");

            // A file-based item has no region or temperature set here, so switching it to value
            // mode needs both. For example, replace_temperature('DF-1', temperature=50) on a
            // file-based DF-1 throws, while adding a region as well switches it.
            if (definedField.Type == DefinedTemperatureTypeEnum.File)
            {
                if (region == null || temperature == null)
                    throw new PythonAPIException("The defined field '" +
                        oldName + "' is read from a file, so the " +
                        "arguments 'region' and 'temperature' must be " +
                        "given to define it by value.");
                // The mode changes only after both arguments are known to be present, so a failed
                // call leaves the object unchanged.
                definedField.Type = DefinedTemperatureTypeEnum.Value;
            }
            // Each argument that is given overwrites one value, and anything omitted keeps the
            // value from the clone.
            if (temperature != null)
                PythonModelArgumentCheck.SetEquation(
                    definedField.Temperature, temperature, "temperature");
            if (region != null)
                _service.ApplyRegion(definedField, region, NodeTargets);
            if (distribution_name != null)
                definedField.DistributionName =
                    _service.ResolveScalarDistributionName(
                        distribution_name, "a temperature");
            return Replace(oldName, newName, definedField, amplitude_name,
                           color);
        }

        /// <summary>
        /// It passes no amplitude and no region. The item covers the whole model and is written
        /// without an amplitude, so Add gets null for the amplitude and leaves it unchanged.
        /// </summary>
        [PythonAPI("Adds a defined temperature read from a results file " +
                   "using command history. It covers the whole model, so it " +
                   "takes no region, and the solver writes it without an " +
                   "amplitude, so it takes no amplitude_name. The step_id " +
                   "is at least 1.", Arguments = "name: str, file_name: " +
                   "str, step_id: int = None, color: list[int] or str = " +
                   "None", Returns = "DefinedField")]
        public DefinedFieldAPI add_temperature_from_file(object name,
                                                         object file_name,
                                                         object step_id =
                                                             null,
                                                         object color = null)
        {
            string fieldName = PythonValueConverter.ToText(
                name, "name", false);
            _service.ValidateName(StepName, fieldName, null);

            DefinedTemperature definedField =
                new DefinedTemperature(fieldName);
            definedField.Type = DefinedTemperatureTypeEnum.File;
            // The file name is resolved with ResolveExistingFileName, not taken as raw text.
            definedField.FileName =
                _service.ResolveExistingFileName(file_name, "file_name");
            // If step_id is omitted, StepNumber keeps the value it has after construction.
            if (step_id != null)
                definedField.StepNumber = ToStepId(step_id);
            return Add(definedField, null, color);
        }

        /// <summary>
        /// Both mode checks below read the Type from the clone, so they must run before Type is set
        /// to File at the end.
        /// </summary>
        [PythonAPI("Replaces an existing defined temperature read from a " +
                   "results file using command history, keeping every value " +
                   "that is not given. A defined temperature given by " +
                   "value becomes one read from a file, which needs a file " +
                   "name, and its amplitude becomes Default, because a " +
                   "temperature read from a file is written without one.",
                   Arguments = "old_name: str, name: str = None, and the " +
                   "arguments of add_temperature_from_file with file_name " +
                   "optional", Returns = "DefinedField")]
        public DefinedFieldAPI replace_temperature_from_file(
            object old_name,
            object name = null,
            object file_name = null,
            object step_id = null,
            object color = null)
        {
            string oldName = PythonValueConverter.ToText(
                old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(
                name, "name", true);
            DefinedTemperature definedField =
                _service.CloneForReplace<DefinedTemperature>(
                    StepName, oldName, "temperature_from_file");

            // A value-mode item has no file name to keep, so switching it to file mode without
            // file_name throws before anything changes.
            if (definedField.Type != DefinedTemperatureTypeEnum.File &&
                file_name == null)
                throw new PythonAPIException("The defined field '" +
                    oldName + "' is given by value, so the argument " +
                    "'file_name' must be given to read it from a file.");
            // The amplitude is reset to Default only when switching from value mode; an item
            // already read from a file keeps its amplitude.
            if (definedField.Type != DefinedTemperatureTypeEnum.File)
                definedField.AmplitudeName = "Default";
            if (file_name != null)
                definedField.FileName = _service.ResolveExistingFileName(
                    file_name, "file_name");
            // Type is set after the checks that read the previous mode; setting it earlier would
            // make both mode checks pass every time.
            definedField.Type = DefinedTemperatureTypeEnum.File;
            if (step_id != null)
                definedField.StepNumber = ToStepId(step_id);
            // Null is passed for the amplitude so the Default set above, or the kept one, is not
            // overwritten.
            return Replace(oldName, newName, definedField, null, color);
        }

        [PythonAPI("Copies the defined field to every following step using " +
                   "command history. A following step that does not " +
                   "support the defined field type is skipped, as the " +
                   "dialog does, so from the last step, or when no " +
                   "following step supports it, nothing changes.",
                   Arguments = "name: str", Returns = "None")]
        public void propagate(object name)
        {
            string fieldName = PythonValueConverter.ToText(
                name, "name", false);
            // The service resolves the given name to the stored item's name before it calls the
            // gateway.
            _service.Propagate(StepName, fieldName);
        }

        [PythonAPI("Hides the symbols of the named defined fields using " +
                   "command history.", Arguments = "names: list[str] or " +
                   "str", Returns = "None")]
        public void hide(object names)
        {
            // ResolveNames accepts a single string or a list, so hide('DF-1') and hide(['DF-1'])
            // take the same path.
            _service.Hide(StepName, ResolveNames(names, "names"));
        }

        [PythonAPI("Shows the symbols of the named defined fields using " +
                   "command history.", Arguments = "names: list[str] or " +
                   "str", Returns = "None")]
        public void show(object names)
        {
            _service.Show(StepName, ResolveNames(names, "names"));
        }

        /// <summary>
        /// This override and the ones below bind the base class operations to this step by passing
        /// StepName to the service.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames(StepName);
        }

        protected override DefinedField GetItem(string name)
        {
            return _service.GetItem(StepName, name);
        }

        protected override DefinedFieldAPI CreateItemAPI(string name)
        {
            // The handle stores names, not the object, so it keeps working after a replace that
            // keeps the name.
            return new DefinedFieldAPI(StepName, name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(StepName, names);
        }

        protected override void SetItemsActive(DefinedField[] items,
                                               bool active)
        {
            _service.SetActive(StepName, items, active);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(StepName, names);
        }

        protected override void RenameItem(DefinedField item,
                                           string newName)
        {
            _service.Rename(StepName, item, newName);
        }

        public override string ToString()
        {
            // It lists the names once and uses that array for both the count and the names, so the
            // two agree.
            string[] names = GetItemNames();
            return "DefinedFields(step=" +
                   StringListAPI.ToDisplayString(StepName) + ", count=" +
                   names.Length + ", names=" + new StringListAPI(names) +
                   ")";
        }

        /// <summary>
        /// step_id must be at least 1: a value of 0 throws, and a value of 3 is stored as
        /// StepNumber 3.
        /// </summary>
        private static int ToStepId(object stepId)
        {
            int value = PythonValueConverter.ToInt(stepId, "step_id");
            if (value < 1)
                throw new PythonAPIException(
                    "The argument 'step_id' must be at least 1.");
            return value;
        }

        /// <summary>
        /// Sets the amplitude and the symbol color on the new defined
        /// field, adds it to the step and returns the stored defined field.
        /// </summary>
        private DefinedFieldAPI Add(DefinedField definedField,
                                    object amplitudeName, object color)
        {
            // Common values are set before the service Add so the stored item includes them. The
            // returned handle is looked up through the indexer by the item's name.
            _service.ApplyCommonValues(definedField, amplitudeName, color);
            _service.Add(StepName, definedField);
            return this[definedField.Name];
        }

        /// <summary>
        /// Sets the amplitude and the symbol color on the replacing
        /// defined field, renames it when a name is given, and replaces
        /// the named defined field with it, returning the stored replacing
        /// defined field.
        /// </summary>
        private DefinedFieldAPI Replace(string oldName, string name,
                                        DefinedField definedField,
                                        object amplitudeName, object color)
        {
            // A new name is checked against the old name and set on the object before the service
            // Replace, which checks the name again against the current name. The handle is
            // returned under the new name.
            _service.ApplyCommonValues(definedField, amplitudeName, color);
            if (name != null)
            {
                _service.ValidateName(StepName, name, oldName);
                definedField.Name = name;
            }
            _service.Replace(StepName, oldName, definedField);
            return this[definedField.Name];
        }
    }
}
