/*
 * Provides the lookup tables and argument helpers used by the Python scripting API. Enum arguments
 * resolve through GetKey, which tries a three-part, then a two-part, then a bare argument key
 * against a lazily built type table, and the resolved key then selects a narrowed value list or
 * the full enum names. Case-insensitive arguments bypass that chain through their own three-part
 * table. The remaining helpers turn Python colors, names, file names and equation arguments into
 * checked engine values, and every refusal is raised as PythonAPIException carrying the argument
 * name.
 */
using System;
using System.Collections.Generic;
using CaeGlobals;

namespace APIs.Python
{
    /// <summary>
    /// Vocabulary of the scripting API enums: the enum type of each argument, the values it allows and the
    /// lower-case names of case-insensitive arguments.
    /// </summary>
    public static class PythonEnumVocabulary
    {
        /// <summary>
        /// Maps a key of the form "argument", "member.argument" or "DeclaringType.member.argument"
        /// to the enum type of that argument; it is built on the first GetTypes call and reused
        /// afterwards.
        /// </summary>
        static Dictionary<string, Type> _types;
        /// <summary>
        /// Holds the subsets of enum names for keys where not every name of the enum is accepted;
        /// the keys use the same formats as the type table.
        /// </summary>
        static Dictionary<string, string[]> _allowedValues;
        /// <summary>
        /// Holds the name lists of case-insensitive arguments, keyed only by full
        /// "DeclaringType.member.argument" keys.
        /// </summary>
        static Dictionary<string, string[]> _lowerCaseNames;

        /// <summary>
        /// Returns the lower-case list when the full key has one, otherwise the narrowed list of
        /// the resolved key, otherwise all names of its enum; it returns null when no key resolves.
        /// Example: (null, "add_from_region", "created_from") skips the lower-case step, resolves
        /// "add_from_region.created_from" and returns CenterOfGravity and BoundingBoxCenter.
        /// </summary>
        public static string[] GetValues(string declaringTypeName, string memberName, string argumentName)
        {
            // A case-insensitive argument is stored as a lower-case string, so its names take precedence
            // over the enum type of the argument.
            string[] lowerCaseValues;
            // Only the exact three-part key is tried here, with no fallback to shorter keys.
            if (declaringTypeName != null && memberName != null &&
                GetLowerCaseNames().TryGetValue(declaringTypeName + "." + memberName + "." + argumentName,
                                                out lowerCaseValues))
                return lowerCaseValues;
            // A lower-case key need not exist in the type table: "CreateAPI.selection_by_ids.view"
            // is answered above, although GetKey finds no "view" entry and would return null.
            string key = GetKey(declaringTypeName, memberName, argumentName);
            if (key == null)
                return null;
            string[] values;
            // A two-part or bare key applies to every member without a more specific entry;
            // "model_space", for example, narrows that argument on any method that lacks its own
            // key.
            if (GetAllowedValues().TryGetValue(key, out values))
                return values;
            // The indexer cannot miss here, because GetKey only returns keys contained in the type
            // table.
            return Enum.GetNames(GetTypes()[key]);
        }

        /// <summary>
        /// Returns only a narrowed list, or null when the argument resolves to no key or its enum
        /// is not narrowed, so callers can tell a restricted subset from the full enum; lower-case
        /// names are not consulted.
        /// </summary>
        public static string[] GetNarrowedValues(string declaringTypeName, string memberName, string argumentName)
        {
            string key = GetKey(declaringTypeName, memberName, argumentName);
            if (key == null)
                return null;
            string[] values;
            if (!GetAllowedValues().TryGetValue(key, out values))
                return null;
            return values;
        }

        /// <summary>
        /// Returns the enum type of the resolved key or null; case-insensitive arguments that exist
        /// only in the lower-case table therefore give null.
        /// </summary>
        public static Type GetType(string declaringTypeName, string memberName, string argumentName)
        {
            string key = GetKey(declaringTypeName, memberName, argumentName);
            if (key == null)
                return null;
            return GetTypes()[key];
        }

        /// <summary>
        /// Tries "DeclaringType.member.argument", then "member.argument", then "argument", and
        /// returns the first one in the type table. Example: ("ContactPairsAPI", "add", "method")
        /// matches the full key, while ("OtherAPI", "add", "method") finds neither "add.method" nor
        /// "method" and returns null.
        /// </summary>
        static string GetKey(string declaringTypeName, string memberName, string argumentName)
        {
            // Without an argument name, no key resolves and every public lookup returns null.
            if (string.IsNullOrEmpty(argumentName))
                return null;
            var types = GetTypes();
            string key;
            // The most specific key needs both the declaring type and the member.
            if (declaringTypeName != null && memberName != null)
            {
                key = declaringTypeName + "." + memberName + "." + argumentName;
                if (types.ContainsKey(key))
                    return key;
            }
            if (memberName != null)
            {
                key = memberName + "." + argumentName;
                if (types.ContainsKey(key))
                    return key;
            }
            // The bare argument name is the fallback shared by every method that uses that
            // argument name.
            if (types.ContainsKey(argumentName))
                return argumentName;
            return null;
        }

