/*
 * Root model object of the Python API. It holds one sub-API for each model branch, all created
 * once in the constructor from the services passed in and exposed as read-only properties. Because
 * the properties return the same instances on every access, a Python script can keep a reference
 * to a branch such as model.materials. Most sub-APIs wrap a single service, but mesh editing is
 * shared by nodes, elements and element sets, and keywords and tree work from the resolver itself.
 * The name, is_open and ToString members query the services or the resolver on each call instead
 * of storing model data.
 */
using CaeModel;

namespace APIs.Python.Model
{
    public class ModelAPI : BaseAPI
    {
        /// <summary>
        /// Used directly by is_open, ToString, keywords and tree; the other branches reach the
        /// model through their own services.
        /// </summary>
        private readonly ModelResolver _modelResolver;
        /// <summary>
        /// Supplies the model name and is passed on to the properties branch.
        /// </summary>
        private readonly DocumentService _documentService;
        private readonly ModelPropertiesAPI _properties;
        private readonly ParametersAPI _parameters;
        private readonly GeometryAPI _geometry;
        private readonly MeshAPI _mesh;
        private readonly ModelPartsAPI _parts;
        private readonly NodesAPI _nodes;
        private readonly ElementsAPI _elements;
        private readonly AmplitudesAPI _amplitudes;
        private readonly DistributionsAPI _distributions;
        private readonly InitialConditionsAPI _initialConditions;
        private readonly MaterialsAPI _materials;
        private readonly SectionsAPI _sections;
        private readonly MaterialOrientationsAPI _materialOrientations;
        private readonly NodeSetsAPI _nodeSets;
        private readonly ElementSetsAPI _elementSets;
        private readonly SurfacesAPI _surfaces;
        private readonly ReferencePointsAPI _referencePoints;
        private readonly CoordinateSystemsAPI _coordinateSystems;
        private readonly StepsAPI _steps;
        private readonly ConstraintsAPI _constraints;
        private readonly SurfaceInteractionsAPI _surfaceInteractions;
        private readonly ContactPairsAPI _contactPairs;
        private readonly KeywordsAPI _keywords;
        private readonly TreeAPI _tree;

        /// <summary>
        /// Read from the document service on every access, so a renamed model shows its new name.
        /// </summary>
        [PythonAPI("The model name.", Returns = "str")]
        public string name => _documentService.GetModelName();

        [PythonAPI("The model name, model space and unit system.", Returns = "ModelProperties")]
        public ModelPropertiesAPI properties => _properties;

        [PythonAPI("The equation parameters of the model.", Returns = "Parameters")]
        public ParametersAPI parameters => _parameters;

        [PythonAPI("The geometry branch of the model.", Returns = "Geometry")]
        public GeometryAPI geometry => _geometry;

        [PythonAPI("The meshing branch of the model.", Returns = "Mesh")]
        public MeshAPI mesh => _mesh;

        [PythonAPI("The nodes of the model mesh.", Returns = "Nodes")]
        public NodesAPI nodes => _nodes;

        [PythonAPI("The elements of the model mesh.", Returns = "Elements")]
        public ElementsAPI elements => _elements;

        [PythonAPI("The mesh parts of the model.", Returns = "ModelParts")]
        public ModelPartsAPI parts => _parts;

        [PythonAPI("The amplitudes of the model.", Returns = "Amplitudes")]
        public AmplitudesAPI amplitudes => _amplitudes;

        [PythonAPI("The distributions of the model.", Returns = "Distributions")]
        public DistributionsAPI distributions => _distributions;

        [PythonAPI("The initial conditions of the model.", Returns = "InitialConditions")]
        public InitialConditionsAPI initial_conditions => _initialConditions;

        [PythonAPI("The materials of the model.", Returns = "Materials")]
        public MaterialsAPI materials => _materials;

        [PythonAPI("The sections of the model.", Returns = "Sections")]
        public SectionsAPI sections => _sections;

        /// <summary>
        /// Backed by the service whose Add and Replace refuse regions that are not shell parts or
        /// shell elements of a 3D mesh.
        /// </summary>
        [PythonAPI("The material orientations of the shell elements of the model.", Returns = "MaterialOrientations")]
        public MaterialOrientationsAPI material_orientations => _materialOrientations;

        [PythonAPI("The node sets of the model.", Returns = "NodeSets")]
        public NodeSetsAPI node_sets => _nodeSets;

        [PythonAPI("The element sets of the model.", Returns = "ElementSets")]
        public ElementSetsAPI element_sets => _elementSets;

        [PythonAPI("The surfaces of the model.", Returns = "Surfaces")]
        public SurfacesAPI surfaces => _surfaces;

        [PythonAPI("The reference points of the model.", Returns = "ReferencePoints")]
        public ReferencePointsAPI reference_points => _referencePoints;

