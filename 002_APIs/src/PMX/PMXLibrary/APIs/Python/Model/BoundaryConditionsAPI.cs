/*
 * Exposes the boundary conditions of one analysis step to Python scripts as a collection that
 * adds, replaces, propagates, hides and shows them, passing each change to a
 * BoundaryConditionService along with the step name. Every add method converts and validates the
 * name, builds the model object with no region yet, applies the region and its type-specific
 * values, hands it to the service and returns the entry looked up by name. Every replace method
 * gets the existing item through CloneForReplace, overwrites only the arguments given and finishes
 * in the shared Replace helper. Displacement degrees of freedom keep three states in one value:
 * NaN leaves a degree unconstrained, positive infinity marks it Fixed and any other number
 * prescribes it. StepContentServices builds the per-step services from one shared set of
 * resolvers, and StepItemsAPI is the generic base that carries the step name.
 */
using CaeMesh;
using CaeGlobals;
using CaeModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Python.Runtime;

namespace APIs.Python.Model
{
    public class BoundaryConditionsAPI : StepItemsAPI<BoundaryCondition, BoundaryConditionAPI>
    {
        /// <summary>
        /// Performs every model change and lookup for this collection; each call passes StepName,
        /// so the service acts on this step only.
        /// </summary>
        private readonly BoundaryConditionService _service;

        /// <summary>
        /// Passes "boundary condition" to the generic base as the item type name; the service is
        /// supplied by the caller rather than built here.
        /// </summary>
        internal BoundaryConditionsAPI(string stepName, BoundaryConditionService service)
            : base("boundary condition", stepName)
        {
            _service = service;
        }

        [PythonAPI(
            "Adds a fixed boundary condition using command history. The selection target is geometry, as the dialog picks it, "
            + "or nodes.",
            Arguments = "name: str, region: Selection or Region, color: list[int] or str = None",
            Returns = "BoundaryCondition",
            Example = "step.bcs.add_fixed('Fix-1', pmx.create.region('NodeSetName', 'Bottom'))")]
        public BoundaryConditionAPI add_fixed(object name, object region, object color = null)
        {
            string boundaryConditionName = PythonValueConverter.ToText(name, "name");

            // Name validation happens first, before any region or value is converted.
            _service.ValidateName(StepName, boundaryConditionName);

            // Starts with a null region name and NodeSetName as its initial region type;
            // ApplyRegion on the next line sets the real region, limited to the targets in
            // NodeTargets.
            FixedBC boundaryCondition = new FixedBC(boundaryConditionName, null, RegionTypeEnum.NodeSetName, _service.GetIsTwoDimensional());
            _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            // A fixed condition takes no phase, so null is passed for it and only the color can
            // change here.
            _service.ApplyCommonValues(boundaryCondition, null, color);
            _service.Add(StepName, boundaryCondition);
            // Returns the entry the indexer resolves by name after Add, not a wrapper built around
            // the local object.
            return this[boundaryConditionName];
        }

        [PythonAPI(
            "Replaces an existing fixed boundary condition using command history.",
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, color: list[int] or str = None",
            Returns = "BoundaryCondition")]
        public BoundaryConditionAPI replace_fixed(object old_name, object name = null, object region = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            // The extra true lets name be omitted; a null newName makes Replace keep the existing
            // name.
            string newName = PythonValueConverter.ToText(name, "name", true);
            // The item to change comes from CloneForReplace as a FixedBC and reaches the service
            // again only at the end, through Replace.
            FixedBC boundaryCondition = _service.CloneForReplace<FixedBC>(StepName, oldName, "fixed");

            // Region is optional on replace; when it is null the existing region stays.
            if (region != null)
            {
                _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            }

            _service.ApplyCommonValues(boundaryCondition, null, color);

            return Replace(oldName, newName, boundaryCondition);
        }