        /// <summary>
        /// Builds on the first call the restricted name lists; Names keeps only the listed values,
        /// while NamesExcept keeps all others.
        /// </summary>
        public static Dictionary<string, string[]> GetAllowedValues()
        {
            if (_allowedValues != null)
                return _allowedValues;
            // These lists are shared by the add and replace variants of the same argument, so both
            // accept the same names.
            string[] regionCreatedFrom = Names(CaeMesh.FeReferencePointCreatedFrom.OnPoint,
                                               CaeMesh.FeReferencePointCreatedFrom.BetweenTwoPoints,
                                               CaeMesh.FeReferencePointCreatedFrom.CircleCenter);
            string[] resultsRegionCreatedFrom = Names(CaeMesh.FeReferencePointCreatedFrom.CenterOfGravity,
                                                      CaeMesh.FeReferencePointCreatedFrom.BoundingBoxCenter);
            string[] csPointCreatedFrom = Names(CaeMesh.CsPointCreatedFromEnum.Global,
                                                CaeMesh.CsPointCreatedFromEnum.Selection,
                                                CaeMesh.CsPointCreatedFromEnum.Coordinates);
            var values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // Dropping only Undefined leaves every other model space name allowed.
            values.Add("model_space", NamesExcept(CaeModel.ModelSpaceEnum.Undefined));
            values.Add("unit_system", NamesExcept(CaeGlobals.UnitSystemType.Undefined));
            values.Add("add_from_selection.created_from", regionCreatedFrom);
            values.Add("replace_from_selection.created_from", regionCreatedFrom);
            values.Add("add_from_region.created_from", resultsRegionCreatedFrom);
            values.Add("replace_from_region.created_from", resultsRegionCreatedFrom);
            string[] resultsRegionType = Names(CaeGlobals.RegionTypeEnum.NodeSetName, CaeGlobals.RegionTypeEnum.SurfaceName);
            values.Add("add_from_region.region_type", resultsRegionType);
            values.Add("replace_from_region.region_type", resultsRegionType);
            // The region types follow the order of RegionAPI.NamedRegionTypes, each converted with
            // ToString.
            var regionTypes = new string[RegionAPI.NamedRegionTypes.Length];
            for (int i = 0; i < regionTypes.Length; i++)
                regionTypes[i] = RegionAPI.NamedRegionTypes[i].ToString();
            // This is a three-part key, so the narrowing applies only to that one member, while
            // other region_type arguments resolve to the broader entries.
            values.Add("CreateAPI.region.region_type", regionTypes);
            values.Add("select_by", NamesExcept(CaeGlobals.vtkSelectBy.Pick,
                                                CaeGlobals.vtkSelectBy.BoundingBoxList,
                                                CaeGlobals.vtkSelectBy.SurroundingBox,
                                                CaeGlobals.vtkSelectBy.CrossingPlane));
            values.Add("operation", NamesExcept(CaeGlobals.vtkSelectOperation.Extend));
            values.Add("center_defined_by", Names(CaeModel.JointCenterDefinitionEnum.PointToPoint,
                                                   CaeModel.JointCenterDefinitionEnum.Offset));
            // Adds six keys, such as "add_from_selections.origin_created_from", which match the
            // two-part keys of the type table.
            foreach (string geometryPointArgument in new string[] { "origin", "point_on_x", "point_in_xy" })
            {
                values.Add("add_from_selections." + geometryPointArgument + "_created_from", csPointCreatedFrom);
                values.Add("replace_from_selections." + geometryPointArgument + "_created_from", csPointCreatedFrom);
            }
            values.Add("group_by", NamesExcept(CaeMesh.GroupContactPairsByEnum.SurfaceAngle));
            // Only this add member is narrowed; the ContactPairsAPI method keys still resolve to
            // the full enum.
            values.Add("ContactSearchResultAPI.add.method", Names(CaeModel.ContactPairMethod.NodeToSurface,
                                                                  CaeModel.ContactPairMethod.SurfaceToSurface));
            // The field is set only after every Add has succeeded, so a duplicate key throws
            // before anything is cached.
            _allowedValues = values;
            return _allowedValues;
        }

