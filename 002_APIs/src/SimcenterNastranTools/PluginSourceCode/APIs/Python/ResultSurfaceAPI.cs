/*
 * Wraps one named surface of a result mesh, created with the SurfaceName region type. It reads the
 * surface's area, face IDs and node IDs from MeshDataService on each access, so nothing is cached.
 */
using CaeGlobals;

namespace APIs.Python
{
    public class ResultSurfaceAPI : ResultMeshRegionAPI
    {
        [PythonAPI(
            "The result surface area.",
            Returns = "float")]
        public double area
        {
            // Each read asks the service again.
            get { return MeshService.GetSurfaceArea(ResultName, name); }
        }

        internal ResultSurfaceAPI(
            string resultName,
            string name,
            MeshDataService meshService)
            : base(
                resultName,
                name,
                RegionTypeEnum.SurfaceName,
                meshService)
        {
        }

        [PythonAPI(
            "Returns the result surface face IDs.",
            Returns = "IntList")]
        public IntListAPI get_face_ids()
        {
            return new IntListAPI(MeshService.GetSurfaceFaceIds(ResultName, name));
        }

        [PythonAPI(
            "Returns the node IDs belonging to the result surface.",
            Returns = "IntList")]
        public IntListAPI get_node_ids()
        {
            return new IntListAPI(MeshService.GetSurfaceNodeIds(ResultName, name));
        }

        public override string ToString()
        {
            // Faces and nodes are fetched separately just to get their counts, so this display
            // makes two service calls and builds both ID arrays.
            return "Surface(name=" + StringListAPI.ToDisplayString(name)
                   + ", faces="
                   + MeshService.GetSurfaceFaceIds(ResultName, name).Length
                   + ", nodes="
                   + MeshService.GetSurfaceNodeIds(ResultName, name).Length + ")";
        }
    }
}
