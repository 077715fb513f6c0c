/*
 * Wraps model constraints for Python scripts and carries out the model changes those scripts ask
 * for. ConstraintAPI keeps only a constraint name and looks the Constraint up again through
 * ConstraintService on every read, so it always reflects the current model and throws once that
 * name is gone. Each constraint type maps to the add_* name that makes it, and a per-type table of
 * argument names drives ModelItemValueReader for get_value, get_value_names and get_equations.
 * ConstraintService looks constraints up in the model and deep-clones one for a replace_* call. It
 * also hands region arguments to the region appliers and checks names and definitions before
 * passing each change to the model gateway, which must exist for any change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CaeGlobals;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Python-facing representation of a constraint.
    /// </summary>
    public class ConstraintAPI : BaseAPI
    {
        /// <summary>
        /// The name is the only link to the model: no Constraint object is kept, and a rename or
        /// removal elsewhere makes the next read throw "does not exist".
        /// </summary>
        private readonly string _constraintName;
        private readonly ConstraintService _service;

        [PythonAPI("The constraint name.", Returns = "str")]
        public string name { get { return Resolve().Name; } }

        /// <summary>
        /// Taken from ItemTypes by the exact runtime type, so a type missing from that table makes
        /// this read throw instead of returning a name.
        /// </summary>
        [PythonAPI("The constraint type, named after the add_* method that makes it without the add_ prefix, for example " +
            "tie or point_spring.", Returns = "str")]
        public string item_type { get { return GetItemType(Resolve()); } }

        [PythonAPI("True when the constraint is written to the solver input file.", Returns = "bool")]
        public bool active { get { return Resolve().Active; } }

        [PythonAPI("True when the constraint symbols are drawn.", Returns = "bool")]
        public bool visible { get { return Resolve().Visible; } }

        /// <summary>
        /// Read straight from the constraint, so it reports the state left by the last
        /// regeneration, not a fresh check.
        /// </summary>
        [PythonAPI("True when the constraint resolved during the last regeneration: its regions and equations.", Returns = "bool")]
        public bool valid { get { return Resolve().Valid; } }

        [PythonAPI("The region type of the master side. For a rigid body and a coupling this is the reference point.", Returns = "str")]
        public string master_region_type { get { return Resolve().MasterRegionType.ToString(); } }

        [PythonAPI("The region name of the master side.", Returns = "str")]
        public string master_region_name { get { return Resolve().MasterRegionName; } }

        [PythonAPI("The region type of the slave side.", Returns = "str")]
        public string slave_region_type { get { return Resolve().SlaveRegionType.ToString(); } }

        [PythonAPI("The region name of the slave side.", Returns = "str")]
        public string slave_region_name { get { return Resolve().SlaveRegionName; } }

        /// <summary>
        /// GetColor refuses this name on single-color types and returns the constraint's
        /// MasterColor, which ToChannels turns into the channel list.
        /// </summary>
        [PythonAPI("The master surface color of a tie, a cyclic symmetry or a joint as a list [R, G, B, A] of channel values, " +
            "which the master_color argument takes back. It is refused for the other constraint types, which have one color, " +
            "read by color.", Returns = "list[int]")]
        public object master_color { get { return PythonColorConverter.ToChannels(GetColor("master_color")); } }

        [PythonAPI("The slave surface color of a tie, a cyclic symmetry or a joint as a list [R, G, B, A] of channel values, " +
            "which the slave_color argument takes back. It is refused for the other constraint types, which have one color, " +
            "read by color.", Returns = "list[int]")]
        public object slave_color { get { return PythonColorConverter.ToChannels(GetColor("slave_color")); } }

        /// <summary>
        /// Single-color types store their one color in MasterColor, which GetColor returns for the
        /// name "color".
        /// </summary>
        [PythonAPI("The color of a rigid body, a coupling, a compression only constraint or a spring as a list [R, G, B, A] " +
            "of channel values, which the color argument takes back. It is refused for a tie, a cyclic symmetry and a joint, " +
            "read by master_color and slave_color.", Returns = "list[int]")]
        public object color { get { return PythonColorConverter.ToChannels(GetColor("color")); } }

        /// <summary>
        /// Element 0 of the [type, name] pair from GetRegion; a cyclic symmetry without a region
        /// gives null here, so no enum text is produced.
        /// </summary>
        [PythonAPI("The region type of the region argument: the nodes or the surface of a rigid body, a coupling, a " +
            "compression only constraint or a spring, and the result expansion region of a cyclic symmetry, None when it has " +
            "none. It is refused for a tie and a joint, whose regions are master_region_type and slave_region_type.", Returns = "str or None")]
        public string region_type { get { return GetRegion("region_type")[0]; } }

        [PythonAPI("The region name of the region argument, None for a cyclic symmetry without a result expansion region. " +
            "It is refused for a tie and a joint, whose regions are master_region_name and slave_region_name.", Returns = "str or None")]
        public string region_name { get { return GetRegion("region_name")[1]; } }

        /// <summary>
        /// The result is boxed as object so that a non-cyclic constraint can return null, which
        /// reaches Python as None.
        /// </summary>
        [PythonAPI("The sector angle in degrees a cyclic symmetry derives from its number_of_sectors, None for the other " +
            "constraint types.", Returns = "float or None")]
        public object sector_angle_deg { get { CyclicSymmetry cyclicSymmetry = Resolve() as CyclicSymmetry; return cyclicSymmetry != null ? cyclicSymmetry.SectorAngleDeg : (object)null; } }

        internal ConstraintAPI(string constraintName, ConstraintService service)
        {
            _constraintName = constraintName;
            _service = service;
        }

        /// <summary>
        /// Keys are matched by exact Type, not by inheritance, so a subclass of a listed type is
        /// not found unless it has its own entry.
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            { typeof(Tie), "tie" },
            { typeof(CyclicSymmetry), "cyclic_symmetry" },
            { typeof(Joint), "joint" },
            { typeof(RigidBody), "rigid_body" },
            { typeof(KinematicCoupling), "kinematic_coupling" },
            { typeof(DistributingCoupling), "distributing_coupling" },
            { typeof(CompressionOnly), "compression_only" },
            { typeof(PointSpring), "point_spring" },
            { typeof(SurfaceSpring), "surface_spring" },
        };

        /// <summary>
        /// Shared with ConstraintService.CloneForReplace for its error text. It throws rather than
        /// returning null, so any caller that formats a message with it can itself fail on an
        /// unlisted type.
        /// </summary>
        internal static string GetItemType(Constraint constraint)
        {
            string itemType;
            if (ItemTypes.TryGetValue(constraint.GetType(), out itemType)) return itemType;
            throw new PythonAPIException("The constraint '" + constraint.Name + "' is a " + constraint.GetType().Name +
                ", which no add_* method of the Python API makes.");
        }

        /// <summary>
        /// Maps each argument name to the value names ModelItemValueReader reads for it. Vector
        /// arguments list three component names, such as axis_point to x, y, z, and scalar
        /// arguments are added through AddArguments. The branches test with is in this order, so a
        /// type that derives from one tested earlier takes that earlier branch. A type that matches
        /// no branch gets an empty table.
        /// </summary>
        private static Dictionary<string, string[]> GetArgumentValueNames(Constraint constraint)
        {
            Dictionary<string, string[]> argumentValueNames = new Dictionary<string, string[]>();
            CyclicSymmetry cyclicSymmetry = constraint as CyclicSymmetry;
            // A cyclic symmetry is tested first and gets its two vectors plus the scalar settings
            // it shares with a tie (position_tolerance and adjust).
            if (cyclicSymmetry != null)
            {
                argumentValueNames.Add("axis_point", new string[] { "x", "y", "z" });
                argumentValueNames.Add("axis_direction", new string[] { "n1", "n2", "n3" });
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "number_of_sectors",
                    "number_of_graph_sectors", "check_sector_angle", "position_tolerance", "adjust" });
            }
            else if (constraint is Tie)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "position_tolerance", "adjust" });
            else if (constraint is Joint)
            {
                // Joint entries depend on the joint's state, so only values that apply are
                // offered. For example, a joint whose center is defined by Coordinates, whose
                // center was not picked from a selection, and which has no axis and no springs
                // yields joint_type, center_defined_by, center and formulation.
                Joint joint = (Joint)constraint;
                argumentValueNames.Add("joint_type", new string[] { "joint_type" });
                if (!joint.IsCenterFromSelection)
                    argumentValueNames.Add("center_defined_by", new string[] { "center_definition" });
                if (joint.CenterDefinition == JointCenterDefinitionEnum.Coordinates)
                    argumentValueNames.Add("center", new string[] { "x", "y", "z" });
                if (joint.HasAxis)
                    argumentValueNames.Add("axis_defined_by", new string[] { "axis_definition" });
                if (joint.HasUserDefinedAxis)
                    argumentValueNames.Add("axis_direction", new string[] { "n1", "n2", "n3" });
                argumentValueNames.Add("formulation", new string[] { "formulation" });
                if (joint.HasSprings)
                    argumentValueNames.Add("stiffness_defined_by", new string[] { "stiffness_definition" });
                if (joint.HasUserDefinedStiffness)
                    argumentValueNames.Add("stiffness", new string[] { "stiffness" });
            }
            else if (constraint is RigidBody)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "reference_point_name" });
            else if (constraint is KinematicCoupling)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "reference_point_name",
                    "u1", "u2", "u3" });
            else if (constraint is DistributingCoupling)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "reference_point_name",
                    "u1", "u2", "u3", "ur1", "ur2", "ur3" });
            else if (constraint is CompressionOnly)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "clearance", "spring_stiffness",
                    "tensile_force_at_negative_infinity", "offset", "non_linear" });
            else if (constraint is SurfaceSpring)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "k1", "k2", "k3",
                    "stiffness_per_area" });
            else if (constraint is PointSpring)
                ModelItemValueReader.AddArguments(argumentValueNames, new string[] { "k1", "k2", "k3" });
            // An empty dictionary here makes get_value_names return an empty list and get_value
            // find no names.
            return argumentValueNames;
        }

        [PythonAPI("Returns the names of the values that are specific to this constraint type: the names of the replace_* " +
            "arguments that set them, and nothing else, so the values go back into the replace_* method of the constraint.", Returns = "StringList")]
        public StringListAPI get_value_names()
        {
            Constraint constraint = Resolve();
            // The list comes from the keys of the values GetValues actually returns, not from the
            // argument table, so it always matches what get_value can answer.
            return new StringListAPI(ModelItemValueReader.GetValues(constraint, GetArgumentValueNames(constraint)).Keys);
        }

        [PythonAPI("Returns a value that is specific to this constraint type by the name of the add_* argument that sets it, " +
            "for example k1 or number_of_sectors; a vector argument such as axis_point returns its components as a list. A " +
            "value the dialog shows as Default, such as an unset position_tolerance or spring_stiffness, reads back as None; " +
            "the argument takes float('nan') to set it back to Default. A joint reads back center only when center_defined_by is " +
            "Coordinates, axis_defined_by only on a joint with an axis, and axis_direction only when it is UserDefined there, " +
            "stiffness_defined_by only with the Springs formulation and stiffness only when it is UserDefined, and no " +
            "center_defined_by for a centre picked in the dialog. Use get_value_names to list them.", Arguments = "name: str", Returns = "float, int, bool, str or list[float]")]
        public object get_value(object name)
        {
            string valueName = PythonValueConverter.ToText(name, "name", false);
            Constraint constraint = Resolve();
            // The table is rebuilt from the current constraint on each call, so a joint whose
            // definitions changed offers a different set of names on the next call.
            Dictionary<string, object> values = ModelItemValueReader.GetValues(constraint, GetArgumentValueNames(constraint));
            // The type label, such as "tie constraint", is passed for use in the reader's messages
            // about unknown names.
            return ModelItemValueReader.GetValue(values, valueName, GetItemType(constraint) + " constraint");
        }

        [PythonAPI("Returns the expressions the constraint was entered with, without evaluating them, under the names get_value " +
            "uses. Only a value entered as an expression is returned, with its leading equals sign; a value entered as a plain " +
            "number is left out, and get_value returns it as a number. A vector argument such as axis_point with an expression " +
            "in any component is returned as a list, its plain components as numbers.", Returns = "dict[str, str or list]")]
        public Dictionary<string, object> get_equations()
        {
            Constraint constraint = Resolve();
            return ModelItemValueReader.GetEquations(constraint, GetArgumentValueNames(constraint));
        }

        /// <summary>
        /// Resolves the constraint, so even printing the wrapper throws once the constraint no
        /// longer exists.
        /// </summary>
        public override string ToString()
        {
            Constraint constraint = Resolve();
            return "Constraint(name=" + StringListAPI.ToDisplayString(constraint.Name) +
                ", type=" + GetItemType(constraint) + ")";
        }

        private Constraint Resolve()
        {
            return _service.ResolveConstraint(_constraintName);
        }

        private Color GetColor(string argumentName)
        {
            Constraint constraint = Resolve();
            // A tie, a cyclic symmetry and a joint keep separate master and slave colors; every
            // other type has one color.
            bool usesTwoColors = constraint is Tie || constraint is CyclicSymmetry || constraint is Joint;
            // The request is refused when the constraint kind and the requested name disagree. A
            // tie asking for color gives true == true and throws. A rigid body asking for
            // master_color gives false == false and throws. A rigid body asking for color gives
            // false == true, so the call passes.
            if (usesTwoColors == (argumentName == "color"))
                throw new PythonAPIException("The " + GetItemType(constraint) + " constraint '" + constraint.Name + "' has " +
                    (usesTwoColors ? "master_color and slave_color" : "color") + ", not " + argumentName + ".");
            // Anything except slave_color, including color on single-color types, reads
            // MasterColor.
            return argumentName == "slave_color" ? constraint.SlaveColor : constraint.MasterColor;
        }

        /// <summary>
        /// Returns [region type text, region name] for types that have one region argument. That
        /// region sits on a different side depending on the type. Tie and joint have no single
        /// region and fall through to the exception.
        /// </summary>
        private string[] GetRegion(string propertyName)
        {
            Constraint constraint = Resolve();
            CyclicSymmetry cyclicSymmetry = constraint as CyclicSymmetry;
            // A cyclic symmetry counts as having no result expansion region only when its name is
            // empty and no creation data is present; then both elements are null.
            if (cyclicSymmetry != null)
                return string.IsNullOrEmpty(cyclicSymmetry.RegionName) && cyclicSymmetry.CreationData == null ?
                    new string[] { null, null } : new string[] { cyclicSymmetry.RegionType.ToString(), cyclicSymmetry.RegionName };
            // Compression only constraints and springs keep their region on the master side.
            if (constraint is CompressionOnly || constraint is SpringConstraint)
                return new string[] { constraint.MasterRegionType.ToString(), constraint.MasterRegionName };
            // Rigid bodies and couplings keep their region on the slave side, because their master
            // side is the reference point.
            if (constraint is RigidBody || constraint is Coupling)
                return new string[] { constraint.SlaveRegionType.ToString(), constraint.SlaveRegionName };
            throw new PythonAPIException("The " + GetItemType(constraint) + " constraint '" + constraint.Name +
                "' has master_region and slave_region, not a region, so " + propertyName + " is read as master_" +
                propertyName + " and slave_" + propertyName + ".");
        }
    }

    /// <summary>
    /// Holds the model lookup, the selection service for region arguments and the gateway that
    /// applies changes. The gateway may be null, and then only lookups work.
    /// </summary>
    internal class ConstraintService
    {
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        private readonly IPythonModelGateway _modelGateway;

        public ConstraintService(ModelResolver modelResolver, SelectionService selectionService, IPythonModelGateway modelGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _modelGateway = modelGateway;
        }

        public string[] GetNames()
        {
            // Copies the keys into an array, so later changes to the model's constraint collection
            // do not affect a list already returned.
            return System.Linq.Enumerable.ToArray(_modelResolver.GetModel().Constraints.Keys);
        }

        public Constraint GetConstraint(string name)
        {
            // A null name returns null before the dictionary lookup, which would otherwise throw
            // on a null key.
            if (name == null) return null;
            Constraint constraint;
            return _modelResolver.GetModel().Constraints.TryGetValue(name, out constraint) ? constraint : null;
        }

        public Constraint ResolveConstraint(string name)
        {
            // Turns a missing constraint into the Python-facing "does not exist" error; the
            // ConstraintAPI properties and Replace all rely on this.
            Constraint constraint = GetConstraint(name);
            if (constraint == null) throw new PythonAPIException("The constraint '" + name + "' does not exist.");
            return constraint;
        }

        /// <summary>
        /// Starts every replace_* call. The existing constraint must have exactly TConstraint as
        /// its type, so a replace can never change the constraint kind. The deep clone lets the
        /// caller edit arguments without touching the stored constraint until Replace hands the
        /// clone to the gateway.
        /// </summary>
        public TConstraint CloneForReplace<TConstraint>(string name, string itemType) where TConstraint : Constraint
        {
            Constraint existing = ResolveConstraint(name);
            if (existing.GetType() != typeof(TConstraint))
                throw new PythonAPIException("The constraint '" + name + "' is made by add_" + ConstraintAPI.GetItemType(existing) +
                    ", so replace_" + itemType + " cannot replace it. Remove it and add the new type instead.");
            TConstraint clone = ((TConstraint)existing).DeepClone();
            // On the clone, each side that carries creation data gets its region type set to
            // Selection.
            if (clone.MasterCreationData != null) clone.MasterRegionType = RegionTypeEnum.Selection;
            if (clone.SlaveCreationData != null) clone.SlaveRegionType = RegionTypeEnum.Selection;
            IMultiRegion multiRegion = clone as IMultiRegion;
            if (multiRegion != null && multiRegion.CreationData != null) multiRegion.RegionType = RegionTypeEnum.Selection;
            return clone;
        }

        public bool GetIsTwoDimensional()
        {
            ModelSpaceEnum modelSpace = _modelResolver.GetModel().Properties.ModelSpace;
            // Every model space except ThreeD and Undefined counts as two-dimensional.
            return modelSpace != ModelSpaceEnum.ThreeD && modelSpace != ModelSpaceEnum.Undefined;
        }

        public string ResolveReferencePointName(object referencePointName)
        {
            // Only an actual string is accepted; None or a number is rejected with an argument
            // error instead of being converted.
            string name = referencePointName as string;
            if (name == null) throw new PythonAPIException("The argument 'reference_point_name' must be a string.");
            CaeMesh.FeReferencePoint referencePoint;
            CaeMesh.FeMesh feMesh = _modelResolver.GetModel().Mesh;
            // A model without a mesh is treated the same as a missing reference point.
            if (feMesh == null || !feMesh.ReferencePoints.TryGetValue(name, out referencePoint))
                throw new PythonAPIException("The reference point '" + name + "' does not exist.");
            // Returns the name stored on the reference point that was found, not the argument
            // text.
            return referencePoint.Name;
        }

        /// <summary>
        /// These overloads differ only in how targets are given: one target, several, or separate
        /// lists for selections and for named regions. The shown overloads all pass the fixed
        /// argument name that matches their own region argument.
        /// </summary>
        public void ApplyRegion(IMultiRegion constraint, object region, string target)
        {
            RegionApplier.Apply(constraint, region, "region", target, _selectionService, _modelResolver);
        }

        public void ApplyRegion(IMultiRegion constraint, object region, string[] targets)
        {
            RegionApplier.Apply(constraint, region, "region", targets, _selectionService, _modelResolver);
        }

        public void ApplyRegion(IMultiRegion constraint, object region, string[] selectionTargets, string[] namedRegionTargets)
        {
            RegionApplier.Apply(constraint, region, "region", selectionTargets, namedRegionTargets, _selectionService, _modelResolver);
        }

        public void ApplyMaster(IMasterSlaveMultiRegion constraint, object region, string target)
        {
            MasterSlaveRegionApplier.ApplyMaster(constraint, region, "master_region", target, _selectionService, _modelResolver);
        }

        public void ApplySlave(IMasterSlaveMultiRegion constraint, object region, string target)
        {
            MasterSlaveRegionApplier.ApplySlave(constraint, region, "slave_region", target, _selectionService, _modelResolver);
        }

        /// <summary>
        /// Definition checks run before the gateway check, so an incomplete spring or coupling is
        /// reported even where model changes are unavailable.
        /// </summary>
        public void Add(Constraint constraint)
        {
            EnsureDefined(constraint);
            EnsureCommandsAvailable();
            _modelGateway.AddConstraint(constraint);
        }

        /// <summary>
        /// The old constraint must exist, and its stored name is what the gateway replaces.
        /// ValidateName lets the new name equal that name, so replacing Tie-1 under the name Tie-1
        /// passes, but a new name matching a different constraint throws.
        /// </summary>
        public void Replace(string oldName, Constraint constraint)
        {
            string name = ResolveConstraint(oldName).Name;
            ValidateName(constraint.Name, name);
            EnsureDefined(constraint);
            EnsureCommandsAvailable();
            _modelGateway.ReplaceConstraint(name, constraint);
        }

        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.DuplicateConstraints(names);
        }

        public void SwapMasterSlave(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.SwapMasterSlaveConstraints(names);
        }

        public void MergeByMasterSlave(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.MergeByMasterSlaveConstraints(names);
        }

        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.RemoveConstraints(names);
        }

        public void Hide(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.HideConstraints(names);
        }

        public void Show(string[] names)
        {
            EnsureCommandsAvailable();
            _modelGateway.ShowConstraints(names);
        }

        public void SetActive(NamedClass[] items, bool active)
        {
            EnsureCommandsAvailable();
            // The third argument is an array of nulls with one entry per item.
            _modelGateway.ActivateDeactivateItems(items, active, new string[items.Length]);
        }

        public void Rename(NamedClass item, string newName)
        {
            // The item's current name is allowed, so renaming to the same name, or to a name the
            // comparer treats as the same, does not fail the duplicate check.
            ValidateName(newName, item.Name);
            EnsureCommandsAvailable();
            _modelGateway.RenameModelItem(item, newName, null);
        }

        /// <summary>
        /// The format is checked first. Then the new name is compared with every existing
        /// constraint name using PythonNameComparer.AreSame, not plain string equality. The early
        /// return is needed because the existing names include allowedExistingName itself, which
        /// would otherwise count as a duplicate.
        /// </summary>
        public void ValidateName(string name, string allowedExistingName = null)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName);
            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName)) return;
            foreach (string existing in GetNames())
                if (PythonNameComparer.AreSame(name, existing))
                    throw new PythonAPIException("The constraint '" + name + "' already exists.");
        }

        /// <summary>
        /// Rejects constraints that cannot be written because nothing would act. A spring needs at
        /// least one stiffness from GetSpringStiffnessValues. A kinematic coupling needs one of U1
        /// to U3. A distributing coupling needs one of its six degrees of freedom. All other types
        /// pass without checks.
        /// </summary>
        private static void EnsureDefined(Constraint constraint)
        {
            SpringConstraint spring = constraint as SpringConstraint;
            if (spring != null && spring.GetSpringStiffnessValues().Length == 0)
                throw new PythonAPIException("At least one stiffness must be larger than 0. Give a nonzero 'k1', 'k2' or 'k3'.");
            KinematicCoupling kinematicCoupling = constraint as KinematicCoupling;
            if (kinematicCoupling != null && !kinematicCoupling.U1 && !kinematicCoupling.U2 && !kinematicCoupling.U3)
                throw new PythonAPIException("At least one kinematic coupling degree of freedom must be coupled. Give True to 'u1', 'u2' or 'u3'.");
            DistributingCoupling distributingCoupling = constraint as DistributingCoupling;
            if (distributingCoupling != null && !distributingCoupling.U1 && !distributingCoupling.U2 && !distributingCoupling.U3 &&
                !distributingCoupling.UR1 && !distributingCoupling.UR2 && !distributingCoupling.UR3)
                throw new PythonAPIException("At least one distributing coupling degree of freedom must be distributed. " +
                    "Give True to 'u1', 'u2', 'u3', 'ur1', 'ur2' or 'ur3'.");
        }

        /// <summary>
        /// A null gateway marks a read-only context. Every change method calls this before reaching
        /// the gateway, while lookups and reads still work.
        /// </summary>
        private void EnsureCommandsAvailable()
        {
            if (_modelGateway == null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }
    }
}
