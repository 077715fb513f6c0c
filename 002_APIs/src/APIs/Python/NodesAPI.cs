/*
 * Python view of a result's nodes that stores only the result name and asks MeshDataService for
 * fresh data on every call.
 */
namespace APIs.Python
{
    public class NodesAPI : BaseAPI
    {
        private readonly string _resultName;
        private readonly MeshDataService _meshService;

        /// <summary>
        /// The count comes from Mesh.Nodes, whereas get_data reads UndeformedNodes.
        /// </summary>
        [PythonAPI("The number of result mesh nodes.", Returns = "int")]
        public int count => _meshService.ResolveResultWithMesh(_resultName).Mesh.Nodes.Count;

        internal NodesAPI(string resultName, MeshDataService meshService)
        {
            _resultName = resultName;
            _meshService = meshService;
        }

        [PythonAPI("Returns node IDs and undeformed coordinates in one bulk extraction.", Returns = "NodeData")]
        public NodeDataAPI get_data()
        {
            return _meshService.GetNodeData(_resultName);
        }

        /// <summary>
        /// Runs the full bulk extraction, including the coordinate conversion, and keeps only the
        /// IDs; get_coordinates does the same and keeps only the coordinates.
        /// </summary>
        [PythonAPI("Returns all node IDs.", Returns = "IntList")]
        public IntListAPI get_ids()
        {
            return get_data().ids;
        }

        [PythonAPI("Returns all undeformed node coordinates with shape (node_count, 3).", Returns = "numpy.ndarray or NumericArray")]
        public object get_coordinates()
        {
            return get_data().coordinates;
        }

        public override string ToString()
        {
            return "Nodes(count=" + count + ")";
        }
    }
}
