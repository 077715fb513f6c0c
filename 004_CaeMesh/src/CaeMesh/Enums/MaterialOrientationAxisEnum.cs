using System;

namespace CaeMesh
{
    /// <summary>
    /// The local axis of a material orientation that is projected onto the element to be its reference axis.
    /// </summary>
    [Serializable]
    public enum MaterialOrientationAxisEnum
    {
        OrientVec1,
        OrientVec2,
        OrientVec3
    }
}
