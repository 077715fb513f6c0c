using System;

namespace CaeMesh
{
    /// <summary>
    /// How the found contact faces are grouped into contact pairs: one pair per two touching faces,
    /// per two touching parts, per group of faces sharing nodes (so that a node is a slave node only
    /// once) or by the angle between the surfaces.
    /// </summary>
    [Serializable]
    public enum GroupContactPairsByEnum
    {
        None,
        ByParts,
        ByContactGraph,
        SurfaceAngle
    }
}
