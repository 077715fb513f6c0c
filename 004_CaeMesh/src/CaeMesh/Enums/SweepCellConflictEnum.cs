using System;

namespace CaeMesh
{
    /// <summary>
    /// Why two sweep cell candidates cannot be swept together.
    /// </summary>
    public enum SweepCellConflictEnum
    {
        None,
        TargetSplitInside,
        TargetsMeet,
        WallSidesDiffer,
        UnsortedSurface,
        CapAgainstWall
    }
}
