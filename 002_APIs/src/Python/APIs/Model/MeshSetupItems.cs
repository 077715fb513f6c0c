/*
 * Exposes mesh setup items to Python scripts through MeshSetupItemService. Each add_ method
 * converts the loosely typed Python arguments, checks them against the values the new item will
 * end up with, fills the item and hands it to the service. Each replace_ method applies only the
 * arguments that were given to the item CloneItem returns for the old name, then passes it to the
 * service's Replace. The shared Apply helpers hold the range and "unused argument" checks, so an
 * add and its replace refuse the same inputs, and a thrown PythonAPIException stops the call
 * before Add, AddPreparedItem or Replace is reached. GetArgumentValueNames and GetSettings work
 * the other way: they map argument names to the item's stored value names and read those back,
 * leaving out the fields the item's current state does not use.
 */
using CaeMesh;
using CaeModel;
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;

namespace APIs.Python.Model
{
    /// <summary>
    /// The overrides near the end give the generic base its storage: names, lookup, the item API
    /// wrapper, duplication, activation, removal and renaming all go to the service held in
    /// _service.
    /// </summary>
    [PythonAPI("Provides access to the MeshSetupItems API")]
    public class MeshSetupItemsAPI : ModelItemsAPI<MeshSetupItem, MeshSetupItemAPI>
    {
        // Keyword lists kept in one place, so the docstrings cannot drift apart.
        const string MeshingParameterArguments =
            "max_size: float = None, min_size: float = None, grading: float = None, " +
            "elements_per_edge: float = None, elements_per_curve: float = None, " +
            "second_order: bool = None, midside_nodes_on_geometry: bool = None, " +
            "relative_size: bool = None, factor_max: float = None, factor_min: float = None, " +
            "split_compound_mesh: bool = None, merge_compound_parts: bool = None, " +
            "merge_cells: bool = None";
        /// <summary>
        /// Shared by the Arguments text of add_netgen_mesh and replace_netgen_mesh, which take the
        /// same six Netgen keywords after their name and selection arguments.
        /// </summary>
        const string NetgenMeshArguments =
            "number_of_optimize_steps_2d: int = None, number_of_optimize_steps_3d: int = None, " +
            "quad_dominated: bool = None, transfinite_three_sided: str = None, " +
            "transfinite_four_sided: bool = None, transfinite_angle_deg: float = None";
        /// <summary>
        /// Docstring text only, appended to the tetrahedral, shell and transfinite Gmsh add
        /// methods; ApplyRecombination and ApplyTransfiniteAngle match it by checking only that the
        /// numbers are finite.
        /// </summary>
        const string GmshValueRanges =
            "recombine_min_quality and transfinite_angle_deg take any finite number, as the dialog does. " +
            "A face keeps its transfinite constraint when every corner angle lies between " +
            "180 - transfinite_angle_deg and transfinite_angle_deg, so 180 or more keeps it " +
            "on every face and a smaller angle on fewer faces.";
        /// <summary>
        /// Docstring text appended to the tetrahedral, shell and sweep add methods, whose values go
        /// through ApplyRecombination, the helper that raises these refusals.
        /// </summary>
        const string GmshUnusedValues =
            "recombine_min_quality is used only while algorithm_recombine is not 'None', and " +
            "transfinite_angle_deg only while transfinite_three_sided is not 'No' or " +
            "transfinite_four_sided is True; judged on the values the item ends up with, an " +
            "unused one is refused naming the argument that would use it and is left out of " +
            "get_settings.";
        /// <summary>
        /// Shared by add_shell_mmg and replace_shell_mmg; ApplyShellMmg takes the same four values
        /// in this order.
        /// </summary>
        const string ShellMmgArguments =
            "relative_size: bool = None, relative_hausdorff: float = None, hausdorff: float = None, " +
            "keep_model_edges: bool = None";
        /// <summary>
        /// Inserted between recombine_min_quality and transfinite_angle_deg in the tetrahedral,
        /// shell and sweep argument lists, mirroring the parameter order of those methods.
        /// </summary>
        const string GmshRecombineArguments =
            "algorithm_recombine: str = None, transfinite_three_sided: str = None, " +
            "transfinite_four_sided: bool = None";

        /// <summary>
        /// Every read and write of the items goes through this service; it is set once by the
        /// constructor and never replaced.
        /// </summary>
        private readonly MeshSetupItemService _service;

        /// <summary>
        /// Only code in the same assembly can build this API, and it must supply the service; the
        /// base receives the label for a single item.
        /// </summary>
        internal MeshSetupItemsAPI(MeshSetupItemService service) : base("mesh setup item")
        {
            this._service = service;
        }

        /// <summary>
        /// Maps the argument names of an item to the names its values are read from.
        /// A field the current state does not use is left out; relative_size stays mode
        /// independent on the meshing parameters.
        /// </summary>
        internal static Dictionary<string, string[]> GetArgumentValueNames(MeshSetupItem item)
        {
            // Keys are the Python argument names; each value lists the stored value names to read.
            // An explicit Add is used where the stored name differs from the argument name, and
            // ModelItemValueReader.AddArguments is used for the others. An item matching none of
            // the type tests below gets an empty dictionary.
            Dictionary<string, string[]> names = new Dictionary<string, string[]>();
            if (item is MeshingParameters)
            {
                // Computed once from both flags. For example, RelativeSize true with AdvancedView
                // false gives false here, so factor_max and factor_min are left out below.
                bool relativeSize = IsRelativeSizeUsed((MeshingParameters)item);
                // max_size and min_size are read from max_h and min_h, the values the MaxH and
                // MinH properties hold.
                names.Add("max_size", new string[] { "max_h" });
                names.Add("min_size", new string[] { "min_h" });
                ModelItemValueReader.AddArguments(names, "grading", "elements_per_edge", "elements_per_curve", "second_order");
                // Matches the refusal in ApplyMeshingParameters: midside_nodes_on_geometry can
                // only be set while second order is on, so it is only reported then.
                if (((MeshingParameters)item).SecondOrder)
                {
                    ModelItemValueReader.AddArguments(names, "midside_nodes_on_geometry");
                }
                // relative_size is reported in every mode; the factors only while it is used.
                ModelItemValueReader.AddArguments(names, "relative_size");
                // Only when RelativeSize and AdvancedView are both on; this is the same test
                // ApplyMeshingParameters uses to refuse factors.
                if (relativeSize)
                {
                    ModelItemValueReader.AddArguments(names, "factor_max", "factor_min");
                }
                // The three compound flags are reported in every state, even though
                // ApplyMeshingParameters refuses split and merge both being True.
                ModelItemValueReader.AddArguments(names,
                    "split_compound_mesh",
                    "merge_compound_parts",
                    "merge_cells");
            }
            else if (item is LocalMeshSize)
            {
                // Exactly one of the two fields is reported, as Type says which one is used.
                if (((LocalMeshSize)item).Type == LocalMeshSizeTypeEnum.ELEMENT_SIZE)
                {
                    // The else branch covers every Type other than ELEMENT_SIZE, so an item set up
                    // by number_of_elements reports only that count, while a MeshSize stored
                    // earlier stays hidden.
                    names.Add("element_size", new string[] { "mesh_size" });
                }
                else
                {
                    ModelItemValueReader.AddArguments(names, "number_of_elements");
                }
            }
            else if (item is ShellMmg)
            {
                // Only the distance RelativeSize uses is reported.
                ModelItemValueReader.AddArguments(names,
                    "relative_size",
                    ((ShellMmg)item).RelativeSize ? "relative_hausdorff" : "hausdorff",
                    "keep_model_edges");
            }
            else if (item is ThickenShellMesh)
            {
                // A thicken shell item has no mode switch, so all four of its values are reported.
                ModelItemValueReader.AddArguments(names, "thickness", "number_of_layers", "offset", "keep_model_edges");
            }
            else if (item is NetgenMesh)
            {
                // The optimise step counts are stored under names that differ from the argument
                // names, so they are mapped explicitly.
                names.Add("number_of_optimize_steps_2d", new string[] { "optimize_steps2_d" });
                names.Add("number_of_optimize_steps_3d", new string[] { "optimize_steps3_d" });
                ModelItemValueReader.AddArguments(names,
                    "quad_dominated",
                    "transfinite_three_sided",
                    "transfinite_four_sided");
                // The angle is reported only while a face may be structured, the same condition
                // under which RefuseUnusedTransfiniteAngle lets an angle through.
                NetgenMesh netgenMesh = (NetgenMesh)item;
                if (netgenMesh.IsTransfiniteThreeSided || netgenMesh.TransfiniteFourSided)
                {
                    ModelItemValueReader.AddArguments(names, "transfinite_angle_deg");
                }
            }
            else if (item is SweepMesh)
            {
                // A sweep item reads algorithm_2d from its own sweep algorithm value, not from
                // algorithm_mesh2_d as the other Gmsh items do.
                ModelItemValueReader.AddArguments(names, "number_of_global_smooth_steps");
                names.Add("algorithm_2d", new string[] { "sweep_algorithm_mesh2_d" });
                // Adds the recombination and transfinite entries under the Gmsh rules and then
                // optimize_first_order_shell, the optimise setting ApplySweepMesh writes.
                AddGmshArguments(names, (SweepMesh)item, "optimize_first_order_shell");
                // elements_per_layer is read from number_of_elements_per_layer, the list
                // ApplyElementsPerLayer fills.
                names.Add("elements_per_layer", new string[] { "number_of_elements_per_layer" });
                // The QuadWild values are reported only while the source surfaces are meshed by
                // QuadWild, the same condition ApplySweepQuadWild checks before accepting them.
                if (((SweepMesh)item).SourceMesher == SweepSourceMesherEnum.QUADWILD)
                {
                    ModelItemValueReader.AddArguments(names,
                        "quad_wild_flow_profile",
                        "quad_wild_alpha",
                        "quad_wild_smooth");
                }
                ModelItemValueReader.AddArguments(names, "symmetry");
            }
            else if (item is TransfiniteMesh)
            {
                // The transfinite item reports its angle and three-sided mode unconditionally. Its
                // recombine switch has no stored value of its own, so GetSettings adds it.
                ModelItemValueReader.AddArguments(names, "allow_pyramid_elements");
                names.Add("algorithm_2d", new string[] { "algorithm_mesh2_d" });
                names.Add("algorithm_3d", new string[] { "algorithm_mesh3_d" });
                ModelItemValueReader.AddArguments(names, "transfinite_angle_deg", "transfinite_three_sided");
            }
            else if (item is TetrahedralGmsh)
            {
                // Tetrahedral items report both algorithms and, through AddGmshArguments, the
                // solid and high order optimise settings.
                names.Add("algorithm_2d", new string[] { "algorithm_mesh2_d" });
                names.Add("algorithm_3d", new string[] { "algorithm_mesh3_d" });
                AddGmshArguments(names, (GmshSetupItem)item, "optimize_first_order_solid", "optimize_high_order");
            }
            else if (item is ShellGmsh)
            {
                // A shell Gmsh item has no 3D algorithm, so only algorithm_2d is mapped before the
                // shared Gmsh entries.
                names.Add("algorithm_2d", new string[] { "algorithm_mesh2_d" });
                AddGmshArguments(names, (GmshSetupItem)item, "optimize_first_order_shell");
            }
            else if (item is ShellQuadWild)
            {
                // triangulationShown is the inverse of Preview; with the preview on, the
                // QuadWild-only settings below are left out.
                ShellQuadWild shellQuadWild = (ShellQuadWild)item;
                bool triangulationShown = !shellQuadWild.Preview;
                // preview is always reported because it decides which of the other values count.
                ModelItemValueReader.AddArguments(names, "preview");
                if (triangulationShown)
                {
                    // The smooth factor and the free parameter are not used by the preview.
                    ModelItemValueReader.AddArguments(names, "smooth", "alpha");
                }
                // triangulation_mesher is used in both modes, so it sits between the gated groups.
                ModelItemValueReader.AddArguments(names, "triangulation_mesher");
                if (triangulationShown)
                {
                    // flow_profile is reported only with the preview off, as ApplyShellQuadWild
                    // refuses it while the preview is on.
                    ModelItemValueReader.AddArguments(names, "flow_profile");
                }
                // These switches are used in both modes and are always reported.
                ModelItemValueReader.AddArguments(names,
                    "keep_files_on_failure",
                    "debug_visualization",
                    "old_algorithm",
                    "pin_edge_nodes",
                    "edge_rotations",
                    "singularity_position");
                // number_of_search_rounds is stored as CountSearch, so it is read from
                // count_search.
                names.Add("number_of_search_rounds", new string[] { "count_search" });
                // Boundary layer and the transfinite switches apply only when QuadWild runs; the
                // angle is gated once more on those switches, as in ApplyShellQuadWild.
                if (triangulationShown)
                {
                    ModelItemValueReader.AddArguments(names,
                        "boundary_layer",
                        "transfinite_three_sided",
                        "transfinite_four_sided");
                    if (shellQuadWild.IsTransfiniteThreeSided || shellQuadWild.TransfiniteFourSided)
                    {
                        ModelItemValueReader.AddArguments(names, "transfinite_angle_deg");
                    }
                }
            }
            // The dictionary is returned even when it is empty; GetSettings then reads nothing
            // except its own additions.
            return names;
        }

