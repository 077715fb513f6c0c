using System;

namespace CaeMesh
{
    /// <summary>
    /// How a local mesh size is given: by an element size, by a number of elements or by the
    /// geometry curvature.
    /// </summary>
    [Serializable]
    public enum LocalMeshSizeTypeEnum
    {
        ELEMENT_SIZE,
        NUM_OF_ELEMENTS,
        GEOMETRY_CURVE
    }

    /// <summary>
    /// The gmsh 2D meshing algorithms (the values are gmsh's Mesh.Algorithm numbers).
    /// </summary>
    [Serializable]
    public enum GmshAlgorithmMesh2DEnum
    {
        MeshAdapt = 1,
        Automatic = 2,
        Delaunay = 5,
        FrontalDelaunay = 6,
        BAMG = 7,
        FrontalDelaunayForQuads = 8,
        PackingOfParallelograms = 9
    }

    /// <summary>
    /// The gmsh 3D meshing algorithms (the values are gmsh's Mesh.Algorithm3D numbers).
    /// </summary>
    [Serializable]
    public enum GmshAlgorithmMesh3DEnum
    {
        Delaunay = 1,
        Frontal = 4,
        MMG3D = 7,
        RTree = 9,
        HXT = 10
    }

    /// <summary>
    /// The gmsh recombination of triangles into quadrilaterals (the values are gmsh's
    /// Mesh.RecombinationAlgorithm numbers; NONE does not recombine).
    /// </summary>
    [Serializable]
    public enum GmshAlgorithmRecombineEnum
    {
        NONE = -1,
        SIMPLE = 0,
        BLOSSOM = 1,
        SIMPLE_FULL_QUAD = 2,
        BLOSSOM_FULL_QUAD = 3
    }

    /// <summary>
    /// The gmsh optimization of first order shell meshes.
    /// </summary>
    [Serializable]
    public enum GmshOptimizeFirstOrderShellEnum
    {
        None,
        Laplace2D,
        Relocate2D
    }

    /// <summary>
    /// The gmsh optimization of first order solid meshes.
    /// </summary>
    [Serializable]
    public enum GmshOptimizeFirstOrderSolidEnum
    {
        None,
        Gmsh,
        Netgen,
        Relocate3D
    }

    /// <summary>
    /// The gmsh optimization of high order meshes.
    /// </summary>
    [Serializable]
    public enum GmshOptimizeHighOrderEnum
    {
        None,
        HighOrder,
        HighOrderElastic,
        HighOrderFastCurving
    }

    /// <summary>
    /// The 2D algorithm a sweep meshes its source surfaces with.
    /// </summary>
    [Serializable]
    public enum SweepAlgorithmMesh2DEnum
    {
        MeshAdapt = 1,
        Automatic = 2,
        Delaunay = 5,
        FrontalDelaunay = 6,
        BAMG = 7,
        FrontalDelaunayForQuads = 8,
        PackingOfParallelograms = 9,
        QuadWild = 100
    }

    /// <summary>
    /// The mesher of the sweep source surfaces.
    /// </summary>
    [Serializable]
    public enum SweepSourceMesherEnum
    {
        GMSH,
        QUADWILD
    }

    /// <summary>
    /// What a sweep mesh item selects: the geometry of the sweep sources or whole parts.
    /// </summary>
    [Serializable]
    public enum SweepSourceTypeEnum
    {
        GEOMETRY,
        PARTS_MESH
    }

    /// <summary>
    /// Whether a sweep uses the mirror symmetry of a compound.
    /// </summary>
    [Serializable]
    public enum SweepSymmetryEnum
    {
        Automatic,
        Off
    }

    /// <summary>
    /// Where QuadWild puts a boundary layer of quadrilaterals (the value is the one of its
    /// boundary_layer option).
    /// </summary>
    [Serializable]
    public enum QuadWildBoundaryLayerEnum
    {
        Off = 0,
        All = 1,
        Holes = 2
    }
}
