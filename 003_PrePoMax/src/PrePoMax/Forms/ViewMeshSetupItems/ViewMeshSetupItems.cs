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
        protected void InstallTypeDescriptor()
        {
            _dctd = ProviderInstaller.Install(this);
            _dctd.RenameBooleanPropertyToYesNo(nameof(Active));
        }
    }
    //
    [Serializable]
    public class ViewMeshingParameters : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private MeshingParameters _meshingParameters;
        private bool _defaultRelativeSize;       // the relative size of the default meshing parameters (settings)


        // Constructors                                                                                                             
        public ViewMeshingParameters(MeshingParameters meshingParameters, bool defaultRelativeSize)
        {
            _meshingParameters = meshingParameters;
            _defaultRelativeSize = defaultRelativeSize;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _meshingParameters;
        }
    }
    //
    [Serializable]
    public class ViewLocalMeshSize : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private LocalMeshSize _localMeshSize;


        // Constructors                                                                                                             
        public ViewLocalMeshSize(LocalMeshSize localMeshSize)
        {
            _localMeshSize = localMeshSize;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _localMeshSize;
        }
    }
    //
    [Serializable]
    public class ViewShellMmg : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private ShellMmg _shellMmg;


        // Constructors                                                                                                             
        public ViewShellMmg(ShellMmg shellMmg)
        {
            _shellMmg = shellMmg;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _shellMmg;
        }
    }
    //
    [Serializable]
    public class ViewShellGmsh : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private ShellGmsh _shellGmsh;


        // Constructors                                                                                                             
        public ViewShellGmsh(ShellGmsh shellGmsh)
        {
            _shellGmsh = shellGmsh;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _shellGmsh;
        }
    }
    //
    [Serializable]
    public class ViewShellQuadWild : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private ShellQuadWild _shellQuadWild;


        // Constructors                                                                                                             
        public ViewShellQuadWild(ShellQuadWild shellQuadWild)
        {
            _shellQuadWild = shellQuadWild;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _shellQuadWild;
        }
    }
    //
    [Serializable]
    public class ViewThickenShellMesh : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private ThickenShellMesh _thickenShellMesh;


        // Constructors                                                                                                             
        public ViewThickenShellMesh(ThickenShellMesh thickenShellMesh)
        {
            _thickenShellMesh = thickenShellMesh;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _thickenShellMesh;
        }
    }
    //
    [Serializable]
    public class ViewNetgenMesh : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private NetgenMesh _netgenMesh;


        // Constructors                                                                                                             
        public ViewNetgenMesh(NetgenMesh netgenMesh)
        {
            _netgenMesh = netgenMesh;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _netgenMesh;
        }
    }
    //
    [Serializable]
    public class ViewTetrahedralGmsh : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private TetrahedralGmsh _tetrahedralGmsh;


        // Constructors                                                                                                             
        public ViewTetrahedralGmsh(TetrahedralGmsh tetrahedralGmsh)
        {
            _tetrahedralGmsh = tetrahedralGmsh;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _tetrahedralGmsh;
        }
    }
    //
    [Serializable]
    public class ViewTransfiniteMesh : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private TransfiniteMesh _transfiniteMesh;


        // Constructors                                                                                                             
        public ViewTransfiniteMesh(TransfiniteMesh transfiniteMesh)
        {
            _transfiniteMesh = transfiniteMesh;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _transfiniteMesh;
        }
    }
    //
    [Serializable]
    public class ViewSweepMesh : ViewMeshSetupItem
    {
        // Variables                                                                                                                
        private SweepMesh _sweepMesh;


        // Constructors                                                                                                             
        public ViewSweepMesh(SweepMesh sweepMesh)
        {
            _sweepMesh = sweepMesh;
            //
            InstallTypeDescriptor();
        }


        // Methods                                                                                                                  
        public override MeshSetupItem GetBase()
        {
            return _sweepMesh;
        }
    }
}