        /// <summary>
        /// The Gmsh settings shared by the Gmsh item pages. recombine_min_quality is used
        /// only while algorithm_recombine is not None, and transfinite_angle_deg only while
        /// a face may be structured, that is while transfinite_three_sided is not No or
        /// transfinite_four_sided is on. An unused one is left out of the names.
        /// </summary>
        private static void AddGmshArguments(
            Dictionary<string, string[]> names,
            GmshSetupItem item,
            params string[] optimizeArguments)
        {
            // The minimum quality is meaningful only while triangles are recombined, matching the
            // refusal in ApplyRecombination.
            if (item.AlgorithmRecombine != GmshAlgorithmRecombineEnum.NONE)
            {
                ModelItemValueReader.AddArguments(names, "recombine_min_quality");
            }
            // These three are reported for every Gmsh item that takes this path, because they
            // decide which other values are used.
            ModelItemValueReader.AddArguments(names,
                "algorithm_recombine",
                "transfinite_three_sided",
                "transfinite_four_sided");
            // Same gate as RefuseUnusedTransfiniteAngle: the angle is reported only with the
            // three-sided mode not No or the four-sided switch on.
            if (item.IsTransfiniteThreeSided || item.TransfiniteFourSided)
            {
                ModelItemValueReader.AddArguments(names, "transfinite_angle_deg");
            }
            // Appended last; each caller passes the optimise settings its type has. The shell and
            // sweep items pass one, the tetrahedral item passes two.
            ModelItemValueReader.AddArguments(names, optimizeArguments);
        }

        /// <summary>
        /// Reads back the settings of a mesh setup item with the argument names. A
        /// transfinite item adds its recombine switch, and meshing parameters report
        /// relative_size as it is used.
        /// </summary>
        public static Dictionary<string, object> GetSettings(MeshSetupItem item)
        {
            // The value names decide what is read, so the mode-dependent omissions of
            // GetArgumentValueNames carry over to the result; the two branches below then add or
            // overwrite one key each.
            Dictionary<string, object> values = ModelItemValueReader.GetValues(item, GetArgumentValueNames(item));
            if (item is TransfiniteMesh)
            {
                // Any recombination algorithm other than NONE reads back as True.
                // ApplyTransfiniteMesh maps True to SIMPLE and False to NONE, so a value set
                // through the API round-trips.
                values["recombine"] = ((GmshSetupItem)item).AlgorithmRecombine != GmshAlgorithmRecombineEnum.NONE;
            }
            else if (item is MeshingParameters)
            {
                // Overwrites the stored flag with the effective one. An item with RelativeSize
                // true and AdvancedView false reads back relative_size=False, which agrees with
                // its factors being left out.
                values["relative_size"] = IsRelativeSizeUsed((MeshingParameters)item);
            }
            return values;
        }

        /// <summary>
        /// Relative sizing counts only when both flags are on. This test feeds the name mapping,
        /// GetSettings, and the fallback in ApplyMeshingParameters when relative_size is not given.
        /// </summary>
        internal static bool IsRelativeSizeUsed(MeshingParameters item)
        {
            return item.RelativeSize && item.AdvancedView;
        }

        /// <summary>
        /// The steps below run in a fixed order. The name is checked first. A default item is
        /// created and given its selection by PrepareItem, and then ApplyPartDefaults, which
        /// receives only the item, fills the sizes. The given values come last, so they override
        /// the defaults, and ResolveRange compares against the sizes the defaults just set. For
        /// example, a min_size larger than the default max_size is refused, with a message saying
        /// which max_size the item keeps.
        /// </summary>
        [PythonAPI(
            "Adds meshing parameters for the selected geometry. Every parameter " +
            "that is not given keeps the application default. max_size and " +
            "min_size are at least 0, factor_max, factor_min and grading larger " +
            "than 0 and at most 1, elements_per_edge and elements_per_curve " +
            "larger than 0; a minimum larger than the maximum the item ends up " +
            "with is refused naming both, and split_compound_mesh and " +
            "merge_compound_parts cannot both be True. relative_size=True sizes " +
            "the Netgen mesh by factor_max and factor_min times the bounding box " +
            "diagonal of each part, and turns on the advanced view of the " +
            "dialog, which offers the switch; relative_size=False sizes it by " +
            "max_size and min_size. The factors are refused with " +
            "relative_size=False and left out of get_settings then. Gmsh, Mmg " +
            "and the limits of the local mesh sizes always use max_size and " +
            "min_size, so those two are taken and read back in either mode. " +
            "midside_nodes_on_geometry is used only with second_order=True, as " +
            "the dialog shows it, so it is refused and left out of get_settings " +
            "otherwise.",
            Arguments = "name: str, selection: Selection, " + MeshingParameterArguments,
            Returns = "MeshSetupItem",
            Example = "pmx.model.mesh.setup_items.add_meshing_parameters('MP-1', selection, max_size=5.0)")]
        public MeshSetupItemAPI add_meshing_parameters(
            object name,
            object selection,
            object max_size = null,
            object min_size = null,
            object grading = null,
            object elements_per_edge = null,
            object elements_per_curve = null,
            object second_order = null,
            object midside_nodes_on_geometry = null,
            object relative_size = null,
            object factor_max = null,
            object factor_min = null,
            object split_compound_mesh = null,
            object merge_compound_parts = null,
            object merge_cells = null)
        {
            // name and selection are required here; the replace methods pass true as a third
            // argument for arguments that default to None.
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            // Checked before anything is built, so a name that is refused costs no item creation.
            this._service.ValidateNewName(itemName);

            // Unlike most item types, meshing parameters start from a default the service creates
            // rather than from a bare constructor.
            MeshingParameters item = this._service.CreateDefaultMeshingParameters(itemName);
            this._service.PrepareItem(item, itemName, selectionAPI);
            this._service.ApplyPartDefaults(item);
            // Each given value is checked against the state after the part defaults; a refusal
            // throws before AddPreparedItem, so nothing is added.
            ApplyMeshingParameters(item, max_size, min_size, grading, elements_per_edge, elements_per_curve,
                second_order, midside_nodes_on_geometry, relative_size, factor_max, factor_min,
                split_compound_mesh, merge_compound_parts, merge_cells);

            // AddPreparedItem is used because PrepareItem already attached the name and selection;
            // the types without part defaults call Add with both instead.
            this._service.AddPreparedItem(item);
            // The returned API object is looked up by name through the base indexer, not built
            // from the local item.
            return this[itemName];
        }

