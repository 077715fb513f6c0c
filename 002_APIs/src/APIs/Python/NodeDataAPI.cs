/*
 * Immutable bulk snapshot of node IDs and undeformed coordinates, built by
 * MeshDataService.GetNodeData for Python.
 */
namespace APIs.Python
{
    public class NodeDataAPI : BaseAPI
    {
        private readonly int _count;
        private readonly IntListAPI _ids;
        private readonly object _coordinates;

        [PythonAPI("Node IDs.", Returns = "IntList")]
        public IntListAPI ids => _ids;

        [PythonAPI("Undeformed node coordinates with shape (node_count, 3).", Returns = "numpy.ndarray or NumericArray")]
        public object coordinates => _coordinates;

        [PythonAPI("The number of nodes.", Returns = "int")]
        public int count => _count;

        /// <summary>
        /// Coordinates are converted once here, so every read of coordinates returns the same
        /// object; count is zero when ids is null.
        /// </summary>
        internal NodeDataAPI(int[] ids, double[,] coordinates)
        {
            _count = ids != null ? ids.Length : 0;
            _ids = new IntListAPI(ids);
            _coordinates = NumPyConverter.ToPythonArray(coordinates);
        }

        public override string ToString()
        {
            return "NodeData(count=" + _count + ")";
        }
    }
}
