/*
 * Pair of label arrays that MeshDataService.GetPartData fills with copies, never null.
 */
namespace APIs.Python
{
    internal class PartData
    {
        public readonly int[] NodeIds;
        public readonly int[] ElementIds;

        public PartData(int[] nodeIds, int[] elementIds)
        {
            NodeIds = nodeIds;
            ElementIds = elementIds;
        }
    }
}
