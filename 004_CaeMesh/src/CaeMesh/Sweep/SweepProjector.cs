using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using GmshCommon;

namespace CaeMesh.Sweep
{
    /// <summary>Closest points of a projection onto the target surfaces.</summary>
    public class TargetProjection
    {
        
        /// <summary>Id of the target surface that each interior node was projected onto.</summary>
        public int[] SurfaceIds;

        /// <summary>
        /// Two values per interior node: its (u, v) on the surface given in SurfaceIds.
        /// </summary>
        public double[] ParametricCoords;

        /// <summary>Largest distance, in model coordinates, from an interior node to its target point.</summary>
        public double MaxDistance;
    }

    public static class SweepProjector
    {
        /// <summary>
        /// Projects the last layer's interior nodes onto the nearest target surface and spreads
        /// each node's correction over the layers of its ray. <see cref="CloseOnMeshedTarget"/>
        /// is used instead when the target already carries a mesh.
        /// </summary>
        public static TargetProjection ProjectTargetLayer(SweepMeshData data,
            IEnumerable<int> targetSurfaceIds)
        {
            // input lists the last layer's interior nodes in InteriorNodes order, and every result
            // array uses the same order.
            int lastLayer = data.NumLayers - 1;
            int[] interiorNodes = data.InteriorNodes;
            int numNodes = interiorNodes.Length;
            double[] coords = data.Coords;

            double[] input = new double[3 * numNodes];
            for (int i = 0; i < numNodes; i++)
            {
                int tag = 3 * data.Index(lastLayer, interiorNodes[i]);
                input[3 * i] = coords[tag];
                input[3 * i + 1] = coords[tag + 1];
                input[3 * i + 2] = coords[tag + 2];
            }

            // coor receives the closest points, which SpreadCorrection then uses as targets. Each
            // last-layer node therefore ends exactly on its closest point.
            double[] coor = new double[3 * numNodes];
            double[] param = new double[2 * numNodes];
            double[] distance = new double[numNodes];
            var surface = new int[numNodes];

            //
            // Closest points of the interior nodes on the target surfaces
            //
            ProjectOntoNearestSurface(input, targetSurfaceIds, coor, param, distance, surface);

            //
            // Largest distance from an interior node to its closest point
            //
            double maximum = 0.0;
            for (int i = 0; i < numNodes; i++)
            {
                // -1 remains only when no surface was tried, which happens when targetSurfaceIds
                // is empty.
                if (surface[i] < 0)
                {
                    throw new CaeException("A sweep node could not be projected onto any target " +
                        "surface.");
                }
                // distance holds squared distances.
                maximum = Math.Max(maximum, Math.Sqrt(distance[i]));
            }

            //
            // Spread each node's correction over the previous layers, proportionally
            //
            SpreadCorrection(data, interiorNodes, coor);

            return new TargetProjection()
            {
                SurfaceIds = surface,
                ParametricCoords = param,
                MaxDistance = maximum
            };
        }

        /// <summary>
        /// Meshed target case: every interior node of the last layer takes the node tag and the
        /// coordinates of the target mesh node that the cap node of the same source node maps
        /// to, and the closing displacement is spread over the layers of its ray.
        /// </summary>
        /// <returns>Largest norm of the closing displacement.</returns>
        public static double CloseOnMeshedTarget(SweepMeshData data, SweepBlock block,
            Dictionary<nint, nint> capNodeOrigins)
        {
            //
            // Coordinates of the target surfaces' mesh nodes by node tag
            //
            nint[] targetNodeTags;
            double[] targetCoor;
            var targetNodes = new Dictionary<nint, double[]>();
            foreach (int surface in block.TargetSurfaceIds)
            {
                // Boundary nodes are included. A node shared by two target surfaces is stored once
                // under its tag, and the later surface's coordinates win.
                GmshCommon.Gmsh.Model.Mesh.GetNodes(out targetNodeTags, out targetCoor, 2, surface,
                    true, false);
                for (int i = 0; i < targetNodeTags.Length; i++)
                {
                    var point = new double[3];
                    Array.Copy(targetCoor, 3 * i, point, 0, 3);
                    targetNodes[targetNodeTags[i]] = point;
                }
            }

            int lastLayer = data.NumLayers - 1;
            int[] interiorNodes = data.InteriorNodes;
            double[] coords = data.Coords;
            var correction = new double[3 * interiorNodes.Length];
            var used = new HashSet<nint>();
            double maximum = 0.0;

            for (int i = 0; i < interiorNodes.Length; i++)
            {
                // Cap nodes are matched through the tag of the node at layer 0.
                nint origin = data.NodeTags[data.Index(0, interiorNodes[i])];
                nint sourceTag;
                // Each target node can be claimed only once. A missing mapping, a tag not on the
                // target, or a repeated claim all make closing fail.
                if (!capNodeOrigins.TryGetValue(origin, out sourceTag) ||
                    !targetNodes.TryGetValue(sourceTag, out targetCoor) ||
                    !used.Add(sourceTag))
                {
                    throw new CaeException("The ring of sweep blocks cannot be closed by " +
                        block.GetDescription() + ": its source mesh is not a copy of the mesh on " +
                        "its target.");
                }
                int p = data.Index(lastLayer, interiorNodes[i]);
                // The last layer's node takes the target mesh node's tag, so both blocks share
                // that node.
                data.NodeTags[p] = sourceTag;
                Array.Copy(targetCoor, 0, correction, 3 * i, 3);

                // Measured before SpreadCorrection moves the node.
                maximum = Math.Max(maximum, Math.Sqrt(
                    Math.Pow(targetCoor[0] - coords[3 * p], 2.0) +
                    Math.Pow(targetCoor[1] - coords[3 * p + 1], 2.0) +
                    Math.Pow(targetCoor[2] - coords[3 * p + 2], 2.0)));
            }
            SpreadCorrection(data, interiorNodes, correction);
            return maximum;
        }

