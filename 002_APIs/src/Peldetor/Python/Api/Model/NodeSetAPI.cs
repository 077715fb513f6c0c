namespace APIs.Python.Model
{
    /// <summary>
    /// Provides read access to one model node set.
    /// </summary>
    public class NodeSetAPI : BaseAPI
    {
        /// <summary>
        /// Only the name is kept. Every member resolves the set again and throws once it is
        /// removed.
        /// </summary>
        private readonly string _nodeSetName;
        private readonly NodeSetService _service;

        /// <summary>
        /// Gets the node set name.
        /// </summary>
        [PythonAPI("The node set name.", Returns = "str")]
        public string name
        {
            get
            {
                return _service.ResolveNodeSet(_nodeSetName).Name;
            }
        }

        /// <summary>
        /// Gets the number of nodes in the node set.
        /// </summary>
        [PythonAPI("The number of nodes in the node set.", Returns = "int")]
        public int count
        {
            get
            {
                CaeMesh.FeGroup nodeSet = _service.ResolveNodeSet(_nodeSetName);
                // Labels may be null, and that counts as an empty set: count 0 instead of an
                // exception.
                return nodeSet.Labels == null ? 0 : nodeSet.Labels.Length;
            }
        }

        /// <summary>
        /// Gets whether the node set resolved successfully during the last regeneration.
        /// </summary>
        [PythonAPI("True when the node set was resolved successfully during the last regeneration.", Returns = "bool")]
        public bool valid
        {
            get
            {
                return _service.ResolveNodeSet(_nodeSetName).Valid;
            }
        }

        /// <summary>
        /// Gets whether the node set was created internally for another model item.
        /// </summary>
        [PythonAPI("True when the node set was created internally for another model item.", Returns = "bool")]
        public bool is_internal
        {
            get
            {
                return _service.ResolveNodeSet(_nodeSetName).Internal;
            }
        }

        internal NodeSetAPI(string nodeSetName, NodeSetService service)
        {
            _nodeSetName = nodeSetName;
            _service = service;
        }

        /// <summary>
        /// Returns the node IDs of the node set.
        /// </summary>
        [PythonAPI("Returns the node IDs of the node set.", Returns = "IntList")]
        public IntListAPI get_node_ids()
        {
            CaeMesh.FeGroup nodeSet = _service.ResolveNodeSet(_nodeSetName);
            // Null labels become an empty array, so Python always gets an IntList, never None.
            return new IntListAPI(nodeSet.Labels == null ? new int[0] : nodeSet.Labels);
        }

        /// <summary>
        /// Returns the center of gravity of the node set as [x, y, z], or an
        /// empty list when the node set has none.
        /// </summary>
        [PythonAPI("Returns the center of gravity of the node set as [x, y, z], or an empty list when it has none.", Returns = "list[float]")]
        public object get_center_of_gravity()
        {
            // The array is passed as stored on the set. The empty result for a set without a
            // center comes from that value, not from a check here.
            return PythonListConverter.ToPythonList(_service.ResolveNodeSet(_nodeSetName).CenterOfGravity);
        }

        public override string ToString()
        {
            // The stored name is shown as given, but count resolves the set, so printing a removed
            // set throws.
            return "NodeSet(name=" + StringListAPI.ToDisplayString(_nodeSetName) + ", count=" + count + ")";
        }
    }
}
