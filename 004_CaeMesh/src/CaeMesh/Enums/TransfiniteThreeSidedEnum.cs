using System;

namespace CaeMesh
{
    /// <summary>
    /// How three-sided faces are meshed transfinitely: not at all, as a polar (collapsed corner)
    /// patch or as a triangular patch.
    /// </summary>
    [Serializable]
    public enum TransfiniteThreeSidedEnum
    {
        No,
        Polar,
        Triangular
    }
}
