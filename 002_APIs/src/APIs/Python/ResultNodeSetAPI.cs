/*
 * Python view of one user-visible node set in a result, identified only by result name and set
 * name.
 */
using CaeGlobals;

namespace APIs.Python
{
    public class ResultNodeSetAPI : ResultMeshRegionAPI
    {
        /// <summary>
        /// Both count and get_node_ids fetch a fresh copy of the labels. Each access therefore
        /// throws if the set has since disappeared or been marked internal.
        /// </summary>
        [PythonAPI("The number of nodes in the result node set.", Returns = "int")]
        public int count => MeshService.GetNodeSetIds(ResultName, name).Length;

        internal ResultNodeSetAPI(string resultName, string name, MeshDataService meshService)
            : base(resultName, name, RegionTypeEnum.NodeSetName, meshService)
        {
        }

        [PythonAPI("Returns the node IDs in this result node set.", Returns = "IntList")]
        public IntListAPI get_node_ids()
        {
            return new IntListAPI(MeshService.GetNodeSetIds(ResultName, name));
        }

        public override string ToString()
        {
            return "NodeSet(name=" + StringListAPI.ToDisplayString(name) + ", nodes=" + count + ")";
        }
    }
}
