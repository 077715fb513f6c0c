/*
 * Gives Python scripts the collection of model parts. merge and find_edges_by_angle first turn a
 * single name or a list of names into a name array through the service, then call the matching
 * service method. Each item of the collection is a ModelPartAPI built on the same service.
 */
using CaeGlobals;
using CaeMesh;
using CaeModel;

namespace APIs.Python.Model
{
    /// <summary>
    /// Access to the parts of the model mesh.
    /// </summary>
    public class ModelPartsAPI : PartsAPI<ModelPartAPI>
    {
        /// <summary>
        /// Typed reference to the service the base class also receives, kept so Merge and
        /// FindEdgesByAngle, which belong to ModelPartService, can be called.
        /// </summary>
        private readonly ModelPartService _service;

        internal ModelPartsAPI(ModelPartService service)
            : base("model part", service)
        {
            _service = service;
        }

        [PythonAPI("Merges the named parts into a single part using command history.", Arguments = "part_names: list[str] or str", Returns = "None")]
        public void merge(object part_names)
        {
            _service.Merge(_service.ResolveNames(part_names));
        }

        [PythonAPI("Recomputes the part edges from the angle between the neighbouring faces, in degrees from 0 to 90.", Arguments = "part_names: list[str] or str, edge_angle_deg: float", Returns = "None")]
        public void find_edges_by_angle(object part_names, object edge_angle_deg)
        {
            _service.FindEdgesByAngle(_service.ResolveNames(part_names), edge_angle_deg);
        }

        protected override void SetItemsActive(BasePart[] items, bool active)
        {
            // Activation of a batch of parts is handed to the service as one call with the shared
            // flag.
            _service.SetActive(items, active);
        }

        protected override ModelPartAPI CreateItemAPI(string name)
        {
            // Each item shares the collection's service and stores only the name, so it resolves
            // its part again on every access.
            return new ModelPartAPI(name, _service);
        }

        public override string ToString()
        {
            var names = GetItemNames();
            return "ModelParts(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}
