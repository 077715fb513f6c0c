/*
 * Looks up, validates and changes the initial conditions of the current model. Reads go straight
 * to the model the resolver returns. Each change checks that the gateway exists before handing the
 * item or names to it, and Add, Replace and Rename validate their input first. Replacing works on
 * a deep clone from Clone, which the caller edits and passes to Replace, so the stored item is
 * left untouched until the gateway call.
 */
using System.Linq;
using CaeGlobals;
using CaeModel;
using PythonModel = CaeModel.FeModel;

namespace APIs.Python.Model
{
    internal class InitialConditionService : FieldItemService
    {
        protected override string ItemTypeName
        {
            get { return "initial condition"; }
        }

        public InitialConditionService(
            ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway)
        {
        }

        public string[] GetNames()
        {
            // ToArray returns a snapshot, so later model changes do not alter the returned names.
            return ModelResolver.GetModel().InitialConditions.Keys.ToArray();
        }

        public InitialCondition GetInitialCondition(string name)
        {
            // A null name returns null up front instead of reaching the dictionary lookup.
            if (name == null) return null;
            InitialCondition initialCondition;
            if (!ModelResolver.GetModel().InitialConditions.TryGetValue(name, out initialCondition)) return null;
            return initialCondition;
        }

        /// <summary>
        /// Throwing counterpart of GetInitialCondition; a null name also ends here as 'does not
        /// exist'.
        /// </summary>
        public InitialCondition ResolveInitialCondition(string name)
        {
            InitialCondition initialCondition = GetInitialCondition(name);
            if (initialCondition == null)
            {
                throw new PythonAPIException("The initial condition '" + name + "' does not exist.");
            }
            return initialCondition;
        }

        /// <summary>
        /// Applies a selection or a named region to an initial condition.
        /// </summary>
        public void ApplyRegion(InitialCondition initialCondition, object region, string[] targets)
        {
            RegionApplier.Apply(initialCondition, region, "region", targets, SelectionService, ModelResolver);
        }

        /// <summary>
        /// Resolves a temperature distribution name: "Constant" names the dependent constant distribution,
        /// and any other text must name an existing Scalar distribution.
        /// </summary>
        public string ResolveScalarDistributionName(object distributionName)
        {
            // Only a string is accepted; a number or other object throws rather than being
            // converted.
            string name = distributionName as string;
            if (name == null)
            {
                throw new PythonAPIException("The argument 'distribution_name' must be a string.");
            }
            // Constant is matched with PythonNameComparer and returned in this exact spelling, and
            // it is checked before the lookup, so it wins over a distribution that shares the
            // name.
            if (PythonNameComparer.AreSame(name, "Constant"))
            {
                return "Constant";
            }
            Distribution distribution;
            // The distribution must already exist in the model and be Scalar; a distribution of
            // another type throws with its type named in the message.
            if (!ModelResolver.GetModel().Distributions.TryGetValue(name, out distribution))
            {
                throw new PythonAPIException("The distribution '" + name + "' does not exist.");
            }
            if (distribution.DistributionType != DistributionTypeEnum.Scalar)
            {
                throw new PythonAPIException("The distribution '" + name + "' is a " +
                    distribution.DistributionType.ToString() + " distribution, and a temperature needs a Scalar one.");
            }
            return name;
        }

        public void Add(InitialCondition initialCondition)
        {
            // Input is validated before the gateway check, so a zero velocity or direction is
            // reported even where model changes are unavailable.
            EnsureDefined(initialCondition);
            EnsureCommandsAvailable();
            ModelGateway.AddInitialCondition(initialCondition);
        }

        /// <summary>
        /// Resolves the initial condition being replaced, requires it to be of the requested type, clones it
        /// for the replace inputs, and marks the region type of a clone with creation data as Unknown.
        /// </summary>
        public TInitialCondition Clone<TInitialCondition>(string name, string itemType) where TInitialCondition : InitialCondition
        {
            InitialCondition initialCondition = ResolveInitialCondition(name);
            // Compares exact runtime types, so replace_temperature on an angular velocity throws
            // and tells the caller to remove and add instead.
            if (initialCondition.GetType() != typeof(TInitialCondition))
            {
                throw new PythonAPIException("The initial condition '" + name + "' is made by add_" +
                    InitialConditionAPI.GetItemType(initialCondition) + ", so replace_" + itemType +
                    " cannot replace it. Remove it and add the new type instead.");
            }
            // The replace_* methods edit this clone, so a failure while applying their arguments
            // leaves the model's item unchanged.
            TInitialCondition replacement = (TInitialCondition)initialCondition.DeepClone();
            if (replacement.CreationData != null)
            {
                replacement.RegionType = RegionTypeEnum.UnknownType;
            }
            return replacement;
        }

        public void Replace(string oldName, InitialCondition initialCondition)
        {
            // Resolving first makes a missing old name throw before any validation, and the stored
            // item's name is what reaches the gateway.
            string oldItemName = ResolveInitialCondition(oldName).Name;
            EnsureDefined(initialCondition);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceInitialCondition(oldItemName, initialCondition);
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.DuplicateInitialConditions(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveInitialConditions(names);
        }

        public void Hide(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.HideInitialConditions(names);
        }

        public void Show(string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.ShowInitialConditions(names);
        }

        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // The third argument is an array of nulls, one entry per item.
            ModelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        public void Rename(NamedClass item, string newName)
        {
            // Renaming to the item's current name passes validation, since that name is given as
            // the allowed existing one.
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        protected override string[] GetItemNames()
        {
            return GetNames();
        }

        /// <summary>
        /// Runs on the finished item in both Add and Replace, so on a replace it sees the old
        /// values merged with the new ones, not only the arguments given.
        /// </summary>
        private static void EnsureDefined(InitialCondition initialCondition)
        {
            InitialTranslationalVelocity translational = initialCondition as InitialTranslationalVelocity;
            if (translational != null && translational.Magnitude.Value == 0)
            {
                throw new PythonAPIException("At least one velocity component must not be equal to 0. Give a nonzero 'v1', 'v2' or 'v3'.");
            }
            InitialAngularVelocity angular = initialCondition as InitialAngularVelocity;
            if (angular != null)
            {
                if (angular.N1.Value == 0 && angular.N2.Value == 0 && angular.N3.Value == 0)
                {
                    throw new PythonAPIException("At least one axis direction component must not be equal to 0. Give a nonzero 'axis_direction'.");
                }
                // Checks RotationalSpeed2 for zero; negative speeds are rejected earlier by the
                // wrapper's ToRotationalSpeed.
                if (angular.RotationalSpeed2 == 0)
                {
                    throw new PythonAPIException("Rotational speed must not be equal to 0. Give a nonzero 'rotational_speed'.");
                }
            }
        }
    }
}
