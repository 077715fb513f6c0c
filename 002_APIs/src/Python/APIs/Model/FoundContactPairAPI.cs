/*
 * Exposes one contact pair found by a search to Python, reading every value from the held
 * MasterSlaveItem each time a property is read. Face sets are turned into new selections, sorted
 * ID lists or part names; selections and part names come from the service. Both fields are set
 * once in the internal constructor. An unresolved pair has no slave faces, so its slave members
 * return None or empty lists.
 */
using System.Linq;
using CaeMesh;

namespace APIs.Python.Model
{
    public class FoundContactPairAPI : BaseAPI
    {
        /// <summary>
        /// Builds the selections and looks up the part names; the wrapper keeps no model data of
        /// its own.
        /// </summary>
        private readonly ContactPairService _service;
        /// <summary>
        /// Every property reads this item when called, so the values reflect what the item holds at
        /// that moment.
        /// </summary>
        private readonly MasterSlaveItem _masterSlaveItem;

        [PythonAPI("The name the pair is added under. Pairs that share a name, or whose name the model already holds, are numbered when they are added.", Returns = "str")]
        public string name { get { return _masterSlaveItem.Name; } }

        [PythonAPI("The kind of the faces of the master and of the slave side joined by a dash, such as Solid-Solid or Shell-Edge, each Solid, Shell, Edge for shell edge faces or Mixed. An unresolved pair names its one side.", Returns = "str")]
        public string geometry_type { get { return _masterSlaveItem.GeometryTypeName; } }

        [PythonAPI("True for a tie whose master and slave sides the search could not tell apart. Its faces are all on the master side, and adding it adds a surface holding them instead of a tie.", Returns = "bool")]
        public bool unresolved { get { return _masterSlaveItem.Unresolved; } }

        [PythonAPI("The faces of the master side as a new 'femodel' surface selection of geometry IDs.", Returns = "Selection")]
        public SelectionAPI master_region { get { return _service.CreateSurfaceSelection(_masterSlaveItem.MasterGeometryIds); } }

        [PythonAPI("The faces of the slave side as a new 'femodel' surface selection of geometry IDs, or None for an unresolved pair.", Returns = "Selection or None")]
        public SelectionAPI slave_region
        {
            get
            {
                // A null or empty slave set marks an unresolved pair, so None is returned and the
                // service is never asked for a selection of no faces.
                if ((_masterSlaveItem.SlaveGeometryIds == null) || (_masterSlaveItem.SlaveGeometryIds.Count == 0))
                    return null;
                return _service.CreateSurfaceSelection(_masterSlaveItem.SlaveGeometryIds);
            }
        }

        [PythonAPI("The geometry IDs of the master faces, sorted. The 'geometry' selection source takes them back, so a found pair written to a file can be added again while the geometry stays the same.", Returns = "IntList")]
        public IntListAPI master_geometry_ids { get { return ToSortedIntList(_masterSlaveItem.MasterGeometryIds); } }

        [PythonAPI("The geometry IDs of the slave faces, sorted, or an empty list for an unresolved pair.", Returns = "IntList")]
        public IntListAPI slave_geometry_ids { get { return ToSortedIntList(_masterSlaveItem.SlaveGeometryIds); } }

        [PythonAPI("The names of the parts the master faces belong to, sorted.", Returns = "StringList")]
        public StringListAPI master_part_names { get { return ToPartNames(_masterSlaveItem.MasterGeometryIds); } }

        [PythonAPI("The names of the parts the slave faces belong to, sorted, or an empty list for an unresolved pair.", Returns = "StringList")]
        public StringListAPI slave_part_names { get { return ToPartNames(_masterSlaveItem.SlaveGeometryIds); } }

        internal FoundContactPairAPI(ContactPairService service, MasterSlaveItem masterSlaveItem)
        {
            _service = service;
            _masterSlaveItem = masterSlaveItem;
        }

        /// <summary>
        /// The hash set has no order, so it is copied and sorted; for example {12, 3, 7} gives [3,
        /// 7, 12]. A null set gives an empty list, which keeps slave_geometry_ids working for an
        /// unresolved pair.
        /// </summary>
        private static IntListAPI ToSortedIntList(System.Collections.Generic.HashSet<int> geometryIds)
        {
            if (geometryIds == null)
                return new IntListAPI(new int[0]);
            int[] ids = geometryIds.ToArray();
            System.Array.Sort(ids);
            return new IntListAPI(ids);
        }

        /// <summary>
        /// Null and empty sets both give an empty list without calling the service; otherwise the
        /// service's names are passed through unchanged.
        /// </summary>
        private StringListAPI ToPartNames(System.Collections.Generic.HashSet<int> geometryIds)
        {
            if ((geometryIds == null) || (geometryIds.Count == 0))
                return new StringListAPI(new string[0]);
            return new StringListAPI(_service.GetPartNames(geometryIds));
        }

        /// <summary>
        /// The unresolved flag is printed only when it is true, so a resolved pair shows just its
        /// name and geometry type.
        /// </summary>
        public override string ToString()
        {
            return "FoundContactPair(name=" + StringListAPI.ToDisplayString(name) +
                   ", geometry_type=" + StringListAPI.ToDisplayString(geometry_type) +
                   (unresolved ? ", unresolved=True" : "") + ")";
        }
    }
}