        /// <summary>
        /// Builds on the first call the case-insensitive argument lists, all under three-part keys
        /// and all taken from SelectionService.
        /// </summary>
        public static Dictionary<string, string[]> GetLowerCaseNames()
        {
            if (_lowerCaseNames != null)
                return _lowerCaseNames;
            var values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string method in new string[]
                {
                    "selection_by_ids",
                    "selection_by_pick",
                    "selection_by_area",
                    "selection_by_box",
                    "selection_all"
                })
            {
                values.Add("CreateAPI." + method + ".view", SelectionService.ViewNames);
                // selection_all takes AllTargetNames and the other four selection methods take
                // TargetNames; the loop adds ten keys.
                values.Add("CreateAPI." + method + ".target", method == "selection_all"
                                                                  ? SelectionService.AllTargetNames
                                                                  : SelectionService.TargetNames);
            }
            values.Add("CreateAPI.selection_by_ids.source", SelectionService.SourceNames);
            values.Add("SelectionAPI.add_by_ids.source", SelectionService.SourceNames);
            values.Add("ViewAPI.current.current", SelectionService.ViewNames);
            // All eight TreeAPI methods share the same view names.
            foreach (string method in new string[]
                { "get_item_types", "add_group", "rename_group", "remove_groups", "move_items",
                  "move_group", "get_layout", "set_layout" })
                values.Add("TreeAPI." + method + ".view", SelectionService.ViewNames);
            _lowerCaseNames = values;
            return _lowerCaseNames;
        }

