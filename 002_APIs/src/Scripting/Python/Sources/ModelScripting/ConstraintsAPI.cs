namespace APIs.Python.Model
{
 /// <summary>
 /// Constraints manager of the model.
 /// </summary>
 public class ConstraintsAPI : ModelItemsAPI<CaeModel.Constraint, ConstraintAPI>
 {
 // The command history target of a node based constraint.
 private const string NodeTarget = "nodes";

 // The command history target of a surface based constraint.
 private const string SurfaceTarget = "surfaces";

 // The service the manager works through.
 private readonly ConstraintService _service;

 internal ConstraintsAPI(ConstraintService service) : base("constraint")
 {
  _service = service;
 }

 #region Create

 /// <summary>
 /// Creates a tie constraint, the master_region selection being the master and the slave_region the slave.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="master_region">The master surface, a selection on the main object or a region.</param>
 /// <param name="slave_region">The slave surface, a selection on the main object or a region.</param>
 /// <param name="position_tolerance">The distance below which the nodes are considered tied, Default when not given. float('nan') sets it back to Default, which is how a replace clears it.</param>
 /// <param name="adjust">Adjust the slave nodes onto the master surface, None keeps the current value.</param>
 /// <param name="master_color">The color of the master surface symbols, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 /// <param name="slave_color">The color of the slave surface symbols, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 [PythonAPI("Adds a tie constraint using command history. " +
  "The selection target is surfaces for both sides. " +
  "A position_tolerance must be zero or larger; it is Default when not given, float('nan') sets it back to Default, which is how a replace clears it, and get_value reads Default as None. " +
  "master_color and slave_color color the two surfaces, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, master_region: Selection or Region, slave_region: Selection or Region, position_tolerance: float = None, adjust: bool = None, master_color: list[int] or str = None, slave_color: list[int] or str = None",
  Returns = "Constraint",
  Example = "pmx.model.constraints.add_tie('Tie-1', master, slave)")]
 public ConstraintAPI add_tie(object name, object master_region, object slave_region,
  object position_tolerance = null, object adjust = null,
  object master_color = null, object slave_color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  // The name is checked before any region is resolved, so a refused name fails before any
  // selection work.
  _service.ValidateName(constraintName);

  // Both regions start empty with UnknownType, and ApplyMaster and ApplySlave fill them from the
  // selections.
  CaeModel.Tie constraint = new CaeModel.Tie(constraintName, null,
   CaeGlobals.RegionTypeEnum.UnknownType, null, CaeGlobals.RegionTypeEnum.UnknownType,
   _service.GetIsTwoDimensional());
  _service.ApplyMaster(constraint, master_region, SurfaceTarget);
  _service.ApplySlave(constraint, slave_region, SurfaceTarget);
  ApplyTieValues(constraint, position_tolerance, adjust);
  ApplyColors(constraint, master_color, slave_color);

  // The new constraint reaches the service only here. Every refusal above throws before this line.
  _service.Add(constraint);
  // The returned wrapper is looked up by name after the add.
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a tie constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="master_region">Replaces the master surface, None keeps the current master.</param>
 /// <param name="slave_region">Replaces the slave surface, None keeps the current slave.</param>
 /// <param name="position_tolerance">Replaces the position tolerance, None keeps the current value.</param>
 /// <param name="adjust">Replaces the adjust flag, None keeps the current value.</param>
 /// <param name="master_color">Replaces the master surface symbols color, None keeps the current color.</param>
 /// <param name="slave_color">Replaces the slave surface symbols color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing tie constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_tie, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_tie(object old_name, object name = null,
  object master_region = null, object slave_region = null,
  object position_tolerance = null, object adjust = null,
  object master_color = null, object slave_color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  // The edits below go to the constraint returned here, which is handed to the service only by
  // Replace at the end.
  CaeModel.Tie constraint = _service.CloneForReplace<CaeModel.Tie>(oldName, "tie");
  // None keeps the side. On a replace, an absent region is not applied.
  if (master_region != null) _service.ApplyMaster(constraint, master_region, SurfaceTarget);
  if (slave_region != null) _service.ApplySlave(constraint, slave_region, SurfaceTarget);
  // With None for both, the tie values are left as they were. A NaN tolerance sets the tolerance
  // back to Default.
  ApplyTieValues(constraint, position_tolerance, adjust);
  ApplyColors(constraint, master_color, slave_color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a cyclic symmetry constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="master_region">The master sector face, a selection on the main object or a region.</param>
 /// <param name="slave_region">The slave sector face, a selection on the main object or a region.</param>
 /// <param name="region">The result expansion region. It is required when number_of_graph_sectors is larger than 1 and refused otherwise.</param>
 /// <param name="axis_point">The axis passing through a point, the three coordinates, None keeps the value of a replace.</param>
 /// <param name="axis_direction">The axis direction vector, the three components, None keeps the value of a replace. It must not be the zero vector.</param>
 /// <param name="number_of_sectors">The number of sectors, at least 2, None keeps the value of a replace.</param>
 /// <param name="number_of_graph_sectors">The number of sectors expanded in the results, between 1 and number_of_sectors, None keeps the value of a replace.</param>
 /// <param name="check_sector_angle">Verify the sector angle with the actual geometry or only with the number of sectors, None keeps the value of a replace.</param>
 /// <param name="position_tolerance">The distance below which the nodes are considered tied, float('nan') meaning Default.</param>
 /// <param name="adjust">Adjust the slave nodes onto the master surface, None keeps the current value.</param>
 /// <param name="master_color">The color of the master surface symbols, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 /// <param name="slave_color">The color of the slave surface symbols, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 [PythonAPI("Adds a cyclic symmetry constraint using command history. " +
  "The master and the slave region are the two sector faces and their selection target is surfaces. " +
  "The region is the result expansion region, its selection target is parts, as the dialog picks them, and it is required when number_of_graph_sectors is larger than 1 and refused otherwise. " +
  "The axis is given by a point and a non-zero direction. number_of_sectors is at least 2 and number_of_graph_sectors between 1 and number_of_sectors. " +
  "Cyclic symmetry is refused in a 2D model. " +
  "The position_tolerance is taken as add_tie takes it, float('nan') meaning Default. " +
  "master_color and slave_color color the two surfaces, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, master_region: Selection or Region, slave_region: Selection or Region, region: Selection or Region = None, axis_point: list[float] = None, axis_direction: list[float] = None, number_of_sectors: int = None, number_of_graph_sectors: int = None, check_sector_angle: bool = None, position_tolerance: float = None, adjust: bool = None, master_color: list[int] or str = None, slave_color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_cyclic_symmetry(object name, object master_region, object slave_region,
  object region = null, object axis_point = null, object axis_direction = null,
  object number_of_sectors = null, object number_of_graph_sectors = null, object check_sector_angle = null,
  object position_tolerance = null, object adjust = null,
  object master_color = null, object slave_color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);
  // This is checked after the name and before the constraint is built, so a 2D model fails without
  // resolving any region.
  EnsureThreeDimensional("Cyclic symmetry");

  CaeModel.CyclicSymmetry constraint = new CaeModel.CyclicSymmetry(constraintName, null,
   CaeGlobals.RegionTypeEnum.UnknownType, null, CaeGlobals.RegionTypeEnum.UnknownType,
   _service.GetIsTwoDimensional());
  _service.ApplyMaster(constraint, master_region, SurfaceTarget);
  _service.ApplySlave(constraint, slave_region, SurfaceTarget);
  ApplyCyclicSymmetryValues(constraint, axis_point, axis_direction,
   number_of_sectors, number_of_graph_sectors, check_sector_angle);
  ApplyExpansionRegion(constraint, region);
  ApplyTieValues(constraint, position_tolerance, adjust);
  ApplyColors(constraint, master_color, slave_color);
  // This check runs last so it sees the final counts and region together. Run before
  // ApplyExpansionRegion, it would refuse every creation with more than one graph sector.
  CheckExpansionRegion(constraint, constraintName);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a cyclic symmetry constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="master_region">Replaces the master sector face, None keeps the current one.</param>
 /// <param name="slave_region">Replaces the slave sector face, None keeps the current one.</param>
 /// <param name="region">Replaces the result expansion region, None keeps the current one.</param>
 /// <param name="axis_point">Replaces the axis point, None keeps the current value.</param>
 /// <param name="axis_direction">Replaces the axis direction, None keeps the current value.</param>
 /// <param name="number_of_sectors">Replaces the number of sectors, None keeps the current value.</param>
 /// <param name="number_of_graph_sectors">Replaces the number of expanded sectors, None keeps the current value.</param>
 /// <param name="check_sector_angle">Replaces the sector angle check, None keeps the current value.</param>
 /// <param name="position_tolerance">Replaces the position tolerance, float('nan') meaning Default.</param>
 /// <param name="adjust">Replaces the adjust flag, None keeps the current value.</param>
 /// <param name="master_color">Replaces the master surface symbols color, None keeps the current color.</param>
 /// <param name="slave_color">Replaces the slave surface symbols color, None keeps the current color.</param>
 /// <param name="clear_expansion_region">Remove the result expansion region, needed to lower number_of_graph_sectors to 1.</param>
 [PythonAPI("Replaces an existing cyclic symmetry constraint using command history. " +
  "A replace that lowers number_of_graph_sectors to 1 must also drop the result expansion region, which clear_expansion_region=True does; it cannot be combined with region. " +
  "A number_of_sectors below the kept number_of_graph_sectors is refused rather than lowering it; give both.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_cyclic_symmetry, all optional, clear_expansion_region: bool = None",
  Returns = "Constraint")]
 public ConstraintAPI replace_cyclic_symmetry(object old_name, object name = null,
  object master_region = null, object slave_region = null,
  object region = null, object axis_point = null, object axis_direction = null,
  object number_of_sectors = null, object number_of_graph_sectors = null, object check_sector_angle = null,
  object position_tolerance = null, object adjust = null,
  object master_color = null, object slave_color = null,
  object clear_expansion_region = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.CyclicSymmetry constraint = _service.CloneForReplace<CaeModel.CyclicSymmetry>(
   oldName, "cyclic_symmetry");
  // clear_expansion_region=False behaves the same as not giving it.
  bool clear = clear_expansion_region != null &&
   PythonValueConverter.ToBool(clear_expansion_region, "clear_expansion_region");
  // This is checked before anything is applied. The two arguments contradict each other, and with
  // the order below the region would simply win over the clear.
  if (clear && region != null)
  {
   throw new PythonAPIException("The arguments 'region' and 'clear_expansion_region' cannot be given together.");
  }
  if (master_region != null) _service.ApplyMaster(constraint, master_region, SurfaceTarget);
  if (slave_region != null) _service.ApplySlave(constraint, slave_region, SurfaceTarget);
  ApplyCyclicSymmetryValues(constraint, axis_point, axis_direction,
   number_of_sectors, number_of_graph_sectors, check_sector_angle);
  // The clear runs before ApplyExpansionRegion and before the final check. This is what lets a
  // replace that lowers number_of_graph_sectors to 1 pass.
  if (clear) ClearExpansionRegion(constraint);
  ApplyExpansionRegion(constraint, region);
  ApplyTieValues(constraint, position_tolerance, adjust);
  ApplyColors(constraint, master_color, slave_color);
  // The message uses oldName because the new name is given to the constraint only inside Replace.
  CheckExpansionRegion(constraint, oldName);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a joint constraint, the master_region selection being the master and the slave_region the slave.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="master_region">The master surface, a selection on the main object or a region.</param>
 /// <param name="slave_region">The slave surface, a selection on the main object or a region.</param>
 /// <param name="joint_type">The joint type, None keeps the current value.</param>
 /// <param name="center_defined_by">How the joint centre is defined, MasterSurface and Coordinates fill the centre from a script, the selection values are available only in the dialog. None keeps the value.</param>
 /// <param name="center">The centre X, Y and Z for the Coordinates definition, equations allowed, None keeps the current value.</param>
 /// <param name="axis_defined_by">How the joint axis is defined, MasterSurface takes the axis of the master surface, UserDefined uses the axis_direction. None keeps the value.</param>
 /// <param name="axis_direction">The user defined axis direction, the three components, equations allowed, None keeps the current value. A joint without an axis, a Ball or Weld joint, does not accept it.</param>
 /// <param name="formulation">How the joint is calculated, RigidBody applies two rigid bodies coupled by equations, Springs uses axial springs, None keeps the value.</param>
 /// <param name="stiffness_defined_by">How the spring stiffness is defined, None keeps the value.</param>
 /// <param name="stiffness">The spring stiffness, equations allowed, None keeps the current value. It applies only to the Springs formulation and takes effect together with stiffness_defined_by='UserDefined'.</param>
 /// <param name="master_color">The color of the master surface symbols, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 /// <param name="slave_color">The color of the slave surface symbols, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 [PythonAPI("Adds a joint constraint using command history. " +
  "The selection target is surfaces for both sides. " +
  "The joint locks the relative motion of the two surfaces about the joint centre as a Hinge, Cylindrical, Slider, Ball or Weld. " +
  "The centre and the axis direction default to the centroid and the axis of the master surface, which must then be cylindrical; a given center or axis_direction switches that value to user defined. " +
  "The formulation is RigidBody, two rigid bodies coupled by equations, or Springs, axial springs from every surface node to nodes on the joint axis tied by equations, which needs no rigid body and solves on shell elements; its stiffness comes from the model unless a stiffness is given. " +
  "stiffness and stiffness_defined_by are refused with the RigidBody formulation, axis_defined_by and axis_direction with a Ball or Weld joint, which has no axis, a zero axis_direction, and a joint in a 2D model. " +
  "A center, axis_direction or stiffness given together with a definition that does not use it - MasterSurface or FromModel - is refused. " +
  "master_color and slave_color color the two surfaces, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, master_region: Selection or Region, slave_region: Selection or Region, joint_type: str = None, center_defined_by: str = None, center: list[float] = None, axis_defined_by: str = None, axis_direction: list[float] = None, formulation: str = None, stiffness_defined_by: str = None, stiffness: float or str = None, master_color: list[int] or str = None, slave_color: list[int] or str = None",
  Returns = "Constraint",
  Example = "pmx.model.constraints.add_joint('Hinge-1', bore_a, bore_b, joint_type='Hinge')")]
 public ConstraintAPI add_joint(object name, object master_region, object slave_region,
  object joint_type = null, object center_defined_by = null, object center = null,
  object axis_defined_by = null, object axis_direction = null,
  object formulation = null, object stiffness_defined_by = null, object stiffness = null,
  object master_color = null, object slave_color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);
  // Joints are refused in a 2D model before any region is resolved.
  EnsureThreeDimensional("A joint");

  CaeModel.Joint constraint = new CaeModel.Joint(constraintName, null,
   CaeGlobals.RegionTypeEnum.UnknownType, null, CaeGlobals.RegionTypeEnum.UnknownType,
   _service.GetIsTwoDimensional());
  _service.ApplyMaster(constraint, master_region, SurfaceTarget);
  _service.ApplySlave(constraint, slave_region, SurfaceTarget);
  ApplyJointValues(constraint, joint_type, center_defined_by, center,
   axis_defined_by, axis_direction, formulation, stiffness_defined_by, stiffness);
  ApplyColors(constraint, master_color, slave_color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a joint constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="master_region">Replaces the master surface, None keeps the current master.</param>
 /// <param name="slave_region">Replaces the slave surface, None keeps the current slave.</param>
 /// <param name="joint_type">Replaces the joint type, None keeps the current value.</param>
 /// <param name="center_defined_by">Replaces how the centre is defined, None keeps the current value.</param>
 /// <param name="center">Replaces the centre coordinates, None keeps the current value.</param>
 /// <param name="axis_defined_by">Replaces how the axis is defined, None keeps the current value.</param>
 /// <param name="axis_direction">Replaces the user defined axis direction, None keeps the current value.</param>
 /// <param name="formulation">Replaces the formulation, None keeps the current value.</param>
 /// <param name="stiffness_defined_by">Replaces how the spring stiffness is defined, None keeps the current value.</param>
 /// <param name="stiffness">Replaces the spring stiffness, None keeps the current value.</param>
 /// <param name="master_color">Replaces the master surface symbols color, None keeps the current color.</param>
 /// <param name="slave_color">Replaces the slave surface symbols color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing joint constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_joint, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_joint(object old_name, object name = null,
  object master_region = null, object slave_region = null,
  object joint_type = null, object center_defined_by = null, object center = null,
  object axis_defined_by = null, object axis_direction = null,
  object formulation = null, object stiffness_defined_by = null, object stiffness = null,
  object master_color = null, object slave_color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.Joint constraint = _service.CloneForReplace<CaeModel.Joint>(oldName, "joint");
  if (master_region != null) _service.ApplyMaster(constraint, master_region, SurfaceTarget);
  if (slave_region != null) _service.ApplySlave(constraint, slave_region, SurfaceTarget);
  ApplyJointValues(constraint, joint_type, center_defined_by, center,
   axis_defined_by, axis_direction, formulation, stiffness_defined_by, stiffness);
  ApplyColors(constraint, master_color, slave_color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a rigid body constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="reference_point_name">The name of the reference point the rigid body is anchored to, or its index.</param>
 /// <param name="region">The region to rigidify, a selection picks geometry or nodes and a region uses its own target.</param>
 /// <param name="color">The constraint color, given as [R, G, B], [R, G, B, A] or a color name.</param>
 [PythonAPI("Adds a rigid body constraint using command history. " +
  "The selection target is geometry, as the dialog picks it, or nodes. " +
  "color is the constraint color, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, reference_point_name: str, region: Selection or Region, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_rigid_body(object name, object reference_point_name, object region,
  object color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);

  // The reference point, given as a name or an index, is resolved at construction, before the
  // region is applied.
  CaeModel.RigidBody constraint = new CaeModel.RigidBody(constraintName,
   _service.ResolveReferencePointName(reference_point_name), null,
   CaeGlobals.RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional());
  // The rigid body accepts nodes or geometry as targets, unlike the couplings, which take
  // surfaces.
  _service.ApplyRegion(constraint, region, RigidBodyTargets);
  ApplyColor(constraint, color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a rigid body constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="reference_point_name">The name of the new reference point, None keeps the current one.</param>
 /// <param name="region">Replaces the rigidified region, None keeps the current one.</param>
 /// <param name="color">Replaces the constraint color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing rigid body constraint using command history.",
  Arguments = "old_name: str, name: str = None, reference_point_name: str = None, region: Selection or Region = None, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI replace_rigid_body(object old_name, object name = null,
  object reference_point_name = null, object region = null, object color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.RigidBody constraint = _service.CloneForReplace<CaeModel.RigidBody>(oldName, "rigid_body");
  if (reference_point_name != null)
  {
   // The reference point is resolved again only when one is given, so None keeps the stored name.
   constraint.ReferencePointName = _service.ResolveReferencePointName(reference_point_name);
  }
  if (region != null) _service.ApplyRegion(constraint, region, RigidBodyTargets);
  ApplyColor(constraint, color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a kinematic coupling constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="reference_point_name">The name of the reference point driving the coupling, or its index.</param>
 /// <param name="region">The coupled surface, a selection on the main object or a region.</param>
 /// <param name="u1">Couple the displacement along the X coordinate axis, None keeps True.</param>
 /// <param name="u2">Couple the displacement along the Y coordinate axis, None keeps True.</param>
 /// <param name="u3">Couple the displacement along the Z coordinate axis, None keeps False. Refused in a 2D model.</param>
 /// <param name="color">The constraint color, given as [R, G, B], [R, G, B, A] or a color name.</param>
 [PythonAPI("Adds a kinematic coupling constraint using command history. " +
  "The selection target is surfaces. " +
  "At least one of u1, u2 and u3 must stay True. " +
  "In a 2D model u3=True is refused. " +
  "color is the constraint color, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, reference_point_name: str, region: Selection or Region, u1: bool = None, u2: bool = None, u3: bool = None, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_kinematic_coupling(object name, object reference_point_name, object region,
  object u1 = null, object u2 = null, object u3 = null, object color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);

  CaeModel.KinematicCoupling constraint = new CaeModel.KinematicCoupling(constraintName,
   _service.ResolveReferencePointName(reference_point_name), null,
   CaeGlobals.RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional());
  // The coupled region of a kinematic coupling is a surface.
  _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplyKinematicValues(constraint, u1, u2, u3);
  ApplyColor(constraint, color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a kinematic coupling constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="reference_point_name">The name of the new driving reference point, None keeps the current one.</param>
 /// <param name="region">Replaces the coupled surface, None keeps the current one.</param>
 /// <param name="u1">Replaces the X coordinate axis coupling, None keeps the current value.</param>
 /// <param name="u2">Replaces the Y coordinate axis coupling, None keeps the current value.</param>
 /// <param name="u3">Replaces the Z coordinate axis coupling, None keeps the current value.</param>
 /// <param name="color">Replaces the constraint color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing kinematic coupling constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_kinematic_coupling, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_kinematic_coupling(object old_name, object name = null,
  object reference_point_name = null, object region = null,
  object u1 = null, object u2 = null, object u3 = null, object color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.KinematicCoupling constraint = _service.CloneForReplace<CaeModel.KinematicCoupling>(
   oldName, "kinematic_coupling");
  if (reference_point_name != null)
  {
   constraint.ReferencePointName = _service.ResolveReferencePointName(reference_point_name);
  }
  if (region != null) _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplyKinematicValues(constraint, u1, u2, u3);
  ApplyColor(constraint, color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a distributing coupling constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="reference_point_name">The name of the reference point driving the coupling, or its index.</param>
 /// <param name="region">The coupled surface, a selection on the main object or a region.</param>
 /// <param name="u1">Couple the displacement along the X coordinate axis, None keeps True.</param>
 /// <param name="u2">Couple the displacement along the Y coordinate axis, None keeps True.</param>
 /// <param name="u3">Couple the displacement along the Z coordinate axis, None keeps True. Refused in a 2D model.</param>
 /// <param name="ur1">Couple the rotation about the X coordinate axis, None keeps True. Refused in a 2D model.</param>
 /// <param name="ur2">Couple the rotation about the Y coordinate axis, None keeps True. Refused in a 2D model.</param>
 /// <param name="ur3">Couple the rotation about the Z coordinate axis, None keeps True.</param>
 /// <param name="color">The constraint color, given as [R, G, B], [R, G, B, A] or a color name.</param>
 [PythonAPI("Adds a distributing coupling constraint using command history. " +
  "The selection target is surfaces. " +
  "At least one of u1, u2, u3, ur1, ur2 and ur3 must stay True. " +
  "In a 2D model u3, ur1 and ur2 set to True are refused. " +
  "color is the constraint color, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, reference_point_name: str, region: Selection or Region, u1: bool = None, u2: bool = None, u3: bool = None, ur1: bool = None, ur2: bool = None, ur3: bool = None, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_distributing_coupling(object name, object reference_point_name, object region,
  object u1 = null, object u2 = null, object u3 = null,
  object ur1 = null, object ur2 = null, object ur3 = null, object color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);

  CaeModel.DistributingCoupling constraint = new CaeModel.DistributingCoupling(constraintName,
   _service.ResolveReferencePointName(reference_point_name), null,
   CaeGlobals.RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional());
  // The distributing coupling also takes a surface.
  _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplyDistributingValues(constraint, u1, u2, u3, ur1, ur2, ur3);
  ApplyColor(constraint, color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a distributing coupling constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="reference_point_name">The name of the new driving reference point, None keeps the current one.</param>
 /// <param name="region">Replaces the coupled surface, None keeps the current one.</param>
 /// <param name="u1">Replaces the X coordinate axis coupling, None keeps the current value.</param>
 /// <param name="u2">Replaces the Y coordinate axis coupling, None keeps the current value.</param>
 /// <param name="u3">Replaces the Z coordinate axis coupling, None keeps the current value.</param>
 /// <param name="ur1">Replaces the X rotation coupling, None keeps the current value.</param>
 /// <param name="ur2">Replaces the Y rotation coupling, None keeps the current value.</param>
 /// <param name="ur3">Replaces the Z rotation coupling, None keeps the current value.</param>
 /// <param name="color">Replaces the constraint color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing distributing coupling constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_distributing_coupling, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_distributing_coupling(object old_name, object name = null,
  object reference_point_name = null, object region = null,
  object u1 = null, object u2 = null, object u3 = null,
  object ur1 = null, object ur2 = null, object ur3 = null, object color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.DistributingCoupling constraint = _service.CloneForReplace<CaeModel.DistributingCoupling>(
   oldName, "distributing_coupling");
  if (reference_point_name != null)
  {
   constraint.ReferencePointName = _service.ResolveReferencePointName(reference_point_name);
  }
  if (region != null) _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplyDistributingValues(constraint, u1, u2, u3, ur1, ur2, ur3);
  ApplyColor(constraint, color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a compression only constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="region">The surface the compression only behavior acts on, a selection on the main object or a region.</param>
 /// <param name="clearance">The clearance, a number or an equation, None keeps the current value.</param>
 /// <param name="spring_stiffness">The spring stiffness, equations allowed, Default when not given. float('nan') sets it back to Default, which is how a replace clears it, and get_value reads Default as None.</param>
 /// <param name="tensile_force_at_negative_infinity">The tensile force at negative infinity, equations allowed, Default when not given. float('nan') sets it back to Default, which is how a replace clears it.</param>
 /// <param name="offset">The offset, equations allowed, None keeps the current value.</param>
 /// <param name="non_linear">Use the non-linear behavior, None keeps the current value.</param>
 /// <param name="color">The constraint color, given as [R, G, B], [R, G, B, A] or a color name, None keeps the current color.</param>
 [PythonAPI("Adds a compression only constraint using command history. " +
  "The selection target is surfaces. " +
  "spring_stiffness and tensile_force_at_negative_infinity are Default when not given; float('nan') sets either back to Default, which is how a replace clears it, and get_value reads Default as None. " +
  "color is the constraint color, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, region: Selection or Region, clearance: float = None, spring_stiffness: float = None, tensile_force_at_negative_infinity: float = None, offset: float = None, non_linear: bool = None, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_compression_only(object name, object region,
  object clearance = null, object spring_stiffness = null,
  object tensile_force_at_negative_infinity = null, object offset = null,
  object non_linear = null, object color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);

  CaeModel.CompressionOnly constraint = new CaeModel.CompressionOnly(constraintName,
   null, CaeGlobals.RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional());
  _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplyCompressionOnlyValues(constraint, clearance, spring_stiffness,
   tensile_force_at_negative_infinity, offset, non_linear);
  ApplyColor(constraint, color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a compression only constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="region">Replaces the surface, None keeps the current one.</param>
 /// <param name="clearance">Replaces the clearance, None keeps the current value.</param>
 /// <param name="spring_stiffness">Replaces the spring stiffness, None keeps the current value, float('nan') sets it back to Default.</param>
 /// <param name="tensile_force_at_negative_infinity">Replaces the tensile force at negative infinity, None keeps the current value, float('nan') sets it back to Default.</param>
 /// <param name="offset">Replaces the offset, None keeps the current value.</param>
 /// <param name="non_linear">Replaces the non-linear flag, None keeps the current value.</param>
 /// <param name="color">Replaces the constraint color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing compression only constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_compression_only, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_compression_only(object old_name, object name = null,
  object region = null, object clearance = null, object spring_stiffness = null,
  object tensile_force_at_negative_infinity = null, object offset = null,
  object non_linear = null, object color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.CompressionOnly constraint = _service.CloneForReplace<CaeModel.CompressionOnly>(
   oldName, "compression_only");
  if (region != null) _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplyCompressionOnlyValues(constraint, clearance, spring_stiffness,
   tensile_force_at_negative_infinity, offset, non_linear);
  ApplyColor(constraint, color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a point spring constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="region">The nodes the point springs connect, a selection on the main object or a region.</param>
 /// <param name="k1">The spring stiffness in the X coordinate axis direction. It must be zero or larger.</param>
 /// <param name="k2">The spring stiffness in the Y coordinate axis direction. It must be zero or larger.</param>
 /// <param name="k3">The spring stiffness in the Z coordinate axis direction. It must be zero or larger and zero in a 2D model.</param>
 /// <param name="color">The constraint color, given as [R, G, B], [R, G, B, A] or a color name.</param>
 [PythonAPI("Adds a point spring constraint using command history. " +
  "The selection target is nodes. " +
  "A stiffness must be zero or larger, at least one must be larger than 0, and k3 must be zero in a 2D model. " +
  "color is the constraint color, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, region: Selection or Region, k1: float = None, k2: float = None, k3: float = None, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_point_spring(object name, object region,
  object k1 = null, object k2 = null, object k3 = null, object color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);

  CaeModel.PointSpring constraint = new CaeModel.PointSpring(constraintName, null,
   CaeGlobals.RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional(), true);
  // Point springs act on nodes, so the target here is nodes, while the surface spring uses
  // surfaces.
  _service.ApplyRegion(constraint, region, NodeTarget);
  ApplySpringValues(constraint, k1, k2, k3);
  ApplyColor(constraint, color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a point spring constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="region">Replaces the nodes, None keeps the current ones.</param>
 /// <param name="k1">Replaces the X coordinate axis stiffness, None keeps the current value.</param>
 /// <param name="k2">Replaces the Y coordinate axis stiffness, None keeps the current value.</param>
 /// <param name="k3">Replaces the Z coordinate axis stiffness, None keeps the current value.</param>
 /// <param name="color">Replaces the constraint color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing point spring constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_point_spring, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_point_spring(object old_name, object name = null,
  object region = null, object k1 = null, object k2 = null, object k3 = null,
  object color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.PointSpring constraint = _service.CloneForReplace<CaeModel.PointSpring>(oldName, "point_spring");
  if (region != null) _service.ApplyRegion(constraint, region, NodeTarget);
  ApplySpringValues(constraint, k1, k2, k3);
  ApplyColor(constraint, color);
  return Replace(oldName, newName, constraint);
 }

 /// <summary>
 /// Creates a surface spring constraint.
 /// </summary>
 /// <param name="name">The constraint name.</param>
 /// <param name="region">The surface the surface springs connect, a selection on the main object or a region.</param>
 /// <param name="k1">The stiffness per unit area in the X coordinate axis direction. It must be zero or larger.</param>
 /// <param name="k2">The stiffness per unit area in the Y coordinate axis direction. It must be zero or larger.</param>
 /// <param name="k3">The stiffness per unit area in the Z coordinate axis direction. It must be zero or larger and zero in a 2D model.</param>
 /// <param name="stiffness_per_area">The stiffnesses are given per unit area, None keeps True.</param>
 /// <param name="color">The constraint color, given as [R, G, B], [R, G, B, A] or a color name.</param>
 [PythonAPI("Adds a surface spring constraint using command history. " +
  "The selection target is surfaces. " +
  "A stiffness must be zero or larger, at least one must be larger than 0, and k3 must be zero in a 2D model. " +
  "color is the constraint color, given as [R, G, B], [R, G, B, A] or a color name.",
  Arguments = "name: str, region: Selection or Region, k1: float = None, k2: float = None, k3: float = None, stiffness_per_area: bool = None, color: list[int] or str = None",
  Returns = "Constraint")]
 public ConstraintAPI add_surface_spring(object name, object region,
  object k1 = null, object k2 = null, object k3 = null,
  object stiffness_per_area = null, object color = null)
 {
  string constraintName = PythonValueConverter.ToText(name, "name");
  _service.ValidateName(constraintName);

  CaeModel.SurfaceSpring constraint = new CaeModel.SurfaceSpring(constraintName, null,
   CaeGlobals.RegionTypeEnum.UnknownType, _service.GetIsTwoDimensional(), true);
  _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplySpringValues(constraint, k1, k2, k3);
  // Only the surface spring has the per-area flag. None keeps the value the constructor set.
  if (stiffness_per_area != null)
  {
   constraint.StiffnessPerArea = PythonValueConverter.ToBool(stiffness_per_area, "stiffness_per_area");
  }
  ApplyColor(constraint, color);

  _service.Add(constraint);
  return this[constraintName];
 }

 /// <summary>
 /// Replaces a surface spring constraint.
 /// </summary>
 /// <param name="old_name">The name of the constraint to replace.</param>
 /// <param name="name">The new constraint name, None keeps the current name.</param>
 /// <param name="region">Replaces the surface, None keeps the current one.</param>
 /// <param name="k1">Replaces the X coordinate axis stiffness per unit area, None keeps the current value.</param>
 /// <param name="k2">Replaces the Y coordinate axis stiffness per unit area, None keeps the current value.</param>
 /// <param name="k3">Replaces the Z coordinate axis stiffness per unit area, None keeps the current value.</param>
 /// <param name="stiffness_per_area">Replaces the per unit area flag, None keeps the current value.</param>
 /// <param name="color">Replaces the constraint color, None keeps the current color.</param>
 [PythonAPI("Replaces an existing surface spring constraint using command history.",
  Arguments = "old_name: str, name: str = None, and the arguments of add_surface_spring, all optional",
  Returns = "Constraint")]
 public ConstraintAPI replace_surface_spring(object old_name, object name = null,
  object region = null, object k1 = null, object k2 = null, object k3 = null,
  object stiffness_per_area = null, object color = null)
 {
  string oldName = PythonValueConverter.ToText(old_name, "old_name");
  string newName = PythonValueConverter.ToText(name, "name", true);
  CaeModel.SurfaceSpring constraint = _service.CloneForReplace<CaeModel.SurfaceSpring>(oldName, "surface_spring");
  if (region != null) _service.ApplyRegion(constraint, region, SurfaceTarget);
  ApplySpringValues(constraint, k1, k2, k3);
  if (stiffness_per_area != null)
  {
   constraint.StiffnessPerArea = PythonValueConverter.ToBool(stiffness_per_area, "stiffness_per_area");
  }
  ApplyColor(constraint, color);
  return Replace(oldName, newName, constraint);
 }

 #endregion // Create

 #region Manage

 /// <summary>
 /// Swaps the master and the slave side of the named constraints.
 /// </summary>
 /// <param name="names">The constraint names, a list of names or a single name.</param>
 [PythonAPI("Swaps the master and the slave side of the named constraints using command history.",
  Arguments = "names: list[str] or str",
  Returns = "None")]
 public void swap_master_slave(object names)
 {
  _service.SwapMasterSlave(ResolveNames(names, "names"));
 }

 /// <summary>
 /// Merges the named constraints which share a master and a slave region.
 /// </summary>
 /// <param name="names">The constraint names, a list of names or a single name.</param>
 [PythonAPI("Merges the named constraints that share a master and a slave region, using command history.",
  Arguments = "names: list[str] or str",
  Returns = "None")]
 public void merge_by_master_slave(object names)
 {
  _service.MergeByMasterSlave(ResolveNames(names, "names"));
 }

 /// <summary>
 /// Hides the symbols of the named constraints.
 /// </summary>
 /// <param name="names">The constraint names, a list of names or a single name.</param>
 [PythonAPI("Hides the symbols of the named constraints using command history.",
  Arguments = "names: list[str] or str",
  Returns = "None")]
 public void hide(object names)
 {
  _service.Hide(ResolveNames(names, "names"));
 }

 /// <summary>
 /// Shows the symbols of the named constraints.
 /// </summary>
 /// <param name="names">The constraint names, a list of names or a single name.</param>
 [PythonAPI("Shows the symbols of the named constraints using command history.",
  Arguments = "names: list[str] or str",
  Returns = "None")]
 public void show(object names)
 {
  _service.Show(ResolveNames(names, "names"));
 }

 #endregion // Manage

 #region Override

 protected override string[] GetItemNames()
 {
  return _service.GetNames();
 }

 protected override CaeModel.Constraint GetItem(string name)
 {
  return _service.GetConstraint(name);
 }

 protected override ConstraintAPI CreateItemAPI(string name)
 {
  return new ConstraintAPI(name, _service);
 }

 protected override void DuplicateItems(string[] names)
 {
  _service.Duplicate(names);
 }

 protected override void SetItemsActive(CaeModel.Constraint[] items, bool active)
 {
  _service.SetActive(items, active);
 }

 protected override void RemoveItems(string[] names)
 {
  _service.Remove(names);
 }

 protected override void RenameItem(CaeModel.Constraint item, string newName)
 {
  _service.Rename(item, newName);
 }

 /// <summary>
 /// Shows the number of constraints of the model and their names.
 /// </summary>
 public override string ToString()
 {
  // The names are read fresh on each call, so the count and names match the model at that moment.
  string[] names = GetItemNames();
  return "Constraints(count=" + names.Length.ToString() +
   ", names=" + new StringListAPI(names).ToString() + ")";
 }

 #endregion // Override

 #region Conversion

 /// <summary>
 /// Sets the optional arguments of a tie constraint given at creation or with a replace.
 /// </summary>
 /// <param name="constraint">The constraint being created or replaced.</param>
 /// <param name="positionTolerance">The distance below which the nodes are considered tied, Default when not given, a NaN sets it back to Default.</param>
 /// <param name="adjust">The adjust flag, or null to keep it.</param>
 private static void ApplyTieValues(CaeModel.Tie constraint, object positionTolerance, object adjust)
 {
  // The NaN test comes first. A NaN is a non-null number, so otherwise it would be evaluated and
  // stored as an equation. Storing NaN through SetEquationFromValue is how the value goes back to
  // Default.
  if (IsDefaultValue(positionTolerance, "position_tolerance"))
  {
   constraint.PositionTolerance.SetEquationFromValue(double.NaN, false);
  }
  else if (positionTolerance != null)
  {
   CaeGlobals.EquationString value = PythonValueConverter.ToEquationString(
    positionTolerance, "position_tolerance");
   // The value is evaluated before it is stored, so a negative one leaves the previous tolerance
   // in place. Zero is accepted.
   if (PythonModelArgumentCheck.Evaluate(constraint.PositionTolerance, value, "position_tolerance") < 0)
   {
    throw new PythonAPIException("The argument 'position_tolerance' must be zero or larger.");
   }
   PythonModelArgumentCheck.SetEquation(constraint.PositionTolerance, value, "position_tolerance");
  }
  // None keeps the flag. On creation that is the value the constructor set.
  if (adjust != null) constraint.Adjust = PythonValueConverter.ToBool(adjust, "adjust");
 }

 /// <summary>
 /// Sets the joint arguments of a joint constraint given at creation or with a replace.
 /// </summary>
 /// <param name="constraint">The constraint being created or replaced.</param>
 /// <param name="jointType">The joint type name, or null to keep it.</param>
 /// <param name="centerDefinedBy">How the centre is defined, or null to keep it.</param>
 /// <param name="center">The X, Y and Z of the centre, or null to keep it.</param>
 /// <param name="axisDefinedBy">How the axis is defined, or null to keep it.</param>
 /// <param name="axisDirection">The components of the user defined axis, or null to keep it.</param>
 /// <param name="formulation">How the joint is calculated, or null to keep it.</param>
 /// <param name="stiffnessDefinedBy">How the spring stiffness is defined, or null to keep it.</param>
 /// <param name="stiffness">The spring stiffness expression, or null to keep it.</param>
 private static void ApplyJointValues(CaeModel.Joint constraint, object jointType,
  object centerDefinedBy, object center, object axisDefinedBy, object axisDirection,
  object formulation, object stiffnessDefinedBy, object stiffness)
 {
  // The formulation is set before any stiffness argument is checked, so the Springs check below
  // sees the formulation asked for in this same call. formulation='Springs' together with a
  // stiffness therefore passes, while a replace that keeps RigidBody and gives only a stiffness is
  // refused.
  if (formulation != null)
  {
   constraint.Formulation = PythonValueConverter.ToEnum<CaeModel.JointFormulationEnum>(
    AsString(formulation, "formulation"), "formulation");
  }
  // The stiffness applies only to the Springs formulation.
  if (!constraint.HasSprings && (stiffness != null || stiffnessDefinedBy != null))
  {
   // This also happens on creation when no formulation is given and the new joint's formulation
   // has no springs. When both stiffness arguments were given, the message names 'stiffness'.
   throw new PythonAPIException("The argument '" +
    (stiffness != null ? "stiffness" : "stiffness_defined_by") +
    "' applies only to the Springs formulation, and the joint uses " + constraint.Formulation.ToString() +
    ". Give formulation='Springs' together with it.");
  }
  // The joint type is set before the axis check. A replace that switches to Ball or Weld and also
  // passes an axis is refused in the same call. Switching from those to a type with an axis lets
  // the axis arguments through.
  if (jointType != null)
  {
   constraint.JointType = PythonValueConverter.ToEnum<CaeModel.JointTypeEnum>(
    AsString(jointType, "joint_type"), "joint_type");
  }
  // A joint type without an axis refuses the axis arguments.
  if ((axisDirection != null || axisDefinedBy != null) && !constraint.HasAxis)
  {
   // Only the arguments of this call are checked. An axis direction stored under an earlier joint
   // type stays on the constraint untouched.
   throw new PythonAPIException("The argument '" + (axisDirection != null ? "axis_direction" : "axis_defined_by") +
    "' does not apply to a " + constraint.JointType.ToString() + " joint, which has no axis.");
  }
  // A given stiffness makes the stiffness user defined.
  if (stiffness != null)
  {
   // A given stiffness first forces UserDefined. An explicit stiffness_defined_by below then
   // overrides it, and the check after that refuses the pair when the override is anything but
   // UserDefined. So stiffness=5 alone passes, and stiffness=5 with
   // stiffness_defined_by='FromModel' is refused.
   PythonModelArgumentCheck.SetEquation(constraint.Stiffness, stiffness, "stiffness");
   constraint.StiffnessDefinition = CaeModel.JointStiffnessDefinitionEnum.UserDefined;
  }
  if (stiffnessDefinedBy != null)
  {
   constraint.StiffnessDefinition = PythonValueConverter.ToEnum<CaeModel.JointStiffnessDefinitionEnum>(
    AsString(stiffnessDefinedBy, "stiffness_defined_by"), "stiffness_defined_by");
  }
  if (stiffness != null && constraint.StiffnessDefinition != CaeModel.JointStiffnessDefinitionEnum.UserDefined)
  {
   throw new PythonAPIException("The argument 'stiffness' is not used when the argument " +
    "'stiffness_defined_by' is '" + constraint.StiffnessDefinition.ToString() + "'. Give " +
    "stiffness_defined_by='UserDefined' with it, or leave stiffness out.");
  }
  // A user defined stiffness must be positive.
  if (constraint.HasUserDefinedStiffness)
  {
   // The value is read back from the stored container, not from the argument. That means a replace
   // touching only other joint values still refuses a kept user defined stiffness that is zero,
   // negative, NaN or infinite. Only a finite number above 0 passes, and 0.0 itself is refused.
   double stiffnessValue = constraint.Stiffness.Value;
   if (double.IsNaN(stiffnessValue) || double.IsInfinity(stiffnessValue) || stiffnessValue <= 0.0)
   {
    throw new PythonAPIException("The argument 'stiffness' must be positive.");
   }
  }
  if (center != null)
  {
   // A given centre makes the centre defined by coordinates.
   CaeGlobals.EquationString[] centers = PythonValueConverter.ToEquationArray(center, "center", 3);
   // This follows the same pattern as the stiffness. A centre sets Coordinates, center_defined_by
   // may override it, and the check further down refuses a centre that the final definition
   // ignores.
   PythonModelArgumentCheck.SetEquations(
    new CaeGlobals.EquationContainer[] { constraint.X, constraint.Y, constraint.Z }, centers, "center");
   constraint.CenterDefinition = CaeModel.JointCenterDefinitionEnum.Coordinates;
  }
  if (centerDefinedBy != null)
  {
   constraint.CenterDefinition = PythonValueConverter.ToEnum<CaeModel.JointCenterDefinitionEnum>(
    AsString(centerDefinedBy, "center_defined_by"), "center_defined_by");
   // The selection definitions pick nodes in the dialog and cannot be set from a script.
   if (constraint.IsCenterFromSelection)
   {
    // The refused definition has already been assigned here. The throw comes before the caller
    // reaches Add or Replace, so this constraint is never passed on to the service.
    throw new PythonAPIException("The argument 'center_defined_by' accepts 'MasterSurface' or " +
     "'Coordinates'. The value '" + constraint.CenterDefinition.ToString() + "' selects the joint " +
     "centre by picking nodes in the dialog; from a script give the argument 'center' instead.");
   }
  }
  if (center != null && constraint.CenterDefinition != CaeModel.JointCenterDefinitionEnum.Coordinates)
  {
   // center_defined_by='MasterSurface' with a center is refused here. center alone, or with
   // 'Coordinates', passes.
   throw new PythonAPIException("The argument 'center' is not used when the argument " +
    "'center_defined_by' is '" + constraint.CenterDefinition.ToString() + "'. Give " +
    "center_defined_by='Coordinates' with it, or leave center out.");
  }
  if (axisDirection != null)
  {
   CaeGlobals.EquationString[] components = PythonValueConverter.ToEquationArray(axisDirection, "axis_direction", 3);
   PythonModelArgumentCheck.SetEquations(
    new CaeGlobals.EquationContainer[] { constraint.N1, constraint.N2, constraint.N3 }, components, "axis_direction");
   // A given direction makes the axis user defined. axis_defined_by below may override it, and the
   // next check refuses a direction the final definition ignores.
   constraint.AxisDefinition = CaeModel.JointDefinitionEnum.UserDefined;
  }
  if (axisDefinedBy != null)
  {
   constraint.AxisDefinition = PythonValueConverter.ToEnum<CaeModel.JointDefinitionEnum>(
    AsString(axisDefinedBy, "axis_defined_by"), "axis_defined_by");
  }
  if (axisDirection != null && constraint.AxisDefinition != CaeModel.JointDefinitionEnum.UserDefined)
  {
   throw new PythonAPIException("The argument 'axis_direction' is not used when the argument " +
    "'axis_defined_by' is '" + constraint.AxisDefinition.ToString() + "'. Give " +
    "axis_defined_by='UserDefined' with it, or leave axis_direction out.");
  }
  if (constraint.HasUserDefinedAxis)
  {
   // This runs whenever the final axis is user defined, not only when a direction was given. A
   // replace that only switches axis_defined_by to UserDefined therefore checks the direction
   // already stored.
   PythonModelArgumentCheck.CheckNonZeroDirection(constraint.GetAxisDirection(), "axis_direction");
  }
 }

 /// <summary>
 /// Reads a string argument, refusing any other type.
 /// </summary>
 /// <param name="value">The value passed from the script.</param>
 /// <param name="argumentName">The argument name used in the error message.</param>
 private static string AsString(object value, string argumentName)
 {
  // Only a real str passes and nothing is converted. A number passed for an enum argument gets
  // this message rather than one from ToEnum. Callers reach this only with non-null values.
  string text = value as string;
  if (text == null)
  {
   throw new PythonAPIException("The argument '" + argumentName + "' must be a string.");
  }
  return text;
 }

 /// <summary>
 /// Sets the cyclic symmetry arguments given at creation or with a replace.
 /// </summary>
 private static void ApplyCyclicSymmetryValues(CaeModel.CyclicSymmetry constraint,
  object axisPoint, object axisDirection, object numberOfSectors, object numberOfGraphSectors,
  object checkSectorAngle)
 {
  if (axisPoint != null)
  {
   // The point and the direction are independent, and a replace may give either one alone.
   CaeGlobals.EquationString[] point = PythonValueConverter.ToEquationArray(axisPoint, "axis_point", 3);
   PythonModelArgumentCheck.SetEquations(
    new CaeGlobals.EquationContainer[] { constraint.X, constraint.Y, constraint.Z }, point, "axis_point");
  }
  if (axisDirection != null)
  {
   CaeGlobals.EquationString[] direction = PythonValueConverter.ToEquationArray(
    axisDirection, "axis_direction", 3);
   PythonModelArgumentCheck.SetEquations(
    new CaeGlobals.EquationContainer[] { constraint.N1, constraint.N2, constraint.N3 },
    direction, "axis_direction");
   // The direction is read back from the constraint after the three equations are set, so
   // equations that evaluate to the zero vector are refused as well.
   PythonModelArgumentCheck.CheckNonZeroDirection(constraint.GetAxisDirection(), "axis_direction");
  }
  // Both counts start from the stored values, so a replace that gives only one is checked against
  // the other, kept one. For example, with 12 sectors and 4 graph sectors stored,
  // number_of_sectors=3 alone is refused because 4 > 3, and the message adds ", the value kept".
  // Giving number_of_graph_sectors=3 as well passes.
  int sectors = constraint.NumberOfSectors;
  if (numberOfSectors != null)
  {
   sectors = PythonValueConverter.ToInt(numberOfSectors, "number_of_sectors");
   // 2 is the lowest accepted count. 0, 1 and negatives are refused.
   if (sectors < 2)
   {
    throw new PythonAPIException("The argument 'number_of_sectors' must be at least 2, but it is " +
     sectors.ToString() + ".");
   }
  }
  int graphSectors = constraint.NumberOfGraphSectors;
  if (numberOfGraphSectors != null)
  {
   graphSectors = PythonValueConverter.ToInt(numberOfGraphSectors, "number_of_graph_sectors");
  }
  // This range check runs even when neither count is given. On a creation without either count,
  // the counts the constructor set are checked here.
  if (graphSectors < 1 || graphSectors > sectors)
  {
   throw new PythonAPIException("The argument 'number_of_graph_sectors' must be between 1 and " +
    "number_of_sectors, which is " + sectors.ToString() + ", but it is " + graphSectors.ToString() +
    (numberOfGraphSectors == null ? ", the value kept" : "") + ".");
  }
  // Both counts are written only after both pass, so a refused pair leaves the stored counts
  // unchanged.
  constraint.NumberOfSectors = sectors;
  constraint.NumberOfGraphSectors = graphSectors;
  if (checkSectorAngle != null)
  {
   constraint.CheckSectorAngle = PythonValueConverter.ToBool(checkSectorAngle, "check_sector_angle");
  }
 }

 /// <summary>
 /// Sets the result expansion region of a cyclic symmetry constraint.
 /// </summary>
 /// <param name="constraint">The cyclic symmetry being created or replaced.</param>
 /// <param name="region">The selection of parts or elements, or null to keep the current region.</param>
 private void ApplyExpansionRegion(CaeModel.CyclicSymmetry constraint, object region)
 {
  // None keeps the current region. Clearing is the separate ClearExpansionRegion step, because
  // None cannot mean both keep and clear.
  if (region == null) return;
  // Two target lists are passed. Parts give a region that can be regenerated, and elements give a
  // fixed element selection.
  _service.ApplyRegion(constraint, region, PartTargets, ElementRegionTargets);
 }

 /// <summary>
 /// Removes the result expansion region and its regeneration data from a cyclic symmetry constraint.
 /// </summary>
 /// <param name="constraint">The cyclic symmetry being replaced.</param>
 private static void ClearExpansionRegion(CaeModel.CyclicSymmetry constraint)
 {
  // All four fields are reset. CheckExpansionRegion would still count the region if CreationData
  // were left non-null, or if the type and name were left set.
  constraint.RegionName = string.Empty;
  constraint.RegionType = CaeGlobals.RegionTypeEnum.UnknownType;
  constraint.CreationData = null;
  constraint.CreationIds = null;
 }

 /// <summary>
 /// Verifies that the result expansion region agrees with the number of expanded sectors.
 /// </summary>
 /// <exception cref="PythonAPIException">Thrown when the expansion region disagrees with number_of_graph_sectors.</exception>
 private static void CheckExpansionRegion(CaeModel.CyclicSymmetry constraint, string name)
 {
  // A region counts as present when it has creation data, or when it has a name and a type other
  // than UnknownType and Encompassed. An Encompassed type with a name counts as no region, the
  // same as a cleared one.
  bool hasRegion = constraint.CreationData != null ||
   (constraint.RegionType != CaeGlobals.RegionTypeEnum.UnknownType &&
    constraint.RegionType != CaeGlobals.RegionTypeEnum.Encompassed &&
    !string.IsNullOrEmpty(constraint.RegionName));
  int graphSectors = constraint.NumberOfGraphSectors;
  // Only two states pass: 1 graph sector with no region, or more than 1 with a region. For
  // example, 3 graph sectors without a region is refused here, and 1 graph sector with a region is
  // refused below.
  if (graphSectors > 1 && !hasRegion)
  {
   throw new PythonAPIException("The cyclic symmetry '" + name + "' has 'number_of_graph_sectors' " +
    graphSectors.ToString() + ", which needs a result expansion region. Give it as 'region'.");
  }
  if (graphSectors <= 1 && hasRegion)
  {
   throw new PythonAPIException("The cyclic symmetry '" + name + "' has a result expansion region and " +
    "'number_of_graph_sectors' " + graphSectors.ToString() + ", but the region is only used when " +
    "'number_of_graph_sectors' is larger than 1. Give a larger 'number_of_graph_sectors', or drop the " +
    "region with 'clear_expansion_region=True' on a replace.");
  }
 }

 /// <summary>
 /// Sets the distributing coupling arguments given at creation or with a replace.
 /// </summary>
 private static void ApplyDistributingValues(CaeModel.DistributingCoupling constraint,
  object u1, object u2, object u3, object ur1, object ur2, object ur3)
 {
  if (u1 != null) constraint.U1 = PythonValueConverter.ToBool(u1, "u1");
  if (u2 != null) constraint.U2 = PythonValueConverter.ToBool(u2, "u2");
  // u3, ur1 and ur2 are the out of plane degrees of freedom and go through the 2D check. u1, u2
  // and ur3 are in plane and are taken as given.
  if (u3 != null) constraint.U3 = ToInPlaneBool(constraint, u3, "u3");
  if (ur1 != null) constraint.UR1 = ToInPlaneBool(constraint, ur1, "ur1");
  if (ur2 != null) constraint.UR2 = ToInPlaneBool(constraint, ur2, "ur2");
  if (ur3 != null) constraint.UR3 = PythonValueConverter.ToBool(ur3, "ur3");
 }

 /// <summary>
 /// Sets the kinematic coupling arguments given at creation or with a replace.
 /// </summary>
 private static void ApplyKinematicValues(CaeModel.KinematicCoupling constraint,
  object u1, object u2, object u3)
 {
  if (u1 != null) constraint.U1 = PythonValueConverter.ToBool(u1, "u1");
  if (u2 != null) constraint.U2 = PythonValueConverter.ToBool(u2, "u2");
  // Only u3 is out of plane for a kinematic coupling.
  if (u3 != null) constraint.U3 = ToInPlaneBool(constraint, u3, "u3");
 }

 /// <summary>
 /// Reads a boolean, refusing True when the model is 2D and the value names an out of plane degree of freedom.
 /// </summary>
 /// <param name="constraint">The constraint being filled, giving the 2D flag.</param>
 /// <param name="value">The boolean from the script.</param>
 /// <param name="argumentName">The argument name used in the error message.</param>
 private static bool ToInPlaneBool(CaeModel.Constraint constraint, object value, string argumentName)
 {
  bool result = PythonValueConverter.ToBool(value, argumentName);
  // False is always accepted, so in a 2D model an out of plane degree of freedom can be switched
  // off but never on. TwoD comes from the constraint, which took it from GetIsTwoDimensional at
  // construction.
  if (result && constraint.TwoD)
  {
   throw new PythonAPIException("The argument '" + argumentName +
    "' cannot be True in a 2D model, which has no such degree of freedom.");
  }
  return result;
 }

 /// <summary>
 /// Refuses a constraint type in a 2D model.
 /// </summary>
 /// <param name="itemDescription">The item name used in the error message.</param>
 /// <exception cref="PythonAPIException">Thrown when the model is a 2D model.</exception>
 private void EnsureThreeDimensional(string itemDescription)
 {
  // This asks the service rather than a constraint because it runs before the constraint is built.
  if (_service.GetIsTwoDimensional())
  {
   throw new PythonAPIException(itemDescription + " is supported only in a 3D model.");
  }
 }

 /// <summary>
 /// Sets the compression only arguments given at creation or with a replace.
 /// </summary>
 private static void ApplyCompressionOnlyValues(CaeModel.CompressionOnly constraint,
  object clearance, object springStiffness, object tensileForceAtNegativeInfinity,
  object offset, object nonLinear)
 {
  // Only spring_stiffness and tensile_force_at_negative_infinity test for a NaN reset to Default.
  // Clearance and offset are set as given.
  if (clearance != null)
  {
   PythonModelArgumentCheck.SetEquation(constraint.Clearance, clearance, "clearance");
  }
  // A NaN sets a spring stiffness or a tensile force back to Default.
  if (IsDefaultValue(springStiffness, "spring_stiffness"))
  {
   constraint.SpringStiffness.SetEquationFromValue(double.NaN, false);
  }
  else if (springStiffness != null)
  {
   PythonModelArgumentCheck.SetEquation(constraint.SpringStiffness, springStiffness, "spring_stiffness");
  }
  if (IsDefaultValue(tensileForceAtNegativeInfinity, "tensile_force_at_negative_infinity"))
  {
   constraint.TensileForceAtNegativeInfinity.SetEquationFromValue(double.NaN, false);
  }
  else if (tensileForceAtNegativeInfinity != null)
  {
   PythonModelArgumentCheck.SetEquation(constraint.TensileForceAtNegativeInfinity,
    tensileForceAtNegativeInfinity, "tensile_force_at_negative_infinity");
  }
  if (offset != null) PythonModelArgumentCheck.SetEquation(constraint.Offset, offset, "offset");
  if (nonLinear != null) constraint.NonLinear = PythonValueConverter.ToBool(nonLinear, "non_linear");
 }

 /// <summary>
 /// Reports whether an argument is a NaN number, which sets the value back to Default.
 /// </summary>
 /// <param name="value">The argument value, None when not given.</param>
 /// <param name="argumentName">The argument name used in the error message.</param>
 /// <returns>True when the value is a number that is NaN.</returns>
 private static bool IsDefaultValue(object value, string argumentName)
 {
  // A string is read as an equation and never means Default, so only a numeric NaN such as
  // float('nan') resets. None means keep, not Default.
  if (value == null || value is string) return false;
  return double.IsNaN(PythonValueConverter.ToDouble(value, argumentName, true, false));
 }

 /// <summary>
 /// Sets the point spring and surface spring stiffnesses given at creation or with a replace.
 /// </summary>
 private static void ApplySpringValues(CaeModel.SpringConstraint constraint, object k1, object k2, object k3)
 {
  // Each stiffness is checked and set on its own. If k2 is refused, k1 has already been written to
  // the constraint being built, which is then not handed on to the service.
  if (k1 != null)
  {
   PythonModelArgumentCheck.SetEquation(constraint.K1, ToSpringStiffness(constraint, constraint.K1, k1, "k1"), "k1");
  }
  if (k2 != null)
  {
   PythonModelArgumentCheck.SetEquation(constraint.K2, ToSpringStiffness(constraint, constraint.K2, k2, "k2"), "k2");
  }
  if (k3 != null)
  {
   PythonModelArgumentCheck.SetEquation(constraint.K3, ToSpringStiffness(constraint, constraint.K3, k3, "k3"), "k3");
  }
 }

 /// <summary>
 /// Reads a spring stiffness, refusing a negative one and an out of plane one in a 2D model.
 /// </summary>
 /// <param name="constraint">The constraint being filled, giving the 2D flag.</param>
 /// <param name="container">The stiffness container being filled, used for the equation resolver.</param>
 /// <param name="value">The stiffness from the script.</param>
 /// <param name="argumentName">The argument name used in the error message.</param>
 private static CaeGlobals.EquationString ToSpringStiffness(CaeModel.SpringConstraint constraint,
  CaeGlobals.EquationContainer container, object value, string argumentName)
 {
  CaeGlobals.EquationString equation = PythonValueConverter.ToEquationString(value, argumentName);
  // The stiffness is evaluated against the container it will go into, so equations resolve as they
  // will once stored. The equation text, not the evaluated number, is what is returned and stored.
  double evaluated = PythonModelArgumentCheck.Evaluate(container, equation, argumentName);
  // Zero passes; only values below zero are refused.
  if (evaluated < 0)
  {
   throw new PythonAPIException("The argument '" + argumentName + "' must be zero or larger.");
  }
  // k3 is recognised by its argument name. In a 2D model 0 is still accepted, so a replace can set
  // k3 back to zero there.
  if (evaluated != 0 && argumentName == "k3" && constraint.TwoD)
  {
   throw new PythonAPIException("The argument 'k3' must be zero in a 2D model, " +
    "which has no out of plane direction.");
  }
  return equation;
 }

 /// <summary>
 /// Sets the symbol colors given at creation or with a replace.
 /// </summary>
 private static void ApplyColors(CaeModel.Constraint constraint, object masterColor, object slaveColor)
 {
  // Each side is set independently, so a replace can recolor one side and keep the other.
  if (masterColor != null) constraint.MasterColor = PythonColorConverter.ToColor(masterColor, "master_color");
  if (slaveColor != null) constraint.SlaveColor = PythonColorConverter.ToColor(slaveColor, "slave_color");
 }

 /// <summary>
 /// Sets the constraint color given at creation or with a replace.
 /// </summary>
 private static void ApplyColor(CaeModel.Constraint constraint, object color)
 {
  // A constraint with a single region keeps its one color in MasterColor.
  if (color != null) constraint.MasterColor = PythonColorConverter.ToColor(color, "color");
 }

 /// <summary>
 /// Replaces a constraint with its replacement, optionally renaming it first.
 /// </summary>
 /// <param name="oldName">The name of the replaced constraint.</param>
 /// <param name="name">The new name, or null to keep the current one.</param>
 /// <param name="constraint">The replacement constraint.</param>
 private ConstraintAPI Replace(string oldName, string name, CaeModel.Constraint constraint)
 {
  if (name != null)
  {
   // The old name is passed as well, because a replace renames the constraint that currently holds
   // it.
   _service.ValidateName(name, oldName);
   // The new name is set on the replacement before _service.Replace, so the model receives the
   // replacement already renamed.
   constraint.Name = name;
  }
  _service.Replace(oldName, constraint);
  // The lookup uses the constraint's final name, which is the new name or the kept one.
  return this[constraint.Name];
 }

 #endregion // Conversion

 #region Class fields

 /// <summary>
 /// The command history target of a rigid body, the geometry and node sets the dialog accepts.
 /// </summary>
 private static readonly string[] RigidBodyTargets = new string[] { "nodes", "geometry" };

 /// <summary>
 /// The command history target of a regenerable expansion region, the parts the dialog accepts.
 /// </summary>
 private static readonly string[] PartTargets = new string[] { "parts" };

 /// <summary>
 /// The command history target of a result expansion region stored as a fixed element selection.
 /// </summary>
 private static readonly string[] ElementRegionTargets = new string[] { "elements" };

 #endregion // Class fields
 }
}
