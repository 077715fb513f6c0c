/*
 * Declares the serializable enumerations that classify parts, geometry items, face and curve
 * shapes, element face kinds and mesh representations, and adds extension methods that sort a
 * GeometryType into surfaces and edges.
 */
using System;

namespace CaeMesh
{
    [Serializable]
    public enum PartType
    {
        Unknown,
        Solid,
        SolidAsShell,
        Shell,
        Wire,
        Compound
    }

    /// <summary>
    /// The kind of a geometry item; its value is the type id of a geometry id.
    /// </summary>
    [Serializable]
    public enum GeometryType
    {
        Unknown = 0,
        Vertex = 1,
        Edge = 2,
        ShellEdgeSurface = 3,
        SolidSurface = 4,
        ShellFrontSurface = 5,
        ShellBackSurface = 6,
        Part = 7
    }

    [Serializable]
    public enum GeomFaceType
    {
        Unknown,
        Plane,
        Cylinder,
        Cone,
        Sphere,
        Torus,
        SurfaceOfRevolution,
        SurfaceOfExtrusion,
        OtherSurface
    }

    [Serializable]
    public enum GeomCurveType
    {
        Unknown,
        Line,
        Circle,
        Ellipse,
        OtherCurve
    }

    [Serializable]
    public enum ElementFaceType
    {
        Edge,
        Face
    }

    [Serializable]
    public enum MeshRepresentation
    {
        Geometry,
        Mesh,
        Results
    }

    public static class GeometryTypeExtensions
    {
        /// <summary>
        /// ShellEdgeSurface, SolidSurface, ShellFrontSurface and ShellBackSurface count as
        /// surfaces; Unknown, Vertex, Edge and Part do not.
        /// </summary>
        public static bool IsSurface(this GeometryType geometryType)
        {
            return geometryType == GeometryType.ShellEdgeSurface || geometryType == GeometryType.SolidSurface ||
                   geometryType == GeometryType.ShellFrontSurface || geometryType == GeometryType.ShellBackSurface;
        }
        /// <summary>
        /// Only Edge counts, so ShellEdgeSurface is a surface here and not an edge, and IsSurface
        /// and IsEdge never both return true.
        /// </summary>
        public static bool IsEdge(this GeometryType geometryType)
        {
            return geometryType == GeometryType.Edge;
        }
    }
}
