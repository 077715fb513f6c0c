/*
 * Exposes the history outputs and steps of the model to Python scripts. HistoryOutputsAPI is the
 * collection for one step. Its add_* and replace_* methods convert the Python arguments, build a
 * new model history output or clone an existing one, and hand it to HistoryOutputService. That
 * service checks names and regions and sends each change through the model gateway after
 * EnsureCommandsAvailable. HistoryOutputAPI and StepAPI hold only names and look the model item up
 * again on every read, and StepAPI hands out the collections of its step. Type names come from
 * exact-type lookup tables, and step values that are unset or unused are returned as None.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;
using Python.Runtime;

namespace APIs.Python.Model {
    /// <summary>
    /// Handle for one history output of one step. Every member goes through Resolve, so each read
    /// looks the item up in the current model rather than keeping a copy of it.
    /// </summary>
    public class HistoryOutputAPI : BaseAPI {

        /// <summary>
        /// These three values are all the handle keeps. They are set once in the constructor and
        /// never change.
        /// </summary>
        private readonly string _stepName;
        private readonly string _historyOutputName;
        private readonly HistoryOutputService _service;

        [PythonAPI("The history output name.", Returns = "str")]
        public string name {
            get { return Resolve().Name; }
        }

        [PythonAPI("The name of the step the history output belongs to.", Returns = "str")]
        public string step_name {
            get { return _stepName; }
        }

        [PythonAPI("The history output type, named after the add_* method that makes it without the add_ prefix: nodal, element, section or contact.", Returns = "str")]
        public string item_type {
            // The item's runtime type is mapped through ItemTypes. A type that is not listed there
            // raises PythonAPIException from GetItemType.
            get { return GetItemType(Resolve()); }
        }

        [PythonAPI("True when the history output is written to the solver input file.", Returns = "bool")]
        public bool active {
            get { return Resolve().Active; }
        }

        [PythonAPI("True when the history output resolved during the last regeneration: its region.", Returns = "bool")]
        public bool valid {
            get { return Resolve().Valid; }
        }

        [PythonAPI("The region type, for example NodeSetName or ContactPair.", Returns = "str")]
        public string region_type {
            get { return Resolve().RegionType.ToString(); }
        }

        [PythonAPI("The name of the region the history output is written for.", Returns = "str")]
        public string region_name {
            get { return Resolve().RegionName; }
        }

        [PythonAPI("Whether the sum of the external forces is printed: Yes, Only or No.", Returns = "str")]
        public string totals_type {
            get { return Resolve().TotalsType.ToString(); }
        }

        [PythonAPI("True when the results are written in the global coordinate system.", Returns = "bool")]
        public bool global_output {
            get { return Resolve().Global; }
        }

        /// <summary>
        /// No lookup happens here, so the item name is first checked when a member calls Resolve.
        /// </summary>
        internal HistoryOutputAPI(string stepName, string historyOutputName, HistoryOutputService service) {
            _stepName = stepName;
            _historyOutputName = historyOutputName;
            _service = service;
        }

        /// <summary>
        /// The lookup uses the exact runtime type. A class derived from one of the four listed
        /// types therefore finds no entry and raises PythonAPIException, which names the item and
        /// its .NET type. HistoryOutputService.GetItemType delegates to this method.
        /// </summary>
        internal static string GetItemType(HistoryOutput historyOutput) {
            string itemType;
            if (!ItemTypes.TryGetValue(historyOutput.GetType(), out itemType))
                throw new PythonAPIException("The history output '" + historyOutput.Name + "' is a "
                    + historyOutput.GetType().Name + ", which no add_* method of the Python API makes.");
            return itemType;
        }

        /// <summary>
        /// Reads the type-specific values with "variables" as the only argument name. Contact
        /// outputs then get contact_pair_name from RegionName, because add_contact takes a contact
        /// pair where the other kinds take a region. The resulting key set is what get_value_names
        /// lists and what get_value searches.
        /// </summary>
        static Dictionary<string, object> GetValues(HistoryOutput historyOutput) {
            var values = ModelItemValueReader.GetValues(historyOutput, ModelItemValueReader.Arguments("variables"));
            if (historyOutput is ContactHistoryOutput)
                values["contact_pair_name"] = historyOutput.RegionName;
            return values;
        }

        [PythonAPI("Returns the names of the requested output variables.", Returns = "StringList")]
        public StringListAPI get_variables() {
            var historyOutput = Resolve();
            // Each kind stores its variables as a different flags enum, so the type test selects
            // the enum that FromFlagsEnum turns into names. For example, a nodal output with the U
            // and RF flags set yields those two names. A type that matches none of the four tests
            // raises PythonAPIException.
            if (historyOutput is NodalHistoryOutput nodal)
                return new StringListAPI(PythonValueConverter.FromFlagsEnum(typeof(NodalHistoryVariable), nodal.Variables));
            if (historyOutput is ElementHistoryOutput element)
                return new StringListAPI(PythonValueConverter.FromFlagsEnum(typeof(ElementHistoryVariable), element.Variables));
            if (historyOutput is ContactHistoryOutput contact)
                return new StringListAPI(PythonValueConverter.FromFlagsEnum(typeof(ContactHistoryVariable), contact.Variables));
            if (historyOutput is SectionHistoryOutput section)
                return new StringListAPI(PythonValueConverter.FromFlagsEnum(typeof(SectionHistoryVariableEnum), section.Variables));
            throw new PythonAPIException("The history output type " + historyOutput.GetType().Name + " is not supported.");
        }

        [PythonAPI("Returns the names of the values that are specific to this history output type: the names of the replace_* arguments that set them, and nothing else, so the values go back into the replace_* method of the history output.", Returns = "StringList")]
        public StringListAPI get_value_names() {
            // Only the keys are returned, so the list always matches what get_value accepts for
            // this item.
            return new StringListAPI(GetValues(Resolve()).Keys);
        }

        [PythonAPI("Returns a value that is specific to this history output type by the name of the add_* argument that sets it, for example variables or contact_pair_name. Use get_value_names to list them. The variables are returned as a list of names, the form the variables argument takes.", Arguments = "name: str", Returns = "float, int, bool, str or list[str]")]
        public object get_value(object name) {
            // The name is converted before the item is resolved. The item type text becomes the
            // label GetValue receives, for example "contact history output".
            var valueName = PythonValueConverter.ToText(name, "name");
            var historyOutput = Resolve();
            return ModelItemValueReader.GetValue(GetValues(historyOutput), valueName, GetItemType(historyOutput) + " history output");
        }

        public override string ToString() {
            var historyOutput = Resolve();
            // The type comes from GetItemType, so printing an output of an unlisted type raises
            // PythonAPIException just as item_type does.
            return "HistoryOutput(name=" + StringListAPI.ToDisplayString(historyOutput.Name) + ", type=" + GetItemType(historyOutput)
                + ", step=" + StringListAPI.ToDisplayString(_stepName) + ")";
        }

        /// <summary>
        /// This is the only path from the handle to the model item, so the handle never stores a
        /// HistoryOutput itself.
        /// </summary>
        HistoryOutput Resolve() {
            return _service.ResolveItem(_stepName, _historyOutputName);
        }

        /// <summary>
        /// Keyed by exact Type rather than by is-tests. Each value is the add_* method name without
        /// its add_ prefix.
        /// </summary>
        static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>() {
            {typeof(NodalHistoryOutput), "nodal"},
            {typeof(ElementHistoryOutput), "element"},
            {typeof(SectionHistoryOutput), "section"},
            {typeof(ContactHistoryOutput), "contact"}
        };
    }

    /// <summary>
    /// Model-side operations for history outputs. The shared lookup, name and region helpers come
    /// from StepItemService. This class adds the conversions specific to history outputs and one
    /// gateway call for each kind of change.
    /// </summary>
    class HistoryOutputService : StepItemService<HistoryOutput> {

        public HistoryOutputService(ModelResolver modelResolver, SelectionService selectionService, StepService stepService,
                IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, stepService, modelGateway, "history output") {
        }

        public override string GetItemType(HistoryOutput historyOutput) {
            return HistoryOutputAPI.GetItemType(historyOutput);
        }

        /// <summary>Applies the arguments every history output kind has; None keeps the value of the given history output.</summary>
        public void ApplyCommonValues(HistoryOutput historyOutput, object totalsType, object global) {
            // totals_type is read as a string and then parsed into TotalsTypeEnum, so a value such
            // as "Only" sets that member. The argument name passed along is the Python one,
            // totals_type.
            if (totalsType != null)
                historyOutput.TotalsType = PythonValueConverter.ToEnum<TotalsTypeEnum>(AsString(totalsType, "totals_type"), "totals_type");
            // The model property is Global, but the Python argument is global_output, so that is
            // the name given to the converter.
            if (global != null)
                historyOutput.Global = PythonValueConverter.ToBool(global, "global_output");
        }

        /// <summary>
        /// Looks the text up in the model's contact pairs and returns the stored pair's Name rather
        /// than the argument text. An unknown pair raises PythonAPIException, so no contact output
        /// is built for it.
        /// </summary>
        public string ResolveContactPairName(object contactPairName) {
            var name = AsString(contactPairName, "contact_pair_name");
            ContactPair contactPair;
            if (!ModelResolver.GetModel().ContactPairs.TryGetValue(name, out contactPair))
                throw new PythonAPIException("The contact pair '" + name + "' does not exist.");
            return contactPair.Name;
        }

        /// <summary>
        /// EnsureCommandsAvailable runs before the gateway call, as in every modifying method here.
        /// The name was already checked by the add_* method.
        /// </summary>
        public void Add(string stepName, HistoryOutput historyOutput) {
            EnsureCommandsAvailable();
            ModelGateway.AddHistoryOutput(stepName, historyOutput);
        }

        /// <summary>
        /// The old name is resolved to the item's stored name. The new name is then checked with
        /// that current name given, and only after both steps are commands checked and the
        /// replacement sent. The gateway therefore receives the stored name, not the caller's text.
        /// </summary>
        public void Replace(string stepName, string oldName, HistoryOutput historyOutput) {
            var currentName = ResolveItem(stepName, oldName).Name;
            ValidateName(stepName, historyOutput.Name, currentName);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceHistoryOutput(stepName, currentName, historyOutput);
        }

        /// <summary>
        /// The names go to the gateway as given. Replace and Propagate, by contrast, resolve the
        /// name first.
        /// </summary>
        public void Duplicate(string stepName, string[] names) {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateHistoryOutputs(stepName, names);
        }

        /// <summary>
        /// The name is resolved first, so the gateway receives the item's stored name.
        /// </summary>
        public void Propagate(string stepName, string name) {
            var currentName = ResolveItem(stepName, name).Name;
            EnsureCommandsAvailable();
            ModelGateway.PropagateHistoryOutput(stepName, currentName);
        }

        public void Remove(string stepName, string[] names) {
            EnsureCommandsAvailable();
            ModelGateway.RemoveHistoryOutputs(stepName, names);
        }

        /// <summary>
        /// Supplies the step's HistoryOutputs collection to the shared lookups in StepItemService.
        /// </summary>
        protected override OrderedDictionary<string, HistoryOutput> GetItems(Step step) {
            return step.HistoryOutputs;
        }
    }

    /// <summary>
    /// Python collection of the history outputs of one step. Every method forwards to
    /// HistoryOutputService together with StepName. Adds and replaces return a new handle obtained
    /// through the indexer.
    /// </summary>
    public class HistoryOutputsAPI : StepItemsAPI<HistoryOutput, HistoryOutputAPI> {

        readonly HistoryOutputService _service;

        internal HistoryOutputsAPI(string stepName, HistoryOutputService service)
            : base("history output", stepName) {
            _service = service;
        }

        [PythonAPI("Adds a nodal history output using command history. Possible variables are RF, U, V, NT and RFL. Possible totals_type values are Yes, Only and No. The selection target is nodes.", Arguments = "name: str, region: Selection or Region, variables: list[str] or str, totals_type: str = None, global_output: bool = None", Returns = "HistoryOutput", Example = "step.history_outputs.add_nodal('H-Output-1', selection, ['U', 'RF'])")]
        public HistoryOutputAPI add_nodal(object name, object region, object variables, object totals_type = null,
                object global_output = null) {
            // The name is converted and checked before anything is built, so the check comes
            // before the variables or the region are converted.
            var itemName = PythonValueConverter.ToText(name, "name");
            _service.ValidateName(StepName, itemName);

            // variables may be one name or a list of names, combined into NodalHistoryVariable
            // flags; for example ['U', 'RF'] sets both flags.
            NodalHistoryOutput historyOutput = new NodalHistoryOutput(itemName, PythonValueConverter.ToFlagsEnum<NodalHistoryVariable>(variables, "variables"));
            // The region is applied with the nodes selection target.
            _service.ApplyRegion(historyOutput, region, "nodes");
            return Add(historyOutput, totals_type, global_output);
        }

        [PythonAPI("Replaces an existing nodal history output using command history.", Arguments = "old_name: str, name: str = None, and the arguments of add_nodal with region and variables optional", Returns = "HistoryOutput")]
        public HistoryOutputAPI replace_nodal(object old_name, object name = null, object region = null, object variables = null,
                object totals_type = null, object global_output = null) {
            var oldName = PythonValueConverter.ToText(old_name, "old_name");
            // The third argument lets name be None, and a None name keeps the old name in Replace.
            var newName = PythonValueConverter.ToText(name, "name", true);

            // Works on a clone of the existing nodal output, with "nodal" as the expected kind.
            // Only arguments that are not None overwrite the clone. For example,
            // replace_nodal('H-1', variables='U') keeps the region and changes only the variables.
            NodalHistoryOutput historyOutput = _service.CloneForReplace<NodalHistoryOutput>(StepName, oldName, "nodal");
            if (region != null)
                _service.ApplyRegion(historyOutput, region, "nodes");
            if (variables != null)
                historyOutput.Variables = PythonValueConverter.ToFlagsEnum<NodalHistoryVariable>(variables, "variables");
            return Replace(oldName, newName, historyOutput, totals_type, global_output);
        }

        [PythonAPI("Adds an element history output using command history. Possible variables are S, E, ME, PEEQ, HFL, ENER, ELSE, ELKE, EVOL, EBHE and SDV. The selection target is elements.", Arguments = "name: str, region: Selection or Region, variables: list[str] or str, and the shared history output arguments", Returns = "HistoryOutput")]
        public HistoryOutputAPI add_element(object name, object region, object variables, object totals_type = null,
                object global_output = null) {
            var itemName = PythonValueConverter.ToText(name, "name");
            _service.ValidateName(StepName, itemName);

            ElementHistoryOutput historyOutput = new ElementHistoryOutput(itemName, PythonValueConverter.ToFlagsEnum<ElementHistoryVariable>(variables, "variables"));
            // Element outputs apply their region with the elements selection target.
            _service.ApplyRegion(historyOutput, region, "elements");
            return Add(historyOutput, totals_type, global_output);
        }

        [PythonAPI("Replaces an existing element history output using command history.", Arguments = "old_name: str, name: str = None, and the arguments of add_element with region and variables optional", Returns = "HistoryOutput")]
        public HistoryOutputAPI replace_element(object old_name, object name = null, object region = null, object variables = null,
                object totals_type = null, object global_output = null) {
            var oldName = PythonValueConverter.ToText(old_name, "old_name");
            var newName = PythonValueConverter.ToText(name, "name", true);

            // Same pattern as replace_nodal, with "element" as the expected kind for the clone.
            ElementHistoryOutput historyOutput = _service.CloneForReplace<ElementHistoryOutput>(StepName, oldName, "element");
            if (region != null)
                _service.ApplyRegion(historyOutput, region, "elements");
            if (variables != null)
                historyOutput.Variables = PythonValueConverter.ToFlagsEnum<ElementHistoryVariable>(variables, "variables");
            return Replace(oldName, newName, historyOutput, totals_type, global_output);
        }

        [PythonAPI("Adds a section history output using command history. Possible variables are SOF, SOM and SOAREA. The selection target is surfaces.", Arguments = "name: str, region: Selection or Region, variables: list[str] or str, and the shared history output arguments", Returns = "HistoryOutput")]
        public HistoryOutputAPI add_section(object name, object region, object variables, object totals_type = null,
                object global_output = null) {
            var itemName = PythonValueConverter.ToText(name, "name");
            _service.ValidateName(StepName, itemName);

            SectionHistoryOutput historyOutput = new SectionHistoryOutput(itemName, PythonValueConverter.ToFlagsEnum<SectionHistoryVariableEnum>(variables, "variables"));
            // Section outputs apply their region with the surfaces selection target.
            _service.ApplyRegion(historyOutput, region, "surfaces");
            return Add(historyOutput, totals_type, global_output);
        }

        [PythonAPI("Replaces an existing section history output using command history.", Arguments = "old_name: str, name: str = None, and the arguments of add_section with region and variables optional", Returns = "HistoryOutput")]
        public HistoryOutputAPI replace_section(object old_name, object name = null, object region = null, object variables = null,
                object totals_type = null, object global_output = null) {
            var oldName = PythonValueConverter.ToText(old_name, "old_name");
            var newName = PythonValueConverter.ToText(name, "name", true);

            // Same pattern as replace_nodal, with "section" as the expected kind for the clone.
            SectionHistoryOutput historyOutput = _service.CloneForReplace<SectionHistoryOutput>(StepName, oldName, "section");
            if (region != null)
                _service.ApplyRegion(historyOutput, region, "surfaces");
            if (variables != null)
                historyOutput.Variables = PythonValueConverter.ToFlagsEnum<SectionHistoryVariableEnum>(variables, "variables");
            return Replace(oldName, newName, historyOutput, totals_type, global_output);
        }

        [PythonAPI("Adds a contact history output using command history. It names a contact pair instead of a region. Possible variables are CDIS, CSTR, CELS, CNUM and CF.", Arguments = "name: str, contact_pair_name: str, variables: list[str] or str, and the shared history output arguments", Returns = "HistoryOutput")]
        public HistoryOutputAPI add_contact(object name, object contact_pair_name, object variables, object totals_type = null,
                object global_output = null) {
            var itemName = PythonValueConverter.ToText(name, "name");
            _service.ValidateName(StepName, itemName);

            // No region is applied. The resolved contact pair name goes to the constructor and
            // ends up where other kinds keep their region name, as replace_contact and GetValues
            // show.
            ContactHistoryOutput historyOutput = new ContactHistoryOutput(itemName, PythonValueConverter.ToFlagsEnum<ContactHistoryVariable>(variables, "variables"),
                _service.ResolveContactPairName(contact_pair_name));
            return Add(historyOutput, totals_type, global_output);
        }

        [PythonAPI("Replaces an existing contact history output using command history.", Arguments = "old_name: str, name: str = None, and the arguments of add_contact with contact_pair_name and variables optional", Returns = "HistoryOutput")]
        public HistoryOutputAPI replace_contact(object old_name, object name = null, object contact_pair_name = null, object variables = null,
                object totals_type = null, object global_output = null) {
            var oldName = PythonValueConverter.ToText(old_name, "old_name");
            var newName = PythonValueConverter.ToText(name, "name", true);

            ContactHistoryOutput historyOutput = _service.CloneForReplace<ContactHistoryOutput>(StepName, oldName, "contact");
            // The pair is looked up first, and its stored name then replaces RegionName directly.
            if (contact_pair_name != null)
                historyOutput.RegionName = _service.ResolveContactPairName(contact_pair_name);
            if (variables != null)
                historyOutput.Variables = PythonValueConverter.ToFlagsEnum<ContactHistoryVariable>(variables, "variables");
            return Replace(oldName, newName, historyOutput, totals_type, global_output);
        }

        [PythonAPI("Copies the history output to every following step using command history. From the last step nothing changes, as in the dialog.", Arguments = "name: str", Returns = "None")]
        public void propagate(object name) {
            // The service resolves the name before propagating, so an unknown name is caught by
            // that lookup.
            var itemName = PythonValueConverter.ToText(name, "name");
            _service.Propagate(StepName, itemName);
        }

        /// <summary>
        /// These overrides connect the generic StepItemsAPI operations to the service, each passing
        /// this collection's StepName.
        /// </summary>
        protected override string[] GetItemNames(){
            return _service.GetNames(StepName);
        }

        protected override HistoryOutput GetItem(string name) {
            return _service.GetItem(StepName, name);
        }

        protected override HistoryOutputAPI CreateItemAPI(string name) {
            return new HistoryOutputAPI(StepName, name, _service);
        }

        protected override void DuplicateItems(string[] names) {
            _service.Duplicate(StepName, names);
        }

        protected override void SetItemsActive(HistoryOutput[] items, bool active) {
            _service.SetActive(StepName, items, active);
        }

        protected override void RemoveItems(string[] names) {
            _service.Remove(StepName, names);
        }

        protected override void RenameItem(HistoryOutput item, string newName) {
            _service.Rename(StepName, item, newName);
        }

        public override string ToString() {
            // count is the number of names the service returns, and the names are printed through
            // StringListAPI.
            var names = GetItemNames();
            return "HistoryOutputs(step=" + StringListAPI.ToDisplayString(StepName)
                + ", count=" + names.Length + ", names=" + new StringListAPI(names).ToString() + ")";
        }

        /// <summary>
        /// Shared tail of every add_* method. It applies totals_type and global_output, sends the
        /// item through the service, and returns a new handle through the indexer under the name
        /// the item was built with.
        /// </summary>
        HistoryOutputAPI Add(HistoryOutput historyOutput, object totalsType, object global) {
            _service.ApplyCommonValues(historyOutput, totalsType, global);
            _service.Add(StepName, historyOutput);
            return this[historyOutput.Name];
        }

        /// <summary>
        /// The order matters. The common values go onto the clone first; then any new name is
        /// checked with the old name given and set on the clone; only then is the replacement sent.
        /// The handle returned uses the final name, which is the old name when name is None.
        /// </summary>
        HistoryOutputAPI Replace(string oldName, string name, HistoryOutput historyOutput, object totalsType,
                object global) {
            _service.ApplyCommonValues(historyOutput, totalsType, global);
            if (name != null) {
                _service.ValidateName(StepName, name, oldName);
                historyOutput.Name = name;
            }
            _service.Replace(StepName, oldName, historyOutput);
            return this[historyOutput.Name];
        }
    }

    /// <summary>
    /// Handle for one step, held by name. Each property resolves the step through StepService on
    /// every read. The content properties build collection objects for the same step name, using
    /// the shared content services.
    /// </summary>
    public class StepAPI : BaseAPI {

        readonly string _stepName;
        readonly StepService _service;
        readonly StepContentServices _contentServices;

        [PythonAPI("The step name.", Returns = "str")]
        public string name {
            get { return _service.ResolveStep(_stepName).Name; }
        }

        [PythonAPI("The step type, named after the add_* method that makes it without the add_ prefix, for example static or frequency.", Returns = "str")]
        public string item_type {
            get { return GetItemType(_service.ResolveStep(_stepName)); }
        }

        [PythonAPI("True when the step is written to the solver input file.", Returns = "bool")]
        public bool active {
            get { return _service.ResolveStep(_stepName).Active; }
        }

        [PythonAPI("True when the geometric nonlinearity is accounted for.", Returns = "bool")]
        public bool nlgeom {
            get { return _service.ResolveStep(_stepName).Nlgeom; }
        }

        [PythonAPI("True when the step is a perturbation step.", Returns = "bool")]
        public bool perturbation {
            get { return _service.ResolveStep(_stepName).Perturbation; }
        }

        [PythonAPI("True when the step is solved, false when the model is only checked.", Returns = "bool")]
        public bool run_analysis {
            get { return _service.ResolveStep(_stepName).RunAnalysis; }
        }

        [PythonAPI("The maximum number of increments, or None where the solver input does not carry it: for a step of the add_static arguments whose incrementation type is Default, and for a frequency, complex frequency, buckle, steady state dynamics or boundary displacement step.", Returns = "int or None")]
        public object max_increments {
            get {
                // The step is resolved once, so the unused check and the returned value refer to
                // the same object.
                Step step = _service.ResolveStep(_stepName);
                // Any non-null reason means the value does not apply to this step. None is then
                // returned instead of the stored MaxIncrements.
                if (StepFactory.GetUnusedValueReason(step, "max_increments") != null)
                    return null;
                return step.MaxIncrements;
            }
        }

        [PythonAPI("The incrementation type: Default, Automatic or Direct.", Returns = "str")]
        public string incrementation_type {
            get { return _service.ResolveStep(_stepName).IncrementationType.ToString(); }
        }

        [PythonAPI("The equation solver type.", Returns = "str")]
        public string solver_type {
            get { return _service.ResolveStep(_stepName).SolverType.ToString(); }
        }

        [PythonAPI("The results output frequency, or None when it is not set: the solver input then names no frequency and the solver writes the results of every increment. output_frequency=float('nan') unsets it.", Returns = "int or None")]
        public object output_frequency {
            // An OutputFrequency of int.MinValue means it is not set, and FromUnsetInt turns that
            // into None.
            get { return FromUnsetInt(_service.ResolveStep(_stepName).OutputFrequency); }
        }

        [PythonAPI("The boundary conditions of the step.", Returns = "BoundaryConditions")]
        public BoundaryConditionsAPI bcs {
            // A new collection object is built on each read from the stored step name and the
            // matching shared service. The four properties below work the same way.
            get { return new BoundaryConditionsAPI(_stepName, _contentServices.BoundaryConditions); }
        }

        [PythonAPI("The loads of the step.", Returns = "Loads")]
        public LoadsAPI loads {
            get { return new LoadsAPI(_stepName, _contentServices.Loads); }
        }

        [PythonAPI("The field outputs of the step.", Returns = "FieldOutputs")]
        public FieldOutputsAPI field_outputs {
            get { return new FieldOutputsAPI(_stepName, _contentServices.FieldOutputs); }
        }

        [PythonAPI("The history outputs of the step.", Returns = "HistoryOutputs")]
        public HistoryOutputsAPI history_outputs {
            get { return new HistoryOutputsAPI(_stepName, _contentServices.HistoryOutputs); }
        }

        [PythonAPI("The defined fields of the step.", Returns = "DefinedFields")]
        public DefinedFieldsAPI defined_fields {
            get { return new DefinedFieldsAPI(_stepName, _contentServices.DefinedFields); }
        }

        internal StepAPI(string stepName, StepService service, StepContentServices contentServices) {
            _stepName = stepName;
            _service = service;
            _contentServices = contentServices;
        }

        /// <summary>
        /// Uses the exact runtime type, as HistoryOutputAPI.GetItemType does. A step type without
        /// an entry in ItemTypes raises PythonAPIException.
        /// </summary>
        internal static string GetItemType(Step step) {
            string itemType;
            if (!ItemTypes.TryGetValue(step.GetType(), out itemType))
                throw new PythonAPIException("The step '" + step.Name + "' is a " + step.GetType().Name
                    + ", which no add_* method of the Python API makes.");
            return itemType;
        }

        /// <summary>
        /// Builds the argument names whose values get_value_names and get_value read, according to
        /// the step type. The else-if chain stops at the first matching is-test, so its order
        /// decides which list a step gets when more than one test matches. A step that matches no
        /// test gets only what the StaticStep test below adds, or an empty dictionary.
        /// </summary>
        static Dictionary<string, string[]> GetArgumentValueNames(Step step) {
            var argumentValueNames = new Dictionary<string, string[]>();
            if (step is FrequencyStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{
                    "number_of_frequencies", "lower_frequency", "upper_frequency", "storage",
                    "cyclic_symmetry_mode_min", "cyclic_symmetry_mode_max"});
            else if (step is ComplexFrequencyStep)
                ModelItemValueReader.AddArguments(argumentValueNames, "number_of_frequencies");
            else if (step is BuckleStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{"number_of_buckling_factors", "accuracy"});
            else if (step is SteadyStateDynamicsStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{
                    "harmonic", "lower_frequency", "upper_frequency", "number_of_data_points", "bias",
                    "number_of_fourier_terms", "time_lower", "time_upper", "modal_damping"});
            else if (step is ModalDynamicsStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{"steady_state", "relative_error", "modal_damping"});
            else if (step is DynamicStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{"alpha", "solution_procedure", "relative_to_absolute", "damping"});
            else if (step is HeatTransferStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{"steady_state", "deltmx"});
            // This test is not part of the chain above. Every step that passes it gets the four
            // time arguments, whether or not a branch above also matched.
            if (step is StaticStep)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[]{"time_period", "initial_time_increment", "min_time_increment", "max_time_increment"});
            return argumentValueNames;
        }

        [PythonAPI("Returns the names of the values that are specific to this step type: the names of the replace_* arguments that set them, and nothing else, so the values go back into the replace_* method of the step. The values shared by every step type are properties of the step.", Returns = "StringList")]
        public StringListAPI get_value_names() {
            Step step = _service.ResolveStep(_stepName);
            // Only the keys are returned, so the list matches exactly the names get_value can read
            // for this step.
            return new StringListAPI(ModelItemValueReader.GetValues(step, GetArgumentValueNames(step)).Keys);
        }

        [PythonAPI("Returns a value that is specific to this step type by the name of the add_* argument that sets it, for example time_period. Use get_value_names to list them. A frequency limit or a cyclic symmetry mode that is not set is None, and so is a value the step does not use: a time value or relative_error, which add_static and add_modal_dynamics describe, and the Fourier terms and time range of a harmonic steady state dynamics step. A damping or modal_damping is returned as a copy of the part pmx.create makes, which the argument takes back.", Arguments = "name: str", Returns = "float, int, bool, str, Damping, ModalDamping or None")]
        public object get_value(object name) {
            var valueName = PythonValueConverter.ToText(name, "name");
            Step step = _service.ResolveStep(_stepName);
            // The values are read from the same resolved step that the unused check below uses.
            var values = ModelItemValueReader.GetValues(step, GetArgumentValueNames(step));
            // The lookup by name runs before the unused check, so the name is matched against this
            // step's value names first.
            var value = ModelItemValueReader.GetValue(values, valueName, GetItemType(step) + " step");
            // A value the step does not use becomes None, even when a number is stored for it.
            if (StepFactory.GetUnusedValueReason(step, valueName) != null)
                return null;
            // A NaN double becomes None. For example, an unset lower_frequency is returned as
            // None, while 10.0 is returned as is.
            if (value is double)
                if (double.IsNaN((double)value))
                    return null;
            // Integers go through FromUnsetInt, so int.MinValue becomes None. Other values, such
            // as strings, bools and damping objects, are returned as read.
            if (value is int)
                return FromUnsetInt((int)value);
            return value;
        }

        [PythonAPI("Returns the types of the step control parameters of the step, named after the pmx.create method that makes each, for example contact_control.", Returns = "StringList")]
        public StringListAPI get_control_types() {
            // Only the type names come from the service; the controls themselves are not copied
            // here.
            return new StringListAPI(_service.GetControlTypeNames(_stepName));
        }

        [PythonAPI("Returns detached copies of the step control parameters of the step, the parts pmx.create makes, as a plain list that goes back into set_controls; changing a copy changes nothing in the model.", Returns = "list[StepControlParameter]", Example = "step.set_controls(step.get_controls())")]
        public object get_controls() {
            // The controls from the service are turned into a plain Python list, which
            // set_controls accepts back.
            return PythonListConverter.ToPythonList(_service.GetControls(_stepName));
        }

        [PythonAPI("Replaces the step control parameters using command history. The parameters are created by pmx.create.", Arguments = "parameters: StepControlParameter or list[StepControlParameter]", Returns = "None", Example = "step.set_controls([pmx.create.time_incrementation_control(i0=8)])")]
        public void set_controls(object parameters) {
            // The argument is passed to the service unconverted, whether it is a single parameter
            // or a list.
            _service.SetControls(_stepName, parameters);
        }

        [PythonAPI("Removes the step control parameters of the step using command history.", Returns = "None")]
        public void clear_controls() {
            // Passes null to the same service call that set_controls uses.
            _service.SetControls(_stepName, null);
        }

        /// <summary>
        /// int.MinValue marks an unset integer: int.MinValue gives None, and 5 gives a boxed 5. The
        /// cast to object lets both branches of the conditional share one type.
        /// </summary>
        static object FromUnsetInt(int value) {
            return value == int.MinValue ? (object)null : value;
        }

        /// <summary>
        /// Keyed by exact type, while GetArgumentValueNames uses is-tests. A class derived from a
        /// listed type therefore still raises in GetItemType unless it has its own entry.
        /// </summary>
        static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>() {
            {typeof(StaticStep), "static"},
            {typeof(SlipWearStep), "slip_wear"},
            {typeof(BoundaryDisplacementStep), "boundary_displacement"},
            {typeof(FrequencyStep), "frequency"},
            {typeof(ComplexFrequencyStep), "complex_frequency"},
            {typeof(BuckleStep), "buckle"},
            {typeof(ModalDynamicsStep), "modal_dynamics"},
            {typeof(SteadyStateDynamicsStep), "steady_state_dynamics"},
            {typeof(DynamicStep), "dynamic"},
            {typeof(HeatTransferStep), "heat_transfer"},
            {typeof(UncoupledTempDispStep), "uncoupled_temp_disp"},
            {typeof(CoupledTempDispStep), "coupled_temp_disp"}
        };

        public override string ToString() {
            // The step is resolved once, and the name, type and active flag are all read from it.
            var step = _service.ResolveStep(_stepName);
            return "Step(name=" + StringListAPI.ToDisplayString(step.Name) + ", type=" + GetItemType(step)
                + ", active=" + step.Active + ")";
        }
    }

    /// <summary>
    /// Immutable carrier for the seven arguments shared by every step type. It keeps each one as
    /// the untyped object it received and does no conversion itself.
    /// </summary>
    class StepCommonValues {
        public object Nlgeom { get { return _nlgeom; } }
        public object MaxIncrements { get { return _maxIncrements; } }
        public object IncrementationType { get { return _incrementationType; } }
        public object SolverType { get { return _solverType; } }
        public object OutputFrequency { get { return _outputFrequency; } }
        public object Perturbation { get { return _perturbation; } }
        public object RunAnalysis { get { return _runAnalysis; } }

        readonly object _nlgeom;
        readonly object _maxIncrements;
        readonly object _incrementationType;
        readonly object _solverType;
        readonly object _outputFrequency;
        readonly object _perturbation;
        readonly object _runAnalysis;

        public StepCommonValues(object nlgeom, object maxIncrements, object incrementationType, object solverType,
                object outputFrequency, object perturbation, object runAnalysis) {
            _nlgeom = nlgeom;
            _maxIncrements = maxIncrements;
            _incrementationType = incrementationType;
            _solverType = solverType;
            _outputFrequency = outputFrequency;
            _perturbation = perturbation;
            _runAnalysis = runAnalysis;
        }
    }
}
