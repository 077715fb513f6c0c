using System;

namespace CaeMesh
{
    /// <summary>
    /// The QuadWild flow configuration: aligned to the features or without alignment.
    /// </summary>
    [Serializable]
    public enum QuadWildFlowProfileEnum
    {
        Align,
        NoAlignment
    }
}
