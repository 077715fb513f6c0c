/*
 * Property-grid views of mesh setup items. The abstract base shows Name and Active, both read and
 * written straight through GetBase on the item, so the view keeps no copy of them. The generic
 * class holds the item and installs the dynamic type descriptor in its constructor. Each concrete
 * view only fixes the item type and passes the item on, so every view built through it gets the
 * descriptor with Active shown as Yes and No.
 */
using System;
using System.ComponentModel;
using CaeGlobals;
using CaeMesh;
using DynamicTypeDescriptor;

namespace PrePoMax.Forms
{
    [Serializable]
    public abstract class ViewMeshSetupItem
    {
        // Variables                                                                                                                
        protected DynamicCustomTypeDescriptor _dctd;


        // Properties                                                                                                               
        [Category("Data")]
        [OrderedDisplayName(0, 10, "Name")]
        [Description("Name of the mesh setup item.")]
        [Id(1, 1)]
        public string Name { get { return GetBase().Name; } set { GetBase().Name = value; } }
        //
        [Category("Data")]
        [OrderedDisplayName(1, 10, "Active")]
        [Description("Select yes to use the mesh setup item when meshing.")]
        [Id(2, 1)]
        public bool Active { get { return GetBase().Active; } set { GetBase().Active = value; } }


        // Methods                                                                                                                  
        public abstract MeshSetupItem GetBase();
        /// <summary>
        /// Builds the descriptor for this object and keeps it in the protected _dctd field, so
        /// derived views can adjust it after construction.
        /// </summary>
        protected void InstallTypeDescriptor()
        {
            _dctd = ProviderInstaller.Install(this);
            // Only the Active row is renamed; the name comes from nameof, so renaming the property
            // keeps this call in step.
            _dctd.RenameBooleanPropertyToYesNo(nameof(Active));
        }
    }
    //
    [Serializable]
    public class ViewMeshingParameters : ViewMeshSetupItem<MeshingParameters>
    {
        // Variables                                                                                                                
        private bool _defaultRelativeSize;       // the relative size of the default meshing parameters (settings)


        // Constructors                                                                                                             
        public ViewMeshingParameters(MeshingParameters meshingParameters, bool defaultRelativeSize)
            : base(meshingParameters)
        {
            _defaultRelativeSize = defaultRelativeSize;
        }
    }
    //
    // The view of a mesh setup item whose properties are those of the item
    [Serializable]
    public abstract class ViewMeshSetupItem<T> : ViewMeshSetupItem where T : MeshSetupItem
    {
        // Variables                                                                                                                
        private T _item;


        // Constructors                                                                                                             
        protected ViewMeshSetupItem(T item)
        {
            // The item is set before the descriptor is installed, so GetBase already returns it
            // during installation.
            _item = item;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            // Returned as the base type; Name and Active go through this, so a null item given to
            // the constructor fails once they are read or written.
            return _item;
        }
    }
    //
    [Serializable]
    public class ViewLocalMeshSize : ViewMeshSetupItem<LocalMeshSize>
    {
        /// <summary>
        /// Each concrete view below only fixes the item type; the grid shows the Name and Active
        /// rows of the base for it.
        /// </summary>
        public ViewLocalMeshSize(LocalMeshSize item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewShellMmg : ViewMeshSetupItem<ShellMmg>
    {
        public ViewShellMmg(ShellMmg item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewShellGmsh : ViewMeshSetupItem<ShellGmsh>
    {
        public ViewShellGmsh(ShellGmsh item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewShellQuadWild : ViewMeshSetupItem<ShellQuadWild>
    {
        public ViewShellQuadWild(ShellQuadWild item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewThickenShellMesh : ViewMeshSetupItem<ThickenShellMesh>
    {
        public ViewThickenShellMesh(ThickenShellMesh item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewNetgenMesh : ViewMeshSetupItem<NetgenMesh>
    {
        public ViewNetgenMesh(NetgenMesh item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewTetrahedralGmsh : ViewMeshSetupItem<TetrahedralGmsh>
    {
        public ViewTetrahedralGmsh(TetrahedralGmsh item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewTransfiniteMesh : ViewMeshSetupItem<TransfiniteMesh>
    {
        public ViewTransfiniteMesh(TransfiniteMesh item)
            : base(item)
        {
        }
    }
    //
    [Serializable]
    public class ViewSweepMesh : ViewMeshSetupItem<SweepMesh>
    {
        /// <summary>
        /// As with the other views, the sweep item reaches the grid only through the generic
        /// constructor, which also installs its descriptor.
        /// </summary>
        public ViewSweepMesh(SweepMesh item)
            : base(item)
        {
        }
    }
}