        /// <summary>
        /// Closest point of each input point on the best of the surfaces, and its parametric
        /// coordinates. With more than one surface a closest point that lies inside its surface
        /// (<see cref="GmshCommon.Gmsh.Model.IsInside"/>) beats one that does not; among equals
        /// the nearest wins.
        /// </summary>
        public static void ProjectOntoNearestSurface(double[] input, IEnumerable<int> surfaceIds,
            double[] bestCoor, double[] bestParam, double[] bestDistance, int[] bestSurfaceId)
        {
            int numPoints = input.Length / 3;
            var ids = new List<int>(surfaceIds);
            // With a single surface every hit counts as inside, and IsInside is never called.
            bool precise = ids.Count > 1;
            var foundInside = new bool[numPoints];

            for (int i = 0; i < numPoints; i++)
            {
                bestDistance[i] = double.MaxValue;
                bestSurfaceId[i] = -1;
            }

            //
            // Closest points of the whole set, on each surface
            //
            var inside = new double[3];
            foreach (int id in ids)
            {
                double[] closest;
                double[] parametric;
                GmshCommon.Gmsh.Model.GetClosestPoint(2, id, input, out closest, out parametric);
                if (closest.Length != 3 * numPoints)
                {
                    throw new CaeException("The projection onto the sweep target surface failed.");
                }

                for (int i = 0; i < numPoints; i++)
                {
                    double dx = closest[3 * i] - input[3 * i];
                    double dy = closest[3 * i + 1] - input[3 * i + 1];
                    double dz = closest[3 * i + 2] - input[3 * i + 2];
                    double squaredDistance = dx * dx + dy * dy + dz * dz;

                    //
                    // Whether the surface has the closest point inside of it
                    //
                    bool isInside = true;
                    if (precise)
                    {
                        inside[0] = closest[3 * i];
                        inside[1] = closest[3 * i + 1];
                        inside[2] = closest[3 * i + 2];
                        isInside = GmshCommon.Gmsh.Model.IsInside(2, id, inside, false) > 0;
                    }

                    //
                    // An inside hit beats an outside one, among the same ones the closest wins
                    //
                    if (bestSurfaceId[i] >= 0)
                    {
                        // Keep the stored hit when it is inside and this one is not, or when both
                        // agree on insideness and this one is not strictly nearer. On a tie the
                        // earlier surface keeps the point.
                        if ((foundInside[i] && !isInside) ||
                            (foundInside[i] == isInside && squaredDistance >= bestDistance[i]))
                        {
                            continue;
                        }
                    }

                    foundInside[i] = isInside;
                    bestDistance[i] = squaredDistance;
                    bestSurfaceId[i] = id;
                    // bestCoor may be null only if bestParam is null too, because the parametric
                    // pass reads bestCoor.
                    if (bestCoor != null)
                    {
                        bestCoor[3 * i] = closest[3 * i];
                        bestCoor[3 * i + 1] = closest[3 * i + 1];
                        bestCoor[3 * i + 2] = closest[3 * i + 2];
                    }
                }
            }

            if (bestParam == null)
            {
                return;
            }

            //
            // Parametric coordinates, one surface's targets at a time
            //
            foreach (int id in ids)
            {
                // Points are grouped by winning surface, so GetParametrization runs once per
                // surface.
                var candidates = new List<int>();
                for (int i = 0; i < numPoints; i++)
                {
                    if (bestSurfaceId[i] == id)
                    {
                        candidates.Add(i);
                    }
                }
                if (candidates.Count == 0)
                {
                    continue;
                }

                double[] coors = new double[3 * candidates.Count];
                for (int i = 0; i < candidates.Count; i++)
                {
                    Array.Copy(bestCoor, 3 * candidates[i], coors, 3 * i, 3);
                }

                double[] relative;
                GmshCommon.Gmsh.Model.GetParametrization(2, id, coors, out relative);
                if (relative.Length != 2 * candidates.Count)
                {
                    throw new CaeException("The projection onto the sweep target surface failed.");
                }
                for (int i = 0; i < candidates.Count; i++)
                {
                    Array.Copy(relative, 2 * i, bestParam, 2 * candidates[i], 2);
                }
            }
        }

