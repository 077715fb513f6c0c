/*
 * Computes the distance from a point to a triangle in 3D by finding the closest point of the
 * triangle. It tests, in turn, the regions of the three vertices, the three edges and finally the
 * face, using dot products of the edge vectors with the vectors from each vertex to the point.
 */
using System;

namespace CaeGlobals
{
    public static class Geometry
    {
        // Methods                                                                                                                  
        /// <summary>
        /// The distance from the point to the closest point of the triangle.
        /// </summary>
        public static double PointToTriangleDistance(double[] point, double[][] triangle)
        {
            Vec3D p = new Vec3D(point);
            Vec3D a = new Vec3D(triangle[0]);
            Vec3D b = new Vec3D(triangle[1]);
            Vec3D c = new Vec3D(triangle[2]);
            Vec3D ab = b - a;
            Vec3D ac = c - a;
            Vec3D ap = p - a;
            // The closest point lies in the region of a vertex, of an edge or of the face
            double d1 = Vec3D.DotProduct(ab, ap);
            double d2 = Vec3D.DotProduct(ac, ap);
            // The point lies behind a along both ab and ac, so vertex a is the closest point.
            if (d1 <= 0 && d2 <= 0) return ap.Len;
            //
            Vec3D bp = p - b;
            double d3 = Vec3D.DotProduct(ab, bp);
            double d4 = Vec3D.DotProduct(ac, bp);
            if (d3 >= 0 && d4 <= d3) return bp.Len;
            //
            double vc = d1 * d4 - d3 * d2;
            // A vc of at most 0 puts the point outside edge ab, and d1 >= 0 with d3 <= 0 places
            // its projection between a and b, at parameter d1 / (d1 - d3) along ab.
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return (p - (a + d1 / (d1 - d3) * ab)).Len;
            //
            Vec3D cp = p - c;
            double d5 = Vec3D.DotProduct(ab, cp);
            double d6 = Vec3D.DotProduct(ac, cp);
            if (d6 >= 0 && d5 <= d6) return cp.Len;
            //
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return (p - (a + d2 / (d2 - d6) * ac)).Len;
            //
            double va = d3 * d6 - d5 * d4;
            // This is the same test for edge bc, where the projection lies at the parameter (d4 -
            // d3) / ((d4 - d3) + (d5 - d6)) from b towards c.
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
                return (p - (b + (d4 - d3) / ((d4 - d3) + (d5 - d6)) * (c - b))).Len;
            //
            double denominator = 1 / (va + vb + vc);
            double v = vb * denominator;
            double w = vc * denominator;
            return (p - (a + v * ab + w * ac)).Len;
        }
    }
}