        [PythonAPI(
            "Adds a displacement and rotation boundary condition using command history. A degree of freedom that is not given is "
            + "left unconstrained, and a value of 0 fixes it; at least one must be constrained, as the dialog refuses one that "
            + "constrains nothing. fixed_dofs names the degrees of freedom the dialog shows as Fixed, which the solver "
            + "input writes without a value; it takes U1, U2 and U3 in any case, as the dialog fixes no rotation, a degree "
            + "of freedom it names cannot also be given a value, and fixed ones cannot be combined with valued ones, as the "
            + "dialog refuses. A scalar distribution scales every "
            + "prescribed degree of freedom, a vector one scales u1, u2 and u3 by its three components; either needs a "
            + "nonzero prescribed value and a region that is not a reference point. A two dimensional model has no u3, "
            + "ur1 and ur2, so it refuses a value for them, and a coordinate system other than Global constrains the "
            + "translations only, so it refuses ur1, ur2 and ur3. The phase_deg applies only in a steady_state_dynamics "
            + "step, where a boundary condition is complex, and is refused elsewhere; it is at least 0 and below 360 "
            + "degrees. The selection target is geometry, as the dialog picks it, or nodes.",
            Arguments = "name: str, region: Selection or Region, u1: float = None, u2: float = None, u3: float = None, "
                + "ur1: float = None, ur2: float = None, ur3: float = None, distribution_name: str = None, "
                + "amplitude_name: str = None, coordinate_system_name: str = None, phase_deg: float = None, "
                + "color: list[int] or str = None, fixed_dofs: list[str] = None",
            Returns = "BoundaryCondition",
            Example = "step.bcs.add_displacement_rotation('BC-1', selection, u1=0, u2=0, u3=0)")]
        public BoundaryConditionAPI add_displacement_rotation(object name, object region, object u1 = null, object u2 = null,
            object u3 = null, object ur1 = null, object ur2 = null, object ur3 = null, object distribution_name = null,
            object amplitude_name = null, object coordinate_system_name = null, object phase_deg = null, object color = null,
            object fixed_dofs = null)
        {
            string boundaryConditionName = PythonValueConverter.ToText(name, "name");

            _service.ValidateName(StepName, boundaryConditionName);

            // The two dimensional flag is fixed at construction and read back through TwoD by
            // SetOutOfPlaneDegreeOfFreedom and FixDegreesOfFreedom.
            DisplacementRotation boundaryCondition = new DisplacementRotation(boundaryConditionName, null,
                RegionTypeEnum.NodeSetName, _service.GetIsTwoDimensional(), _service.GetIsComplex(StepName), 0);
            _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            // Values go in first and fixed_dofs second; FixDegreesOfFreedom refuses any degree
            // that also got a value in this call, so neither overwrites the other. free_dofs is
            // null because add has no such argument.
            ApplyDegreesOfFreedom(boundaryCondition, u1, u2, u3, ur1, ur2, ur3);
            FixDegreesOfFreedom(boundaryCondition, fixed_dofs, null, u1, u2, u3, ur1, ur2, ur3);

            // Left unset when not given; a given name is checked against the region and values
            // only at the end, by EnsureDistributionApplicable.
            if (distribution_name != null)
                boundaryCondition.DistributionName = _service.ResolveDistributionName(distribution_name);

            _service.ApplyAmplitudeName(boundaryCondition, amplitude_name);
            // The coordinate system must be applied before RefuseRotationsInCoordinateSystem,
            // which reads CoordinateSystemName from the boundary condition and not from the
            // argument.
            _service.ApplyCoordinateSystemName(boundaryCondition, coordinate_system_name);
            RefuseRotationsInCoordinateSystem(boundaryCondition, ur1, ur2, ur3);
            _service.ApplyCommonValues(boundaryCondition, phase_deg, color);
            // Runs after every value is set, because it judges the final mix of fixed and valued
            // degrees of freedom.
            EnsureFixedDegreesOfFreedom(boundaryCondition);
            _service.EnsureDistributionApplicable(boundaryCondition);
            _service.Add(StepName, boundaryCondition);
            return this[boundaryConditionName];
        }

