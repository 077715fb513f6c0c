using System;

namespace CaeMesh
{
    /// <summary>
    /// The kind of the tool a split geometry feature cuts with.
    /// </summary>
    [Serializable]
    public enum SplitGeometryToolTypeEnum
    {
        Plane,
        TwoPointLine,
        ExtendFace,
        ExtrudeEdges
    }
}
