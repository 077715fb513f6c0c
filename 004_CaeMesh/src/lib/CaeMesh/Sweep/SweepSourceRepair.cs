/*
 * Finds and splits non-convex quadrilaterals in the 2D meshes of source surfaces in the Gmsh
 * model. GetSurfaceMesh reads a surface's elements and node coordinates, accepting only triangle
 * and quadrilateral meshes that contain at least one quadrilateral. GetLeastTurningCorner finds
 * each quad's sharpest corner. The counting path only tallies quads whose sharpest corner is not
 * convex, while the split path cuts such quads along the diagonal from that corner and rebuilds
 * the surface's whole element set.
 */
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh.Sweep
{
    public static class SweepSourceRepair
    {
        /// <summary>
        /// Reports a surface only when at least one of its quads was split and writeOutput is not
        /// null.
        /// </summary>
        public static void SplitNonConvexQuadrilaterals(IEnumerable<int> surfaceIds, Action<string> writeOutput)
        {
            foreach (int surfaceId in surfaceIds)
            {
                int numSplit = SplitNonConvexQuadrilaterals(surfaceId);
                if (numSplit > 0 && writeOutput != null)
                {
                    writeOutput("Sweep source surface " + surfaceId.ToString() + ": " + numSplit.ToString()
                                + " non-convex quadrilateral/s split into triangles.");
                }
            }
        }

        /// <summary>
        /// Maps surface id to its number of quads with a non-positive corner, leaving out surfaces
        /// with none or rejected by GetSurfaceMesh. Some quads counted here may still be refused by
        /// TryGetSplitCorner.
        /// </summary>
        public static Dictionary<int, int> CountNonConvexQuadrilaterals(IEnumerable<int> surfaceIds)
        {
            Dictionary<int, int> result = new Dictionary<int, int>();
            foreach (int surfaceId in surfaceIds)
            {
                Dictionary<nint, double[]> tagCoor;
                int[] types;
                nint[][] tags, nodeTags;
                int quadIndex = GetSurfaceMesh(surfaceId, out types, out tags, out nodeTags, out tagCoor);
                if (quadIndex >= 0)
                {
                    int numNonConvex = 0;
                    for (int i = 0; i < tags[quadIndex].Length; i++)
                    {
                        nint[] quad = nodeTags[quadIndex].Skip(4*i).Take(4).ToArray();
                        double minTurn;
                        GetLeastTurningCorner(quad.Select(tag => tagCoor[tag]).ToArray(), out minTurn);
                        if (minTurn <= 0.0)
                        {
                            numNonConvex++;
                        }
                    }
                    if (numNonConvex > 0)
                    {
                        result.Add(surfaceId, numNonConvex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the number of quads split; when none qualifies, the surface is left untouched.
        /// </summary>
        private static int SplitNonConvexQuadrilaterals(int surfaceId)
        {
            Dictionary<nint, double[]> tagCoor;
            int[] types;
            nint[][] tags, nodeTags;
            int quadIndex = GetSurfaceMesh(surfaceId, out types, out tags, out nodeTags, out tagCoor);
            if (quadIndex < 0)
            {
                return 0;
            }

            List<nint[]> triangles = new List<nint[]>();
            List<nint[]> quads = new List<nint[]>();
            // Existing triangles (Gmsh type 2) are kept and re-added along with the new ones.
            int triangleIndex = Array.IndexOf(types, 2);
            if (triangleIndex >= 0)
            {
                for (int i = 0; i < tags[triangleIndex].Length; i++)
                {
                    triangles.Add(nodeTags[triangleIndex].Skip(3 * i).Take(3).ToArray());
                }
            }

            int numSplit = 0;
            for (int i = 0; i < tags[quadIndex].Length; i++)
            {
                nint[] quad = nodeTags[quadIndex].Skip(4 * i).Take(4).ToArray();
                int split;
                if (TryGetSplitCorner(quad.Select(tag => tagCoor[tag]).ToArray(), out split))
                {
                    // The cut runs from the chosen corner to the opposite one, and both triangles
                    // keep the quad's node order and winding.
                    nint p1 = quad[split];
                    nint p2 = quad[(split + 1) % 4];
                    nint p3 = quad[(split + 2) % 4];
                    nint p4 = quad[(split + 3) % 4];
                    triangles.Add(new nint[] { p1, p2, p3 });
                    triangles.Add(new nint[] { p1, p3, p4 });
                    numSplit++;
                }
                else
                {
                    quads.Add(quad);
                }
            }
            if (numSplit == 0)
            {
                return 0;
            }

            // Every element, old or new, gets a fresh tag counted up from the current maximum,
            // triangles first. With a maximum of 100, three triangles and two quads, the triangles
            // get 101-103 and the quads 104-105.
            IntPtr maxTag;
            Gmsh.Model.Mesh.GetMaxElementTag(out maxTag);
            long elementTag = maxTag.ToInt64();
            List<int> types2 = new List<int>();
            List<nint[]> tags2 = new List<nint[]>();
            List<nint[]> nodeTags2 = new List<nint[]>();
            foreach (Tuple<int, List<nint[]>> typeElements in new Tuple<int,List<nint[]>>[] { new Tuple<int,List<nint[]>>(2, triangles),
                                                                                              new Tuple<int,List<nint[]>>(3, quads) })
            {
                if (typeElements.Item2.Count > 0)
                {
                    types2.Add(typeElements.Item1);
                    tags2.Add(typeElements.Item2.Select(element => (nint)new IntPtr(++elementTag)).ToArray());
                    nodeTags2.Add(typeElements.Item2.SelectMany(element => element).ToArray());
                }
            }
            // The surface's 2D elements are all removed before the rebuilt set is added, so no old
            // element remains beside its replacement.
            Gmsh.Model.Mesh.RemoveElements(2, surfaceId);
            Gmsh.Model.Mesh.AddElements(2, surfaceId, types2.ToArray(), tags2.ToArray(), nodeTags2.ToArray());
            return numSplit;
        }

        /// <summary>
        /// Splits only when the least turning corner is not positive and both triangles (a,b,c) and
        /// (a,c,d) face along the quad normal; otherwise the quad stays. corner is set even on a
        /// false return.
        /// </summary>
        private static bool TryGetSplitCorner(double[][] points, out int corner)
        {
            double minTurn;
            corner = GetLeastTurningCorner(points, out minTurn);
            if (minTurn > 0.0)
            {
                return false;
            }
            double[] normal = GetNormal(points);
            double[] a = points[corner];
            double[] b = points[(corner + 1) % 4];
            double[] c = points[(corner + 2) % 4];
            double[] d = points[(corner + 3) % 4];
            if (Dot(Cross(Subtract(b, a), Subtract(c, a)), normal) <= 0.0
                || Dot(Cross(Subtract(c, a), Subtract(d, a)), normal) <= 0.0)
            {
                return false;
            }
            return true;
        }

        private static int GetSurfaceMesh(int surfaceId, out int[] elementTypes, out nint[][] elementTags, out nint[][] nodeTags, out Dictionary<nint, double[]> tagCoor)
        {
            tagCoor = null;
            Gmsh.Model.Mesh.GetElements(out elementTypes, out elementTags, out nodeTags, 2, surfaceId);
            // Type 3 is Gmsh's 4-node quadrilateral and type 2 its 3-node triangle. Any other
            // type, or no quads, returns -1 and leaves tagCoor null.
            int quadIndex = Array.IndexOf(elementTypes, 3);
            if (quadIndex < 0 || elementTypes.Any(type => type != 3 && type != 2))
            {
                return -1;
            }

            nint[] tags;
            double[] coord;
            // Boundary nodes are included, so corner nodes shared with the surface's edges also
            // get coordinates.
            Gmsh.Model.Mesh.GetNodes(out tags, out coord, 2, surfaceId, true, false);
            tagCoor = new Dictionary<nint, double[]>();
            for (int i = 0; i < tags.Length; i++)
            {
                tagCoor[tags[i]] = new double[] { coord[3 * i], coord[3 * i + 1], coord[3 * i + 2] };
            }
            return quadIndex;
        }

        /// <summary>
        /// The turn at corner i is (incoming edge × outgoing edge)·normal. For the square
        /// (0,0),(1,0),(1,1),(0,1) the normal is (0,0,2) and every corner scores 2. A reflex corner
        /// scores negative and a straight one 0, and ties keep the lowest index.
        /// </summary>
        private static int GetLeastTurningCorner(double[][] points, out double minTurn)
        {
            int bestIndex = -1;
            double[] normal = GetNormal(points);
            minTurn = double.MaxValue;
            for (int i = 0; i < 4; i++)
            {
                double[] previous = Subtract(points[i], points[(i + 3) % 4]);
                double[] diagonal = Subtract(points[(i + 1) % 4], points[i]);
                double turn = Dot(Cross(previous, diagonal), normal);
                if (turn < minTurn)
                {
                    minTurn = turn;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// The cross product of the diagonals equals twice the quad's vector area, so it follows
        /// the winding even when one corner is reflex.
        /// </summary>
        private static double[] GetNormal(double[][] points)
        {
            return Cross(Subtract(points[2], points[0]), Subtract(points[3], points[1]));
        }

        private static double[] Subtract(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new double[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0]
            };
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }
    }
}