        [PythonAPI(
            "Replaces meshing parameters, keeping every value that is not given. " +
            "A new selection given without any of the values rebuilds the sizes " +
            "from the part defaults of the new selection, as the dialog does, " +
            "when they still equal the part defaults of the region the item had; " +
            "sizes that differ from those were set earlier and are kept.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, " + MeshingParameterArguments,
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_meshing_parameters(
            object old_name,
            object name = null,
            object selection = null,
            object max_size = null,
            object min_size = null,
            object grading = null,
            object elements_per_edge = null,
            object elements_per_curve = null,
            object second_order = null,
            object midside_nodes_on_geometry = null,
            object relative_size = null,
            object factor_max = null,
            object factor_min = null,
            object split_compound_mesh = null,
            object merge_compound_parts = null,
            object merge_cells = null)
        {
            // old_name is required; name and selection may be None, and a null name later keeps
            // the old name in Replace.
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            // Every given value is applied to the item CloneItem returns, and the result is passed
            // to Replace.
            MeshingParameters item = this._service.CloneItem<MeshingParameters>(oldName);
            // Judged before applying, so a new selection without any values rebuilds
            // from the new part defaults.
            bool valuesGiven = IsAnyGiven(
                max_size, min_size, grading, elements_per_edge, elements_per_curve,
                second_order, midside_nodes_on_geometry, relative_size, factor_max, factor_min,
                split_compound_mesh, merge_compound_parts, merge_cells);
            // Applied before Replace, so the sizes the user gives sit on the item when the
            // selection changes. When values were given, GetPartDefaultsRebuild returns null and
            // no later step can overwrite them. For example, replace_meshing_parameters('MP-1',
            // selection=s) alone passes the rebuild step, but adding max_size=3 drops it.
            ApplyMeshingParameters(item, max_size, min_size, grading, elements_per_edge, elements_per_curve,
                second_order, midside_nodes_on_geometry, relative_size, factor_max, factor_min,
                split_compound_mesh, merge_compound_parts, merge_cells);

            // The rebuild delegate is passed to the service, which runs it after the selection
            // change, as Replace's summary states.
            return Replace(oldName, itemName, item, selectionAPI, GetPartDefaultsRebuild(valuesGiven));
        }

        [PythonAPI(
            "Adds a local mesh size for the selected geometry. Use either " +
            "element_size, larger than 0, or number_of_elements, at least 1.",
            Arguments = "name: str, selection: Selection, element_size: float = None, number_of_elements: int = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_local_mesh_size(
            object name,
            object selection,
            object element_size = null,
            object number_of_elements = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            // At least one is required for a new item; ApplyLocalMeshSize refuses both, so an add
            // takes exactly one.
            if (element_size == null && number_of_elements == null)
                throw new PythonAPIException("Either 'element_size' or 'number_of_elements' must be given.");

            // The name check runs after the argument check, so a call missing both sizes is
            // refused first.
            this._service.ValidateNewName(itemName);

            // Built directly with no part defaults, so the plain Add with the selection is used
            // below.
            LocalMeshSize item = new LocalMeshSize(itemName);
            ApplyLocalMeshSize(item, element_size, number_of_elements);

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a local mesh size, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, element_size: float = None, number_of_elements: int = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_local_mesh_size(
            object old_name,
            object name = null,
            object selection = null,
            object element_size = null,
            object number_of_elements = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            // Unlike the add method, giving neither value is allowed here and keeps the item's
            // type. Giving the other kind switches the type: an ELEMENT_SIZE item replaced with
            // number_of_elements=4 becomes NUM_OF_ELEMENTS with 4, and its stored MeshSize is no
            // longer reported.
            LocalMeshSize item = this._service.CloneItem<LocalMeshSize>(oldName);
            ApplyLocalMeshSize(item, element_size, number_of_elements);

            // No rebuild step is passed, so a new selection leaves the local size values as they
            // are.
            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a shell MMG mesh setup item, which selects MMG for the selected STL shell parts. " +
            "hausdorff and relative_hausdorff are larger than 0. relative_size=True uses " +
            "relative_hausdorff, relative to the bounding box diagonal, and relative_size=False " +
            "the absolute hausdorff; the distance the item does not use is refused and left out of " +
            "get_settings.",
            Arguments = "name: str, selection: Selection, " + ShellMmgArguments,
            Returns = "MeshSetupItem",
            Example = "pmx.model.mesh.setup_items.add_shell_mmg('Shell_Mmg-1', selection)")]
        public MeshSetupItemAPI add_shell_mmg(
            object name,
            object selection,
            object relative_size = null,
            object relative_hausdorff = null,
            object hausdorff = null,
            object keep_model_edges = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            this._service.ValidateNewName(itemName);

            // Follows the same order as add_meshing_parameters: a default item, then PrepareItem
            // with the selection, then part defaults, then the given values, then AddPreparedItem.
            ShellMmg item = this._service.CreateDefaultShellMmg(itemName);
            this._service.PrepareItem(item, itemName, selectionAPI);
            this._service.ApplyPartDefaults(item);
            // Given distances are checked against the relative mode the item will have, which at
            // this point comes from the defaults unless relative_size is given.
            ApplyShellMmg(item, relative_size, relative_hausdorff, hausdorff, keep_model_edges);

            this._service.AddPreparedItem(item);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a shell MMG mesh setup item, keeping every value that is not given. A new " +
            "selection given without any of the values rebuilds the sizes from the part defaults of " +
            "the new selection, as the dialog does, when they still equal the part defaults of the " +
            "region the item had; sizes that differ from those were set earlier and are kept.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, " + ShellMmgArguments,
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_shell_mmg(
            object old_name,
            object name = null,
            object selection = null,
            object relative_size = null,
            object relative_hausdorff = null,
            object hausdorff = null,
            object keep_model_edges = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            // The relative mode and distances are taken from the item CloneItem returns, so the
            // checks in ApplyShellMmg see the values the item had.
            ShellMmg item = this._service.CloneItem<ShellMmg>(oldName);
            // Judged before applying, so a new selection without any values rebuilds from the
            // new part defaults.
            bool valuesGiven = IsAnyGiven(relative_size, relative_hausdorff, hausdorff, keep_model_edges);
            ApplyShellMmg(item, relative_size, relative_hausdorff, hausdorff, keep_model_edges);

            // As in replace_meshing_parameters, only a call that names none of the four values
            // passes the part-defaults rebuild.
            return Replace(oldName, itemName, item, selectionAPI, GetPartDefaultsRebuild(valuesGiven));
        }

        [PythonAPI(
            "Adds a thicken shell mesh item for the selected geometry. thickness is larger than 0 and " +
            "number_of_layers at least 1.",
            Arguments = "name: str, selection: Selection, thickness: float, number_of_layers: int = 1, "
                + "offset: float = 0, keep_model_edges: bool = False",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_thicken_shell_mesh(
            object name,
            object selection,
            object thickness,
            object number_of_layers = null,
            object offset = null,
            object keep_model_edges = null)
        {
            // thickness has no default in the signature, so Python must always pass it for a new
            // item.
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            this._service.ValidateNewName(itemName);

            ThickenShellMesh item = new ThickenShellMesh(itemName);
            // ToThickness refuses zero and negative values, for example 0 or -1.5.
            item.Thickness = ToThickness(thickness);
            // A missing layer count becomes 1 before conversion, so the range check also runs on
            // the default.
            item.NumberOfLayers = ToNumberOfLayers(number_of_layers ?? 1);
            // Without offset, the value the constructor gave the item is kept; the docstring
            // states it as 0.
            if (offset != null) item.Offset = PythonValueConverter.ToFiniteDouble(offset, "offset");
            // Falls back to False when not given.
            item.KeepModelEdges = PythonValueConverter.ToBoolOrDefault(keep_model_edges, false, "keep_model_edges");

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a thicken shell mesh item, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, thickness: float = None, number_of_layers: int = None, offset: float = None, keep_model_edges: bool = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_thicken_shell_mesh(
            object old_name,
            object name = null,
            object selection = null,
            object thickness = null,
            object number_of_layers = null,
            object offset = null,
            object keep_model_edges = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            ThickenShellMesh item = this._service.CloneItem<ThickenShellMesh>(oldName);
            // Each value is written only when given; a missing one keeps the item's value, so
            // ToBool is enough for keep_model_edges here.
            if (thickness != null) item.Thickness = ToThickness(thickness);
            if (number_of_layers != null) item.NumberOfLayers = ToNumberOfLayers(number_of_layers);
            if (offset != null) item.Offset = PythonValueConverter.ToFiniteDouble(offset, "offset");
            if (keep_model_edges != null) item.KeepModelEdges = PythonValueConverter.ToBool(keep_model_edges, "keep_model_edges");

            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a Netgen mesh item for the selected solid or shell parts. The " +
            "mesh size comes from the meshing parameters; the item carries the " +
            "settings that apply to Netgen alone. The 3-sided and 4-sided faces " +
            "are meshed free unless told otherwise: " +
            "transfinite_three_sided is 'No' and transfinite_four_sided False by " +
            "default. number_of_optimize_steps_2d and number_of_optimize_steps_3d " +
            "are at least 0, and transfinite_angle_deg lies between 0 and 180, " +
            "both excluded. transfinite_angle_deg is used only while " +
            "transfinite_three_sided is not 'No' or transfinite_four_sided is " +
            "True; judged on the values the item ends up with, an unused angle is " +
            "refused and left out of get_settings.",
            Arguments = "name: str, selection: Selection, " + NetgenMeshArguments,
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_netgen_mesh(
            object name,
            object selection,
            object number_of_optimize_steps_2d = null,
            object number_of_optimize_steps_3d = null,
            object quad_dominated = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");
            // The three-sided mode is first converted to text; ApplyNetgenMesh turns it into the
            // enum, or keeps the item's value when it is null.
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);

            this._service.ValidateNewName(itemName);

            // A new Netgen item gets its values only through ApplyNetgenMesh, so the angle check
            // runs against the constructor's switch values, which the docstring states as 'No' and
            // False.
            NetgenMesh item = new NetgenMesh(itemName);
            ApplyNetgenMesh(item, number_of_optimize_steps_2d, number_of_optimize_steps_3d, quad_dominated,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg);

            // Added with the plain Add, as Netgen items take no part defaults.
            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a Netgen mesh item, keeping every value that is not given.",
            Arguments =
                "old_name: str, name: str = None, selection: Selection = None, " +
                NetgenMeshArguments,
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_netgen_mesh(
            object old_name,
            object name = null,
            object selection = null,
            object number_of_optimize_steps_2d = null,
            object number_of_optimize_steps_3d = null,
            object quad_dominated = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);

            // The same helper as the add method, so the transfinite switches the item already has
            // count when judging a given angle.
            NetgenMesh item = this._service.CloneItem<NetgenMesh>(oldName);
            ApplyNetgenMesh(item, number_of_optimize_steps_2d, number_of_optimize_steps_3d, quad_dominated,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg);

            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a Gmsh tetrahedral mesh item for the selected geometry. " + GmshValueRanges + " " +
            GmshUnusedValues,
            Arguments = "name: str, selection: Selection, " +
                "algorithm_2d: str = None, algorithm_3d: str = None, recombine_min_quality: float = None, " +
                GmshRecombineArguments + ", transfinite_angle_deg: float = None, " +
                "optimize_first_order_solid: str = None, optimize_high_order: str = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_tetrahedral_gmsh(
            object name,
            object selection,
            object algorithm_2d = null,
            object algorithm_3d = null,
            object recombine_min_quality = null,
            object algorithm_recombine = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null,
            object optimize_first_order_solid = null,
            object optimize_high_order = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            // Each text is converted before the name check, so an argument of the wrong kind is
            // refused even when the name is also taken.
            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algo3D = PythonValueConverter.ToText(algorithm_3d, "algorithm_3d", true);
            string algoRecombine = PythonValueConverter.ToText(algorithm_recombine, "algorithm_recombine", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);
            string optFirstOrder = PythonValueConverter.ToText(optimize_first_order_solid, "optimize_first_order_solid", true);
            string optHighOrder = PythonValueConverter.ToText(optimize_high_order, "optimize_high_order", true);

            this._service.ValidateNewName(itemName);

            // ApplyTetrahedralGmsh writes the algorithms before the recombination checks run; a
            // refusal there still leaves this new item unadded.
            TetrahedralGmsh item = new TetrahedralGmsh(itemName);
            ApplyTetrahedralGmsh(item, algo2D, algo3D, recombine_min_quality, algoRecombine,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg, optFirstOrder, optHighOrder);

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a Gmsh tetrahedral mesh item, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, and the arguments of add_tetrahedral_gmsh",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_tetrahedral_gmsh(
            object old_name,
            object name = null,
            object selection = null,
            object algorithm_2d = null,
            object algorithm_3d = null,
            object recombine_min_quality = null,
            object algorithm_recombine = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null,
            object optimize_first_order_solid = null,
            object optimize_high_order = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algo3D = PythonValueConverter.ToText(algorithm_3d, "algorithm_3d", true);
            string algoRecombine = PythonValueConverter.ToText(algorithm_recombine, "algorithm_recombine", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);
            string optFirstOrder = PythonValueConverter.ToText(optimize_first_order_solid, "optimize_first_order_solid", true);
            string optHighOrder = PythonValueConverter.ToText(optimize_high_order, "optimize_high_order", true);

            // The item's stored recombination algorithm and transfinite switches are the fallbacks
            // for values that are not given.
            TetrahedralGmsh item = this._service.CloneItem<TetrahedralGmsh>(oldName);
            ApplyTetrahedralGmsh(item, algo2D, algo3D, recombine_min_quality, algoRecombine,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg, optFirstOrder, optHighOrder);

            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a Gmsh shell mesh item for the selected geometry. A shell has no volume, so the item " +
            "takes no 3D algorithm. " + GmshValueRanges + " " + GmshUnusedValues,
            Arguments = "name: str, selection: Selection, " +
                "algorithm_2d: str = None, recombine_min_quality: float = None, " +
                GmshRecombineArguments + ", transfinite_angle_deg: float = None, " +
                "optimize_first_order_shell: str = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_shell_gmsh(
            object name,
            object selection,
            object algorithm_2d = null,
            object recombine_min_quality = null,
            object algorithm_recombine = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null,
            object optimize_first_order_shell = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algoRecombine = PythonValueConverter.ToText(algorithm_recombine, "algorithm_recombine", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);
            string optFirstOrder = PythonValueConverter.ToText(optimize_first_order_shell, "optimize_first_order_shell", true);

            this._service.ValidateNewName(itemName);

            // ShellGmsh takes no 3D algorithm; ApplyShellGmsh passes null for it, so the stored
            // value stays.
            ShellGmsh item = new ShellGmsh(itemName);
            ApplyShellGmsh(item, algo2D, recombine_min_quality, algoRecombine,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg, optFirstOrder);

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a Gmsh shell mesh item, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, and the arguments of add_shell_gmsh",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_shell_gmsh(
            object old_name,
            object name = null,
            object selection = null,
            object algorithm_2d = null,
            object recombine_min_quality = null,
            object algorithm_recombine = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null,
            object optimize_first_order_shell = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algoRecombine = PythonValueConverter.ToText(algorithm_recombine, "algorithm_recombine", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);
            string optFirstOrder = PythonValueConverter.ToText(optimize_first_order_shell, "optimize_first_order_shell", true);

            ShellGmsh item = this._service.CloneItem<ShellGmsh>(oldName);
            ApplyShellGmsh(item, algo2D, recombine_min_quality, algoRecombine,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg, optFirstOrder);

            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a Gmsh transfinite mesh item for the selected geometry. " +
            "algorithm_2d and algorithm_3d, which the dialog keeps hidden, set " +
            "the mesh size the 2D algorithm needs and mesh the faces and the " +
            "volumes that are not structured. " + GmshValueRanges,
            Arguments = "name: str, selection: Selection, allow_pyramid_elements: bool = False, algorithm_2d: str = None, " +
                "algorithm_3d: str = None, recombine: bool = None, transfinite_angle_deg: float = None, " +
                "transfinite_three_sided: str = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_transfinite_mesh(
            object name,
            object selection,
            object allow_pyramid_elements = null,
            object algorithm_2d = null,
            object algorithm_3d = null,
            object recombine = null,
            object transfinite_angle_deg = null,
            object transfinite_three_sided = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algo3D = PythonValueConverter.ToText(algorithm_3d, "algorithm_3d", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);

            this._service.ValidateNewName(itemName);

            TransfiniteMesh item = new TransfiniteMesh(itemName);
            // allow_pyramid_elements falls back to False on add; replace writes it only when
            // given.
            item.AllowPyramidElements = PythonValueConverter.ToBoolOrDefault(allow_pyramid_elements, false, "allow_pyramid_elements");
            // Unlike the other Gmsh items, this path does not check whether the angle is used, so
            // an angle is accepted with any three-sided mode.
            ApplyTransfiniteMesh(item, algo2D, algo3D, recombine, transfinite_angle_deg, transfiniteThreeSided);

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a Gmsh transfinite mesh item, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, and the arguments of add_transfinite_mesh",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_transfinite_mesh(
            object old_name,
            object name = null,
            object selection = null,
            object allow_pyramid_elements = null,
            object algorithm_2d = null,
            object algorithm_3d = null,
            object recombine = null,
            object transfinite_angle_deg = null,
            object transfinite_three_sided = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algo3D = PythonValueConverter.ToText(algorithm_3d, "algorithm_3d", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);

            TransfiniteMesh item = this._service.CloneItem<TransfiniteMesh>(oldName);
            // ToBool is enough here because the null case is filtered first and keeps the stored
            // value.
            if (allow_pyramid_elements != null) item.AllowPyramidElements = PythonValueConverter.ToBool(allow_pyramid_elements, "allow_pyramid_elements");
            ApplyTransfiniteMesh(item, algo2D, algo3D, recombine, transfinite_angle_deg, transfiniteThreeSided);

            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a Gmsh sweep mesh item for the selected source surfaces. The sweep direction, the " +
            "side surfaces and the layer edges are derived by the model from the selection. A part " +
            "selection - a solid or a compound of solids - lets the model find the source surfaces " +
            "itself. Either selection may span several parts that stand apart from each other, and " +
            "each of them is then swept on its own. A cell of a compound the sweep cannot reach is " +
            "meshed by tetrahedra, with a pyramid on every quadrilateral a swept cell leaves on the " +
            "face they share. The sweep builds its volume mesh itself, so the item takes no 3D " +
            "algorithm. The 2D algorithm QuadWild meshes the source surfaces with QuadWild, set up by the " +
            "quad_wild arguments, and gmsh the side surfaces, with the recombination and optimisation of the " +
            "item. With the symmetry Automatic, the default, a compound whose cells are mirror images across " +
            "the planes it is split on is swept one symmetric piece at a time and the mesh mirrored onto the " +
            "other cells, a cell of the piece the sweep cannot reach meshed by tetrahedra and mirrored alike; " +
            "Off sweeps every cell. quad_wild_alpha lies from 0 to 1, and number_of_global_smooth_steps is 0 " +
            "or larger. The quad_wild arguments are used only with algorithm_2d 'QuadWild' and are refused " +
            "naming algorithm_2d otherwise. " + GmshUnusedValues,
            Arguments = "name: str, selection: Selection, number_of_global_smooth_steps: int = 0, " +
                "algorithm_2d: str = None, recombine_min_quality: float = None, " + GmshRecombineArguments +
                ", transfinite_angle_deg: float = None, optimize_first_order_shell: str = None, " +
                "elements_per_layer: list[int] = None, quad_wild_flow_profile: str = None, " +
                "quad_wild_alpha: float = None, quad_wild_smooth: bool = None, symmetry: str = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_sweep_mesh(
            object name,
            object selection,
            object number_of_global_smooth_steps = null,
            object algorithm_2d = null,
            object recombine_min_quality = null,
            object algorithm_recombine = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null,
            object optimize_first_order_shell = null,
            object elements_per_layer = null,
            object quad_wild_flow_profile = null,
            object quad_wild_alpha = null,
            object quad_wild_smooth = null,
            object symmetry = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algoRecombine = PythonValueConverter.ToText(algorithm_recombine, "algorithm_recombine", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);
            string optFirstOrder = PythonValueConverter.ToText(optimize_first_order_shell, "optimize_first_order_shell", true);
            // quad_wild_flow_profile and symmetry are texts; symmetry becomes an enum right after
            // the item is built.
            string quadWildFlowProfile = PythonValueConverter.ToText(quad_wild_flow_profile, "quad_wild_flow_profile", true);
            string symmetryText = PythonValueConverter.ToText(symmetry, "symmetry", true);

            this._service.ValidateNewName(itemName);

            SweepMesh item = new SweepMesh(itemName);
            // symmetry is written only when given, so a new item otherwise keeps the Automatic
            // default the docstring names.
            if (symmetryText != null) item.Symmetry = PythonValueConverter.ToEnum<SweepSymmetryEnum>(symmetryText, "symmetry");
            // A missing step count becomes 0 and still passes through the check that refuses
            // negative values.
            item.NumberOfGlobalSmoothSteps = ToNumberOfGlobalSmoothSteps(number_of_global_smooth_steps ?? 0);
            // ApplySweepMesh writes algorithm_2d first, so the QuadWild check below reads
            // SourceMesher after this call's choice of source mesher is on the item.
            ApplySweepMesh(item, algo2D, recombine_min_quality, algoRecombine,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg, optFirstOrder, elements_per_layer);
            // The QuadWild arguments are applied last and refused unless the source surfaces are
            // meshed by QuadWild.
            ApplySweepQuadWild(item, quadWildFlowProfile, quad_wild_alpha, quad_wild_smooth);

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a Gmsh sweep mesh item, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, and the arguments of add_sweep_mesh",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_sweep_mesh(
            object old_name,
            object name = null,
            object selection = null,
            object number_of_global_smooth_steps = null,
            object algorithm_2d = null,
            object recombine_min_quality = null,
            object algorithm_recombine = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null,
            object optimize_first_order_shell = null,
            object elements_per_layer = null,
            object quad_wild_flow_profile = null,
            object quad_wild_alpha = null,
            object quad_wild_smooth = null,
            object symmetry = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            string algo2D = PythonValueConverter.ToText(algorithm_2d, "algorithm_2d", true);
            string algoRecombine = PythonValueConverter.ToText(algorithm_recombine, "algorithm_recombine", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);
            string optFirstOrder = PythonValueConverter.ToText(optimize_first_order_shell, "optimize_first_order_shell", true);
            string quadWildFlowProfile = PythonValueConverter.ToText(quad_wild_flow_profile, "quad_wild_flow_profile", true);
            string symmetryText = PythonValueConverter.ToText(symmetry, "symmetry", true);

            SweepMesh item = this._service.CloneItem<SweepMesh>(oldName);
            // Same order as the add method: symmetry and smoothing steps, then the Gmsh values,
            // then the QuadWild values, which are judged on the algorithm_2d the item now has.
            if (symmetryText != null) item.Symmetry = PythonValueConverter.ToEnum<SweepSymmetryEnum>(symmetryText, "symmetry");
            // Written only when given; ToNumberOfGlobalSmoothSteps refuses negative counts.
            if (number_of_global_smooth_steps != null) item.NumberOfGlobalSmoothSteps = ToNumberOfGlobalSmoothSteps(number_of_global_smooth_steps);
            ApplySweepMesh(item, algo2D, recombine_min_quality, algoRecombine,
                transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg, optFirstOrder, elements_per_layer);
            ApplySweepQuadWild(item, quadWildFlowProfile, quad_wild_alpha, quad_wild_smooth);

            return Replace(oldName, itemName, item, selectionAPI);
        }

        [PythonAPI(
            "Adds a QuadWild shell mesh item for the selected geometry. Every parameter that is not " +
            "given keeps the application default. triangulation_mesher is Gmsh, Netgen or Mmg, " +
            "singularity_position and number_of_search_rounds are at least 0, and transfinite_angle_deg " +
            "lies from 90 to 180. preview=True shows the triangulation without running QuadWild, so " +
            "smooth, alpha, flow_profile, boundary_layer, transfinite_three_sided, transfinite_four_sided " +
            "and transfinite_angle_deg are not used then, and transfinite_angle_deg is not used while " +
            "transfinite_three_sided is 'No' and transfinite_four_sided False; judged on the values the " +
            "item ends up with, an unused one is refused naming the argument that would use it and is " +
            "left out of get_settings.",
            Arguments = "name: str, selection: Selection, " +
                "preview: bool = None, smooth: bool = None, alpha: float = None, " +
                "triangulation_mesher: str = None, flow_profile: str = None, " +
                "keep_files_on_failure: bool = None, debug_visualization: bool = None, " +
                "old_algorithm: bool = None, pin_edge_nodes: bool = None, edge_rotations: bool = None, " +
                "singularity_position: float = None, number_of_search_rounds: int = None, " +
                "boundary_layer: str = None, transfinite_three_sided: str = None, " +
                "transfinite_four_sided: bool = None, transfinite_angle_deg: float = None",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI add_shell_quad_wild(
            object name,
            object selection,
            object preview = null,
            object smooth = null,
            object alpha = null,
            object triangulation_mesher = null,
            object flow_profile = null,
            object keep_files_on_failure = null,
            object debug_visualization = null,
            object old_algorithm = null,
            object pin_edge_nodes = null,
            object edge_rotations = null,
            object singularity_position = null,
            object number_of_search_rounds = null,
            object boundary_layer = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null)
        {
            string itemName = PythonValueConverter.ToText(name, "name");
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection");

            // The enum-valued arguments are converted to text here and become enums inside
            // ApplyShellQuadWild; direction holds flow_profile.
            string mesher = PythonValueConverter.ToText(triangulation_mesher, "triangulation_mesher", true);
            string direction = PythonValueConverter.ToText(flow_profile, "flow_profile", true);
            string boundaryLayer = PythonValueConverter.ToText(boundary_layer, "boundary_layer", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);

            this._service.ValidateNewName(itemName);

            ShellQuadWild item = new ShellQuadWild(itemName);
            // A new item's Preview comes from its constructor unless preview is given, and that
            // value decides which of the other arguments are refused.
            ApplyShellQuadWild(item, preview, smooth, alpha, mesher, direction,
                keep_files_on_failure, debug_visualization, old_algorithm, pin_edge_nodes, edge_rotations, singularity_position,
                number_of_search_rounds, boundaryLayer, transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg);

            this._service.Add(item, itemName, selectionAPI);
            return this[itemName];
        }

        [PythonAPI(
            "Replaces a QuadWild shell mesh item, keeping every value that is not given.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None, " +
                "and the arguments of add_shell_quad_wild",
            Returns = "MeshSetupItem")]
        public MeshSetupItemAPI replace_shell_quad_wild(
            object old_name,
            object name = null,
            object selection = null,
            object preview = null,
            object smooth = null,
            object alpha = null,
            object triangulation_mesher = null,
            object flow_profile = null,
            object keep_files_on_failure = null,
            object debug_visualization = null,
            object old_algorithm = null,
            object pin_edge_nodes = null,
            object edge_rotations = null,
            object singularity_position = null,
            object number_of_search_rounds = null,
            object boundary_layer = null,
            object transfinite_three_sided = null,
            object transfinite_four_sided = null,
            object transfinite_angle_deg = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, "old_name");
            string itemName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);

            string mesher = PythonValueConverter.ToText(triangulation_mesher, "triangulation_mesher", true);
            string direction = PythonValueConverter.ToText(flow_profile, "flow_profile", true);
            string boundaryLayer = PythonValueConverter.ToText(boundary_layer, "boundary_layer", true);
            string transfiniteThreeSided = PythonValueConverter.ToText(transfinite_three_sided, "transfinite_three_sided", true);

            // Here the preview and transfinite switches the item already has are the fallbacks, so
            // an item previewed earlier refuses smooth unless preview=False is given as well.
            ShellQuadWild item = this._service.CloneItem<ShellQuadWild>(oldName);
            ApplyShellQuadWild(item, preview, smooth, alpha, mesher, direction,
                keep_files_on_failure, debug_visualization, old_algorithm, pin_edge_nodes, edge_rotations, singularity_position,
                number_of_search_rounds, boundaryLayer, transfiniteThreeSided, transfinite_four_sided, transfinite_angle_deg);

            return Replace(oldName, itemName, item, selectionAPI);
        }

        /// <summary>
        /// The base class asks for the names through this override; they come from the service.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return this._service.GetNames();
        }

        protected override MeshSetupItem GetItem(string name)
        {
            return this._service.GetItem(name);
        }

        /// <summary>
        /// The wrapper is built from the name and the service, so it looks the item up again when
        /// used rather than holding the item itself.
        /// </summary>
        protected override MeshSetupItemAPI CreateItemAPI(string name)
        {
            return new MeshSetupItemAPI(name, this._service);
        }

        /// <summary>
        /// Duplication, activation, removal and renaming all go directly to the service; this class
        /// adds no checks of its own to them.
        /// </summary>
        protected override void DuplicateItems(string[] names)
        {
            this._service.Duplicate(names);
        }

        protected override void SetItemsActive(MeshSetupItem[] items, bool active)
        {
            this._service.SetActive(items, active);
        }

        protected override void RemoveItems(string[] names)
        {
            this._service.Remove(names);
        }

        protected override void RenameItem(MeshSetupItem item, string newName)
        {
            this._service.Rename(item, newName);
        }

        public override string ToString()
        {
            // The count is the length of the name array; for two items the text starts with
            // "MeshSetupItems(count=2,".
            string[] names = GetItemNames();
            return $"MeshSetupItems(count={names.Length}, names={new StringListAPI(names)})";
        }

        /// <summary>
        /// Replaces an item together with its selection.
        /// </summary>
        private MeshSetupItemAPI Replace(string oldName, string name, MeshSetupItem item, SelectionAPI selection)
        {
            // Passes no extra step, so after the selection change the item keeps the values that
            // were set on it.
            return Replace(oldName, name, item, selection, null);
        }

        /// <summary>
        /// Replaces an item together with its selection and an extra step that runs
        /// after the selection changed.
        /// </summary>
        private MeshSetupItemAPI Replace(
            string oldName,
            string name,
            MeshSetupItem item,
            SelectionAPI selection,
            Action<MeshSetupItem> afterSelectionChanged)
        {
            // The name the service resolves is what gets replaced, and it is the name kept when no
            // new one is given.
            string oldItemName = this._service.ResolveItem(oldName).Name;
            string itemName = name ?? oldItemName;

            // The old name, the item, the final name, the selection and the optional step all go
            // to the service in one call.
            this._service.Replace(oldItemName, item, itemName, selection, afterSelectionChanged);
            // The API object is looked up under the final name, so a renamed item is found under
            // its new name.
            return this[itemName];
        }

        /// <summary>
        /// Bases the sizes on the part defaults of the item's selection when its values are
        /// not given, so a new selection comes with its own sizes, like the dialog offers.
        /// Returns null when the values are given.
        /// </summary>
        private Action<MeshSetupItem> GetPartDefaultsRebuild(bool valuesGiven)
        {
            // With values given there is no rebuild, so the values just applied stay as set.
            if (valuesGiven) return null;
            // The delegate tests the item type when it runs. Meshing parameters and shell MMG
            // items get their part defaults applied; any other type passes through unchanged.
            return delegate (MeshSetupItem item)
            {
                MeshingParameters parameters = item as MeshingParameters;
                if (parameters != null)
                {
                    this._service.ApplyPartDefaults(parameters);
                    return;
                }
                ShellMmg shellMmg = item as ShellMmg;
                if (shellMmg != null) this._service.ApplyPartDefaults(shellMmg);
            };
        }

        /// <summary>
        /// Tells whether any of the values was given.
        /// </summary>
        private static bool IsAnyGiven(params object[] values)
        {
            // Stops at the first non-null argument; an empty argument list, or all None, gives
            // false.
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] != null) return true;
            }
            return false;
        }

        private static void ApplyLocalMeshSize(LocalMeshSize item, object elementSize, object numberOfElements)
        {
            // Both at once are refused, even though number_of_elements would otherwise be ignored
            // after the early return below.
            if (elementSize != null && numberOfElements != null)
                throw new PythonAPIException("Only one of 'element_size' and 'number_of_elements' can be given.");

            if (elementSize != null)
            {
                double size = PythonValueConverter.ToFiniteDouble(elementSize, "element_size");
                // The lower bound is 1e-10 rather than 0, so 0 and 5e-11 are refused and 1e-10 is
                // accepted.
                if (size < 1e-10)
                    throw new PythonAPIException("The argument 'element_size' must be larger than 0 (at least 1e-10), but " + size + " was given.");

                // The type is switched together with the value, so the mode and the size always
                // change as a pair.
                item.Type = LocalMeshSizeTypeEnum.ELEMENT_SIZE;
                item.MeshSize = size;
                return;
            }

            if (numberOfElements != null)
            {
                int count = PythonValueConverter.ToInt(numberOfElements, "number_of_elements");
                // Zero and negative counts are refused; 1 is the smallest accepted.
                if (count < 1)
                    throw new PythonAPIException("The argument 'number_of_elements' must be at least 1, but " + count + " was given.");

                item.Type = LocalMeshSizeTypeEnum.NUM_OF_ELEMENTS;
                item.NumOfElements = count;
            }
        }

        private static void ApplyMeshingParameters(
            MeshingParameters item,
            object maxSize,
            object minSize,
            object grading,
            object elementsPerEdge,
            object elementsPerCurve,
            object secondOrder,
            object midsideNodesOnGeometry,
            object relativeSize,
            object factorMax,
            object factorMin,
            object splitCompoundMesh,
            object mergeCompoundParts,
            object mergeCells)
        {
            bool? relative = null;
            // Parsed first because the mode decides whether factor_max and factor_min may be given
            // at all.
            if (relativeSize != null) relative = PythonValueConverter.ToBool(relativeSize, "relative_size");

            // Which sizes Netgen uses, with the mode the item will have after the change.
            bool netgenFactorsUsed = relative ?? IsRelativeSizeUsed(item);
            // An item with RelativeSize true but AdvancedView false is not in relative mode. A
            // call giving only factor_max is therefore refused, with the note that the item keeps
            // relative_size=False.
            if (!netgenFactorsUsed && (factorMax != null || factorMin != null))
            {
                // The note is added only when the mode came from the item and not from this call.
                string place = relative == null ? ", which the item keeps," : "";
                // Only one argument is named, and factor_max wins when both factors were given.
                throw new PythonAPIException("The argument '" + (factorMax != null ? "factor_max" : "factor_min") +
                    "' is not used with relative_size=False" + place +
                    " as the mesh is then sized by max_size and min_size. Give relative_size=True to size it by" +
                    " factor_max and factor_min.");
            }

            // isLength false makes both factors pass ToFactor, so each lies in (0, 1]. A null
            // result means neither factor was given.
            double[] factorRange = ResolveRange(factorMax, factorMin, item.FactorMax, item.FactorMin,
                "factor_max", "factor_min", false);
            // isLength true makes both sizes pass ToNonNegative, so 0 is allowed; the pair is then
            // checked for min not above max.
            double[] sizeRange = ResolveRange(maxSize, minSize, item.MaxH, item.MinH, "max_size", "min_size", true);
            // Grading uses the same (0, 1] check as the factors: 0 is refused, 1 is accepted.
            double? grad = ToFraction(grading, "grading");
            double? perEdge = ToPositive(elementsPerEdge, "elements_per_edge");
            double? perCurve = ToPositive(elementsPerCurve, "elements_per_curve");
            bool? secondOrderValue = secondOrder == null
                ? (bool?)null : PythonValueConverter.ToBool(secondOrder, "second_order");
            bool? midsideNodes = midsideNodesOnGeometry == null
                ? (bool?)null : PythonValueConverter.ToBool(midsideNodesOnGeometry, "midside_nodes_on_geometry");
            // Judged on the effective second order. midside_nodes_on_geometry=True is accepted
            // together with second_order=True, but refused alone on an item that has second order
            // off.
            if (midsideNodes != null && !(secondOrderValue ?? item.SecondOrder))
            {
                throw new PythonAPIException("The argument 'midside_nodes_on_geometry' is used only for " +
                    "second order elements, so it cannot be given with second_order=False" +
                    (secondOrderValue == null ? ", which the item keeps" : "") +
                    (secondOrderValue == null ? ". Give second_order=True as well." : "."));
            }

            // Both compound flags are resolved to the values the item will end up with, so the
            // rule below also covers a flag the call leaves unchanged.
            bool compoundSplit = splitCompoundMesh == null
                ? item.SplitCompoundMesh : PythonValueConverter.ToBool(splitCompoundMesh, "split_compound_mesh");
            bool compoundMerge = mergeCompoundParts == null
                ? item.MergeCompoundParts : PythonValueConverter.ToBool(mergeCompoundParts, "merge_compound_parts");
            bool? mergeVolumes = mergeCells == null
                ? (bool?)null : PythonValueConverter.ToBool(mergeCells, "merge_cells");
            // Giving merge_compound_parts=True to an item that keeps SplitCompoundMesh true is
            // refused, and the message asks to pass the other flag as False.
            if (compoundSplit && compoundMerge)
            {
                throw new PythonAPIException("The arguments 'split_compound_mesh' and 'merge_compound_parts' " +
                    "cannot both be True" +
                    (splitCompoundMesh != null && mergeCompoundParts != null ? "." :
                    ", and the item keeps the other one True; pass it as False."));
            }

            // relative_size only chooses which sizes the Netgen mesh uses; Gmsh, Mmg and the
            // local mesh sizes always use the absolute limits. The other mode's values stay
            // stored, so switching back restores them.
            if (relative != null)
            {
                // relative_size=False clears only RelativeSize; AdvancedView is left as it was,
                // and IsRelativeSizeUsed then reads false either way.
                item.RelativeSize = relative.Value;
                // The relative sizes are used only with the advanced view turned on.
                if (relative.Value) item.AdvancedView = true;
            }
            if (factorRange != null)
            {
                // ResolveRange has already made sure the new minimum is not above the new maximum.
                // The current minimum lets SetOrderedRange pick the write order.
                SetOrderedRange(factorRange[0], factorRange[1], item.FactorMin,
                    delegate (double value) { item.FactorMax = value; },
                    delegate (double value) { item.FactorMin = value; });
            }
            if (sizeRange != null)
            {
                // The same ordering applies to the absolute sizes. For example, MaxH 10 and MinH 5
                // changed to 2 and 1 write MinH first, so no step leaves the maximum below the
                // minimum.
                SetOrderedRange(sizeRange[0], sizeRange[1], item.MinH,
                    delegate (double value) { item.MaxH = value; },
                    delegate (double value) { item.MinH = value; });
            }
            // From here on each value is written only when given. All checks above have passed, so
            // the writes in this method are not cut off halfway by a refusal.
            if (grad != null) item.Grading = grad.Value;
            if (perEdge != null) item.ElementsPerEdge = perEdge.Value;
            if (perCurve != null) item.ElementsPerCurve = perCurve.Value;
            if (secondOrderValue != null) item.SecondOrder = secondOrderValue.Value;
            if (midsideNodes != null) item.MidsideNodesOnGeometry = midsideNodes.Value;
            // The two compound flags are written as a pair when either was given; the one not
            // given is rewritten with its own stored value.
            if (splitCompoundMesh != null || mergeCompoundParts != null)
            {
                item.SplitCompoundMesh = compoundSplit;
                item.MergeCompoundParts = compoundMerge;
            }
            // merge_cells has no dependency on the other values and is written on its own.
            if (mergeVolumes != null) item.MergeCells = mergeVolumes.Value;
        }

        /// <summary>
        /// Resolves a max/min pair against the current values. Only a given side
        /// changes; the other keeps the item's value.
        /// </summary>
        internal static double[] ResolveRange(
            object maxValue,
            object minValue,
            double currentMax,
            double currentMin,
            string maxName,
            string minName,
            bool isLength)
        {
            // Null tells the caller there is nothing to write.
            if (maxValue == null && minValue == null) return null;

            // The side that is not given keeps the item's value, and the order check below
            // compares against that value.
            double max = currentMax;
            double min = currentMin;
            if (maxValue != null) max = isLength ? ToNonNegative(maxValue, maxName) : ToFactor(maxValue, maxName);
            if (minValue != null) min = isLength ? ToNonNegative(minValue, minName) : ToFactor(minValue, minName);
            // For example, an item keeping max_size 4 with min_size=6 given is refused, and the
            // message tells the caller that max_size stays at 4 and should be passed as well.
            if (min > max)
            {
                string place = maxValue == null
                    ? " The item keeps '" + maxName + "' at " + max + "; pass it as well."
                    : minValue == null
                        ? " The item keeps '" + minName + "' at " + min + "; pass it as well."
                        : "";
                throw new PythonAPIException("The argument '" + minName + "' (" + min +
                    ") must not be larger than '" + maxName + "' (" + max + ")." + place);
            }
            // The array holds the maximum first and the minimum second, which is how
            // ApplyMeshingParameters indexes it.
            return new double[] { max, min };
        }

        /// <summary>
        /// Applies a max/min pair in the order that keeps the range valid. When the
        /// new maximum is smaller than the minimum the item holds, the minimum is
        /// applied first.
        /// </summary>
        internal static void SetOrderedRange(
            double max,
            double min,
            double currentMin,
            System.Action<double> setMax,
            System.Action<double> setMin)
        {
            // Given a stored range that is valid and min not above max, either branch keeps every
            // step valid. When max is at least currentMin, writing max first cannot drop it below
            // the stored minimum. Otherwise min is written first, and it lies at or below the new
            // max, which lies below the old minimum.
            if (max >= currentMin)
            {
                setMax(max);
                setMin(min);
            }
            else
            {
                // Example: stored min 5, new max 2 and min 1. Writing 1 first leaves min 1 with
                // the old max, and then max 2.
                setMin(min);
                setMax(max);
            }
        }

        private static double ToNonNegative(object value, string argumentName)
        {
            // Zero is accepted; only negative numbers are refused, with the argument name in the
            // message.
            double number = PythonValueConverter.ToFiniteDouble(value, argumentName);
            if (number < 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must be larger or equal to 0, but " + number + " was given.");
            return number;
        }

        private static double ToFactor(object value, string argumentName)
        {
            double factor = PythonValueConverter.ToFiniteDouble(value, argumentName);
            // The range is (0, 1]: 0 and 1.5 are refused, 1 is accepted.
            if (factor <= 0 || factor > 1)
                throw new PythonAPIException("The argument '" + argumentName + "' must be larger than 0 and at most 1, but " + factor + " was given.");
            return factor;
        }

        private static double? ToFraction(object value, string argumentName)
        {
            // A null-passing wrapper, so an argument that is not given stays null and the item
            // keeps its value.
            return value == null ? null : (double?)ToFactor(value, argumentName);
        }

        private static double? ToPositive(object value, string argumentName)
        {
            if (value == null) return null;
            double number = PythonValueConverter.ToFiniteDouble(value, argumentName);
            // Zero is refused as well as negatives, unlike ToNonNegative.
            if (number <= 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must be larger than 0, but " + number + " was given.");
            return number;
        }

        private static int? ToNonNegativeInt(object value, string argumentName)
        {
            if (value == null) return null;
            int number = PythonValueConverter.ToInt(value, argumentName);
            // Used for counts that may be 0, such as the optimise steps and
            // number_of_search_rounds.
            if (number < 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must be larger or equal to 0, but " + number + " was given.");
            return number;
        }

        /// <summary>
        /// Converts an angle and checks that it lies in the range, with or without its bounds.
        /// </summary>
        private static double? ToAngle(object value, string argumentName, double min, double max, bool inclusive)
        {
            if (value == null) return null;
            double number = PythonValueConverter.ToFiniteDouble(value, argumentName);
            // With inclusive false the bounds themselves are refused: Netgen's (0, 180) refuses
            // 180 and accepts 179.9. With inclusive true, QuadWild's [90, 180] accepts both 90 and
            // 180.
            bool outOfRange = inclusive ? number < min || number > max : number <= min || number >= max;
            // The message wording follows the mode, so the caller sees whether the bounds were
            // allowed.
            if (outOfRange)
                throw new PythonAPIException("The argument '" + argumentName + "' must lie " +
                    (inclusive ? "from " + min + " to " + max : "between " + min + " and " + max + ", both excluded") +
                    ", but " + number + " was given.");
            return number;
        }

        internal static double ToThickness(object value)
        {
            double number = PythonValueConverter.ToFiniteDouble(value, "thickness");
            // Zero and negative thicknesses are refused; internal so other code in the assembly
            // can share the check.
            if (number <= 0)
                throw new PythonAPIException("The argument 'thickness' must be larger than 0, but " + number + " was given.");
            return number;
        }

        private static int ToNumberOfGlobalSmoothSteps(object value)
        {
            int number = PythonValueConverter.ToInt(value, "number_of_global_smooth_steps");
            // Zero is allowed and means no global smoothing steps are requested.
            if (number < 0)
                throw new PythonAPIException("The argument 'number_of_global_smooth_steps' must be 0 or larger, but " + number + " was given.");
            return number;
        }

        internal static int ToNumberOfLayers(object value)
        {
            int number = PythonValueConverter.ToInt(value, "number_of_layers");
            // A shell thickened into zero layers is refused, so 1 is the smallest count.
            if (number < 1)
                throw new PythonAPIException("The argument 'number_of_layers' must be at least 1, but " + number + " was given.");
            return number;
        }

        private static void ApplyNetgenMesh(
            NetgenMesh item,
            object numberOfOptimizeSteps2D,
            object numberOfOptimizeSteps3D,
            object quadDominated,
            string transfiniteThreeSided,
            object transfiniteFourSided,
            object transfiniteAngle)
        {
            int? steps2D = ToNonNegativeInt(numberOfOptimizeSteps2D, "number_of_optimize_steps_2d");
            int? steps3D = ToNonNegativeInt(numberOfOptimizeSteps3D, "number_of_optimize_steps_3d");
            // The effective switches combine given and stored values, so the angle check below
            // sees the state the item will end up in.
            TransfiniteThreeSidedEnum threeSided = ToTransfiniteThreeSided(transfiniteThreeSided, item.TransfiniteThreeSided);
            bool fourSided = transfiniteFourSided == null
                ? item.TransfiniteFourSided
                : PythonValueConverter.ToBool(transfiniteFourSided, "transfinite_four_sided");
            // The unused check runs before the range check, so an angle of 200 with both switches
            // off gets the unused message rather than the range message.
            RefuseUnusedTransfiniteAngle(transfiniteAngle, threeSided, fourSided);
            // Netgen's angle excludes both bounds, unlike QuadWild's inclusive 90 to 180.
            double? angle = ToAngle(transfiniteAngle, "transfinite_angle_deg", 0, 180, false);

            if (steps2D != null) item.OptimizeSteps2D = steps2D.Value;
            if (steps3D != null) item.OptimizeSteps3D = steps3D.Value;
            if (quadDominated != null) item.QuadDominated = PythonValueConverter.ToBool(quadDominated, "quad_dominated");
            // Both switches are always written; when they were not given they hold the stored
            // values, which leaves the item unchanged.
            item.TransfiniteThreeSided = threeSided;
            item.TransfiniteFourSided = fourSided;
            if (angle != null) item.TransfiniteAngleDeg = angle.Value;
        }

        private static void ApplyShellMmg(
            ShellMmg item,
            object relativeSize,
            object relativeHausdorff,
            object hausdorff,
            object keepModelEdges)
        {
            bool? relative = null;
            if (relativeSize != null) relative = PythonValueConverter.ToBool(relativeSize, "relative_size");
            double? relativeHausdorffValue = ToPositive(relativeHausdorff, "relative_hausdorff");
            double? hausdorffValue = ToPositive(hausdorff, "hausdorff");

            // The effective mode combines the given relative_size with the stored one; place adds
            // the note only when the mode came from the item.
            bool effectiveRelative = relative ?? item.RelativeSize;
            string place = relative == null ? ", which the item keeps," : "";
            // For example, an item with RelativeSize true refuses hausdorff=0.1 alone. Giving
            // relative_size=False together with hausdorff=0.1 is accepted, and the stored
            // relative_hausdorff is kept for a later switch back.
            if (effectiveRelative && hausdorffValue != null)
            {
                throw new PythonAPIException("The argument 'hausdorff' is not used with relative_size=True" + place +
                    " as the distance is then relative_hausdorff. Give relative_size=False to use hausdorff.");
            }
            if (!effectiveRelative && relativeHausdorffValue != null)
            {
                throw new PythonAPIException("The argument 'relative_hausdorff' is not used with relative_size=False" + place +
                    " as the distance is then hausdorff. Give relative_size=True to use relative_hausdorff.");
            }

            // All four writes come after both checks, so a refusal leaves the item as it was.
            if (relative != null) item.RelativeSize = relative.Value;
            if (relativeHausdorffValue != null) item.RelativeHausdorff = relativeHausdorffValue.Value;
            if (hausdorffValue != null) item.Hausdorff = hausdorffValue.Value;
            if (keepModelEdges != null) item.KeepModelEdges = PythonValueConverter.ToBool(keepModelEdges, "keep_model_edges");
        }

        private static void ApplyTetrahedralGmsh(
            TetrahedralGmsh item,
            string algorithm2D,
            string algorithm3D,
            object recombineMinQuality,
            string algorithmRecombine,
            string transfiniteThreeSided,
            object transfiniteFourSided,
            object transfiniteAngle,
            string optimizeFirstOrderSolid,
            string optimizeHighOrder)
        {
            // The algorithms are written before ApplyRecombination checks its values, but a
            // refusal there still stops the caller before Add or Replace.
            ApplyAlgorithms(item, algorithm2D, algorithm3D);
            // Judged on the effective recombination algorithm and transfinite switches, as
            // described on ApplyRecombination.
            ApplyRecombination(item, recombineMinQuality, algorithmRecombine, transfiniteThreeSided, transfiniteFourSided, transfiniteAngle);
            // The optimise settings are written only when given and otherwise keep the stored
            // choice.
            if (optimizeFirstOrderSolid != null)
                item.OptimizeFirstOrderSolid = PythonValueConverter.ToEnum<GmshOptimizeFirstOrderSolidEnum>(optimizeFirstOrderSolid, "optimize_first_order_solid");
            if (optimizeHighOrder != null)
                item.OptimizeHighOrder = PythonValueConverter.ToEnum<GmshOptimizeHighOrderEnum>(optimizeHighOrder, "optimize_high_order");
        }

        private static void ApplyShellGmsh(
            ShellGmsh item,
            string algorithm2D,
            object recombineMinQuality,
            string algorithmRecombine,
            string transfiniteThreeSided,
            object transfiniteFourSided,
            object transfiniteAngle,
            string optimizeFirstOrderShell)
        {
            // Passing null for the 3D algorithm keeps the stored value, as a shell has no volume
            // to mesh.
            ApplyAlgorithms(item, algorithm2D, null);
            ApplyRecombination(item, recombineMinQuality, algorithmRecombine, transfiniteThreeSided, transfiniteFourSided, transfiniteAngle);
            ApplyOptimizeFirstOrderShell(item, optimizeFirstOrderShell);
        }

        private static void ApplyTransfiniteMesh(
            TransfiniteMesh item,
            string algorithm2D,
            string algorithm3D,
            object recombine,
            object transfiniteAngle,
            string transfiniteThreeSided)
        {
            ApplyAlgorithms(item, algorithm2D, algorithm3D);
            if (recombine != null)
                item.AlgorithmRecombine = PythonValueConverter.ToBool(recombine, "recombine") ? GmshAlgorithmRecombineEnum.SIMPLE : GmshAlgorithmRecombineEnum.NONE;
            // Only the finiteness check applies here; no range and no usage test, matching the
            // text of GmshValueRanges.
            ApplyTransfiniteAngle(item, transfiniteAngle);
            // The three-sided mode is written after the angle, and the four-sided switch is not
            // touched on this path.
            if (transfiniteThreeSided != null)
                item.TransfiniteThreeSided = PythonValueConverter.ToEnum<TransfiniteThreeSidedEnum>(transfiniteThreeSided, "transfinite_three_sided");
        }

        private static void ApplySweepMesh(
            SweepMesh item,
            string algorithm2D,
            object recombineMinQuality,
            string algorithmRecombine,
            string transfiniteThreeSided,
            object transfiniteFourSided,
            object transfiniteAngle,
            string optimizeFirstOrderShell,
            object elementsPerLayer)
        {
            // Sweep items store their 2D algorithm in their own enum, so ApplyAlgorithms is not
            // used for them.
            if (algorithm2D != null)
                item.SweepAlgorithmMesh2D = PythonValueConverter.ToEnum<SweepAlgorithmMesh2DEnum>(algorithm2D, "algorithm_2d");
            ApplyRecombination(item, recombineMinQuality, algorithmRecombine, transfiniteThreeSided, transfiniteFourSided, transfiniteAngle);
            ApplyOptimizeFirstOrderShell(item, optimizeFirstOrderShell);
            // Runs last; an empty list or a count below 1 is refused there.
            ApplyElementsPerLayer(item, elementsPerLayer);
        }

        /// <summary>
        /// The QuadWild settings of a sweep item. They are used only while the source surfaces
        /// are meshed with QuadWild, so naming one otherwise is refused.
        /// </summary>
        private static void ApplySweepQuadWild(SweepMesh item, string flowProfile, object alpha, object smooth)
        {
            // Judged on the source mesher the item has after ApplySweepMesh, so this call's
            // algorithm_2d counts.
            if (item.SourceMesher != SweepSourceMesherEnum.QUADWILD)
            {
                // Only the first given argument is named, in the order flow profile, alpha,
                // smooth.
                string name = flowProfile != null ? "quad_wild_flow_profile" :
                              alpha != null ? "quad_wild_alpha" :
                              smooth != null ? "quad_wild_smooth" : null;
                if (name != null)
                {
                    // The message includes the 2D algorithm the item has, so the caller sees which
                    // source mesher is in use.
                    throw new PythonAPIException("The argument '" + name + "' is used only with " +
                        "algorithm_2d='QuadWild', but the item meshes the source surfaces with " +
                        item.SweepAlgorithmMesh2D + ". Give algorithm_2d='QuadWild' to use it.");
                }
            }
            if (flowProfile != null) item.QuadWildFlowProfile = PythonValueConverter.ToEnum<QuadWildFlowProfileEnum>(flowProfile, "quad_wild_flow_profile");
            if (alpha != null)
            {
                double number = PythonValueConverter.ToFiniteDouble(alpha, "quad_wild_alpha");
                // Both ends are allowed: 0 and 1 are accepted, -0.1 and 1.01 are refused.
                if (number < 0 || number > 1)
                    throw new PythonAPIException("The argument 'quad_wild_alpha' must lie from 0 to 1, but " + number + " was given.");
                item.QuadWildAlpha = number;
            }
            if (smooth != null) item.QuadWildSmooth = PythonValueConverter.ToBool(smooth, "quad_wild_smooth");
        }

        /// <summary>
        /// With the preview on, the smoothing, the flow profile, the boundary layer and the
        /// transfinite settings are not used, so naming one without turning the preview off
        /// is refused. The transfinite angle is judged again with the effective switches.
        /// </summary>
        private static void ApplyShellQuadWild(
            ShellQuadWild item,
            object preview,
            object smooth,
            object alpha,
            string triangulationMesher,
            string flowProfile,
            object keepFilesOnFailure,
            object debugVisualization,
            object oldAlgorithm,
            object pinEdgeNodes,
            object edgeRotations,
            object singularityPosition,
            object numberOfSearchRounds,
            string boundaryLayer,
            string transfiniteThreeSided,
            object transfiniteFourSided,
            object transfiniteAngle)
        {
            // The effective preview decides what may be given; a stored preview counts when the
            // call does not set it.
            bool previewValue = preview == null ? item.Preview : PythonValueConverter.ToBool(preview, "preview");
            if (previewValue)
            {
                // Only the first given argument of the chain is named in the refusal.
                string name = smooth != null ? "smooth" :
                              alpha != null ? "alpha" :
                              flowProfile != null ? "flow_profile" :
                              boundaryLayer != null ? "boundary_layer" :
                              transfiniteThreeSided != null ? "transfinite_three_sided" :
                              transfiniteFourSided != null ? "transfinite_four_sided" :
                              transfiniteAngle != null ? "transfinite_angle_deg" : null;
                if (name != null)
                {
                    throw new PythonAPIException("The argument '" + name + "' is not used with preview=True" +
                        (preview == null ? ", which the item keeps," : "") +
                        " as the preview shows the triangulation without running QuadWild. Give preview=False to use it.");
                }
            }
            // The switches fall back to the stored values, so an angle is judged on what the item
            // will hold.
            TransfiniteThreeSidedEnum threeSided = ToTransfiniteThreeSided(transfiniteThreeSided, item.TransfiniteThreeSided);
            bool fourSided = transfiniteFourSided == null
                ? item.TransfiniteFourSided
                : PythonValueConverter.ToBool(transfiniteFourSided, "transfinite_four_sided");
            // Judged on the effective transfinite switches.
            RefuseUnusedTransfiniteAngle(transfiniteAngle, threeSided, fourSided);
            // The unused check above runs first; here the angle must lie from 90 to 180, both
            // included.
            double? angle = ToAngle(transfiniteAngle, "transfinite_angle_deg", 90, 180, true);

            // Preview is always written; when not given this writes back the stored value.
            item.Preview = previewValue;
            if (smooth != null) item.Smooth = PythonValueConverter.ToBool(smooth, "smooth");
            // alpha only has to be finite here, unlike quad_wild_alpha on the sweep item, which
            // must lie from 0 to 1.
            if (alpha != null) item.Alpha = PythonValueConverter.ToFiniteDouble(alpha, "alpha");
            if (triangulationMesher != null)
                item.TriangulationMesher = PythonValueConverter.ToEnum<MesherTypeEnum>(triangulationMesher, "triangulation_mesher");
            if (flowProfile != null) item.FlowProfile = PythonValueConverter.ToEnum<QuadWildFlowProfileEnum>(flowProfile, "flow_profile");
            if (keepFilesOnFailure != null) item.KeepFilesOnFailure = PythonValueConverter.ToBool(keepFilesOnFailure, "keep_files_on_failure");
            if (debugVisualization != null) item.DebugVisualization = PythonValueConverter.ToBool(debugVisualization, "debug_visualization");
            if (oldAlgorithm != null) item.OldAlgorithm = PythonValueConverter.ToBool(oldAlgorithm, "old_algorithm");
            if (pinEdgeNodes != null) item.PinEdgeNodes = PythonValueConverter.ToBool(pinEdgeNodes, "pin_edge_nodes");
            if (edgeRotations != null) item.EdgeRotations = PythonValueConverter.ToBool(edgeRotations, "edge_rotations");
            // singularity_position must be 0 or larger; this check runs after the earlier writes,
            // so an add refused here still adds nothing.
            if (singularityPosition != null)
            {
                double position = PythonValueConverter.ToFiniteDouble(singularityPosition, "singularity_position");
                if (position < 0)
                    throw new PythonAPIException("The argument 'singularity_position' must be larger or equal to 0, but " + position + " was given.");
                item.SingularityPosition = position;
            }
            // number_of_search_rounds must be 0 or larger and is stored as CountSearch.
            int? searchRounds = ToNonNegativeInt(numberOfSearchRounds, "number_of_search_rounds");
            if (searchRounds != null) item.CountSearch = searchRounds.Value;
            if (boundaryLayer != null) item.BoundaryLayer = PythonValueConverter.ToEnum<QuadWildBoundaryLayerEnum>(boundaryLayer, "boundary_layer");
            // The effective switches are always written, so a call that gives neither leaves them
            // as they were.
            item.TransfiniteThreeSided = threeSided;
            item.TransfiniteFourSided = fourSided;
            if (angle != null) item.TransfiniteAngleDeg = angle.Value;
        }

        private static void ApplyAlgorithms(GmshSetupItem item, string algorithm2D, string algorithm3D)
        {
            // The enum conversion runs only for a given text, so an unknown algorithm name throws
            // from ToEnum before its field is written.
            if (algorithm2D != null)
                item.AlgorithmMesh2D = PythonValueConverter.ToEnum<GmshAlgorithmMesh2DEnum>(algorithm2D, "algorithm_2d");
            if (algorithm3D != null)
                item.AlgorithmMesh3D = PythonValueConverter.ToEnum<GmshAlgorithmMesh3DEnum>(algorithm3D, "algorithm_3d");
        }

        /// <summary>
        /// Validates the recombination values against the ones the item ends up with, so
        /// a quality or angle that nothing uses is refused instead of silently kept: the
        /// min quality needs a recombination algorithm and the angle a face that may be
        /// structured.
        /// </summary>
        private static void ApplyRecombination(
            GmshSetupItem item,
            object recombineMinQuality,
            string algorithmRecombine,
            string transfiniteThreeSided,
            object transfiniteFourSided,
            object transfiniteAngle)
        {
            // All three deciding values are resolved first: the given ones are parsed, and the
            // missing ones come from the item.
            GmshAlgorithmRecombineEnum algorithm = algorithmRecombine == null
                ? item.AlgorithmRecombine
                : PythonValueConverter.ToEnum<GmshAlgorithmRecombineEnum>(algorithmRecombine, "algorithm_recombine");
            TransfiniteThreeSidedEnum threeSided = ToTransfiniteThreeSided(transfiniteThreeSided, item.TransfiniteThreeSided);
            bool fourSided = transfiniteFourSided == null
                ? item.TransfiniteFourSided
                : PythonValueConverter.ToBool(transfiniteFourSided, "transfinite_four_sided");

            // Refused only if nothing recombines after the call. Giving recombine_min_quality
            // together with a new algorithm_recombine is accepted, even when the item had NONE
            // before.
            if (recombineMinQuality != null && algorithm == GmshAlgorithmRecombineEnum.NONE)
            {
                throw new PythonAPIException("The argument 'recombine_min_quality' is not used with " +
                    "algorithm_recombine='None'" + (algorithmRecombine == null ? ", which the item keeps," : "") +
                    " as no triangles are then recombined. Give another algorithm_recombine to use it.");
            }
            // The angle check uses the same effective switches as the writes below.
            RefuseUnusedTransfiniteAngle(transfiniteAngle, threeSided, fourSided);
            // Quality and angle only have to be finite here; the range text in GmshValueRanges
            // asks no more.
            double? quality = recombineMinQuality == null
                ? (double?)null : PythonValueConverter.ToFiniteDouble(recombineMinQuality, "recombine_min_quality");
            double? angle = transfiniteAngle == null
                ? (double?)null : PythonValueConverter.ToFiniteDouble(transfiniteAngle, "transfinite_angle_deg");

            // The algorithm and both switches are always written, so values that were not given
            // are written back unchanged.
            item.AlgorithmRecombine = algorithm;
            if (quality != null) item.RecombineMinQuality = quality.Value;
            item.TransfiniteThreeSided = threeSided;
            item.TransfiniteFourSided = fourSided;
            if (angle != null) item.TransfiniteAngleDeg = angle.Value;
        }

        private static TransfiniteThreeSidedEnum ToTransfiniteThreeSided(string transfiniteThreeSided, TransfiniteThreeSidedEnum kept)
        {
            // A given text is parsed; otherwise the kept value passes through unchanged.
            return transfiniteThreeSided == null
                ? kept : PythonValueConverter.ToEnum<TransfiniteThreeSidedEnum>(transfiniteThreeSided, "transfinite_three_sided");
        }

        /// <summary>
        /// The transfinite angle is used only while a face may be structured: transfinite_three_sided
        /// other than No or transfinite_four_sided True. Judged on the effective value of both, so
        /// an item already using the angle may still disable the faces it applies to.
        /// </summary>
        private static void RefuseUnusedTransfiniteAngle(
            object transfiniteAngle,
            TransfiniteThreeSidedEnum transfiniteThreeSided,
            bool transfiniteFourSided)
        {
            // Returns unless an angle is given while the effective three-sided mode is No and
            // four-sided is off. So an item that already uses the angle may turn both switches
            // off, provided the same call gives no angle.
            if (transfiniteAngle == null || transfiniteThreeSided != TransfiniteThreeSidedEnum.No ||
                transfiniteFourSided)
            {
                return;
            }
            // The message names both switches, because either one turns the angle back on.
            throw new PythonAPIException("The argument 'transfinite_angle_deg' is not used while the item " +
                "ends up with transfinite_three_sided='No' and transfinite_four_sided=False, as no face is " +
                "then structured. Give transfinite_three_sided or transfinite_four_sided to use it.");
        }

        private static void ApplyTransfiniteAngle(GmshSetupItem item, object transfiniteAngle)
        {
            if (transfiniteAngle == null) return;
            // Written without a range check; only the finite conversion applies.
            item.TransfiniteAngleDeg = PythonValueConverter.ToFiniteDouble(transfiniteAngle, "transfinite_angle_deg");
        }

        private static void ApplyOptimizeFirstOrderShell(GmshSetupItem item, string optimizeFirstOrderShell)
        {
            // An optimise setting that is not given keeps the stored choice.
            if (optimizeFirstOrderShell == null) return;
            item.OptimizeFirstOrderShell = PythonValueConverter.ToEnum<GmshOptimizeFirstOrderShellEnum>(optimizeFirstOrderShell, "optimize_first_order_shell");
        }

        private static void ApplyElementsPerLayer(GmshSetupItem item, object elementsPerLayer)
        {
            if (elementsPerLayer == null) return;
            // A null or empty result is refused, so a sweep item never ends up with an empty layer
            // list.
            double[] values = PythonDoubleListConverter.ToDoubleArray(elementsPerLayer, "elements_per_layer");
            if (values == null || values.Length == 0)
                throw new PythonAPIException("The argument 'elements_per_layer' must not be empty.");
            int[] counts = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Each value becomes an int, and a count below 1 is refused. For example, [4, 2]
                // gives the counts {4, 2}, while [3, 0] is refused.
                counts[i] = PythonValueConverter.ToInt(values[i], "elements_per_layer");
                if (counts[i] < 1)
                    throw new PythonAPIException("Each value of 'elements_per_layer' must be larger than zero.");
            }
            // The whole list is replaced; values from an earlier list are not merged in.
            item.NumOfElementsPerLayer = counts;
        }
    }
}
