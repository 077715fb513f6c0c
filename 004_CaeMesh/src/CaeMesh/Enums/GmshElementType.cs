namespace CaeMesh
{
    /// <summary>
    /// The gmsh element type numbers of the linear elements.
    /// </summary>
    public enum GmshElementType
    {
        LinearTriangle = 2,
        LinearQuadrilateral = 3,
        LinearTetra = 4,
        LinearHexa = 5,
        LinearWedge = 6,
        LinearPyramid = 7
    }
}
