using System;

namespace CaeMesh
{
    /// <summary>
    /// A sweep of the selected solids revolved about an axis.
    /// </summary>
    [Serializable]
    public class RevolveMesh : SweepMesh
    {
        // Constructors                                                                                                             
        public RevolveMesh(string name)
            : base(name)
        {
        }
    }
}
