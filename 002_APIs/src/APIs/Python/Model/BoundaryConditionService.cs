/*
 * Backs the boundary condition wrappers. Through its StepItemService base it finds a step's
 * boundary conditions by name in that step's BoundaryConditions collection. It also checks new or
 * replacing objects and forwards every change to the model gateway. Add and Replace run the same
 * checks in the same order: step support, reference point region, then definition. Only after
 * these does EnsureCommandsAvailable run and the gateway get called, so a failed check leaves the
 * model untouched. The Apply methods fill optional arguments into an object before it is added; a
 * null argument leaves the field unchanged.
 */
using System.Collections.Generic;
using CaeModel;
using CaeGlobals;

namespace APIs.Python.Model
{
    internal class BoundaryConditionService : StepItemService<BoundaryCondition>
    {
        public BoundaryConditionService(ModelResolver modelResolver, SelectionService selectionService,
            StepService stepService, IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, stepService, modelGateway, "boundary condition", null)
        {
        }

        /// <summary>
        /// Delegates to the API's type table, so both classes report the same type names.
        /// </summary>
        public override string GetItemType(BoundaryCondition boundaryCondition)
        {
            return BoundaryConditionAPI.GetItemType(boundaryCondition);
        }

        /// <summary>
        /// phase_deg and color apply to every boundary condition type alike.
        /// </summary>
        public void ApplyCommonValues(BoundaryCondition boundaryCondition, object phaseDeg, object color)
        {
            if (phaseDeg != null)
            {
                // Checked before the value is converted, so phase_deg on a non-complex boundary
                // condition fails regardless of its content.
                if (!boundaryCondition.Complex)
                    throw new PythonAPIException("The argument 'phase_deg' applies only to a boundary condition of" +
                        " a steady_state_dynamics step, which is complex. Leave it out here.");
                // The existing PhaseDeg equation object is updated in place rather than replaced.
                PythonModelArgumentCheck.SetEquation(boundaryCondition.PhaseDeg, ToPhaseDeg(boundaryCondition.PhaseDeg, phaseDeg),
                    "phase_deg");
            }
            if (color != null)
                boundaryCondition.Color = PythonColorConverter.ToColor(color, "color");
        }

        public void ApplyAmplitudeName(BoundaryCondition boundaryCondition, object amplitudeName)
        {
            if (amplitudeName == null)
                return;
            boundaryCondition.AmplitudeName = ResolveAmplitudeName(amplitudeName, "amplitude_name");
        }

        public void ApplyCoordinateSystemName(BoundaryCondition boundaryCondition, object coordinateSystemName)
        {
            if (coordinateSystemName == null)
                return;
            boundaryCondition.CoordinateSystemName = ResolveCoordinateSystemName(coordinateSystemName);
        }

        /// <summary>
        /// Checks a distribution name of a displacement rotation. Constant is the API default, and a
        /// distribution scales only the prescribed values, so it is accepted when one of the
        /// degrees of freedom is prescribed and its distribution type is one the boundary
        /// condition supports.
        /// </summary>
        public void EnsureDistributionApplicable(DisplacementRotation boundaryCondition)
        {
            string distributionName = boundaryCondition.DistributionName;
            // A Constant distribution needs no further checks and is accepted for every region
            // type and value combination.
            if (PythonNameComparer.AreSame(distributionName, "Constant"))
                return;
            // The reference point region is rejected before values are looked at, so that message
            // takes precedence.
            if (boundaryCondition.RegionType == RegionTypeEnum.ReferencePointName)
                throw new PythonAPIException("The argument 'distribution_name' cannot be used with a reference" +
                    " point region. Give a node set or surface region, or distribution_name='Constant'.");
            // Reached only for a named distribution: it fails when no direction has a prescribed
            // nonzero value to scale.
            if (boundaryCondition.IsFreeFixedOrZero())
                throw new PythonAPIException("The distribution '" + distributionName + "' given as 'distribution_name'" +
                    " scales prescribed values only, and none of u1, u2, u3, ur1, ur2 and ur3 has a nonzero value.");
            // The name must exist in the current model's distributions; the found distribution's
            // type decides the last check.
            if (!ModelResolver.GetModel().Distributions.TryGetValue(distributionName, out Distribution distribution))
                throw new PythonAPIException("The distribution '" + distributionName + "' given as 'distribution_name'" +
                    " does not exist. Give an existing distribution or distribution_name='Constant'.");
            // The reason returned by the model is discarded, and the message given always
            // describes the Vector-distribution case.
            if (!boundaryCondition.IsDistributionTypeSupported(distribution.DistributionType, out _))
                throw new PythonAPIException("The distribution '" + distributionName + "' given as 'distribution_name'" +
                    " is a Vector distribution, which scales only u1, u2 and u3. Give a Scalar distribution or leave" +
                    " ur1, ur2 and ur3 without a nonzero value.");
        }

