using System;

namespace CaeMesh.ContactSearchNamespace
{
    /// <summary>
    /// The faces a contact search looks at: those of solids, of shells and of shell edges, and only
    /// those of visible parts.
    /// </summary>
    [Flags]
    public enum GeometryFilterEnum
    {
        None = 0,
        Solid = 1,
        Shell = 2,
        ShellEdge = 4,
        Visible = 8
    }
}
