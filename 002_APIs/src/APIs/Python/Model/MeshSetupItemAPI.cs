/*
 * Wraps one mesh setup item for Python by name only. Every property and method looks the item up
 * again through MeshSetupItemService, so reads reflect the item as it is at that moment. Item
 * types are found by exact runtime type in a fixed table. A type missing from the table raises
 * when the name is needed.
 */
using System;
using System.Collections.Generic;
using CaeMesh;

namespace APIs.Python.Model
{
    public class MeshSetupItemAPI : BaseAPI
    {
        #region Fields
        /// <summary>
        /// Lookup is by exact type, so a subclass needs its own entry. SweepMesh and RevolveMesh
        /// both report "sweep_mesh".
        /// </summary>
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            {typeof(MeshingParameters), "meshing_parameters"},
            {typeof(LocalMeshSize), "local_mesh_size"},
            {typeof(ShellMmg), "shell_mmg"},
            {typeof(ThickenShellMesh), "thicken_shell_mesh"},
            {typeof(NetgenMesh), "netgen_mesh"},
            {typeof(TetrahedralGmsh), "tetrahedral_gmsh"},
            {typeof(ShellGmsh), "shell_gmsh"},
            {typeof(TransfiniteMesh), "transfinite_mesh"},
            {typeof(SweepMesh), "sweep_mesh"},
            {typeof(RevolveMesh), "sweep_mesh"},
            {typeof(ShellQuadWild), "shell_quad_wild"},
        };
        #endregion

        #region Fields
        /// <summary>
        /// Only the name is kept. The item itself is resolved on each access.
        /// </summary>
        private readonly string _itemName;
        private readonly MeshSetupItemService _service;
        #endregion

        #region Properties
        [PythonAPI("The mesh setup item name.", Returns="str")]
        public string name => _service.ResolveItem(_itemName).Name;

        [PythonAPI("The mesh setup item type, named after the add_* method that makes it without the add_ prefix, for example meshing_parameters or local_mesh_size.", Returns="str")]
        public string item_type => GetItemType(_service.ResolveItem(_itemName));

        [PythonAPI("The mesher used by the item: None, Netgen, Mmg, Gmsh or QuadWild.", Returns="str")]
        public string mesher_type => _service.ResolveItem(_itemName).MesherType.ToString();

        [PythonAPI("True when the item takes part in the meshing.", Returns="bool")]
        public bool active => _service.ResolveItem(_itemName).Active;

        [PythonAPI("True when the item resolved successfully during the last regeneration.", Returns="bool")]
        public bool valid => _service.ResolveItem(_itemName).Valid;
        #endregion
        #region Constructors
        internal MeshSetupItemAPI(string itemName, MeshSetupItemService service)
        {
            _itemName = itemName;
            _service = service;
        }
        #endregion

        #region Methods
        internal static string GetItemType(MeshSetupItem item)
        {
            // Uses the runtime type of the item. A null lookup result falls through to the error.
            if (GetItemType(item.GetType()) is string name)
                return name;
            throw new PythonAPIException("The mesh setup item '" + item.Name + "' is a " + item.GetType().Name + ", which no add_* method of the Python API makes.");
        }
        /// <summary>
        /// Returns null instead of raising, for callers that only need to test a type.
        /// </summary>
        internal static string? GetItemType(Type type) => ItemTypes.TryGetValue(type, out string? name) ? name : null;

        [PythonAPI("Returns the geometry IDs the item was created from.", Returns="IntList")]
        public IntListAPI get_geometry_ids()
        {
            // A null ID array becomes an empty list, so Python always receives an IntList.
            int[]? ids = _service.ResolveItem(_itemName).CreationIds;
            return new IntListAPI(ids ?? Array.Empty<int>());
        }

        [PythonAPI("Returns the stored user meshing settings, including Gmsh and QuadWild options, keyed by the name of the replace_* argument that sets each, for example max_size or algorithm_2d, in the form that argument takes: a transfinite mesh reports recombine as a bool, and a local mesh size only the one of element_size and number_of_elements it uses. Nothing else is returned, so the settings go back into the replace_* method of the item.", Returns="dict[str, Any]")]
        public Dictionary<string, object?> get_settings() => MeshSetupItemsAPI.GetSettings(_service.ResolveItem(_itemName));

        [PythonAPI("Shows the edge mesh of the parts the item is applied to, as their mesher makes it with the mesh setup items: the nodes Netgen or Gmsh put on the model edges, or those of the triangulation mesher of a QuadWild item. Returns True when the edge mesh of every part is shown.", Returns="bool")]
        public bool preview_edge_mesh() => _service.PreviewEdgeMesh(_itemName);

        public override string ToString()
        {
            // The item is resolved once, and both its name and its type come from that lookup. An
            // unlisted type raises here as in item_type.
            MeshSetupItem item = _service.ResolveItem(_itemName);
            return "MeshSetupItem(name=" + StringListAPI.ToDisplayString(item.Name) + ", type=" + GetItemType(item) + ")";
        }
        #endregion
    }
}