        /// <summary>
        /// Needs at least one value, since the enum type is read from the first one. It returns
        /// every name of that enum except the string forms of the given values, in GetNames order;
        /// for example, ModelSpaceEnum.Undefined yields all model space names but "Undefined".
        /// </summary>
        static string[] NamesExcept(params Enum[] excludedValues)
        {
            var excluded = new HashSet<string>();
            foreach (Enum value in excludedValues)
                excluded.Add(value.ToString());
            var names = new List<string>();
            foreach (string name in Enum.GetNames(excludedValues[0].GetType()))
            {
                if (!excluded.Contains(name))
                    names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Returns the names in argument order, not in enum declaration order.
        /// </summary>
        static string[] Names(params Enum[] values)
        {
            var names = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                names[i] = values[i].ToString();
            return names;
        }

        /// <summary>
        /// Builds on the first call the enum type of each argument key; the ordinal comparer makes
        /// the keys case-sensitive.
        /// </summary>
        public static Dictionary<string, Type> GetTypes()
        {
            if (_types != null)
                return _types;
            _types = new Dictionary<string, Type>(StringComparer.Ordinal)
            {
                { "model_space", typeof(CaeModel.ModelSpaceEnum) },
                { "model_type", typeof(CaeModel.ModelType) },
                { "unit_system", typeof(CaeGlobals.UnitSystemType) },
                { "slip_wear_results", typeof(CaeResults.SlipWearResultsEnum) },
                { "export_geometry.format", typeof(FileInOut.Output.GeometryExportFormatEnum) },
                { "export_mesh.format", typeof(FileInOut.Output.MeshExportFormatEnum) },
                { "export_model.format", typeof(FileInOut.Output.ModelExportFormatEnum) },
                { "export_results.format", typeof(FileInOut.Output.ResultsExportFormatEnum) },
                { "region_type", typeof(CaeGlobals.RegionTypeEnum) },
                { "CreateAPI.region.region_type", typeof(CaeGlobals.RegionTypeEnum) },
                { "add_from_region.region_type", typeof(CaeGlobals.RegionTypeEnum) },
                { "replace_from_region.region_type", typeof(CaeGlobals.RegionTypeEnum) },
                { "select_by", typeof(CaeGlobals.vtkSelectBy) },
                { "operation", typeof(CaeGlobals.vtkSelectOperation) },
                { "geometry_select_mode", typeof(CaeGlobals.GeometrySelectModeEnum) },
                { "created_from", typeof(CaeMesh.FeReferencePointCreatedFrom) },
                { "add_from_selection.created_from", typeof(CaeMesh.FeReferencePointCreatedFrom) },
                { "replace_from_selection.created_from", typeof(CaeMesh.FeReferencePointCreatedFrom) },
                { "add_from_region.created_from", typeof(CaeMesh.FeReferencePointCreatedFrom) },
                { "replace_from_region.created_from", typeof(CaeMesh.FeReferencePointCreatedFrom) },
                { "SurfaceAPI.created_from.created_from", typeof(CaeMesh.FeSurfaceCreatedFrom) },
                { "coordinate_system_type", typeof(CaeMesh.CoordinateSystemTypeEnum) },
                { "add_from_selections.origin_created_from", typeof(CaeMesh.CsPointCreatedFromEnum) },
                { "replace_from_selections.origin_created_from", typeof(CaeMesh.CsPointCreatedFromEnum) },
                { "add_from_selections.point_on_x_created_from", typeof(CaeMesh.CsPointCreatedFromEnum) },
                { "replace_from_selections.point_on_x_created_from", typeof(CaeMesh.CsPointCreatedFromEnum) },
                { "add_from_selections.point_in_xy_created_from", typeof(CaeMesh.CsPointCreatedFromEnum) },
                { "replace_from_selections.point_in_xy_created_from", typeof(CaeMesh.CsPointCreatedFromEnum) },
                { "limit_to", typeof(SelectionLimitToEnum) },
                { "surface_type", typeof(CaeMesh.FeSurfaceType) },
                { "hardening", typeof(CaeModel.PlasticHardening) },
                { "reference_axis", typeof(CaeMesh.MaterialOrientationAxisEnum) },
                { "criterion", typeof(CaeResults.CompositeFailureCriterionEnum) },
                { "quantity", typeof(CaeResults.ShellInPlaneQuantityEnum) },
                { "incrementation_type", typeof(CaeModel.IncrementationTypeEnum) },
                { "solver_type", typeof(CaeModel.SolverTypeEnum) },
                { "solution_procedure", typeof(CaeModel.SolutionProcedureEnum) },
                { "time_span", typeof(CaeModel.AmplitudeTimeSpanEnum) },
                { "cutoff", typeof(CaeModel.HydrostaticPressureCutoffEnum) },
                { "tension_type", typeof(CaeModel.PreTensionLoadType) },
                { "free_dofs", typeof(APIs.Python.Model.DegreeOfFreedomEnum) },
                { "fixed_dofs", typeof(APIs.Python.Model.FixedDegreeOfFreedomEnum) },
                { "ContactPairsAPI.add.method", typeof(CaeModel.ContactPairMethod) },
                { "ContactPairsAPI.replace.method", typeof(CaeModel.ContactPairMethod) },
                { "ContactPairAPI.method.method", typeof(CaeModel.ContactPairMethod) },
                { "ContactSearchResultAPI.add.method", typeof(CaeModel.ContactPairMethod) },
                { "pair_type", typeof(APIs.Python.Model.ContactSearchPairTypeEnum) },
                { "group_by", typeof(CaeMesh.GroupContactPairsByEnum) },
                { "joint_type", typeof(CaeModel.JointTypeEnum) },
                { "center_defined_by", typeof(CaeModel.JointCenterDefinitionEnum) },
                { "axis_defined_by", typeof(CaeModel.JointDefinitionEnum) },
                { "formulation", typeof(CaeModel.JointFormulationEnum) },
                { "stiffness_defined_by", typeof(CaeModel.JointStiffnessDefinitionEnum) },
                { "pressure_overclosure_type", typeof(CaeModel.PressureOverclosureEnum) },
                { "damping.damping_type", typeof(CaeModel.DampingTypeEnum) },
                { "modal_damping.damping_type", typeof(CaeModel.ModalDampingTypeEnum) },
                { "output", typeof(CaeModel.ElementFieldOutputOutputEnum) },
                { "totals_type", typeof(CaeModel.TotalsTypeEnum) },
                { "FieldOutputsAPI.add_nodal.variables", typeof(CaeModel.NodalFieldVariable) },
                { "FieldOutputsAPI.replace_nodal.variables", typeof(CaeModel.NodalFieldVariable) },
                { "FieldOutputsAPI.add_element.variables", typeof(CaeModel.ElementFieldVariable) },
                { "FieldOutputsAPI.replace_element.variables", typeof(CaeModel.ElementFieldVariable) },
                { "FieldOutputsAPI.add_contact.variables", typeof(CaeModel.ContactFieldVariable) },
                { "FieldOutputsAPI.replace_contact.variables", typeof(CaeModel.ContactFieldVariable) },
                { "HistoryOutputsAPI.add_nodal.variables", typeof(CaeModel.NodalHistoryVariable) },
                { "HistoryOutputsAPI.replace_nodal.variables", typeof(CaeModel.NodalHistoryVariable) },
                { "HistoryOutputsAPI.add_element.variables", typeof(CaeModel.ElementHistoryVariable) },
                { "HistoryOutputsAPI.replace_element.variables", typeof(CaeModel.ElementHistoryVariable) },
                { "HistoryOutputsAPI.add_contact.variables", typeof(CaeModel.ContactHistoryVariable) },
                { "HistoryOutputsAPI.replace_contact.variables", typeof(CaeModel.ContactHistoryVariable) },
                { "HistoryOutputsAPI.add_section.variables", typeof(CaeModel.SectionHistoryVariableEnum) },
                { "HistoryOutputsAPI.replace_section.variables", typeof(CaeModel.SectionHistoryVariableEnum) },
                { "algorithm_2d", typeof(CaeMesh.GmshAlgorithmMesh2DEnum) },
                { "algorithm_3d", typeof(CaeMesh.GmshAlgorithmMesh3DEnum) },
                { "algorithm_recombine", typeof(CaeMesh.GmshAlgorithmRecombineEnum) },
                { "optimize_high_order", typeof(CaeMesh.GmshOptimizeHighOrderEnum) },
                { "optimize_first_order_shell", typeof(CaeMesh.GmshOptimizeFirstOrderShellEnum) },
                { "optimize_first_order_solid", typeof(CaeMesh.GmshOptimizeFirstOrderSolidEnum) },
                { "triangulation_mesher", typeof(CaeMesh.MesherTypeEnum) },
                { "flow_profile", typeof(CaeMesh.QuadWildFlowProfileEnum) },
                { "boundary_layer", typeof(CaeMesh.QuadWildBoundaryLayerEnum) },
                { "add_sweep_mesh.algorithm_2d", typeof(CaeMesh.SweepAlgorithmMesh2DEnum) },
                { "replace_sweep_mesh.algorithm_2d", typeof(CaeMesh.SweepAlgorithmMesh2DEnum) },
                { "quad_wild_flow_profile", typeof(CaeMesh.QuadWildFlowProfileEnum) },
                { "symmetry", typeof(CaeMesh.SweepSymmetryEnum) },
                { "transfinite_three_sided", typeof(CaeMesh.TransfiniteThreeSidedEnum) },
                { "nodes_to_keep", typeof(CaeMesh.NodesToKeepEnum) },
                { "metric", typeof(CaeMesh.GmshElementQualityMetricEnum) },
                { "fem_solver", typeof(CaeJob.FEMSolverEnum) },
                { "interpolator_type", typeof(CaeResults.InterpolatorEnum) },
                { "add_from_file.interpolator_type", typeof(CaeResults.CloudInterpolatorEnum) },
                { "replace_from_file.interpolator_type", typeof(CaeResults.CloudInterpolatorEnum) },
                { "DistributionAPI.interpolator_type.interpolator_type", typeof(CaeResults.CloudInterpolatorEnum) },
                { "based_on", typeof(CaeResults.LimitPlotBasedOnEnum) },
                { "ResultFieldOutputsAPI.create_median_filter.source", typeof(CaeResults.FieldResultFilterSourceTypeEnum) },
                { "ResultFieldOutputsAPI.create_average_filter.source", typeof(CaeResults.FieldResultFilterSourceTypeEnum) },
                { "ResultFieldOutputsAPI.create_smooth_filter.source", typeof(CaeResults.FieldResultFilterSourceTypeEnum) },
                { "ResultFieldOutputFilterAPI.source.source", typeof(CaeResults.FieldResultFilterSourceTypeEnum) },
                { "integral_type", typeof(CaeResults.IntegralTypeEnum) },
                { "integral_result", typeof(CaeResults.IntegralResultEnum) },
                { "cross_section", typeof(CaeMesh.IntegrationScaleType) },
                { "complex_result_type", typeof(CaeResults.ComplexResultTypeEnum) },
                { "output_node_coordinates", typeof(CaeResults.OutputNodeCoordinatesEnum) },
                { "deformation_variable_name", typeof(DeformationVariableEnum) },
                { "return_value", typeof(HistoryFilterReturnValueEnum) },
                { "operate_on", typeof(HistoryFilterOperateOnEnum) },
                { "deformation_type", typeof(CaeResults.DeformationScaleFactorTypeEnum) },
                { "undeformed_model", typeof(CaeResults.UndeformedModelTypeEnum) },
                { "result_type", typeof(ViewResultTypeEnum) },
                { "orientation", typeof(ViewOrientationEnum) },
                { "ViewAPI.apply_exploded_view.method", typeof(ViewExplodedMethodEnum) },
                { "axes", typeof(ViewExplodedAxesEnum) },
            };
            return _types;
        }
    }

    /// <summary>
    /// Converts a Python color value: a named color or a list of three or four 0-255 channel numbers to a
    /// System.Drawing.Color, and back.
    /// </summary>
    static class PythonColorConverter
    {
        /// <summary>
        /// The lowest alpha accepted for part colors and part opacity.
        /// </summary>
        public const int MinimumPartAlpha = 25;

        /// <summary>
        /// A string is read as a color name; otherwise a list of 3 values is R, G, B and fully
        /// opaque, and a list of 4 values puts alpha last. Example: [255, 0, 0, 128] becomes
        /// FromArgb(128, 255, 0, 0).
        /// </summary>
        public static System.Drawing.Color ToColor(object color, string argumentName)
        {
            if (color == null)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");
            var colorName = color as string;
            if (colorName != null)
                return ToNamedColor(colorName, argumentName);
            // A null result from the list conversion is refused together with wrong lengths.
            var channels = PythonDoubleListConverter.ToDoubleArray(color, argumentName);
            if (channels == null || (channels.Length != 3 && channels.Length != 4))
                throw new PythonAPIException("The argument '" + argumentName + "' must contain 3 or 4 " +
                                             "channel values.");
            var values = new int[channels.Length];
            for (int i = 0; i < channels.Length; i++)
            {
                // NaN has to be tested first, since comparisons with it are false and it would
                // pass the other tests; the truncation test refuses 12.5, and infinity fails the
                // range test.
                if (double.IsNaN(channels[i]) || channels[i] != Math.Truncate(channels[i]) ||
                    channels[i] < 0 || channels[i] > 255)
                    throw new PythonAPIException("The channel values of the argument '" + argumentName +
                                                 "' must be whole numbers between 0 and 255.");
                values[i] = (int)channels[i];
            }
            // The three-argument FromArgb sets alpha to 255.
            if (values.Length == 3)
                return System.Drawing.Color.FromArgb(values[0], values[1], values[2]);
            return System.Drawing.Color.FromArgb(values[3], values[0], values[1], values[2]);
        }

        /// <summary>
        /// Always returns four values in R, G, B, A order, the same layout that ToColor reads, so a
        /// named color comes back as numbers.
        /// </summary>
        public static object ToChannels(System.Drawing.Color color)
        {
            return PythonListConverter.ToPythonList(new object[]
            {
                (int)color.R, (int)color.G, (int)color.B, (int)color.A
            });
        }

        /// <summary>
        /// Refuses values outside 0 to 255 before narrowing to a byte.
        /// </summary>
        public static byte ToAlpha(object transparency, string argumentName)
        {
            int value = PythonValueConverter.ToInt(transparency, argumentName);
            if (value < 0 || value > 255)
                throw new PythonAPIException("The argument '" + argumentName + "' must be between 0 and 255.");
            return (byte)value;
        }

        /// <summary>
        /// A three-value list always passes here, since its alpha is 255.
        /// </summary>
        public static System.Drawing.Color ToPartColor(object color, string argumentName)
        {
            var channels = ToColor(color, argumentName);
            if (channels.A < MinimumPartAlpha)
                throw new PythonAPIException("The alpha channel of the argument '" + argumentName +
                                             "' must be between " + MinimumPartAlpha.ToString() + " and 255, " +
                                             "but " + channels.A.ToString() + " was given. The part color dialog " +
                                             "raises a lower alpha to " + MinimumPartAlpha.ToString() + ", so a " +
                                             "part never becomes invisible.");
            return channels;
        }

        /// <summary>
        /// Accepts MinimumPartAlpha to 255, so 24 is refused and 25 is accepted.
        /// </summary>
        public static byte ToPartAlpha(object opacity, string argumentName)
        {
            int value = PythonValueConverter.ToInt(opacity, argumentName);
            if (value < MinimumPartAlpha || value > 255)
                throw new PythonAPIException("The argument '" + argumentName + "' must be between " +
                                             MinimumPartAlpha.ToString() + " and 255, but " + value.ToString() +
                                             " was given. The transparency dialog raises a lower value to " +
                                             MinimumPartAlpha.ToString() + ", so a part never becomes invisible.");
            return (byte)value;
        }

        /// <summary>
        /// FromName returns a color even for a name it does not know, so IsKnownColor is the only
        /// test that refuses such a name.
        /// </summary>
        static System.Drawing.Color ToNamedColor(string colorName, string argumentName)
        {
            var color = System.Drawing.Color.FromName(colorName);
            if (!color.IsKnownColor)
                throw new PythonAPIException("The color name '" + colorName + "' used for the argument '" +
                                             argumentName + "' is not known.");
            return color;
        }
    }

    /// <summary>
    /// Compares names case-insensitively.
    /// </summary>
    static class PythonNameComparer
    {
        /// <summary>
        /// Null equals only null; otherwise the ordinal case-insensitive comparison makes "Part-1"
        /// and "PART-1" the same name.
        /// </summary>
        public static bool AreSame(string name1, string name2)
        {
            if (name1 == null || name2 == null)
                return name1 == name2;
            return string.Equals(name1, name2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Linear scan that stops at the first case-insensitive match.
        /// </summary>
        public static bool Contains(System.Collections.Generic.IEnumerable<string> names, string name)
        {
            foreach (var otherName in names)
                if (AreSame(otherName, name))
                    return true;
            return false;
        }

        /// <summary>
        /// Null entries are skipped; the error names the second spelling, so ["a", "A"] fails on
        /// 'A'.
        /// </summary>
        public static void RefuseRepeated(string[] names, string argumentName)
        {
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                if (name == null)
                    continue;
                if (!seen.Add(name))
                    throw new PythonAPIException("The argument '" + argumentName + "' names '" + name +
                                                 "' more than once.");
            }
        }

        /// <summary>
        /// Same checks without additional allowed characters.
        /// </summary>
        public static void ValidateFormat(string name, string argumentName, string allowedExistingName = null)
        {
            ValidateFormat(name, argumentName, allowedExistingName, null);
        }

        /// <summary>
        /// The empty check comes first, then an exact match with allowedExistingName passes without
        /// any other test, then leading and trailing spaces are refused, and last the engine's
        /// CheckNameError decides.
        /// </summary>
        public static void ValidateFormat(string name, string argumentName, string allowedExistingName,
                                          System.Collections.Generic.HashSet<char> additionalCharacters)
        {
            if (name == null || name.Trim().Length == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be empty.");
            // The ordinal comparison means only an unchanged spelling skips the format checks; a
            // change of case is checked again.
            if (allowedExistingName != null && string.Equals(name, allowedExistingName, StringComparison.Ordinal))
                return;
            if (name.Trim().Length != name.Length)
                throw new PythonAPIException("The argument '" + argumentName + "' must not start or end with " +
                                             "a space: '" + name + "'.");
            string message = CaeGlobals.NamedClass.CheckNameError(name, additionalCharacters);
            if (message != null)
                throw new PythonAPIException("The argument '" + argumentName + "' is not valid: " + message);
        }
    }

    /// <summary>
    /// Resolves file arguments: a relative name is appended to pmx.work_directory and an absolute one is kept.
    /// </summary>
    class PythonFileNameResolver
    {
        /// <summary>
        /// May be null, and then every relative file name is refused.
        /// </summary>
        readonly IPythonJobGateway _jobGateway;

        public PythonFileNameResolver(IPythonJobGateway jobGateway)
        {
            _jobGateway = jobGateway;
        }

        /// <summary>
        /// A rooted name is only normalized, while a relative one is combined with the work
        /// directory; for example "C:\work" and "out\a.frd" give "C:\work\out\a.frd". The listed
        /// path exceptions are rethrown as PythonAPIException.
        /// </summary>
        public string GetFullFileName(string fileName, string argumentName)
        {
            if (fileName == null || fileName.Trim().Length == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be empty.");
            try
            {
                if (System.IO.Path.IsPathRooted(fileName))
                    return System.IO.Path.GetFullPath(fileName);
                string directory = _jobGateway == null ? null : _jobGateway.GetWorkDirectory();
                // A null or whitespace work directory refuses relative names instead of resolving
                // them against the process directory.
                if (string.IsNullOrWhiteSpace(directory))
                    throw new PythonAPIException("The argument '" + argumentName + "' is the relative name '" +
                                                 fileName + "', which is taken from pmx.work_directory, but " +
                                                 "there is no work directory: pass -w or set it in " +
                                                 "Settings - Solver, or give a full path.");
                return System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, fileName));
            }
            catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException ||
                                              exception is System.IO.PathTooLongException ||
                                              exception is System.Security.SecurityException)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' is invalid: " + exception.Message);
            }
        }

        /// <summary>
        /// File.Exists is false for a directory, so a folder name is refused too.
        /// </summary>
        public string GetExistingFileName(string fileName, string argumentName)
        {
            string fullFileName = GetFullFileName(fileName, argumentName);
            if (!System.IO.File.Exists(fullFileName))
                throw new PythonAPIException("The file '" + fullFileName + "' does not exist.");
            return fullFileName;
        }

        /// <summary>
        /// Needs an existing parent directory and a target that is not a directory.
        /// </summary>
        public string GetOutputFileName(string fileName, string argumentName)
        {
            string fullFileName = GetFullFileName(fileName, argumentName);
            string directoryName = System.IO.Path.GetDirectoryName(fullFileName);
            // A null directory name skips this test and is caught by the next one.
            if (directoryName != null && directoryName.Length > 0 && !System.IO.Directory.Exists(directoryName))
                throw new PythonAPIException("The directory '" + directoryName + "' does not exist.");
            // GetDirectoryName gives null for a root such as "C:\", so a root is refused as a
            // folder.
            if (directoryName == null || System.IO.Directory.Exists(fullFileName))
                throw new PythonAPIException("The argument '" + argumentName + "' names the folder '" +
                                             fileName + "', not a file.");
            return fullFileName;
        }
    }

