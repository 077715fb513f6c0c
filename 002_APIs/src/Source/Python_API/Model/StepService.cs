using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python.Model
{
    /// <summary>
    /// Applies the step operations of the Python API to the model.
    /// </summary>
    internal class StepService
    {
        private readonly ModelResolver _modelResolver;
        private readonly IPythonModelGateway _modelGateway;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="modelResolver">
        /// The resolver of the current model.
        /// </param>
        /// <param name="modelGateway">
        /// The model gateway or null.
        /// </param>
        public StepService(
            ModelResolver modelResolver,
            IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            // The gateway may be null. Reads still work, and every model change throws through
            // EnsureCommandsAvailable.
            _modelGateway = modelGateway;
        }

        /// <summary>
        /// Gets the step names in the order they will be written.
        /// </summary>
        /// <returns>
        /// The step names.
        /// </returns>
        public string[] GetNames()
        {
            return _modelResolver.GetModel().StepCollection.GetStepNames();
        }

        /// <summary>
        /// Gets a step by its case-insensitive name.
        /// </summary>
        /// <param name="name">
        /// The step name.
        /// </param>
        /// <returns>
        /// The step or null.
        /// </returns>
        public Step GetStep(string name)
        {
            // A null name matches no step.
            if (name == null)
            {
                return null;
            }
            foreach (Step step in
                _modelResolver.GetModel().StepCollection.StepsList)
            {
                // The first match in StepsList order is returned.
                if (PythonNameComparer.AreSame(step.Name, name))
                {
                    return step;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets a step by name, or throws when it does not exist.
        /// </summary>
        /// <param name="name">
        /// The step name.
        /// </param>
        /// <returns>
        /// The step.
        /// </returns>
        public Step ResolveStep(string name)
        {
            Step step = GetStep(name);
            if (step == null)
            {
                throw new PythonAPIException(
                    "The step '" + name + "' does not exist.");
            }
            return step;
        }

        /// <summary>
        /// Resolves a list of step names to the step names stored in the
        /// model.
        /// </summary>
        /// <param name="names">
        /// The step names.
        /// </param>
        /// <returns>
        /// The step names as stored in the model.
        /// </returns>
        public string[] ResolveStepNames(string[] names)
        {
            string[] resolvedNames = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // An unknown name throws before anything is changed. The result keeps the input
                // order and any repeats, using the names as stored in the model.
                resolvedNames[i] = ResolveStep(names[i]).Name;
            }
            return resolvedNames;
        }

        /// <summary>
        /// Gets a deep copy of a step to apply Python overrides onto.
        /// </summary>
        /// <typeparam name="TStep">
        /// The type of the new step.
        /// </typeparam>
        /// <param name="name">
        /// The name of the step.
        /// </param>
        /// <param name="itemType">
        /// The name of the own step type, in snake_case.
        /// </param>
        /// <returns>
        /// A deep copy of the step.
        /// </returns>
        public TStep CloneForReplace<TStep>(
            string name,
            string itemType) where TStep : Step
        {
            Step step = ResolveStep(name);
            // The type match is exact, so a derived step type cannot be replaced through its base
            // type's replace function.
            if (step.GetType() != typeof(TStep))
            {
                throw new PythonAPIException(
                    "The step '" + name + "' is made by add_" +
                    StepAPI.GetItemType(step) + ", so replace_" + itemType +
                    " cannot replace it. Remove it and add the new step type" +
                    " instead.");
            }
            // Overrides go onto this clone. The model keeps the stored step until Replace passes
            // the clone to the gateway.
            return ((TStep)step).DeepClone();
        }

        /// <summary>
        /// Applies the values a new step gets in CAE, that cannot be taken
        /// from the model object because they depend on the solver of the
        /// model.
        /// </summary>
        /// <param name="step">
        /// The new step.
        /// </param>
        public void ApplyNewStepDefaults(Step step)
        {
            // This throws before the gateway is read, so a new step cannot get its defaults when
            // there is no gateway.
            EnsureCommandsAvailable();
            // A new step gets the default solver type.
            step.SolverType = _modelGateway.GetDefaultSolverType();
        }

        /// <summary>
        /// Adds a step to the model.
        /// </summary>
        /// <param name="step">
        /// The step.
        /// </param>
        /// <param name="copyBoundaryConditionsAndLoads">
        /// The copy_bcs_and_loads argument.
        /// </param>
        public void Add(Step step, object copyBoundaryConditionsAndLoads)
        {
            // An omitted argument means false.
            bool copyBCsAndLoads = (copyBoundaryConditionsAndLoads != null) &&
                PythonValueConverter.ToBool(
                    copyBoundaryConditionsAndLoads,
                    "copy_bcs_and_loads");
            EnsureCommandsAvailable();
            _modelGateway.AddStep(step, copyBCsAndLoads);
        }

        /// <summary>
        /// Replaces a step in the model.
        /// </summary>
        /// <param name="oldName">
        /// The name of the step to replace.
        /// </param>
        /// <param name="step">
        /// The new step.
        /// </param>
        public void Replace(string oldName, Step step)
        {
            // The stored name is resolved first. The new step may then keep that name, even in a
            // different case, since ValidateName allows it.
            string replacedName = ResolveStep(oldName).Name;
            ValidateName(step.Name, replacedName);
            EnsureCommandsAvailable();
            _modelGateway.ReplaceStep(replacedName, step);
        }

        /// <summary>
        /// Duplicates steps.
        /// </summary>
        /// <param name="names">
        /// The names of the steps.
        /// </param>
        public void Duplicate(string[] names)
        {
            string[] resolvedNames = ResolveStepNames(names);
            EnsureCommandsAvailable();
            _modelGateway.DuplicateSteps(resolvedNames);
        }

        /// <summary>
        /// Removes steps from the model.
        /// </summary>
        /// <param name="names">
        /// The names of the steps.
        /// </param>
        public void Remove(string[] names)
        {
            string[] resolvedNames = ResolveStepNames(names);
            EnsureCommandsAvailable();
            _modelGateway.RemoveSteps(resolvedNames);
        }

        /// <summary>
        /// Moves steps to a position in the order they are written.
        /// </summary>
        /// <param name="names">
        /// The names of the steps, kept in this order.
        /// </param>
        /// <param name="targetIndex">
        /// The index of the first moved step after the move.
        /// </param>
        public void Move(string[] names, int targetIndex)
        {
            // Repeats are refused before resolving. The comparison uses the same name matching as
            // lookup, so "Step-1" and "step-1" count as the same step.
            for (int i = 0; i < names.Length; i++)
            {
                for (int j = i + 1; j < names.Length; j++)
                {
                    if (PythonNameComparer.AreSame(names[i], names[j]))
                    {
                        throw new PythonAPIException(
                            "The argument 'names' names the step '" +
                            names[j] + "' more than once.");
                    }
                }
            }
            string[] resolvedNames = ResolveStepNames(names);
            // The target index counts positions among the steps that are not moved. Example:
            // moving 2 of 5 steps allows 0 to 3.
            int movableCount = GetNames().Length - resolvedNames.Length;
            if (targetIndex < 0 || targetIndex > movableCount)
            {
                throw new PythonAPIException(
                    "The argument 'target_index' must be between 0 and " +
                    movableCount.ToString() + ".");
            }
            EnsureCommandsAvailable();
            _modelGateway.MoveSteps(resolvedNames, targetIndex);
        }

        /// <summary>
        /// Ensures that a cyclic symmetry frequency step's mode range fits
        /// the cyclic symmetry of the model.
        /// </summary>
        /// <param name="step">
        /// The step to check.
        /// </param>
        public void EnsureCyclicSymmetryModesValid(FrequencyStep step)
        {
            EnsureCommandsAvailable();
            string error = _modelGateway.GetCyclicSymmetryModesError(step);
            if (error != null)
            {
                throw new PythonAPIException(
                    "The arguments 'cyclic_symmetry_mode_min' and " +
                    "'cyclic_symmetry_mode_max' do not fit the cyclic " +
                    "symmetry of the model: " + error);
            }
        }

        /// <summary>
        /// Activates or deactivates model items.
        /// </summary>
        /// <param name="items">
        /// The model items.
        /// </param>
        /// <param name="active">
        /// Whether the items are active.
        /// </param>
        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // One entry is passed per item, and each entry is null.
            _modelGateway.ActivateDeactivateItems(
                items,
                active,
                new string[items.Length]);
        }

        /// <summary>
        /// Renames a model item.
        /// </summary>
        /// <param name="item">
        /// The model item.
        /// </param>
        /// <param name="newName">
        /// The new name.
        /// </param>
        public void Rename(NamedClass item, string newName)
        {
            ValidateName(newName, item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>
        /// Replaces the step control parameters of a step.
        /// </summary>
        /// <param name="stepName">
        /// The name of the step.
        /// </param>
        /// <param name="parameters">
        /// The parameters wrapper value.
        /// </param>
        public void SetControls(string stepName, object parameters)
        {
            string resolvedStepName = ResolveStep(stepName).Name;
            // A null parameters value gives an empty StepControls, which replaces all existing
            // controls.
            StepControls stepControls = new StepControls();
            if (parameters != null)
            {
                foreach (StepControlParameterAPI parameter in
                    PythonObjectListConverter.ToList<
                        StepControlParameterAPI>(
                        parameters,
                        "parameters",
                        "a step control parameter created by " +
                        "pmx.create, or a list of them"))
                {
                    stepControls.AddParameter(
                        parameter.GetParameterCopy());
                }
            }
            EnsureCommandsAvailable();
            _modelGateway.ReplaceStepControls(
                resolvedStepName,
                stepControls);
        }

        /// <summary>
        /// Gets the control parameter type names of a step control.
        /// </summary>
        /// <param name="stepName">
        /// The name of the step.
        /// </param>
        /// <returns>
        /// The type names.
        /// </returns>
        public string[] GetControlTypeNames(string stepName)
        {
            StepControls stepControls = ResolveStep(stepName).StepControls;
            if (stepControls == null)
            {
                // A step without controls reports an empty list.
                return new string[0];
            }
            return stepControls.Parameters.Select(parameter =>
            {
                return StepControlParameterAPI.GetControlType(parameter);
            }).ToArray();
        }

        /// <summary>
        /// Gets DTO copies of the step control parameters of a step.
        /// </summary>
        /// <param name="stepName">
        /// The name of the step.
        /// </param>
        /// <returns>
        /// The DTO copies.
        /// </returns>
        public object[] GetControls(string stepName)
        {
            StepControls stepControls = ResolveStep(stepName).StepControls;
            if (stepControls == null)
            {
                return new object[0];
            }
            List<object> results = new List<object>();
            foreach (StepControlParameter parameter in
                stepControls.Parameters)
            {
                StepControlParameterAPI.GetControlType(parameter);
                results.Add(new StepControlParameterAPI(
                    parameter.DeepClone()));
            }
            return results.ToArray();
        }

        /// <summary>
        /// Ensures that a name is valid and does not already exist.
        /// </summary>
        /// <param name="name">
        /// The new name format.
        /// </param>
        /// <param name="allowedExistingName">
        /// A name that is allowed to exist already (the current name of a
        /// renamed or replaced item), or null.
        /// </param>
        public void ValidateName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(
                name,
                "name",
                allowedExistingName);
            // Keeping the item's own name passes, even when only its case differs.
            if (allowedExistingName != null &&
                PythonNameComparer.AreSame(name, allowedExistingName))
            {
                return;
            }
            // The new name is compared against every step name with the same matching as lookup.
            foreach (string existingName in GetNames())
            {
                if (PythonNameComparer.AreSame(name, existingName))
                {
                    throw new PythonAPIException(
                        "The step '" + name + "' already exists.");
                }
            }
        }

        private void EnsureCommandsAvailable()
        {
            // Every model change calls this before it uses the gateway. Reads do not call it.
            if (_modelGateway == null)
            {
                throw new PythonAPIException(
                    "Model changes are not available in this Python API " +
                    "context.");
            }
        }
    }
}
