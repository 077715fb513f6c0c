using CaeMesh;


namespace APIs.Python.Model
{
    /// <summary>
    /// The geometry of the model.
    /// </summary>
    public class GeometryAPI : BaseAPI
    {
        /// <summary>
        /// Created once in the constructor and returned by every read of parts, so all readers
        /// share one collection over the same service.
        /// </summary>
        private readonly GeometryPartsAPI _parts;

        /// <summary>
        /// The geometry parts of the model.
        /// </summary>
        [PythonAPI("The geometry parts of the model.", Returns = "GeometryParts")]
        public GeometryPartsAPI parts { get { return _parts; } }

        internal GeometryAPI(GeometryPartService geometryPartService)
        {
            _parts = new GeometryPartsAPI(geometryPartService);
        }

        public override string ToString()
        {
            // The count is read at call time, so the text follows parts added or removed after
            // this object was made.
            return "Geometry(parts=" + _parts.Count + ")";
        }
    }


    /// <summary>
    /// A geometry part of the model, whether or not it has been meshed into a mesh part.
    /// </summary>
    public class GeometryPartAPI : PartAPI
    {
        private readonly string _partName;
        private readonly GeometryPartService _service;

        /// <summary>
        /// True when the part carries CAD data.
        /// </summary>
        [PythonAPI("True when the part carries CAD data.", Returns = "bool")]
        public bool is_cad_part
        {
            get
            {
                // The resolved part may be some other kind of BasePart or none at all; either case
                // reads as not a CAD part instead of throwing.
                var basePart = ResolvePart() as GeometryPart;
                return basePart != null && basePart.IsCADPart;
            }
        }

        /// <summary>
        /// The most structured mesh the part's shape supports, whatever the mesh setup items ask for.
        /// </summary>
        [PythonAPI("The most structured mesh the recognition finds the part supports, whatever the mesh setup items ask for: Transfinite, Sweep, Revolve, Tetrahedral, Free for a CAD shell, which gmsh meshes with a structured grid on the faces that can carry one, or for an open stl based part, Tetrahedral for a closed stl based part, Other for any other part, and Unknown for a part the recognition has not classified or that cannot be meshed. A compound part reports the most restrictive type of its sub-parts, except that one in which some cells sweep and others do not reports Sweep, since the sweep meshes the cells it cannot reach by tetrahedra. The recognition depends on the geometry alone, so an exploded view does not change it.", Returns = "str")]
        public string mesh_type
        {
            get
            {
                // Read through the service on every access and never cached here, so the current
                // recognition is always what is returned.
                return _service.GetRecognizedMeshType(_partName);
            }
        }

        /// <summary>
        /// The sub-parts of a compound part made by split_solid: the solids its cells were cut from.
        /// </summary>
        [PythonAPI("The sub-parts of a compound part made by split_solid: the solids its cells were cut from, which rename_split_sub_part renames, or of any other compound once group_split_cells grouped its sub-parts. Empty for any other part.", Returns = "StringList")]
        public StringListAPI split_sub_part_names
        {
            get
            {
                // Each read builds a new wrapper from the names the service holds at that moment.
                return new StringListAPI(_service.GetSplitSubPartNames(_partName));
            }
        }

        /// <summary>
        /// The solids of a compound part, in the order the compound holds them. These are the names group_split_cells and fuse_bodies take.
        /// </summary>
        [PythonAPI("The solids of a compound part, in the order the compound holds them: the cells of a compound made by split_solid or grouped by group_split_cells, and the sub-parts of any other compound, which are its cells until they are grouped. These are the names group_split_cells and fuse_bodies take. Empty for any other part.", Returns = "StringList")]
        public StringListAPI cell_names
        {
            get
            {
                return new StringListAPI(_service.GetCellNames(_partName));
            }
        }

        /// <summary>
        /// The id of the part's group in the femodel parts tree, the group_id the tree calls take.
        /// </summary>
        [PythonAPI("The id of the group of the femodel parts tree that gathers the mesh parts of a compound part, the group_id the tree calls take. The group is there once the compound is meshed into more than one part. The id is a new one whenever the compound is made again, as a regeneration or a replayed journal makes it, so read it here rather than keep it. None for a part that is not a compound.", Returns = "str or None")]
        public string mesh_group_id
        {
            get
            {
                // Fetched on every read because the id changes whenever the compound is made
                // again, so a cached value would point at an old group.
                return _service.GetMeshGroupId(_partName);
            }
        }

        /// <summary>
        /// Only the name and service are kept, and every member resolves the part by name when it
        /// is used. This object therefore follows whatever part carries the name at that moment.
        /// </summary>
        internal GeometryPartAPI(string partName, GeometryPartService service)
        {
            _partName = partName;
            _service = service;
        }

        /// <summary>
        /// The cells of one sub-part of a compound part made by split_solid.
        /// </summary>
        [PythonAPI("The cells of one sub-part of a compound part made by split_solid, or grouped by group_split_cells, in the order the compound holds them, which group_split_cells takes.", Arguments = "sub_part_name: str", Returns = "StringList")]
        public StringListAPI get_split_cell_names(object sub_part_name)
        {
            string subPartName = PythonValueConverter.ToText(sub_part_name, "sub_part_name", false);
            return new StringListAPI(_service.GetSplitCellNames(_partName, subPartName));
        }

        protected override BasePart ResolvePart()
        {
            return _service.ResolvePart(_partName);
        }

        protected override FeMesh ResolveMesh()
        {
            // The mesh is taken from the service without the part name, so every part of this
            // service resolves to the same mesh.
            return _service.ResolveMesh();
        }
    }
}
