using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;

namespace APIs.Python.Model
{
    /// <summary>
    /// Group for commands that edit loads and boundary conditions of a model step.
    /// The C# API returns strings as-is; validation and conversion of string values is part of the Python API.
    /// </summary>
    internal abstract class StepItemService<TItem> where TItem : NamedClass
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        private readonly StepService _stepService;
        private readonly IPythonModelGateway _modelGateway;
        private readonly string _itemTypeName;
        private readonly PythonFileNameResolver _fileNameResolver;

        protected ModelResolver ModelResolver
        { get { return _modelResolver; } }

        protected IPythonModelGateway ModelGateway
        { get { return _modelGateway; } }

        protected StepService StepService
        { get { return _stepService; } }

        protected StepItemService(ModelResolver modelResolver, SelectionService selectionService,
                                  StepService stepService, IPythonModelGateway modelGateway,
                                  string itemTypeName, PythonFileNameResolver fileNameResolver = null)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _stepService = stepService;
            _modelGateway = modelGateway;
            _itemTypeName = itemTypeName;
            _fileNameResolver = fileNameResolver;
        }

        /// <summary>The Python name of the type of an item.</summary>
        public abstract string GetItemType(TItem item);

        /// <summary>The items of a step of a type of this group, by name, including the inactive ones.</summary>
        protected abstract OrderedDictionary<string, TItem> GetItems(Step step);

        public string[] GetNames(string stepName)
        {
            // The names come in the stored order and include inactive items.
            return GetItems(_stepService.ResolveStep(stepName)).Keys.ToArray();
        }

        public TItem GetItem(string stepName, string name)
        {
            // A missing name gives null, which ResolveItem turns into a "does not exist" error.
            if (name == null) { return null; }
            TItem item;
            if (!GetItems(_stepService.ResolveStep(stepName)).TryGetValue(name, out item)) { return null; }
            return item;
        }

        public TItem ResolveItem(string stepName, string name)
        {
            TItem item = GetItem(stepName, name);
            if (item == null)
                throw new PythonAPIException("The " + _itemTypeName + " '" + name + "' does not exist in the step '" + stepName + "'.");
            return item;
        }

        /// <summary>
        /// The item named in a replace_* method, cloned for another of its settings to be edited.
        /// Naming an item that add_* made with another method throws, since the settings that method
        /// does not hold could not be carried over.
        /// </summary>
        public TTyped CloneForReplace<TTyped>(string stepName, string name, string itemType) where TTyped : TItem
        {
            TItem item = ResolveItem(stepName, name);
            // The comparison is on the exact type, so an item of a subclass of TTyped is refused
            // too.
            if (item.GetType() != typeof(TTyped))
                throw new PythonAPIException("The " + _itemTypeName + " '" + name + "' is made by add_" + GetItemType(item) + ", "
                                           + "so replace_" + itemType + " cannot replace it. Remove it and add the new type instead.");
            // The clone is returned so the replace arguments can be applied without touching the
            // stored item.
            return ((TTyped)item).DeepClone();
        }

        /// <summary>True for a model whose elements and loads are in a plane, or is axisymmetric.</summary>
        public bool GetIsTwoDimensional()
        {
            ModelSpaceEnum modelSpace = _modelResolver.GetModel().Properties.ModelSpace;
            // An undefined model space counts as not two-dimensional, so no out-of-plane checks
            // apply to it.
            return modelSpace != ModelSpaceEnum.ThreeD &&
                   modelSpace != ModelSpaceEnum.Undefined;
        }

        /// <summary>True for an axisymmetric model, whose loads turn about its y axis.</summary>
        public bool GetIsAxisymmetric()
        {
            return _modelResolver.GetModel().Properties.ModelSpace == ModelSpaceEnum.Axisymmetric;
        }

        /// <summary>
        /// True for a step whose loads and boundary conditions are complex,
        /// that is, of a steady state dynamics step.
        /// </summary>
        public bool GetIsComplex(string stepName)
        {
            return StepService.ResolveStep(stepName) is SteadyStateDynamicsStep;
        }

        // Regions

        public void ApplyRegion(IMultiRegion item, object region, string target)
        {
            RegionApplier.Apply(item, region, "region", target, _selectionService, _modelResolver);
        }

        public void ApplyRegion(IMultiRegion item, object region, string[] targets)
        {
            RegionApplier.Apply(item, region, "region", targets, _selectionService, _modelResolver);
        }

        public void ApplyRegion(IMultiRegion item, object region, string[] selectionTargets, string[] namedRegionTargets)
        {
            RegionApplier.Apply(item, region, "region", selectionTargets, namedRegionTargets,
                                _selectionService, _modelResolver);
        }

        // Amplitudes

        /// <summary>
        /// The name of an amplitude that exists, "Default" for none.
        /// String values given to the C# API are used as-is, so an unknown name would make the model invalid.
        /// </summary>
        public string ResolveAmplitudeName(object amplitudeName, string argumentName)
        {
            string name = AsString(amplitudeName, argumentName);
            // "Default" is matched with the Python name comparison and returned in this exact
            // spelling.
            if (PythonNameComparer.AreSame(name, "Default"))
                return "Default";
            // The stored key is returned rather than the given name, so the spelling of the
            // existing amplitude is the one used in the model.
            string key = FindKey(_modelResolver.GetModel().Amplitudes.Keys, name);
            if (key == null)
                throw new PythonAPIException("The amplitude '" + name + "' does not exist.");
            return key;
        }

        /// <summary>The name of a coordinate system that exists, "Global" for the default one.</summary>
        public string ResolveCoordinateSystemName(object coordinateSystemName)
        {
            string name = AsString(coordinateSystemName, "coordinate_system_name");
            if (PythonNameComparer.AreSame(name, "Global"))
                return "Global";
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            // A model without a mesh has no coordinate systems, so only "Global" resolves.
            string key = (mesh == null) ? null : FindKey(mesh.CoordinateSystems.Keys, name);
            if (key == null)
                throw new PythonAPIException("The coordinate system '" + name + "' does not exist.");
            return key;
        }

        /// <summary>The name of a distribution that exists, "Constant" for a uniform one.</summary>
        public string ResolveDistributionName(object distributionName)
        {
            string name = AsString(distributionName, "distribution_name");
            if (PythonNameComparer.AreSame(name, "Constant"))
                return "Constant";
            string key = FindKey(_modelResolver.GetModel().Distributions.Keys, name);
            if (key == null)
                throw new PythonAPIException("The distribution '" + name + "' does not exist.");
            return key;
        }

        /// <summary>
        /// The name of a scalar distribution that exists. A vector distribution gives a load 3 values
        /// per item, which a scalar load cannot take, so one of those throws.
        /// </summary>
        public string ResolveScalarDistributionName(object distributionName, string quantityName)
        {
            string name = ResolveDistributionName(distributionName);
            if (PythonNameComparer.AreSame(name, "Constant"))
                return name;
            // After ResolveDistributionName the name is an existing key, so this indexer always
            // finds it.
            Distribution distribution = _modelResolver.GetModel().Distributions[name];
            if (distribution.DistributionType != DistributionTypeEnum.Scalar)
                throw new PythonAPIException("The distribution '" + name + "' is a " + distribution.DistributionType.ToString()
                                           + " distribution, and " + quantityName + " needs a Scalar one.");
            return name;
        }

        /// <summary>
        /// The name of a file that exists in the project directory or is an absolute path to a file that exists.
        /// </summary>
        public string ResolveExistingFileName(object fileName, string argumentName)
        {
            string name = AsString(fileName, argumentName);
            if (_fileNameResolver == null)
                throw new InvalidOperationException("The " + _itemTypeName + " service reads no files.");
            return _fileNameResolver.GetExistingFileName(name, argumentName);
        }

        // Item commands

        public void SetActive(string stepName, NamedClass[] items, bool active)
        {
            // The gateway takes one step name per item, so the same name is repeated for every
            // item.
            string[] stepNames = new string[items.Length];
            for (int i = 0; i < stepNames.Length; i++)
                stepNames[i] = stepName;
            EnsureCommandsAvailable();
            _modelGateway.ActivateDeactivateItems(items, active, stepNames);
        }

        public void Rename(string stepName, NamedClass item, string newName)
        {
            // The name is validated first, so a bad name is reported even where model changes are
            // unavailable.
            ValidateName(stepName, newName, allowedExistingName: item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, stepName);
        }

        /// <summary>Checks the format of a name and that no item of the step has it.</summary>
        public void ValidateName(string stepName, string name, string allowedExistingName = null)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
                return;   // renaming to the name that is already there cannot collide with it
            // The item's own name is in this list. The early return above is what lets an item
            // keep its name.
            foreach (string existingName in GetNames(stepName))
            {
                if (PythonNameComparer.AreSame(name, existingName))
                    throw new PythonAPIException("The " + _itemTypeName + " '" + name + "' already exists in the step '" + stepName + "'.");
            }
        }

        protected void EnsureCommandsAvailable()
        {
            if (_modelGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }

        private static string FindKey(IEnumerable<string> keys, string name)
        {
            foreach (string key in keys)
            {
                if (PythonNameComparer.AreSame(key, name))
                    return key;
            }
            return null;
        }

        /// <summary>
        /// A phase in degrees, for example the 'phs' of an acceleration of a steady state dynamics step,
        /// which must be at least 0 and below 360 degrees.
        /// </summary>
        protected static EquationString ToPhaseDeg(EquationContainer phaseDeg, object value)
        {
            EquationString phase = PythonValueConverter.ToEquationString(value, "phase_deg");
            double degrees = GivenEquationValue.Evaluate(phaseDeg, phase, "phase_deg");
            // The negated comparisons also refuse NaN. For example, -90 is refused, and the
            // message suggests the value Tools.GetPhase360 gives for it.
            if (!(degrees >= 0) || !(degrees < 360))
                throw new PythonAPIException("The argument 'phase_deg' is " + degrees.ToString()
                                           + ", but a phase is at least 0 and below 360 degrees. Give "
                                           + Tools.GetPhase360(degrees).ToString() + " instead.");
            return phase;
        }

        protected static string AsString(object value, string argumentName)
        {
            string text = value as string;
            // A null value is not a string, so it is refused here as well.
            if (!(value is string))
                throw new PythonAPIException("The argument '" + argumentName + "' must be a string.");
            return text;
        }
    }
}