        [PythonAPI(
            "Replaces an existing displacement and rotation boundary condition using command history. A degree of freedom that "
            + "is not given keeps its value; give free_dofs to unconstrain one, but not every one. A degree of freedom "
            + "named in free_dofs cannot also be given a value or be named in fixed_dofs. Possible free_dofs values are "
            + "U1, U2, U3, UR1, UR2 and UR3, in any case.",
            Arguments = "old_name: str, name: str = None, the arguments of add_displacement_rotation, and free_dofs: list[str] = None",
            Returns = "BoundaryCondition")]
        public BoundaryConditionAPI replace_displacement_rotation(object old_name, object name = null, object region = null,
            object u1 = null, object u2 = null, object u3 = null, object ur1 = null, object ur2 = null, object ur3 = null,
            object distribution_name = null, object amplitude_name = null, object coordinate_system_name = null,
            object phase_deg = null, object color = null, object fixed_dofs = null, object free_dofs = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string newName = PythonValueConverter.ToText(name, "name", true);
            // The clone is required to be a DisplacementRotation; it is handed back to the service
            // only through Replace.
            DisplacementRotation boundaryCondition = _service.CloneForReplace<DisplacementRotation>(StepName, oldName,
                "displacement_rotation");

            if (region != null)
            {
                _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            }

            // Only given values overwrite; a degree of freedom not passed keeps what the clone
            // held, whether fixed, valued or unconstrained.
            ApplyDegreesOfFreedom(boundaryCondition, u1, u2, u3, ur1, ur2, ur3);

            if (free_dofs != null)
            {
                // Runs after the values so it can refuse a value given for the same degree in this
                // call, then sets that degree to NaN, meaning unconstrained.
                FreeDegreesOfFreedom(boundaryCondition, free_dofs, u1, u2, u3, ur1, ur2, ur3);
            }

            // free_dofs is passed along so a name in both lists is refused. A degree fixed here
            // becomes positive infinity while the clone may still hold finite values for others; a
            // clone with u1=0 and u2=0 replaced with fixed_dofs=['U1'] ends with U1 fixed and U2
            // valued, and EnsureFixedDegreesOfFreedom refuses it.
            FixDegreesOfFreedom(boundaryCondition, fixed_dofs, free_dofs, u1, u2, u3, ur1, ur2, ur3);

            if (distribution_name != null)
                boundaryCondition.DistributionName = _service.ResolveDistributionName(distribution_name);

            _service.ApplyAmplitudeName(boundaryCondition, amplitude_name);
            _service.ApplyCoordinateSystemName(boundaryCondition, coordinate_system_name);
            RefuseRotationsInCoordinateSystem(boundaryCondition, ur1, ur2, ur3);
            _service.ApplyCommonValues(boundaryCondition, phase_deg, color);
            EnsureFixedDegreesOfFreedom(boundaryCondition);
            _service.EnsureDistributionApplicable(boundaryCondition);

            return Replace(oldName, newName, boundaryCondition);
        }

        [PythonAPI(
            "Adds a submodel boundary condition using command history. The degrees of freedom are read from the global model "
            + "results of the given step number, which is at least 1. At least one of u1, u2, u3, ur1, ur2 and ur3 must be "
            + "True, as the dialog refuses none. A 2D model has no u3, ur1 and ur2, so True for any of them is refused "
            + "there. The selection target is geometry, as the dialog picks it, or nodes.",
            Arguments = "name: str, region: Selection or Region, step_id: int = None, u1: bool = None, u2: bool = None, "
                + "u3: bool = None, ur1: bool = None, ur2: bool = None, ur3: bool = None, "
                + "color: list[int] or str = None",
            Returns = "BoundaryCondition")]
        public BoundaryConditionAPI add_submodel(object name, object region, object step_id = null, object u1 = null,
            object u2 = null, object u3 = null, object ur1 = null, object ur2 = null, object ur3 = null, object color = null)
        {
            string boundaryConditionName = PythonValueConverter.ToText(name, "name");

            _service.ValidateName(StepName, boundaryConditionName);

            SubmodelBC boundaryCondition = new SubmodelBC(boundaryConditionName, null, RegionTypeEnum.NodeSetName,
                _service.GetIsTwoDimensional());
            _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            // Add and replace share ApplySubmodelValues, so an omitted argument keeps the
            // constructor value on add and the stored value on replace.
            ApplySubmodelValues(boundaryCondition, step_id, u1, u2, u3, ur1, ur2, ur3);
            _service.ApplyCommonValues(boundaryCondition, null, color);
            _service.Add(StepName, boundaryCondition);
            return this[boundaryConditionName];
        }

        [PythonAPI(
            "Replaces an existing submodel boundary condition using command history.",
            Arguments = "old_name: str, name: str = None, and the arguments of add_submodel",
            Returns = "BoundaryCondition")]
        public BoundaryConditionAPI replace_submodel(object old_name, object name = null, object region = null,
            object step_id = null, object u1 = null, object u2 = null, object u3 = null, object ur1 = null,
            object ur2 = null, object ur3 = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string newName = PythonValueConverter.ToText(name, "name", true);
            SubmodelBC boundaryCondition = _service.CloneForReplace<SubmodelBC>(StepName, oldName, "submodel");

            if (region != null)
            {
                _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            }

            ApplySubmodelValues(boundaryCondition, step_id, u1, u2, u3, ur1, ur2, ur3);
            _service.ApplyCommonValues(boundaryCondition, null, color);

            return Replace(oldName, newName, boundaryCondition);
        }

        [PythonAPI(
            "Adds a temperature boundary condition using command history. The selection target is geometry, as the dialog picks it, "
            + "or nodes.",
            Arguments = "name: str, region: Selection or Region, temperature: float, distribution_name: str = None, "
                + "amplitude_name: str = None, color: list[int] or str = None",
            Returns = "BoundaryCondition",
            Example = "step.bcs.add_temperature('BC-2', selection, 100)")]
        public BoundaryConditionAPI add_temperature(object name, object region, object temperature,
            object distribution_name = null, object amplitude_name = null, object color = null)
        {
            string boundaryConditionName = PythonValueConverter.ToText(name, "name");