        [PythonAPI("The coordinate systems of the model.", Returns = "CoordinateSystems")]
        public CoordinateSystemsAPI coordinate_systems => _coordinateSystems;

        [PythonAPI("The constraints of the model.", Returns = "Constraints")]
        public ConstraintsAPI constraints => _constraints;

        [PythonAPI("The surface interactions of the model.", Returns = "SurfaceInteractions")]
        public SurfaceInteractionsAPI surface_interactions => _surfaceInteractions;

        [PythonAPI("The contact pairs of the model.", Returns = "ContactPairs")]
        public ContactPairsAPI contact_pairs => _contactPairs;

        [PythonAPI("The user CalculiX keyword editor state.", Returns = "Keywords")]
        public KeywordsAPI keywords => _keywords;

        [PythonAPI("The editable model tree layout.", Returns = "Tree")]
        public TreeAPI tree => _tree;

        [PythonAPI("The analysis steps of the model.", Returns = "Steps")]
        public StepsAPI steps => _steps;

        /// <summary>
        /// Each branch API is created once here, and the fields are readonly, so no branch object
        /// is replaced later. fieldServices and regionServices are bundles whose members are split
        /// out to the individual collections.
        /// </summary>
        internal ModelAPI(
            ModelResolver modelResolver,
            DocumentService documentService,
            ParameterService parameterService,
            GeometryPartService geometryPartService,
            ModelPartService modelPartService,
            MeshSetupItemService meshSetupItemService,
            MeshToolService meshToolService,
            MeshEditService meshEditService,
            MaterialService materialService,
            SectionService sectionService,
            MaterialOrientationService materialOrientationService,
            FieldServices fieldServices,
            RegionServices regionServices,
            StepService stepService,
            StepContentServices stepContentServices,
            SurfaceInteractionService surfaceInteractionService,
            ContactPairService contactPairService,
            ConstraintService constraintService)
        {
            _modelResolver = modelResolver;
            _documentService = documentService;
            _properties = new ModelPropertiesAPI(documentService);
            _parameters = new ParametersAPI(parameterService);
            _geometry = new GeometryAPI(geometryPartService);
            // The mesh branch gets both the setup item service and the tool service.
            _mesh = new MeshAPI(meshSetupItemService, meshToolService);
            _parts = new ModelPartsAPI(modelPartService);
            // nodes, elements and element_sets are all given the same meshEditService instance.
            _nodes = new NodesAPI(meshEditService);
            _elements = new ElementsAPI(meshEditService);
            _amplitudes = new AmplitudesAPI(fieldServices.Amplitudes);
            _distributions = new DistributionsAPI(fieldServices.Distributions);
            _initialConditions = new InitialConditionsAPI(fieldServices.InitialConditions);
            _materials = new MaterialsAPI(materialService);
            _sections = new SectionsAPI(sectionService);
            // The only place a MaterialOrientationsAPI is built, because its constructor is
            // internal.
            _materialOrientations = new MaterialOrientationsAPI(materialOrientationService);
            _nodeSets = new NodeSetsAPI(regionServices.NodeSets);
            // Element sets take meshEditService as well as the region service.
            _elementSets = new ElementSetsAPI(regionServices.ElementSets, meshEditService);
            _surfaces = new SurfacesAPI(regionServices.Surfaces);
            _referencePoints = new ReferencePointsAPI(regionServices.ReferencePoints);
            _coordinateSystems = new CoordinateSystemsAPI(regionServices.CoordinateSystems);
            _steps = new StepsAPI(stepService, stepContentServices);
            _constraints = new ConstraintsAPI(constraintService);
            _surfaceInteractions = new SurfaceInteractionsAPI(surfaceInteractionService);
            _contactPairs = new ContactPairsAPI(contactPairService);
            // keywords and tree receive the resolver itself instead of a dedicated service.
            _keywords = new KeywordsAPI(_modelResolver);
            _tree = new TreeAPI(_modelResolver);
        }

        /// <summary>
        /// Tests the gateway for null before calling it, so a missing gateway yields false instead
        /// of the exception ModelResolver.GetModel would throw.
        /// </summary>
        [PythonAPI("Returns true when a model is open.", Returns = "bool")]
        public bool is_open() => _modelResolver.ModelGateway != null && _modelResolver.ModelGateway.GetModel() != null;

        public override string ToString()
        {
            // Returning early keeps ToString from calling GetModel, which throws when no model is
            // open.
            if (!is_open())
                return "Model(open=False)";
            FeModel model = _modelResolver.GetModel();
            // Shows only the name and four counts, not every branch.
            return "Model(name=" + StringListAPI.ToDisplayString(model.Name).ToString()
                + ", geometry_parts=" + _geometry.parts.Count + ", parts=" + _parts.Count
                + ", parameters=" + _parameters.Count + ", node_sets=" + _nodeSets.Count + ")";
        }
    }
}