        public void Add(string stepName, BoundaryCondition boundaryCondition)
        {
            EnsureSupportedByStep(stepName, boundaryCondition);
            EnsureReferencePointRegionSupported(boundaryCondition);
            EnsureDefined(boundaryCondition);
            EnsureCommandsAvailable();
            ModelGateway.AddBoundaryCondition(stepName, boundaryCondition);
        }

        public void Replace(string stepName, string oldName, BoundaryCondition boundaryCondition)
        {
            // The old name is resolved first, so the gateway and the name check receive the stored
            // name rather than the caller's spelling.
            string resolvedOldName = ResolveItem(stepName, oldName).Name;
            ValidateName(stepName, boundaryCondition.Name, resolvedOldName);
            EnsureSupportedByStep(stepName, boundaryCondition);
            EnsureReferencePointRegionSupported(boundaryCondition);
            EnsureDefined(boundaryCondition);
            EnsureCommandsAvailable();
            ModelGateway.ReplaceBoundaryCondition(stepName, resolvedOldName, boundaryCondition);
        }

        /// <summary>
        /// A boundary condition goes only into a step that supports its type.
        /// </summary>
        private void EnsureSupportedByStep(string stepName, BoundaryCondition boundaryCondition)
        {
            // ResolveStep is called first, so the step must exist before support for the type is
            // asked.
            Step step = StepService.ResolveStep(stepName);
            if (!step.IsBoundaryConditionSupported(boundaryCondition))
                throw new PythonAPIException("A " + BoundaryConditionAPI.GetItemType(boundaryCondition) +
                    " boundary condition is not supported by the step '" + stepName + "', which is a " +
                    StepAPI.GetItemType(step) + " step.");
        }

        /// <summary>
        /// Only a fixed boundary condition and a displacement rotation take a reference point
        /// region.
        /// </summary>
        private static void EnsureReferencePointRegionSupported(BoundaryCondition boundaryCondition)
        {
            if (boundaryCondition.RegionType == RegionTypeEnum.ReferencePointName && !IsReferencePointRegionSupported(boundaryCondition))
                throw new PythonAPIException("A " + BoundaryConditionAPI.GetItemType(boundaryCondition) +
                    " boundary condition does not support a reference point region. Give a region of another type.");
        }

        private static bool IsReferencePointRegionSupported(BoundaryCondition boundaryCondition)
        {
            return boundaryCondition is FixedBC || boundaryCondition is DisplacementRotation;
        }

        /// <summary>
        /// Checks that a displacement rotation is properly defined and that a submodel boundary
        /// condition constrains at least one degree of freedom.
        /// </summary>
        private static void EnsureDefined(BoundaryCondition boundaryCondition)
        {
            if (boundaryCondition is DisplacementRotation displacementRotation &&
                !displacementRotation.IsProperlyDefined(out string error))
            {
                // The hint is added only when no direction is constrained at all, pointing to both
                // ways of constraining one.
                if (displacementRotation.GetConstrainedDirections().Length == 0)
                    error += " Give a value to one of u1, u2, u3, ur1, ur2 and ur3, or name one in 'fixed_dofs'.";
                throw new PythonAPIException(error);
            }
            // For a submodel boundary condition, IsProperlyDefined is not consulted; only the
            // count of constrained directions decides.
            if (boundaryCondition is SubmodelBC submodelBC && submodelBC.GetConstrainedDirections().Length == 0)
                throw new PythonAPIException("At least one degree of freedom must be defined for the boundary condition." +
                    " Give True to one of 'u1', 'u2', 'u3', 'ur1', 'ur2' and 'ur3'.");
        }

        public void Duplicate(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            // The names go to the gateway as given, without being resolved here.
            ModelGateway.DuplicateBoundaryConditions(stepName, names);
        }

        public void Propagate(string stepName, string name)
        {
            // Unlike Duplicate, Remove, Hide and Show, Propagate resolves its name first and
            // passes the stored one.
            string resolvedName = ResolveItem(stepName, name).Name;
            EnsureCommandsAvailable();
            ModelGateway.PropagateBoundaryCondition(stepName, resolvedName);
        }

        public void Remove(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.RemoveBoundaryConditions(stepName, names);
        }

        public void Hide(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.HideBoundaryConditions(stepName, names);
        }

        public void Show(string stepName, string[] names)
        {
            EnsureCommandsAvailable();
            ModelGateway.ShowBoundaryConditions(stepName, names);
        }

        /// <summary>
        /// The base class resolves every item by name through this collection of the resolved step.
        /// </summary>
        protected override OrderedDictionary<string, BoundaryCondition> GetItems(Step step) => step.BoundaryConditions;
    }
}
