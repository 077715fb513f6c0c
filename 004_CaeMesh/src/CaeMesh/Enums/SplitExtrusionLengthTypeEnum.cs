using System;

namespace CaeMesh
{
    /// <summary>
    /// The extrusion length of an extruded edge tool: through the whole region or a typed value.
    /// </summary>
    [Serializable]
    public enum SplitExtrusionLengthTypeEnum
    {
        ThroughRegion,
        Value
    }
}
