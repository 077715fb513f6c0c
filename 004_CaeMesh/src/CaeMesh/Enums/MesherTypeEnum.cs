using System;

namespace CaeMesh
{
    /// <summary>
    /// The mesher that creates a mesh.
    /// </summary>
    [Serializable]
    public enum MesherTypeEnum
    {
        None,
        Netgen,
        Gmsh,
        Mmg,
        QuadWild
    }
}
