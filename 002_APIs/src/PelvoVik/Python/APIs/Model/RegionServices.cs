/*
 * All five region services are created together from the same resolver, selection service and
 * gateway, so they read the same model and send changes through the same gateway. A null gateway
 * is handed to each of them alike. In that case every change method fails in
 * EnsureCommandsAvailable, while reads through the resolver still work.
 */
namespace APIs.Python.Model
{
    /// <summary>
    /// Groups the Model region services so they can be passed as one dependency.
    /// </summary>
    internal class RegionServices
    {
        private readonly NodeSetService _nodeSets;
        private readonly ElementSetService _elementSets;
        private readonly SurfaceService _surfaces;
        private readonly ReferencePointService _referencePoints;
        private readonly CoordinateSystemService _coordinateSystems;

        public NodeSetService NodeSets
        {
            get { return _nodeSets; }
        }

        public ElementSetService ElementSets
        {
            get { return _elementSets; }
        }

        public SurfaceService Surfaces
        {
            get { return _surfaces; }
        }

        public ReferencePointService ReferencePoints
        {
            get { return _referencePoints; }
        }

        public CoordinateSystemService CoordinateSystems
        {
            get { return _coordinateSystems; }
        }

        public RegionServices(ModelResolver modelResolver, SelectionService selectionService,
            IPythonModelGateway modelGateway)
        {
            // Each service is created once here and kept for the life of this object, so the
            // properties always return these same instances.
            _nodeSets = new NodeSetService(modelResolver, selectionService, modelGateway);
            _elementSets = new ElementSetService(modelResolver, selectionService, modelGateway);
            _surfaces = new SurfaceService(modelResolver, selectionService, modelGateway);
            _referencePoints = new ReferencePointService(modelResolver, selectionService, modelGateway);
            _coordinateSystems = new CoordinateSystemService(modelResolver, selectionService, modelGateway);
        }
    }
}
