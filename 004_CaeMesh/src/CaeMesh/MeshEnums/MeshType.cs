using System;

namespace CaeMesh
{
    /// <summary>
    /// Enumeration that represents the type of a <see cref="Mesh"/>.
    /// </summary>
    [Serializable]
    public enum MeshType
    {
        /// <summary>
        /// The <see cref="Mesh"/> represents a wire mesh.
        /// </summary>
        Wire = 0,

        /// <summary>
        /// The <see cref="Mesh"/> represents a shell mesh.
        /// </summary>
        Shell = 1,

        /// <summary>
        /// The <see cref="Mesh"/> represents a solid mesh.
        /// </summary>
        Solid = 2
    }
}