    /// <summary>
    /// Checks and applies model-changing arguments and converts engine errors into the API exception.
    /// </summary>
    static class PythonModelArgumentCheck
    {
        /// <summary>
        /// Evaluates an equation on a clone of the container, so the container itself stays unchanged.
        /// </summary>
        public static double Evaluate(CaeGlobals.EquationContainer container, CaeGlobals.EquationString equation,
                                      string argumentName)
        {
            // The clone is made outside the try block, so only errors from setting and evaluating
            // the equation are converted.
            var copy = CaeGlobals.ExtensionMethods.DeepClone(container);
            try
            {
                copy.SetEquation(equation.Equation, false);
                return copy.Value;
            }
            catch (Exception exception)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' is not valid. " +
                                             exception.Message);
            }
        }

        /// <summary>
        /// Assigns through the container's Equation property and reports any engine error under the
        /// argument name.
        /// </summary>
        public static void SetEquation(CaeGlobals.EquationContainer container, CaeGlobals.EquationString equation,
                                       string argumentName)
        {
            try
            {
                container.Equation = equation;
            }
            catch (Exception exception)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' is not valid. " +
                                             exception.Message);
            }
        }

        /// <summary>
        /// Conversion errors of the Python value come from ToEquationString before the container is
        /// touched.
        /// </summary>
        public static void SetEquation(CaeGlobals.EquationContainer container, object value, string argumentName)
        {
            SetEquation(container, PythonValueConverter.ToEquationString(value, argumentName), argumentName);
        }

        /// <summary>
        /// The error names carry the index, such as "direction[1]"; it stops at the first failure
        /// with the earlier containers already changed, and it needs at least as many equations as
        /// containers.
        /// </summary>
        public static void SetEquations(CaeGlobals.EquationContainer[] containers,
                                        CaeGlobals.EquationString[] equations, string argumentName)
        {
            for (int i = 0; i < containers.Length; i++)
                SetEquation(containers[i], equations[i], argumentName + "[" + i.ToString() + "]");
        }

        /// <summary>
        /// Reads the current Value of each container, so it reflects equations set before the call.
        /// </summary>
        public static void CheckNonZeroDirection(CaeGlobals.EquationContainer[] containers, string argumentName)
        {
            var components = new double[containers.Length];
            for (int i = 0; i < containers.Length; i++)
                components[i] = containers[i].Value;
            CheckNonZeroDirection(components, argumentName);
        }

        /// <summary>
        /// A squared length up to 1e-24, that is a length up to 1e-12, counts as zero; [0, 0,
        /// 1e-13] gives 1e-26 and is refused, and an empty array sums to 0 and is refused too.
        /// </summary>
        public static void CheckNonZeroDirection(double[] components, string argumentName)
        {
            double squaredLength = 0;
            for (int i = 0; i < components.Length; i++)
                squaredLength += components[i] * components[i];
            if (double.IsNaN(squaredLength) || double.IsInfinity(squaredLength) || squaredLength <= 1e-24)
                throw new PythonAPIException("The argument '" + argumentName + "' must be non-zero.");
        }

        /// <summary>
        /// Returns the Name of each part found in mesh.Parts rather than the key that was given; a
        /// null mesh or null name is reported as a part that does not exist.
        /// </summary>
        public static string[] ToStoredPartNames(CaeMesh.FeMesh mesh, string[] partNames, string partKind)
        {
            var storedNames = new string[partNames.Length];
            for (int i = 0; i < partNames.Length; i++)
            {
                CaeMesh.BasePart part;
                if (mesh == null || partNames[i] == null || !mesh.Parts.TryGetValue(partNames[i], out part))
                    throw new PythonAPIException("The " + partKind + " part '" + partNames[i] + "' does not " +
                                                 "exist.");
                storedNames[i] = part.Name;
            }
            return storedNames;
        }

        /// <summary>
        /// Runs a model change and reports engine errors under the argument name.
        /// </summary>
        public static void Apply(Action modelChange, string argumentName)
        {
            try
            {
                modelChange();
            }
            catch (PythonAPIException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' is not valid. " +
                                             exception.Message);
            }
        }
    }
}
