/*
 * Defines the Python view of one part, common to geometry and model parts. Subclasses supply the
 * part and the mesh through ResolvePart and ResolveMesh, and every property and method calls them
 * again, so nothing is cached and each read reflects the part as it is at that moment. Null label
 * arrays and a null bounding box come back as zero or empty values instead of failing. The inertia
 * matrices reach Python only when they are exactly 3 by 3. Face, edge and vertex data and node
 * coordinates are built by PartTopologyReader from the resolved mesh and part together.
 */
using System;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model
{
    /// <summary>
    /// Access to one geometry or model part.
    /// </summary>
    public abstract class PartAPI : BaseAPI
    {
        /// <summary>
        /// Called on every member access below; the subclass decides how the part is looked up.
        /// </summary>
        protected abstract BasePart ResolvePart();
        protected abstract FeMesh ResolveMesh();

        [PythonAPI("The part name.", Returns = "str")]
        public string name { get { return ResolvePart().Name; } }

        [PythonAPI("The part ID.", Returns = "int")]
        public int id { get { return ResolvePart().PartId; } }

        [PythonAPI("The part type: Solid, SolidAsShell, Shell, Wire, Compound or Unknown.", Returns = "str")]
        public string part_type { get { return ResolvePart().PartType.ToString(); } }

        [PythonAPI("The number of nodes in the part.", Returns = "int")]
        public int node_count
        {
            get
            {
                // A null label array counts as zero nodes rather than throwing; element_count
                // treats Labels the same way.
                var labels = ResolvePart().NodeLabels;
                return labels == null ? 0 : labels.Length;
            }
        }

        [PythonAPI("The number of elements in the part.", Returns = "int")]
        public int element_count
        {
            get
            {
                var labels = ResolvePart().Labels;
                return labels == null ? 0 : labels.Length;
            }
        }

        [PythonAPI("The part color as a list [R, G, B, A] of channel values, which the color argument takes back.", Returns = "list[int]")]
        public object color { get { return PythonColorConverter.ToChannels(ResolvePart().Color); } }

        [PythonAPI("True when the part is visible.", Returns = "bool")]
        public bool visible { get { return ResolvePart().Visible; } }

        [PythonAPI("True when the part is active.", Returns = "bool")]
        public bool active { get { return ResolvePart().Active; } }

        [PythonAPI("The canonical part volume. CAD geometry uses the exact Netgen value; model meshes use their mesh-computed value.", Returns = "float")]
        public double volume { get { return ResolvePart().MassProperties.Volume; } }

        [PythonAPI("The total surface area. CAD geometry uses the exact Netgen value. A mesh computes an area only for a shell part: a meshed solid carries the area of the CAD part it was meshed from and reports 0 when there is none, as an imported mesh has none. The area of the mesh itself is the sum of get_face_data().areas.", Returns = "float")]
        public double surface_area { get { return ResolvePart().MassProperties.Area; } }

        [PythonAPI("The canonical center of mass or area centroid as [x, y, z].", Returns = "list[float]")]
        public object center_of_mass { get { return PythonListConverter.ToPythonList(ResolvePart().MassProperties.CenterOfMass); } }

        [PythonAPI("Returns the part bounding box as [xMin, xMax, yMin, yMax, zMin, zMax].", Returns = "list[float]")]
        public object get_bounding_box()
        {
            // A missing box gives an empty list instead of six values. Otherwise the values run
            // min then max per axis, so a unit cube at the origin gives [0, 1, 0, 1, 0, 1].
            var box = ResolvePart().BoundingBox;
            return box == null
                ? PythonListConverter.ToPythonList(new double[0])
                : PythonListConverter.ToPythonList(new[]
                {
                    box.MinX, box.MaxX, box.MinY, box.MaxY, box.MinZ, box.MaxZ
                });
        }

        [PythonAPI("Returns the node IDs of the part.", Returns = "IntList")]
        public IntListAPI get_node_ids()
        {
            var labels = ResolvePart().NodeLabels;
            // An empty IntList replaces a null label array, so a script can iterate the result
            // without a None check; get_element_ids does the same for Labels.
            return new IntListAPI(labels != null ? labels : new int[0]);
        }

        [PythonAPI("Returns the coordinates of the part nodes with shape (node_count, 3), in the order get_node_ids() reports them. This is the route to the nodes of a geometry part, because pmx.model.nodes is the model mesh and holds nothing until the model is meshed.", Returns = "numpy.ndarray or NumericArray", Example = "ids = part.get_node_ids()\ncoordinates = part.get_node_coordinates()")]
        public object get_node_coordinates()
        {
            // The resolved mesh supplies the node table and the resolved part the nodes to take.
            // Both are resolved on this call, so ids read by an earlier get_node_ids call line up
            // only if the part has not changed in between.
            return PartTopologyReader.GetNodeCoordinates(ResolveMesh().Nodes, ResolvePart());
        }

        [PythonAPI("Returns the element IDs of the part.", Returns = "IntList")]
        public IntListAPI get_element_ids()
        {
            var labels = ResolvePart().Labels;
            return new IntListAPI(labels != null ? labels : new int[0]);
        }

        [PythonAPI("Returns the faces of the part with the IDs a selection takes, and with the area, the centroid, the normal and the geometric type of each one. This is how a script finds the face it means without picking it in the viewport.", Returns = "FaceData", Example = "faces = part.get_face_data()\ntop = int(faces.ids[list(faces.normals[:, 2]).index(max(faces.normals[:, 2]))])")]
        public FaceDataAPI get_face_data()
        {
            // Face, edge and vertex data each pair the current mesh with the current part, and
            // every call builds a new result object.
            return PartTopologyReader.GetFaceData(ResolveMesh(), ResolvePart());
        }

        [PythonAPI("Returns the edges of the part with the IDs a selection takes, and with the length, the centroid and the geometric type of each one.", Returns = "EdgeData")]
        public EdgeDataAPI get_edge_data()
        {
            return PartTopologyReader.GetEdgeData(ResolveMesh(), ResolvePart());
        }

        [PythonAPI("Returns the vertices of the part with their node IDs, geometry IDs and coordinates.", Returns = "VertexData")]
        public VertexDataAPI get_vertex_data()
        {
            return PartTopologyReader.GetVertexData(ResolveMesh(), ResolvePart());
        }

        [PythonAPI("Returns the 3 by 3 inertia matrix around the center of mass as three rows, or an empty list when unavailable. It is a second moment of volume: the density is 1, so the values are in model length units to the fifth power, and a mass inertia is this matrix multiplied by the material density. Only CAD geometry computes it; a meshed part carries the matrix of the CAD part it was meshed from, and an imported mesh has none.", Returns = "list[list[float]]")]
        public object get_inertia_at_center_of_mass()
        {
            // Both inertia getters go through ToPythonMatrix, so a malformed or absent matrix
            // becomes an empty list rather than an error.
            return ToPythonMatrix(ResolvePart().MassProperties.InertiaMatrixCG);
        }

        [PythonAPI("Returns the 3 by 3 inertia matrix around the global origin as three rows, or an empty list when unavailable. It is a second moment of volume, with the same density of 1 and the same model length units to the fifth power as get_inertia_at_center_of_mass().", Returns = "list[list[float]]")]
        public object get_inertia_at_origin()
        {
            return ToPythonMatrix(ResolvePart().MassProperties.InertiaMatrixOrigin);
        }

        [PythonAPI("Returns detailed supplemental CAD entity metadata such as analytic axes, primitive parameters, orientation, bounds and topology links. Measurements already exposed by the part, face or edge API are omitted.", Returns = "GeometryMetadata")]
        public GeometryMetadataAPI get_geometry_metadata()
        {
            return new GeometryMetadataAPI(ResolvePart().GeometryMetadata);
        }

        /// <summary>
        /// Accepts only a non-null array of exactly three rows, each non-null with three values.
        /// Anything else, such as a null matrix or a 3 by 2 array, becomes an empty list, so
        /// callers see either a full matrix or [] and never a ragged one.
        /// </summary>
        private static object ToPythonMatrix(double[][] values)
        {
            if (values == null || values.Length != 3 ||
                values.Any(row => row == null || row.Length != 3))
            {
                return PythonListConverter.ToPythonList(new double[0]);
            }

            return PythonListConverter.ToPythonList(values);
        }

        public override string ToString()
        {
            var part = ResolvePart();
            // The label comes from the runtime class name with every "API" removed, so
            // ModelPartAPI prints as ModelPart(name=..., type=..., nodes=..., elements=...). The
            // count properties call ResolvePart again, so the part is resolved three times per
            // call.
            return GetType().Name.Replace("API", "") +
                "(name=" + StringListAPI.ToDisplayString(part.Name) +
                ", type=" + part.PartType +
                ", nodes=" + node_count +
                ", elements=" + element_count + ")";
        }
    }
}
