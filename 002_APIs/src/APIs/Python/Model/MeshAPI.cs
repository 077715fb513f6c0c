/*
 * Exposes model meshing to Python scripts. MeshAPI converts the Python arguments it needs and
 * hands each call to one of two services. Part meshing goes to MeshSetupItemService, and every
 * other operation goes to MeshToolService. MeshToolService checks the arguments against the
 * current model from ModelResolver and turns selections and regions into mesh data. Only then does
 * it forward the request to the IPythonMeshGateway. That gateway can be null in a context without
 * model changes, in which case the change is refused with an error. Remeshing is the one method
 * that needs the gateway before it can check its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using Python.Runtime;

namespace APIs.Python.Model
{
    /// <summary>Meshing of the model and access to its mesh setup items.</summary>
    public class MeshAPI : BaseAPI
    {
        #region Fields
        /// <summary>
        /// Shared with setup_items, so meshing and the item list work on the same service state.
        /// </summary>
        private readonly MeshSetupItemService _service;
        /// <summary>
        /// Every call except generate is delegated to this service.
        /// </summary>
        private readonly MeshToolService _toolService;
        private readonly MeshSetupItemsAPI _setupItems;
        #endregion

        #region Properties
        [PythonAPI("The mesh setup items of the model.", Returns="MeshSetupItems")]
        public MeshSetupItemsAPI setup_items => _setupItems;
        #endregion
        #region Constructors
        /// <summary>
        /// Built only inside the assembly. The setup item collection wraps the same service
        /// instance that generate uses.
        /// </summary>
        internal MeshAPI(MeshSetupItemService service, MeshToolService toolService)
        {
            _service = service;
            _toolService = toolService;
            _setupItems = new MeshSetupItemsAPI(service);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Names are first narrowed to meshable parts by ResolveMeshablePartNames, and the
        /// dictionary from CreateMeshes is returned unchanged.
        /// </summary>
        [PythonAPI("Meshes the named geometry parts using command history. The call returns when the meshing has finished. It reports every named part with the reason it was not meshed, and an empty reason for one that was, because meshing several parts can succeed for some of them. A call that meshes nothing at all raises instead, and records no command.", Arguments="part_names: list[str] or str", Returns="dict[str, str]", Example="failed = {k: v for k, v in pmx.model.mesh.generate('Solid-1').items() if v}")]
        public Dictionary<string, string> generate(object part_names) => _service
            .CreateMeshes(_service.ResolveMeshablePartNames(part_names));

        [PythonAPI("Creates a boundary layer on the selected geometry using command history. thickness is larger than 0. As in the dialog, the model is in 3D model space.", Arguments="selection: Selection, thickness: float", Returns="None")]
        public void generate_boundary_layer(object selection, object thickness)
        {
            // The Python object must already be a SelectionAPI. Thickness is converted and checked
            // by the tool service.
            SelectionAPI selected = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", false);
            _toolService.CreateBoundaryLayer(selected, thickness);
        }

        [PythonAPI("Remeshes the shell elements of a region using command history, and raises when none was remeshed - a region of solid elements only. The region is a selection or an ElementSetName region, which is what the dialog offers; the selection target is elements, as the dialog picks them, or geometry. Every parameter that is not given keeps the application default. max_size and min_size are at least 0, a min_size larger than the max_size it ends up with is refused naming both, and hausdorff is larger than 0.", Arguments="region: Selection or Region, max_size: float = None, min_size: float = None, hausdorff: float = None", Returns="None")]
        public void remesh_elements(object region, object max_size=null, object min_size=null, object hausdorff=null)
        {
            _toolService.RemeshElements(region, max_size, min_size, hausdorff);
        }

        [PythonAPI("Thickens the shell mesh of the named parts using command history. thickness is larger than 0 and number_of_layers at least 1. As in the dialog, the model is in 3D model space and every named part is a manifold, consistently oriented shell part.", Arguments="part_names: list[str] or str, thickness: float, number_of_layers: int = 1, offset: float = 0, keep_model_edges: bool = False", Returns="None")]
        public void thicken_shell_mesh(object part_names, object thickness, object number_of_layers=null, object offset=null, object keep_model_edges=null)
        {
            // Omitted arguments get their Python defaults here, so the tool service receives an
            // int and a bool. ThickenShellMesh still range checks the layer count itself.
            int layers = PythonValueConverter.ToIntOrDefault(number_of_layers, 1, "number_of_layers");
            bool keepModelEdges = PythonValueConverter.ToBoolOrDefault(keep_model_edges, false, "keep_model_edges");
            _toolService.ThickenShellMesh(part_names, thickness, layers, offset, keepModelEdges);
        }

        [PythonAPI("Splits a part mesh with a surface using command history. This is a one time operation rather than a model item. The base part region is a selection or a PartName region and the splitter surface region is a selection or a SurfaceName region, which is what the dialog offers. The base part selection target is parts, as the dialog picks them, or geometry, and the splitter surface selection target is surfaces. As in the dialog, the base part is a solid part meshed with tetrahedra only.", Arguments="base_part_region: Selection or Region, splitter_surface_region: Selection or Region, offset: float = None, max_size: float = None, min_size: float = None, hausdorff: float = None, exact: bool = False", Returns="None")]
        public void split_part_mesh_using_surface(object base_part_region, object splitter_surface_region, object offset=null, object max_size=null, object min_size=null, object hausdorff=null, object exact=null)
        {
            // Only the flag is converted here. Offset and the sizes stay raw objects, so the tool
            // service can tell an omitted value (null) from a given one.
            bool useExact = PythonValueConverter.ToBoolOrDefault(exact, false, "exact");
            _toolService.SplitPartMeshUsingSurface(base_part_region, splitter_surface_region, offset, max_size, min_size, hausdorff, useExact);
        }

        [PythonAPI("Updates the nodal coordinates of the model mesh from a file using command history.", Arguments="file_name: str", Returns="None")]
        public void update_nodal_coordinates_from_file(object file_name)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name", false);
            _toolService.UpdateNodalCoordinatesFromFile(fileName);
        }

        /// <summary>
        /// Reading Count goes through the setup item collection, so the text reflects the items
        /// present at the time of the call.
        /// </summary>
        public override string ToString() => $"Mesh(setup_items={_setupItems.Count})";
        #endregion
    }

    /// <summary>
    /// Validates the arguments of the mesh tools against the current model and dispatches the
    /// resulting data to the mesh gateway.
    /// </summary>
    internal class MeshToolService
    {
        #region Fields
        /// <summary>
        /// Targets accepted for a remeshing selection.
        /// </summary>
        private static readonly string[] RemeshingTargets = new[] { "elements", "geometry" };
        /// <summary>
        /// Named region kinds accepted for remeshing.
        /// </summary>
        private static readonly string[] RemeshingNamedRegionTargets = new[] { "element_sets" };
        /// <summary>
        /// Targets accepted for the base part of a split.
        /// </summary>
        private static readonly string[] BasePartTargets = new[] { "parts", "geometry" };
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// Null when the Python context cannot change the model. Every public method calls
        /// EnsureCommandsAvailable before dereferencing it.
        /// </summary>
        private readonly IPythonMeshGateway? _meshGateway;
        private readonly PythonFileNameResolver _fileNameResolver;
        #endregion

        #region Constructors
        public MeshToolService(ModelResolver modelResolver, SelectionService selectionService, IPythonMeshGateway? meshGateway, PythonFileNameResolver fileNameResolver)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _meshGateway = meshGateway;
            _fileNameResolver = fileNameResolver;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Checks run in this order: null selection, model space, thickness, then selection
        /// compilation. A bad argument therefore raises before the missing gateway does.
        /// </summary>
        public void CreateBoundaryLayer(SelectionAPI selection, object thickness)
        {
            if (selection is null)
                throw new PythonAPIException("The argument 'selection' must not be None.");
            RefuseNonThreeDModel("Boundary layer creation is possible only for 3D solid meshes.");
            double value = MeshSetupItemsAPI.ToThickness(thickness);
            // The selection is compiled against the 'femodel' view with the 'geometry' target. Its
            // IDs and its creation data travel together in the GeometrySelection.
            SelectionCompilation compilation = _selectionService.CompileForView(selection, "femodel", "geometry");
            GeometrySelection geometrySelection = new GeometrySelection("Selection", compilation.Ids, compilation.Selection);
            EnsureCommandsAvailable();
            _meshGateway!.CreateBoundaryLayer(geometrySelection, value);
        }

        /// <summary>
        /// The gateway is checked first because the default parameters come from it. Without a
        /// gateway, remeshing raises before any argument is looked at.
        /// </summary>
        public void RemeshElements(object? region, object? maxSize, object? minSize, object? hausdorff)
        {
            EnsureCommandsAvailable();
            MeshingParameters? defaults = _meshGateway!.GetDefaultMeshingParameters("Remeshing");
            if (defaults is null)
                throw new PythonAPIException("The default meshing parameters are not available.");

            // Omitted sizes fall back to the default MaxH and MinH. A null result leaves the
            // defaults object unchanged.
            double[]? sizes = MeshSetupItemsAPI.ResolveRange(maxSize, minSize, defaults.MaxH, defaults.MinH, "max_size", "min_size", isLength: true);
            if (sizes is not null)
                MeshSetupItemsAPI.SetOrderedRange(sizes[0], sizes[1], defaults.MinH, v => defaults.MaxH = v, v => defaults.MinH = v);

            // The region starts as a Selection type with no data. RegionApplier replaces it from
            // the Python region argument.
            RemeshingParameters parameters = new RemeshingParameters(null, RegionTypeEnum.Selection, defaults);
            if (hausdorff is not null)
                parameters.Hausdorff = ToHausdorff(hausdorff);

            // Accepts a selection with the 'elements' or 'geometry' target, or a named element set
            // region.
            RegionApplier.Apply(parameters, region, nameof(region), RemeshingTargets, RemeshingNamedRegionTargets, _selectionService, _modelResolver);
            _meshGateway.RemeshElements(parameters);
        }

        /// <summary>
        /// Every part is checked before anything is sent, so one bad part stops the whole
        /// operation.
        /// </summary>
        public void ThickenShellMesh(object? partNames, object? thickness, int numberOfLayers, object? offset, bool keepModelEdges)
        {
            // A single string becomes a one-element array. A null result is treated like an empty
            // list and refused.
            string[] parts = PythonStringListConverter.ToStringArrayOrSingle(partNames, "part_names") ?? Array.Empty<string>();
            if (parts.Length == 0)
                throw new PythonAPIException("The argument 'part_names' must not be empty.");
            PythonNameComparer.RefuseRepeated(parts, "part_names");
            RefuseNonThreeDModel("Solid mesh creation is possible only in 3D model space.");

            FeMesh mesh = _modelResolver.GetModel().Mesh;
            // Each given name is replaced by the part name as the mesh stores it, so the
            // mesh.Parts lookup below finds it.
            parts = PythonModelArgumentCheck.ToStoredPartNames(mesh, parts, "model");
            double thicknessValue = MeshSetupItemsAPI.ToThickness(thickness);
            int layers = MeshSetupItemsAPI.ToNumberOfLayers(numberOfLayers);
            // An omitted offset means 0. A given offset must be a finite number.
            double offsetValue = offset is null ? 0 : PythonValueConverter.ToFiniteDouble(offset, nameof(offset));
            foreach (string partName in parts)
                RefuseThickenShellPart(mesh.Parts[partName]);
            EnsureCommandsAvailable();
            _meshGateway!.ThickenShellMesh(parts, thicknessValue, layers, offsetValue, keepModelEdges);
        }

        /// <summary>
        /// Both regions start as Selection types with no data, and the appliers fill in the master
        /// (base part) side and the slave (splitter surface) side.
        /// </summary>
        public void SplitPartMeshUsingSurface(object? basePartRegion, object? splitterSurfaceRegion, object? offset, object? maxSize, object? minSize, object? hausdorff, bool exact)
        {
            SplitPartMeshData parameters = new SplitPartMeshData(RegionTypeEnum.Selection, null, RegionTypeEnum.Selection, null);
            MasterSlaveRegionApplier.ApplyMaster(parameters, basePartRegion, "base_part_region", BasePartTargets, _selectionService, _modelResolver);
            MasterSlaveRegionApplier.ApplySlave(parameters, splitterSurfaceRegion, "splitter_surface_region", "surfaces", _selectionService, _modelResolver);
            // The kinds are checked after applying because the appliers may produce any region
            // type. Only a selection or the matching named kind passes.
            ValidateSplitRegionType(parameters.MasterRegionType, "base_part_region", RegionTypeEnum.PartName);
            ValidateSplitRegionType(parameters.SlaveRegionType, "splitter_surface_region", RegionTypeEnum.SurfaceName);
            // Part type and element types are checked before any meshing parameter is read.
            RefuseSplitBasePart(parameters);
            if (offset is not null)
                parameters.Offset = PythonValueConverter.ToFiniteDouble(offset, nameof(offset));

            // Same size handling as remeshing, but the fallback values and the setters belong to
            // the split data itself.
            double[]? sizes = MeshSetupItemsAPI.ResolveRange(maxSize, minSize, parameters.MaxH, parameters.MinH, "max_size", "min_size", isLength: true);
            if (sizes is not null)
                MeshSetupItemsAPI.SetOrderedRange(sizes[0], sizes[1], parameters.MinH, value => parameters.MaxH = value, value => parameters.MinH = value);
            if (hausdorff is not null)
                parameters.Hausdorff = ToHausdorff(hausdorff);
            // Always written, so false is sent explicitly when exact is omitted.
            parameters.Exact = exact;

            EnsureCommandsAvailable();
            _meshGateway!.SplitPartMeshUsingSurface(parameters);
        }

        /// <summary>
        /// The file name is resolved to an existing file before the gateway check. A missing file
        /// raises even without a gateway.
        /// </summary>
        public void UpdateNodalCoordinatesFromFile(string? fileName)
        {
            string resolved = _fileNameResolver.GetExistingFileName(fileName, "file_name");
            EnsureCommandsAvailable();
            _meshGateway!.UpdateNodalCoordinatesFromFile(resolved);
        }

        /// <summary>
        /// Guards every gateway call. The null-forgiving dereferences after it rely on this check.
        /// </summary>
        private void EnsureCommandsAvailable()
        {
            if (_meshGateway is null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }

        /// <summary>
        /// Reads the model space of the model as it is now, at the time of the call.
        /// </summary>
        private void RefuseNonThreeDModel(string message)
        {
            if (_modelResolver.GetModel().Properties.ModelSpace != ModelSpaceEnum.ThreeD)
                throw new PythonAPIException(message);
        }

        /// <summary>
        /// Three checks in order: the part must be a shell, must not be non-manifold, and must pass
        /// the orientation check of FeMesh.
        /// </summary>
        private static void RefuseThickenShellPart(BasePart part)
        {
            if (part.PartType != PartType.Shell)
                throw new PythonAPIException("The thicken shell feature can only be used on shell parts. The argument 'part_names' names the part '" + part.Name + "', which is a " + part.PartType + " part.");
            if (part.Visualization.IsNonManifold())
                throw new PythonAPIException("The thicken shell feature can only be used on manifold shell parts. The argument 'part_names' names the non-manifold part '" + part.Name + "'.");
            // A non-null string is the orientation error. Its text is extended with which argument
            // named the part.
            string? orderingError = FeMesh.GetThickenShellMeshOrientationError(part);
            if (orderingError is not null)
                throw new PythonAPIException(orderingError + " The argument 'part_names' names it.");
        }

        /// <summary>
        /// Collects the base parts named by the split region and checks that each contains only
        /// tetrahedra.
        /// </summary>
        private void RefuseSplitBasePart(SplitPartMeshData parameters)
        {
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            List<BasePart> parts = new List<BasePart>();
            if (parameters.BasePartRegionType == RegionTypeEnum.Selection)
            {
                // Selected geometry IDs are mapped to parts. IDs without a part are skipped, and a
                // non-solid part raises at once.
                foreach (int id in parameters.BasePartCreationIds ?? Array.Empty<int>())
                    if (mesh.GetPartFromGeometryId(id) is BasePart byId)
                    {
                        if (byId.PartType != PartType.Solid)
                            throw new PythonAPIException("The base part region can only contain a solid part. The argument 'base_part_region' selects the " + byId.PartType + " part '" + byId.Name + "'.");
                        parts.Add(byId);
                    }
            }
            else if (mesh.Parts.TryGetValue(parameters.BasePartRegionName, out BasePart? existing))
                parts.Add(existing);

            HashSet<Type> tetraTypes = new HashSet<Type> { typeof(LinearTetraElement), typeof(ParabolicTetraElement) };
            foreach (BasePart part in parts)
            {
                // A part passes only when it has element types and all of them are linear or
                // parabolic tetrahedra. A null type list raises, while an empty one passes.
                if (part.ElementTypes is not null && !part.ElementTypes.Any(type => !tetraTypes.Contains(type)))
                    continue;
                throw new PythonAPIException("The base part region can only contain tetrahedral mesh elements. The argument 'base_part_region' names the part '" + part.Name + "', which contains other elements.");
            }
        }

        /// <summary>
        /// Converts to a finite double and refuses 0 and negatives. For example, 0.01 is returned,
        /// while 0 raises with the value in the message.
        /// </summary>
        private static double ToHausdorff(object? value)
        {
            double result = PythonValueConverter.ToFiniteDouble(value, "hausdorff");
            if (result <= 0)
                throw new PythonAPIException("The argument 'hausdorff' must be larger than 0, but " + result + " was given.");
            return result;
        }

        /// <summary>
        /// Passes Selection or the given named kind. For example, a PartName region given as
        /// splitter_surface_region raises, because that side only accepts SurfaceName.
        /// </summary>
        private static void ValidateSplitRegionType(RegionTypeEnum regionType, string argumentName, RegionTypeEnum namedType)
        {
            if (regionType != RegionTypeEnum.Selection && regionType != namedType)
                throw new PythonAPIException("The argument '" + argumentName + "' must be a selection or a " + namedType + " region, but a " + regionType + " region was given.");
        }
        #endregion
    }
}