            _service.ValidateName(StepName, boundaryConditionName);

            // Built with temperature 0, which SetEquation replaces with the temperature argument
            // before the region is applied.
            TemperatureBC boundaryCondition = new TemperatureBC(boundaryConditionName, null, RegionTypeEnum.NodeSetName, 0,
                _service.GetIsTwoDimensional(), false);
            PythonModelArgumentCheck.SetEquation(boundaryCondition.Temperature, temperature, "temperature");
            _service.ApplyRegion(boundaryCondition, region, NodeTargets);

            if (distribution_name != null)
                boundaryCondition.DistributionName = _service.ResolveScalarDistributionName(distribution_name, "a temperature");

            _service.ApplyAmplitudeName(boundaryCondition, amplitude_name);
            _service.ApplyCommonValues(boundaryCondition, null, color);
            _service.Add(StepName, boundaryCondition);
            return this[boundaryConditionName];
        }

        [PythonAPI(
            "Replaces an existing temperature boundary condition using command history.",
            Arguments = "old_name: str, name: str = None, region: Selection or Region = None, temperature: float = None, "
                + "distribution_name: str = None, amplitude_name: str = None, color: list[int] or str = None",
            Returns = "BoundaryCondition")]
        public BoundaryConditionAPI replace_temperature(object old_name, object name = null, object region = null,
            object temperature = null, object distribution_name = null, object amplitude_name = null, object color = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string newName = PythonValueConverter.ToText(name, "name", true);
            TemperatureBC boundaryCondition = _service.CloneForReplace<TemperatureBC>(StepName, oldName, "temperature");

            if (region != null)
            {
                _service.ApplyRegion(boundaryCondition, region, NodeTargets);
            }

            // temperature is optional on replace; when it is null the stored value stays.
            if (temperature != null)
                PythonModelArgumentCheck.SetEquation(boundaryCondition.Temperature, temperature, "temperature");

            if (distribution_name != null)
                boundaryCondition.DistributionName = _service.ResolveScalarDistributionName(distribution_name, "a temperature");

            _service.ApplyAmplitudeName(boundaryCondition, amplitude_name);
            _service.ApplyCommonValues(boundaryCondition, null, color);

            return Replace(oldName, newName, boundaryCondition);
        }

        [PythonAPI(
            "Copies the boundary condition to every following step using command history. A following step that does not support "
            + "the boundary condition type is skipped, as the dialog does, so from the last step, or when no following "
            + "step supports it, nothing changes.",
            Arguments = "name: str",
            Returns = "None")]
        public void propagate(object name)
        {
            string boundaryConditionName = PythonValueConverter.ToText(name, "name");
            // Past converting the name, all the work is the service's, keyed by this step's name.
            _service.Propagate(StepName, boundaryConditionName);
        }

