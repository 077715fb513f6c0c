/*
 * Python wrapper for one part of a result mesh that holds just the result name, the part name and
 * MeshDataService. Every property and method re-resolves the part through the service, so a
 * removed part raises PythonAPIException on the next access instead of returning stale values.
 * Mass properties, bounding box and metadata are read from the live part object, while ID lists
 * come as copies from GetPartData. Face, edge, vertex and node coordinate data are built by
 * PartTopologyReader from the mesh together with the part.
 */
using APIs.Python.Model;
using CaeMesh;
using System.Linq;

namespace APIs.Python
{
    public class PartAPI : BaseAPI
    {
        private readonly string _resultName;
        private readonly string _partName;
        private readonly MeshDataService _meshService;

        [PythonAPI("The result mesh part name.", Returns = "str")]
        public string name => _partName;

        /// <summary>
        /// Like the other mass properties, this is read from the part on each access, with nothing
        /// cached in the wrapper.
        /// </summary>
        [PythonAPI("The mesh-computed part volume, or a CAD value only when the mesh had no value.", Returns = "float")]
        public double volume => ResolvePart().MassProperties.Volume;

        [PythonAPI("The total surface area. A mesh computes an area only for a shell part: a solid carries the area of the CAD part it was meshed from and reports 0 when there is none. The area of the mesh itself is the sum of get_face_data().areas.", Returns = "float")]
        public double surface_area => ResolvePart().MassProperties.Area;

        [PythonAPI("The mesh-computed center of mass or area centroid as [x, y, z].", Returns = "list[float]")]
        public object center_of_mass => PythonListConverter.ToPythonList(ResolvePart().MassProperties.CenterOfMass);

        internal PartAPI(string resultName, string partName, MeshDataService meshService)
        {
            _resultName = resultName;
            _partName = partName;
            _meshService = meshService;
        }

        [PythonAPI("Returns the node IDs in this part.", Returns = "IntList")]
        public IntListAPI get_node_ids()
        {
            return new IntListAPI(_meshService.GetPartData(_resultName, _partName).NodeIds);
        }

        [PythonAPI("Returns the element IDs in this part.", Returns = "IntList")]
        public IntListAPI get_element_ids()
        {
            return new IntListAPI(_meshService.GetPartData(_resultName, _partName).ElementIds);
        }

        /// <summary>
        /// The list interleaves min and max per axis, so a unit cube at the origin gives [0, 1, 0,
        /// 1, 0, 1]; a part without a bounding box yields an empty list.
        /// </summary>
        [PythonAPI("Returns the result mesh part bounding box as [xMin, xMax, yMin, yMax, zMin, zMax].", Returns = "list[float]")]
        public object get_bounding_box()
        {
            CaeGlobals.BoundingBox boundingBox = ResolvePart().BoundingBox;
            if (boundingBox == null)
                return PythonListConverter.ToPythonList(new double[0]);

            return PythonListConverter.ToPythonList(new[]
            {
                boundingBox.MinX,
                boundingBox.MaxX,
                boundingBox.MinY,
                boundingBox.MaxY,
                boundingBox.MinZ,
                boundingBox.MaxZ
            });
        }

        [PythonAPI("Returns result-mesh faces with selectable IDs, mesh area, centroid, normal and geometric type.", Returns = "FaceData")]
        public FaceDataAPI get_face_data()
        {
            // Face data needs the whole mesh as well as the part, and both are resolved fresh for
            // this call, as for edges and vertices.
            return PartTopologyReader.GetFaceData(_meshService.GetMeshObject(_resultName), ResolvePart());
        }

        [PythonAPI("Returns result-mesh edges with selectable IDs, mesh length, centroid and geometric type.", Returns = "EdgeData")]
        public EdgeDataAPI get_edge_data()
        {
            return PartTopologyReader.GetEdgeData(_meshService.GetMeshObject(_resultName), ResolvePart());
        }

        [PythonAPI("Returns result-mesh vertices with their node IDs, geometry IDs and coordinates.", Returns = "VertexData")]
        public VertexDataAPI get_vertex_data()
        {
            return PartTopologyReader.GetVertexData(_meshService.GetMeshObject(_resultName), ResolvePart());
        }

        /// <summary>
        /// Coordinates are read from UndeformedNodes, the same collection NodeDataAPI uses.
        /// </summary>
        [PythonAPI("Returns the undeformed coordinates of the part nodes with shape (node_count, 3), in the order get_node_ids() reports them.", Returns = "numpy.ndarray or NumericArray")]
        public object get_node_coordinates()
        {
            return PartTopologyReader.GetNodeCoordinates(_meshService.ResolveResultWithMesh(_resultName).UndeformedNodes, ResolvePart());
        }

        [PythonAPI("Returns the 3 by 3 inertia matrix around the center of mass as three rows, or an empty list when unavailable. It is a second moment of volume: the density is 1, so the values are in model length units to the fifth power, and a mass inertia is this matrix multiplied by the material density. A mesh does not compute one, so it is the matrix of the CAD part the mesh came from, and an imported mesh has none.", Returns = "list[list[float]]")]
        public object get_inertia_at_center_of_mass()
        {
            return ToPythonMatrix(ResolvePart().MassProperties.InertiaMatrixCG);
        }

        [PythonAPI("Returns the 3 by 3 inertia matrix around the global origin as three rows, or an empty list when unavailable. It is a second moment of volume, with the same density of 1 and the same model length units to the fifth power as get_inertia_at_center_of_mass().", Returns = "list[list[float]]")]
        public object get_inertia_at_origin()
        {
            return ToPythonMatrix(ResolvePart().MassProperties.InertiaMatrixOrigin);
        }

        /// <summary>
        /// The metadata object is wrapped as the part holds it; no filtering happens here.
        /// </summary>
        [PythonAPI("Returns supplemental CAD metadata transferred to the result mesh. Existing mesh measurements are omitted from metadata and remain available through the part, face and edge data.", Returns = "GeometryMetadata")]
        public GeometryMetadataAPI get_geometry_metadata()
        {
            return new GeometryMetadataAPI(ResolvePart().GeometryMetadata);
        }

        /// <summary>
        /// Central lookup for every member; it throws PythonAPIException when the part name no
        /// longer exists in the result.
        /// </summary>
        private BasePart ResolvePart()
        {
            return _meshService.GetPartObject(_resultName, _partName);
        }

        /// <summary>
        /// Accepts only a full 3 by 3 jagged array. A null matrix, a wrong row count, or any null
        /// or short row all give an empty list, so Python sees either nine values or nothing.
        /// </summary>
        private static object ToPythonMatrix(double[][] values)
        {
            if (values == null || values.Length != 3 || values.Any(row => row == null || row.Length != 3))
                return PythonListConverter.ToPythonList(new double[0]);
            return PythonListConverter.ToPythonList(values);
        }

        public override string ToString()
        {
            // GetPartData replaces null label arrays with empty ones, so the Length reads below
            // cannot hit null.
            PartData data = _meshService.GetPartData(_resultName, _partName);
            return "Part(name='" + _partName + "', nodes=" + data.NodeIds.Length + ", elements=" + data.ElementIds.Length + ")";
        }
    }
}
