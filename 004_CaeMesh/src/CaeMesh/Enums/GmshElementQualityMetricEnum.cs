using System;

namespace CaeMesh
{
    /// <summary>
    /// The element quality measures of gmsh (the names are gmsh's quality names of getElementQualities).
    /// </summary>
    [Serializable]
    public enum GmshElementQualityMetricEnum
    {
        minSICN,
        minSIGE,
        gamma,
        innerRadius,
        outerRadius,
        minIsotropy,
        angleShape,
        minEdge,
        maxEdge,
        volume
    }
}
