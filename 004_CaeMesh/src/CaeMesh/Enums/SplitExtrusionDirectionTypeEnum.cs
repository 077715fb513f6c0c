using System;

namespace CaeMesh
{
    /// <summary>
    /// The extrusion direction of an extruded edge tool: taken from a selection or a typed vector.
    /// </summary>
    [Serializable]
    public enum SplitExtrusionDirectionTypeEnum
    {
        Selected,
        Vector
    }
}