        /// <summary>
        /// Moves every interior node's last layer onto its target point, and spreads each node's
        /// correction over the other layers proportionally to the cumulative length along its
        /// ray: the source layer stays where it is.
        /// </summary>
        private static void SpreadCorrection(SweepMeshData data, int[] interior, double[] targetCoor)
        {
            int numLayers = data.NumLayers;
            double[] coords = data.Coords;
            var length = new double[numLayers];

            for (int i = 0; i < interior.Length; i++)
            {
                int node = interior[i];

                // Cumulative length along this node's ray, measured before any of its layers move.
                length[0] = 0.0;
                for (int l = 1; l < numLayers; l++)
                {
                    int tag = 3 * data.Index(l - 1, node);
                    int nextTag = 3 * data.Index(l, node);
                    length[l] = length[l - 1] + Math.Sqrt(
                        Math.Pow(coords[nextTag] - coords[tag], 2.0) +
                        Math.Pow(coords[nextTag + 1] - coords[tag + 1], 2.0) +
                        Math.Pow(coords[nextTag + 2] - coords[tag + 2], 2.0));
                }

                int last = 3 * data.Index(numLayers - 1, node);
                double dx = targetCoor[3 * i] - coords[last];
                double dy = targetCoor[3 * i + 1] - coords[last + 1];
                double dz = targetCoor[3 * i + 2] - coords[last + 2];
                double total = length[numLayers - 1];
                // A ray of zero length moves only its last layer.
                if (total <= 0.0)
                {
                    coords[last] += dx;
                    coords[last + 1] += dy;
                    coords[last + 2] += dz;
                    continue;
                }

                for (int l = 1; l < numLayers; l++)
                {
                    // factor is 0 at the source and 1 at the last layer. For example, segment
                    // lengths 1, 1 and 2 give factors 0.25, 0.5 and 1.
                    double factor = length[l] / total;
                    int tag = 3 * data.Index(l, node);
                    coords[tag] += factor * dx;
                    coords[tag + 1] += factor * dy;
                    coords[tag + 2] += factor * dz;
                }
            }
        }
        
        /// <summary>
        /// Projects a point onto the surface's geometry, in place. <paramref name="parametricCoor"/>
        /// gets the projected point's position in the surface's parametric domain. Returns false
        /// when the surface has no projection.
        /// </summary>
        public static bool ProjectPoint(int surfaceId, double[] coor, double[] parametricCoor)
        {
            double[] projected;
            double[] relative;
            // The parametric output of GetClosestPoint is discarded. The parametric coordinates
            // come from GetParametrization of the projected point instead.
            GmshCommon.Gmsh.Model.GetClosestPoint(2, surfaceId, coor, out projected, out _);
            if (projected.Length < 3)
            {
                return false;
            }
            GmshCommon.Gmsh.Model.GetParametrization(2, surfaceId, projected, out relative);
            if (relative.Length < 2)
            {
                return false;
            }
            // coor is overwritten only after both calls succeed.
            coor[0] = projected[0];
            coor[1] = projected[1];
            coor[2] = projected[2];
            if (parametricCoor != null)
            {
                parametricCoor[0] = relative[0];
                parametricCoor[1] = relative[1];
            }
            return true;
        }
    }
}
