using System;

namespace CaeMesh
{
    /// <summary>
    /// What a split geometry feature cuts: whole solid parts or the faces of a shell.
    /// </summary>
    [Serializable]
    public enum SplitTypeEnum
    {
        Solid,
        Shell
    }
}
