using System;

namespace CaeMesh
{
    /// <summary>
    /// Meshes the selected solid parts with gmsh tetrahedra.
    /// </summary>
    [Serializable]
    public class TetrahedralGmsh : GmshSetupItem
    {
        // Constructors                                                                                                             
        public TetrahedralGmsh(string name)
            : base(name)
        {
        }
        public TetrahedralGmsh(TetrahedralGmsh item)
            : base(item)
        {
        }
    }
}
