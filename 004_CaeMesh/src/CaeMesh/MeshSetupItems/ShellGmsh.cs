using System;

namespace CaeMesh
{
    /// <summary>
    /// Meshes the selected shell parts with gmsh.
    /// </summary>
    [Serializable]
    public class ShellGmsh : GmshSetupItem
    {
        // Constructors                                                                                                             
        public ShellGmsh(string name)
            : base(name)
        {
        }
        public ShellGmsh(ShellGmsh item)
            : base(item)
        {
        }
    }
}