        [PythonAPI(
            "Hides the symbols of the named boundary conditions using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void hide(object names)
        {
            // ResolveNames from the base collection turns a single name or a list into names under
            // the argument name "names".
            _service.Hide(StepName, ResolveNames(names, "names"));
        }

        [PythonAPI(
            "Shows the symbols of the named boundary conditions using command history.",
            Arguments = "names: list[str] or str",
            Returns = "None")]
        public void show(object names)
        {
            _service.Show(StepName, ResolveNames(names, "names"));
        }

        /// <summary>
        /// The overrides below are the hooks the generic base uses for listing, lookup, item
        /// wrappers, duplication, activation, removal and renaming; each forwards to the service
        /// with StepName so the collection stays scoped to one step.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames(StepName);
        }

        protected override BoundaryCondition GetItem(string name)
        {
            return _service.GetItem(StepName, name);
        }

        protected override BoundaryConditionAPI CreateItemAPI(string name)
        {
            // The wrapper receives the step name and item name along with the shared service.
            return new BoundaryConditionAPI(StepName, name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(StepName, names);
        }

        protected override void SetItemsActive(BoundaryCondition[] items, bool active)
        {
            _service.SetActive(StepName, items, active);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(StepName, names);
        }

        protected override void RenameItem(BoundaryCondition item, string newName)
        {
            _service.Rename(StepName, item, newName);
        }

        public override string ToString()
        {
            // Names are fetched once, so the count and the printed list come from the same array;
            // two items give count=2 followed by both names.
            string[] names = GetItemNames();
            return "BoundaryConditions(step=" + StringListAPI.ToDisplayString(StepName) + ", count=" + names.Length
                + ", names=" + new StringListAPI(names).ToString() + ")";
        }

        /// <summary>
        /// Sets only the degrees of freedom given. u1, u2 and ur3 are set directly in any model;
        /// u3, ur1 and ur2 go through SetOutOfPlaneDegreeOfFreedom, which refuses a real value for
        /// them in a two dimensional model.
        /// </summary>
        private static void ApplyDegreesOfFreedom(DisplacementRotation boundaryCondition, object u1, object u2, object u3,
            object ur1, object ur2, object ur3)
        {
            if (u1 != null)
                PythonModelArgumentCheck.SetEquation(boundaryCondition.U1, u1, "u1");

            if (u2 != null)
                PythonModelArgumentCheck.SetEquation(boundaryCondition.U2, u2, "u2");

            SetOutOfPlaneDegreeOfFreedom(boundaryCondition, boundaryCondition.U3, u3, "u3");
            SetOutOfPlaneDegreeOfFreedom(boundaryCondition, boundaryCondition.UR1, ur1, "ur1");
            SetOutOfPlaneDegreeOfFreedom(boundaryCondition, boundaryCondition.UR2, ur2, "ur2");

            if (ur3 != null)
                PythonModelArgumentCheck.SetEquation(boundaryCondition.UR3, ur3, "ur3");
        }

        private static void SetOutOfPlaneDegreeOfFreedom(DisplacementRotation boundaryCondition, EquationContainer container,
            object value, string argumentName)
        {
            if (value == null)
                return;

            // The value is converted once, and that same EquationString is both checked and
            // stored, so the check sees exactly what will be set.
            EquationString equationString = PythonValueConverter.ToEquationString(value, argumentName);

            // In a two dimensional model only a value that evaluates to NaN, meaning
            // unconstrained, passes, and any number, 0 included, is refused; a three dimensional
            // model skips the evaluation.
            if (boundaryCondition.TwoD
                    && !double.IsNaN(GivenEquationValue.Evaluate(container,equationString, argumentName)))
                throw new PythonAPIException("The argument '" + argumentName
                    + "' is a degree of freedom a two dimensional model does not have. Leave it out.");

            PythonModelArgumentCheck.SetEquation(container, equationString, argumentName);
        }

        private static void FreeDegreesOfFreedom(DisplacementRotation boundaryCondition, object freeDofs, object u1, object u2,
            object u3, object ur1, object ur2, object ur3)
        {
            // Accepts one name or a list. Each name is parsed to DegreeOfFreedomEnum under the
            // argument name free_dofs, refused if this call also gives that degree a value, then
            // set to NaN. A name given twice just sets NaN twice.
            string[] names = PythonStringListConverter.ToStringArrayOrSingle(freeDofs, "free_dofs");

            foreach (string name in names)
            {
                switch (PythonValueConverter.ToEnum<DegreeOfFreedomEnum>(name, "free_dofs"))
                {
                    case DegreeOfFreedomEnum.U1:
                        RefuseValueOfFreeDegreeOfFreedom(u1, "u1");
                        boundaryCondition.U1.SetEquationFromValue(double.NaN, false);
                        break;
                    case DegreeOfFreedomEnum.U2:
                        RefuseValueOfFreeDegreeOfFreedom(u2, "u2");
                        boundaryCondition.U2.SetEquationFromValue(double.NaN, false);
                        break;
                    case DegreeOfFreedomEnum.U3:
                        RefuseValueOfFreeDegreeOfFreedom(u3, "u3");
                        boundaryCondition.U3.SetEquationFromValue(double.NaN, false);
                        break;
                    case DegreeOfFreedomEnum.UR1:
                        RefuseValueOfFreeDegreeOfFreedom(ur1, "ur1");
                        boundaryCondition.UR1.SetEquationFromValue(double.NaN, false);
                        break;
                    case DegreeOfFreedomEnum.UR2:
                        RefuseValueOfFreeDegreeOfFreedom(ur2, "ur2");
                        boundaryCondition.UR2.SetEquationFromValue(double.NaN, false);
                        break;
                    case DegreeOfFreedomEnum.UR3:
                        RefuseValueOfFreeDegreeOfFreedom(ur3, "ur3");
                        boundaryCondition.UR3.SetEquationFromValue(double.NaN, false);
                        break;
                }
            }
        }

        private static void RefuseRotationsInCoordinateSystem(DisplacementRotation boundaryCondition, object ur1, object ur2,
            object ur3)
        {
            // Only the exact, case-sensitive name Global allows rotations; any other name, null
            // included, goes on to the checks below.
            if (boundaryCondition.CoordinateSystemName == "Global")
                return;

            // No rotation given in this call leaves nothing to refuse, even in another coordinate
            // system.
            if (ur1 == null && ur2 == null && ur3 == null)
                return;

            throw new PythonAPIException("The arguments 'ur1', 'ur2' and 'ur3' do not apply in the coordinate system '"
                + boundaryCondition.CoordinateSystemName + "': a displacement in a coordinate system constrains the "
                + "translations only.");
        }

        // A fixed degree of freedom is written into the solver input without a value, and the dialog offers only U1, U2
        // and U3 as Fixed, so the rotations cannot be fixed through the API.
        private static void FixDegreesOfFreedom(DisplacementRotation boundaryCondition, object fixedDofs, object freeDofs,
            object u1, object u2, object u3, object ur1, object ur2, object ur3)
        {
            // Nothing to fix when fixed_dofs is absent.
            if (fixedDofs == null)
                return;

            // free_dofs is parsed again here, apart from FreeDegreesOfFreedom, only to refuse a
            // degree named in both lists; on add it is null and the set stays empty.
            var freedNames = new HashSet<DegreeOfFreedomEnum>();

            if (freeDofs != null)
            {
                foreach (string name in PythonStringListConverter.ToStringArrayOrSingle(freeDofs, "free_dofs"))
                {
                    freedNames.Add(PythonValueConverter.ToEnum<DegreeOfFreedomEnum>(name, "free_dofs"));
                }
            }

            string[] names = PythonStringListConverter.ToStringArrayOrSingle(fixedDofs, "fixed_dofs");

            foreach (string name in names)
            {
                // Runs before the enum parse, so a rotation name is refused with its own message
                // before ToEnum sees it.
                RefuseFixedRotation(name);

                FixedDegreeOfFreedomEnum dofEnum = PythonValueConverter.ToEnum<FixedDegreeOfFreedomEnum>(name, "fixed_dofs");
                // Maps between the two enums by member name, so every FixedDegreeOfFreedomEnum
                // member needs a DegreeOfFreedomEnum member of the same name, or Enum.Parse
                // throws.
                var dof = (DegreeOfFreedomEnum)Enum.Parse(typeof(DegreeOfFreedomEnum), dofEnum.ToString());

                if (freedNames.Contains(dof))
                    throw new PythonAPIException("The degree of freedom " + dof.ToString()
                        + " is named in both 'fixed_dofs' and 'free_dofs'. Fix it or free it, not both.");

                // Refuses a fixed degree that also got a value in this call; the argument name is
                // rebuilt in lower case, so U2 becomes u2, to match the Python argument.
                RefuseValueOfFixedDegreeOfFreedom(GetDegreeOfFreedomArgument(dof, u1, u2, u3, ur1, ur2, ur3),
                    dof.ToString().ToLowerInvariant());

                // U3 is the only name left to refuse in a two dimensional model, because rotations
                // were already refused above.
                if (boundaryCondition.TwoD && dof == DegreeOfFreedomEnum.U3)
                    throw new PythonAPIException("The degree of freedom " + dof.ToString()
                        + " named in 'fixed_dofs' is one a two dimensional model does not have. Leave it out.");

                // Positive infinity is the Fixed marker that EnsureFixedDegreesOfFreedom looks
                // for.
                GetDegreeOfFreedom(boundaryCondition, dof).SetEquationFromValue(double.PositiveInfinity, false);
            }
        }

        private static void RefuseFixedRotation(string name)
        {
            // Trims and ignores case, so ' ur2 ' is refused like UR2; a null name matches nothing
            // and passes on to ToEnum.
            string trimmedName = name == null ? null : name.Trim();

            foreach (DegreeOfFreedomEnum rotation in new[]
            {
                DegreeOfFreedomEnum.UR1, DegreeOfFreedomEnum.UR2, DegreeOfFreedomEnum.UR3
            })
            {
                if (string.Equals(rotation.ToString(), trimmedName, StringComparison.OrdinalIgnoreCase))
                    throw new PythonAPIException("The degree of freedom " + rotation.ToString()
                        + " named in 'fixed_dofs' is a rotation, which the dialog does not offer as Fixed; fixed_dofs takes "
                        + "U1, U2 and U3. Give it the value 0 in '" + rotation.ToString().ToLowerInvariant()
                        + "' instead, and every other constrained degree of freedom a value too.");
            }
        }

        /// <summary>
        /// Returns the Python argument that sets the given degree of freedom; only a value outside
        /// the six members reaches the default branch.
        /// </summary>
        private static object GetDegreeOfFreedomArgument(DegreeOfFreedomEnum dof, object u1, object u2, object u3, object ur1,
            object ur2, object ur3)
        {
            switch (dof)
            {
                case DegreeOfFreedomEnum.U1: return u1;
                case DegreeOfFreedomEnum.U2: return u2;
                case DegreeOfFreedomEnum.U3: return u3;
                case DegreeOfFreedomEnum.UR1: return ur1;
                case DegreeOfFreedomEnum.UR2: return ur2;
                case DegreeOfFreedomEnum.UR3: return ur3;
                default: throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns the equation container for a degree of freedom, matching
        /// GetDegreeOfFreedomArgument case for case.
        /// </summary>
        private static EquationContainer GetDegreeOfFreedom(DisplacementRotation boundaryCondition, DegreeOfFreedomEnum dof)
        {
            switch (dof)
            {
                case DegreeOfFreedomEnum.U1: return boundaryCondition.U1;
                case DegreeOfFreedomEnum.U2: return boundaryCondition.U2;
                case DegreeOfFreedomEnum.U3: return boundaryCondition.U3;
                case DegreeOfFreedomEnum.UR1: return boundaryCondition.UR1;
                case DegreeOfFreedomEnum.UR2: return boundaryCondition.UR2;
                case DegreeOfFreedomEnum.UR3: return boundaryCondition.UR3;
                default: throw new NotSupportedException();
            }
        }

        private static void RefuseValueOfFixedDegreeOfFreedom(object value, string argumentName)
        {
            if (value == null)
                return;

            throw new PythonAPIException("The degree of freedom " + argumentName.ToUpperInvariant()
                + " is given a value in '" + argumentName + "' and is also named in 'fixed_dofs'. Give it either a value or "
                + "fix it, not both.");
        }

        /// <summary>
        /// Sorts every degree of freedom by its Value: positive infinity is fixed, NaN is
        /// unconstrained, anything else is valued. Both groups non-empty is refused, so U1 and U2
        /// fixed with UR3 at 0 lists U1, U2 as fixed and UR3 as valued and throws. All degrees
        /// unconstrained passes this check.
        /// </summary>
        private static void EnsureFixedDegreesOfFreedom(DisplacementRotation boundaryCondition)
        {
            var fixedNames = new List<string>();
            var valuedNames = new List<string>();

            foreach (DegreeOfFreedomEnum dof in Enum.GetValues(typeof(DegreeOfFreedomEnum)))
            {
                double value = GetDegreeOfFreedom(boundaryCondition, dof).Value;

                if (double.IsPositiveInfinity(value))
                {
                    fixedNames.Add(dof.ToString());
                }
                else if (!double.IsNaN(value))
                {
                    valuedNames.Add(dof.ToString());
                }
            }

            if (fixedNames.Count > 0 && valuedNames.Count > 0)
                throw new PythonAPIException("The boundary condition fixes " + string.Join(", ", fixedNames)
                    + " and gives a value to " + string.Join(", ", valuedNames) + ", but fixed and valued degrees of freedom "
                    + "cannot be combined, as the dialog refuses. Name every constrained one in 'fixed_dofs', or give every "
                    + "one a value, a fixing 0 included.");
        }

        private static void RefuseValueOfFreeDegreeOfFreedom(object value, string argumentName)
        {
            if (value == null)
                return;

            throw new PythonAPIException("The degree of freedom " + argumentName.ToUpperInvariant()
                + " is given a value in '" + argumentName + "' and is also named in 'free_dofs'. Give it either a value or "
                + "free it, not both.");
        }

        private static void ApplySubmodelValues(SubmodelBC boundaryCondition, object stepNumber, object u1, object u2,
            object u3, object ur1, object ur2, object ur3)
        {
            if (stepNumber != null)
            {
                EquationString stepNumberEquation = PythonValueConverter.ToEquationString(stepNumber, "step_id");

                // Evaluated against the StepNumber container and refused below 1 before anything
                // is stored, so 0 or -2 throws and 1 is accepted.
                if (GivenEquationValue.Evaluate(boundaryCondition.StepNumber, stepNumberEquation, "step_id") < 1)
                    throw new PythonAPIException("The argument 'step_id' must be at least 1.");

                PythonModelArgumentCheck.SetEquation(boundaryCondition.StepNumber, stepNumberEquation, "step_id");
            }

            // Flags are set only when given. u1, u2 and ur3 apply in any model; u3, ur1 and ur2 go
            // through ToInPlaneDegreeOfFreedom.
            if (u1 != null)
                boundaryCondition.U1 = PythonValueConverter.ToBool(u1, "u1");

            if (u2 != null)
                boundaryCondition.U2 = PythonValueConverter.ToBool(u2, "u2");

            if (u3 != null)
                boundaryCondition.U3 = ToInPlaneDegreeOfFreedom(boundaryCondition, u3, "u3");

            if (ur1 != null)
                boundaryCondition.UR1 = ToInPlaneDegreeOfFreedom(boundaryCondition, ur1, "ur1");

            if (ur2 != null)
                boundaryCondition.UR2 = ToInPlaneDegreeOfFreedom(boundaryCondition, ur2, "ur2");

            if (ur3 != null)
                boundaryCondition.UR3 = PythonValueConverter.ToBool(ur3, "ur3");
        }

        // A two dimensional model has no u3, ur1 and ur2, so True is refused for them there.
        private static bool ToInPlaneDegreeOfFreedom(SubmodelBC boundaryCondition, object value, string argumentName)
        {
            // False passes in any model and is returned as given.
            bool active = PythonValueConverter.ToBool(value, argumentName);

            if (active && boundaryCondition.TwoD)
                throw new PythonAPIException("The argument '" + argumentName
                    + "' cannot be True in a 2D model, which has no " + argumentName.ToUpperInvariant()
                    + " degree of freedom.");

            return active;
        }

        /// <summary>
        /// Shared end of every replace method. A null name keeps the clone's name; a new name is
        /// validated with oldName also passed to the service, then written to the item before the
        /// service replaces oldName with it. The result is looked up by the item's final name, so
        /// replacing 'BC-1' with name='BC-2' returns the entry 'BC-2'.
        /// </summary>
        private BoundaryConditionAPI Replace(string oldName, string name, BoundaryCondition boundaryCondition)
        {
            if (name != null)
            {
                _service.ValidateName(StepName, name, oldName);
                boundaryCondition.Name = name;
            }

            _service.Replace(StepName, oldName, boundaryCondition);
            return this[boundaryCondition.Name];
        }

        /// <summary>
        /// Region targets that every add and replace passes to ApplyRegion: picked geometry or
        /// nodes.
        /// </summary>
        private static readonly string[] NodeTargets = new[] { "nodes", "geometry" };
    }

    /// <summary>
    /// Creates the step content services together from one shared set of resolvers and gateway and
    /// exposes each through a read-only property.
    /// </summary>
    internal class StepContentServices
    {
        private readonly BoundaryConditionService _boundaryConditions;
        private readonly LoadService _loads;
        private readonly FieldOutputService _fieldOutputs;
        private readonly HistoryOutputService _historyOutputs;
        private readonly DefinedFieldService _definedFields;

        public BoundaryConditionService BoundaryConditions { get { return _boundaryConditions; } }

        public LoadService Loads { get { return _loads; } }

        public FieldOutputService FieldOutputs { get { return _fieldOutputs; } }

        public HistoryOutputService HistoryOutputs { get { return _historyOutputs; } }

        public DefinedFieldService DefinedFields { get { return _definedFields; } }

        public StepContentServices(ModelResolver modelResolver, SelectionService selectionService, StepService stepService,
            IPythonModelGateway modelGateway, PythonFileNameResolver fileNameResolver)
        {
            // Every service gets the same model resolver, selection service, step service and
            // gateway; only loads and defined fields also get the file name resolver.
            _boundaryConditions = new BoundaryConditionService(modelResolver, selectionService, stepService, modelGateway);
            _loads = new LoadService(modelResolver, selectionService, stepService, modelGateway, fileNameResolver);
            _fieldOutputs = new FieldOutputService(modelResolver, selectionService, stepService, modelGateway);
            _historyOutputs = new HistoryOutputService(modelResolver, selectionService, stepService, modelGateway);
            _definedFields = new DefinedFieldService(modelResolver, selectionService, stepService, modelGateway,
                fileNameResolver);
        }
    }

    /// <summary>
    /// Generic base for collections that belong to one step: it stores the step name once, shows it
    /// to Python as step_name and gives subclasses StepName to scope their service calls.
    /// </summary>
    public abstract class StepItemsAPI<TItem, TItemAPI> : ModelItemsAPI<TItem, TItemAPI> where TItem : NamedClass
    {
        private readonly string _stepName;

        [PythonAPI("The name of the step the collection belongs to.", Returns = "str")]
        public string step_name { get { return _stepName; } }

        protected string StepName { get { return _stepName; } }

        /// <summary>
        /// The item type name goes on to ModelItemsAPI; the step name cannot change after
        /// construction because the field is readonly.
        /// </summary>
        protected StepItemsAPI(string itemTypeName, string stepName) : base(itemTypeName)
        {
            _stepName = stepName;
        }
    }
}
