/*
 * Reports the solid elements of a part that are inverted or degenerate. For each corner of a
 * tetrahedron, wedge or hexahedron, it takes the edge vectors to the three corners listed for it
 * and divides their triple product by the product of their lengths. This gives a scaled Jacobian
 * in [-1, 1]. An element is reported as soon as one corner has a zero-length edge or a value at or
 * below 1e-12. Elements that are not FeElement3D, or have another corner count, are never
 * reported.
 */
using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// Finds the inverted or degenerate solid elements of a part: those with a scaled Jacobian at a corner
    /// that is zero or negative.
    /// </summary>
    public static class InvertedElements
    {
        // The three corners each corner is joined to, in the order that gives a positive Jacobian
        private static readonly int[][] _tetraCorners = new int[][]
        {
            new[] { 1, 2, 3 }, new[] { 2, 0, 3 }, new[] { 0, 1, 3 }, new[] { 0, 2, 1 }
        };
        /// <summary>
        /// Row i belongs to node i of the element; for example, node 0 of a wedge pairs with its
        /// triangle neighbours 1 and 2 and with node 3 of the other triangle.
        /// </summary>
        private static readonly int[][] _wedgeCorners = new int[][]
        {
            new[] { 1, 2, 3 }, new[] { 2, 0, 4 }, new[] { 0, 1, 5 },
            new[] { 5, 4, 0 }, new[] { 3, 5, 1 }, new[] { 4, 3, 2 }
        };
        /// <summary>
        /// Row i belongs to node i of the hexahedron; nodes 0 to 3 form one face and 4 to 7 the
        /// opposite one.
        /// </summary>
        private static readonly int[][] _hexaCorners = new int[][]
        {
            new[] { 1, 3, 4 }, new[] { 2, 0, 5 }, new[] { 3, 1, 6 }, new[] { 0, 2, 7 },
            new[] { 7, 5, 0 }, new[] { 4, 6, 1 }, new[] { 5, 7, 2 }, new[] { 6, 4, 3 }
        };


        // Methods                                                                                                                  
        public static int[] GetElementIds(FeMesh mesh, BasePart part)
        {
            List<int> elementIds = new List<int>();
            foreach (int elementId in part.Labels)
            {
                if (mesh.Elements[elementId] is FeElement3D element && IsInverted(mesh, element))
                {
                    elementIds.Add(elementId);
                }
            }
            return elementIds.ToArray();
        }

        private static bool IsInverted(FeMesh mesh, FeElement3D element)
        {
            int[][] corners;
            // The corner count selects the table, and the loop then reads NodeIds[0..count-1] as
            // the corner nodes.
            if (element.NumOfCornerNodes == 4) corners = _tetraCorners;
            else if (element.NumOfCornerNodes == 6) corners = _wedgeCorners;
            else if (element.NumOfCornerNodes == 8) corners = _hexaCorners;
            else return false;
            //
            for (int i = 0; i < corners.Length; i++)
            {
                double[] corner = mesh.Nodes[element.NodeIds[i]].Coor;
                double[][] edges = new double[3][];
                double lengths = 1;
                for (int j = 0; j < 3; j++)
                {
                    double[] other = mesh.Nodes[element.NodeIds[corners[i][j]]].Coor;
                    edges[j] = new double[] { other[0] - corner[0], other[1] - corner[1], other[2] - corner[2] };
                    lengths *= Math.Sqrt(edges[j][0] * edges[j][0] + edges[j][1] * edges[j][1] + edges[j][2] * edges[j][2]);
                }
                // A zero-length edge makes the element degenerate and would also make the division
                // below divide by zero.
                if (lengths <= 0) return true;
                double determinant = edges[0][0] * (edges[1][1] * edges[2][2] - edges[1][2] * edges[2][1]) -
                                     edges[0][1] * (edges[1][0] * edges[2][2] - edges[1][2] * edges[2][0]) +
                                     edges[0][2] * (edges[1][0] * edges[2][1] - edges[1][1] * edges[2][0]);
                // The ratio is 1 at the corner of an undistorted cube and negative when the corner
                // is folded over.
                if (determinant / lengths <= 1e-12) return true;
            }
            return false;
        }
    }
}
