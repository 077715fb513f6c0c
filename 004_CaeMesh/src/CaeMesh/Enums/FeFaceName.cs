using System;

namespace CaeMesh
{
    /// <summary>
    /// The face of an element as the .inp files name it: S1 is the first face.
    /// </summary>
    [Serializable]
    public enum FeFaceName
    {
        Empty = -1,
        S1 = 0,
        S2 = 1,
        S3 = 2,
        S4 = 3,
        S5 = 4,
        S6 = 5
    }
}
