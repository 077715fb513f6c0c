/*
 * Builds the root object through which Python scripts reach models, results, selections, jobs and
 * the view, and forwards document-level commands to a DocumentService. The constructor wires every
 * service from the gateways it receives. One ResultResolver, one ModelResolver, one
 * SelectionService and one PythonFileNameResolver are shared among those services, which are then
 * handed to the sub-APIs exposed as properties. Each document method converts its Python arguments
 * with PythonValueConverter before passing them on, though some arguments go through unconverted
 * for the service to interpret.
 */
using APIs.Python.Model;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// Single entry object. Its sub-APIs sit in readonly fields set in the constructor, so the
    /// property values never change afterwards.
    /// </summary>
    public class PrePoMaxAPI : BaseAPI
    {
        /// <summary>
        /// _resolver is also read by ToString, and _documentService backs every file method below.
        /// </summary>
        private readonly ResultResolver _resolver;
        private readonly ModelResolver _modelResolver;
        private readonly DocumentService _documentService;
        private readonly ResultsAPI _results;
        private readonly Model.ModelAPI _model;
        private readonly SelectionFactoryAPI _selection;
        private readonly CreateAPI _create;
        private readonly JobsAPI _jobs;
        private readonly ViewAPI _view;
        /// <summary>
        /// The gateways are kept here only for work_directory and is_rerun; everything else reaches
        /// them through the services.
        /// </summary>
        private readonly IPythonJobGateway _jobGateway;
        private readonly IPythonModelGateway _modelGateway;

        [PythonAPI("The model tree of the currently open model.", Returns = "Model")]
        public Model.ModelAPI model => _model;

        [PythonAPI("Loaded result names and the currently selected result.", Returns = "Results")]
        public ResultsAPI results => _results;

        [PythonAPI("Highlights selections in the viewport and clears the highlight; pmx.create makes the selections.", Returns = "SelectionFactory")]
        public SelectionFactoryAPI selection => _selection;

        [PythonAPI("Creates the detached parts that model items take as arguments.", Returns = "Create")]
        public CreateAPI create => _create;

        [PythonAPI("The analyses of the model.", Returns = "Jobs")]
        public JobsAPI jobs => _jobs;

        [PythonAPI("What the application shows - the displayed tree, the camera, the plotted result - and a picture of it. None of it is a model change, so none of it is recorded.", Returns = "View")]
        public ViewAPI view => _view;

        [PythonAPI("The work directory of the session: the -w of a script or regeneration run or of a session without a window, otherwise the one the settings give, where an analysis without a work directory of its own runs and where a replayed journal writes the files its session saved or exported. Read only. A session without one raises, telling to pass -w or set it in Settings - Solver.", Returns = "str")]
        public string work_directory
        {
            get
            {
                // With no job gateway, as in the one-argument constructor, the null-conditional
                // call yields null and the check below raises. An empty or whitespace path raises
                // as well.
                string path = _jobGateway?.GetWorkDirectory();
                if (string.IsNullOrWhiteSpace(path))
                    throw new PythonAPIException("pmx.work_directory: no work directory: pass -w or set it in Settings - Solver");
                return path;
            }
        }

        /// <summary>
        /// Compared with == true so that a missing model gateway, which gives a null result, reads
        /// as False instead of failing.
        /// </summary>
        [PythonAPI("True while a recorded script runs again rather than on the run that recorded it: Regenerate, Undo, Redo, OK of Edit History or a batch regeneration (-r) re-running it. A script uses it to accept what its own first run left behind, as a journal's _output accepts the files that run wrote. False on the first run, in the console and in an automation call. Read only.", Returns = "bool")]
        public bool is_rerun => _modelGateway?.IsRerunningRecordedScript() == true;

        /// <summary>
        /// Results-only session: every gateway is null, so work_directory raises and is_rerun is
        /// False.
        /// </summary>
        public PrePoMaxAPI(ResultsCollection results)
            : this(results, null, null, null, null, null, null)
        {
        }

        public PrePoMaxAPI(
            ResultsCollection results,
            IPythonCommandGateway commandGateway,
            IPythonSelectionGateway selectionGateway,
            IPythonModelGateway modelGateway,
            IPythonMeshGateway meshGateway,
            IPythonJobGateway jobGateway,
            IPythonViewGateway viewGateway)
        {
            // One ResultResolver over the loaded results is shared by the mesh resolver, both
            // result output services, the document service and ResultsAPI, so all of them see the
            // same result set.
            _resolver = new ResultResolver(results);
            _modelResolver = new ModelResolver(modelGateway);
            // A single instance built from the job gateway is given to every service that takes
            // file names, so they all resolve names through the same object.
            PythonFileNameResolver fileNameResolver = new PythonFileNameResolver(jobGateway);
            // Built before the services that work on regions, since they all receive this one
            // instance, and before the history output service, which needs it.
            var selectionService = new SelectionService(new MeshResolver(_resolver, selectionGateway), selectionGateway);
            var fieldOutputService = new ResultFieldOutputService(_resolver, commandGateway, fileNameResolver);
            var historyOutputService = new ResultHistoryOutputService(_resolver, selectionService, commandGateway, fileNameResolver);
            _documentService = new DocumentService(_modelResolver, modelGateway, _resolver, jobGateway, fileNameResolver);
            var parameterService = new ParameterService(_modelResolver, modelGateway, fileNameResolver);
            var regionServices = new RegionServices(_modelResolver, selectionService, modelGateway);
            var materialService = new MaterialService(_modelResolver, modelGateway);
            var stepService = new StepService(_modelResolver, modelGateway);
            // Created ahead of contactPairService, which takes it as a dependency, just as
            // stepService is created before stepContentServices.
            var surfaceService = new SurfaceInteractionService(_modelResolver, modelGateway);
            var constraintService = new ConstraintService(_modelResolver, selectionService, modelGateway);
            var contactPairService = new ContactPairService(_modelResolver, selectionService, surfaceService, modelGateway);
            var stepContentServices = new StepContentServices(_modelResolver, selectionService, stepService, modelGateway, fileNameResolver);
            var fieldServices = new FieldServices(_modelResolver, selectionService, modelGateway, fileNameResolver);
            var sectionService = new SectionService(_modelResolver, selectionService, modelGateway);
            var materialOrientationService = new MaterialOrientationService(_modelResolver, selectionService, modelGateway);
            var geometryPartService = new GeometryPartService(_modelResolver, selectionService, meshGateway, modelGateway);
            var modelPartService = new ModelPartService(_modelResolver, selectionService, meshGateway, modelGateway);
            var meshSetupItemService = new MeshSetupItemService(_modelResolver, selectionService, meshGateway, modelGateway);
            var meshToolService = new MeshToolService(_modelResolver, selectionService, meshGateway, fileNameResolver);
            var meshEditService = new MeshEditService(_modelResolver, selectionService, meshGateway);
            // The sub-APIs are built last, once every service they take exists.
            _results = new ResultsAPI(_resolver, fieldOutputService, historyOutputService, selectionService, commandGateway, _documentService);
            _model = new Model.ModelAPI(_modelResolver, _documentService, parameterService, geometryPartService, modelPartService, meshSetupItemService, meshToolService, meshEditService, materialService, sectionService, materialOrientationService, fieldServices, regionServices, stepService, stepContentServices, surfaceService, contactPairService, constraintService);
            _selection = new SelectionFactoryAPI(selectionService);
            _create = new CreateAPI(selectionService);
            // JobService is created inline because only JobsAPI uses it.
            _jobs = new JobsAPI(new JobService(jobGateway));
            _view = new ViewAPI(viewGateway);
            _jobGateway = jobGateway;
            _modelGateway = modelGateway;
        }

        [PythonAPI("Creates a new empty model. Not available inside a recorded script, because it replaces the command history. Refused while an analysis is running, naming it. Undefined is refused for either argument. In a session with a window, a model with unsaved changes is refused unless discard_changes is True: save it with pmx.save first, or ask the user before discarding. A session without a window discards them.", 
            Arguments = "model_space: str, unit_system: str, discard_changes: bool = False", Returns = "None", Example = "pmx.new_model('ThreeD', 'MM_TON_S_C')")]
        public void new_model(object model_space, object unit_system, object discard_changes = null)
        {
            // Both texts are converted before the call. An omitted discard_changes arrives as
            // null, and ToBoolOrDefault is given false as its default, so only an explicit True
            // drops unsaved work.
            string modelSpace = PythonValueConverter.ToText(model_space, "model_space");
            string unitSystem = PythonValueConverter.ToText(unit_system, "unit_system");
            bool discard = PythonValueConverter.ToBoolOrDefault(discard_changes, false, "discard_changes");
            _documentService.NewModel(modelSpace, unitSystem, discard);
        }

        [PythonAPI("Opens a .pmx or .pmh model file. Not available inside a recorded script, because it replaces the command history. Refused while an analysis is running, naming it. A result file is opened by pmx.results.open. A relative file_name is taken from pmx.work_directory. In a session with a window, a model with unsaved changes is refused unless discard_changes is True: save it with pmx.save first, or ask the user before discarding. A session without a window discards them.", 
            Arguments = "file_name: str, discard_changes: bool = False", Returns = "None")]
        public void open(object file_name, object discard_changes = null)
        {
            // Same conversion pattern as new_model: file name as text, discard flag defaulting to
            // false.
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            bool discard = PythonValueConverter.ToBoolOrDefault(discard_changes, false, "discard_changes");
            _documentService.OpenFile(fileName, discard);
        }

        [PythonAPI("Imports a geometry or mesh file into the current model using command history. The import takes .stp, .step, .igs, .iges, .brep, .stl, .unv, .vol, .inp, .mesh, .obj and .pmp files; only_materials imports the materials of an .inp file and is refused for another type. A model whose model space or unit system is undefined is refused, as the dialog refuses to import without a model: create one with new_model, or set both model properties first.",
            Arguments = "file_name: str, only_materials: bool = False", Returns = "None")]
        public void import_file(object file_name, object only_materials = null)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            // only_materials uses the same false default; whether a file type permits it is
            // decided by the service.
            bool onlyMaterials = PythonValueConverter.ToBoolOrDefault(only_materials, false, "only_materials");
            _documentService.ImportFile(fileName, onlyMaterials);
        }

        [PythonAPI("Saves the model to a .pmx file using command history.",
            Arguments = "file_name: str", Returns = "None")]
        public void save(object file_name)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            _documentService.SaveToPmx(fileName);
        }

        [PythonAPI("Exports the model to a CalculiX .inp file using command history.",
            Arguments = "file_name: str", Returns = "None")]
        public void export_to_calculix(object file_name)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            _documentService.ExportToCalculix(fileName);
        }

        [PythonAPI("Exports the model to an Abaqus .inp file using command history.",
            Arguments = "file_name: str", Returns = "None")]
        public void export_to_abaqus(object file_name)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            _documentService.ExportToAbaqus(fileName);
        }

        [PythonAPI("Exports the model to a .3mf file using command history. The edge thickness ratio must be finite and larger than zero.",
            Arguments = "file_name: str, edge_thickness_ratio: float = 1", Returns = "None")]
        public void export_to_3mf(object file_name, object edge_thickness_ratio = null)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            // edge_thickness_ratio is passed unconverted, so an omitted argument reaches the
            // service as null and the range check is the service's job.
            _documentService.ExportTo3mf(fileName, edge_thickness_ratio);
        }

        [PythonAPI("Exports the named geometry parts using command history. The file extension picks the format: .stp or .step and .brep need CAD parts, .stl takes any geometry part and .mesh (Mmg) a solid or shell part. Give 'format' to override the extension.",
            Arguments = "part_names: list[str] or str, file_name: str, format: str = None", Returns = "None")]
        public void export_geometry(object part_names, object file_name, object format = null)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            // format goes through ToText with the extra true flag, unlike file_name. part_names
            // stays an object because it may be a list or a single string.
            string fileFormat = PythonValueConverter.ToText(format, "format", true);
            _documentService.ExportGeometry(part_names, fileName, fileFormat);
        }

        [PythonAPI("Exports the nodes and elements of the named mesh parts using command history. The file extension picks the format: .inp is CalculiX unless format='Abaqus', .msh is Gmsh, .mesh is Mmg for a solid or shell part and .stl the visualization surface. Give 'format' to override the extension.",
            Arguments = "part_names: list[str] or str, file_name: str, format: str = None", Returns = "None")]
        public void export_mesh(object part_names, object file_name, object format = null)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            // Same argument handling as export_geometry, sent to the mesh export instead.
            string fileFormat = PythonValueConverter.ToText(format, "format", true);
            _documentService.ExportMesh(part_names, fileName, fileFormat);
        }

        [PythonAPI("Exports the whole model as a solver input deck using command history. An .inp file is CalculiX unless format='Abaqus'.",
            Arguments = "file_name: str, format: str = None", Returns = "None")]
        public void export_model(object file_name, object format = null)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            // Same format handling as the part exports, with no part list.
            string fileFormat = PythonValueConverter.ToText(format, "format", true);
            _documentService.ExportModel(fileName, fileFormat);
        }

        [PythonAPI("Exports the named parts of a result in their deformed shape using command history. The file extension picks the format: .inp is a CalculiX mesh, .stl the deformed visualization surface. Give 'format' to override the extension. The result, its increment and the deformation scale factor are the ones the view shows unless given: result_name is a name pmx.results.get_names() lists, or the file name of one loaded result; step_id and increment_id are the result step and increment IDs pmx.view.set_result_increment takes; deformation_factor multiplies the displacements, 0 for the undeformed shape. The export records the values it used, so a regeneration writes the same file whatever the view shows then.",
            Arguments = "part_names: list[str] or str, file_name: str, format: str = None, result_name: str = None, step_id: int = None, increment_id: int = None, deformation_factor: float = None", Returns = "None",
            Example = "pmx.export_results('Solid_part-1', 'deformed.stl', step_id=1, increment_id=2, deformation_factor=5)")]
        public void export_results(object part_names, object file_name, object format = null, object result_name = null, object step_id = null, object increment_id = null, object deformation_factor = null)
        {
            string fileName = PythonValueConverter.ToText(file_name, "file_name");
            string fileFormat = PythonValueConverter.ToText(format, "format", true);
            // result_name is converted like format. step_id, increment_id and deformation_factor
            // are forwarded raw as objects, leaving null handling and conversion to the service.
            string resultName = PythonValueConverter.ToText(result_name, "result_name", true);
            _documentService.ExportResults(part_names, fileName, fileFormat, resultName, step_id, increment_id, deformation_factor);
        }

        public override string ToString()
        {
            // Asks the model whether one is open and the resolver how many results are loaded, so
            // printing this object makes two live queries.
            return "PrePoMaxAPI(model=" + (_model.is_open() ? "open" : "none") + ", results=" + _resolver.GetResultNames().Length + ")";
        }
    }
}
