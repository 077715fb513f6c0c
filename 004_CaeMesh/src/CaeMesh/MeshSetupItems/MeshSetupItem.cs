/*
 * Base for every mesh setup item: it holds the ids and the selection the item was created from and
 * reports which mesher handles it, which is None unless a subclass overrides MesherType.
 * Subclasses copy through the protected CopyMeshSetupItemFrom, and their copy constructors reach
 * it through the base copy constructor.
 */
using CaeGlobals;
using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// The base of the items that set up the meshing of the selected geometry.
    /// </summary>
    [Serializable]
    public abstract class MeshSetupItem : NamedClass
    {
        // Variables                                                                                                                
        protected int[] _creationIds;
        protected Selection _creationData;


        // Properties                                                                                                               
        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }
        /// <summary>
        /// The mesher that meshes with the item; None for an item that only sets sizes.
        /// </summary>
        public virtual MesherTypeEnum MesherType { get { return MesherTypeEnum.None; } }


        // Constructors                                                                                                             
        public MeshSetupItem(string name)
            : base(name)
        {
            // A new item has no ids and no selection until a caller assigns them.
            _creationIds = null;
            _creationData = null;
        }
        public MeshSetupItem(MeshSetupItem meshSetupItem)
            : base(meshSetupItem.Name)
        {
            // The name passed to the base constructor is copied again here, together with the
            // flags, ids and selection.
            CopyMeshSetupItemFrom(meshSetupItem);
        }


        // Methods                                                                                                                  
        protected void CopyMeshSetupItemFrom(MeshSetupItem meshSetupItem)
        {
            _name = meshSetupItem._name;
            _active = meshSetupItem._active;
            _visible = meshSetupItem._visible;
            _valid = meshSetupItem._valid;
            _internal = meshSetupItem._internal;
            // ToArray gives the copy its own array and DeepCopy gives it its own selection, so
            // editing one item's ids or selection leaves the other alone. A null source stays null
            // through the ?. operators.
            _creationIds = meshSetupItem._creationIds?.ToArray();
            _creationData = meshSetupItem._creationData?.DeepCopy(true, true);
        }
    }
}
