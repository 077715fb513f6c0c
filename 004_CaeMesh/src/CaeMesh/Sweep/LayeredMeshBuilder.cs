/*
 * Writes a swept block's precomputed layered node grid into the gmsh model. Build first adds the
 * nodes of the inner layers to the volume. When a projection is given, it then adds the
 * target-layer interior nodes to their target surfaces with their parametric coordinates. Next it
 * adds one hexahedron or wedge per source element and layer gap, and finally hands the running
 * element tag to AddCapElements, so the cap tags continue right after the volume tags.
 * GetCapSurfaceId gives each cap the surface most of its nodes were projected onto, or else the
 * surface nearest to its centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using GmshCommon;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Writes the swept node grid into the gmsh model: the new nodes of the inner layers into
    /// the volume, the new target nodes onto the target surfaces, one hexahedron or wedge per
    /// source element and layer into the volume and, unless the target was meshed before, the
    /// cap elements onto the target surfaces.
    /// </summary>
    public static class LayeredMeshBuilder
    {
        /// <summary>
        /// Layer 0 is the source layer and lastLayer the target layer. data.Index(layer, node)
        /// gives one flat index into NodeTags and, times three, into Coords. A null projection
        /// means the target layer is already in the model, so neither its nodes nor caps are
        /// written.
        /// </summary>
        public static void Build(SweepMeshData data, SweepBlock block, TargetProjection projection, bool orientationFlip)
        {
            int numLayers = data.NumLayers;
            int lastLayer = numLayers - 1;
            int[] interiorNodes = data.InteriorNodes;
            int[] pinnedNodes = data.PinnedNodes;
            double[] coords = data.Coords;
            //
            // Nodes of the inner layers: the interior nodes and the lines of the pinned nodes
            //
            List<IntPtr> volumeNodeTags = new List<IntPtr>();
            List<double> volumeNodeCoor = new List<double>();
            // Layers 1 to lastLayer - 1 only. For example, NumLayers 5 gives layers 1, 2 and 3,
            // each adding every interior and pinned node. NumLayers 2 gives none, and the empty
            // list then skips AddNodes.
            for (int layer = 1; layer < lastLayer; layer++)
            {
                foreach (int node in interiorNodes.Concat(pinnedNodes))
                {
                    int index = data.Index(layer, node);
                    volumeNodeTags.Add(data.NodeTags[index]);
                    volumeNodeCoor.Add(coords[3 * index]);
                    volumeNodeCoor.Add(coords[3 * index + 1]);
                    volumeNodeCoor.Add(coords[3 * index + 2]);
                }
            }
            // The call is skipped when there are no inner layers, so AddNodes never receives empty
            // arrays from here.
            if (volumeNodeTags.Count > 0)
            {
                Gmsh.Model.Mesh.AddNodes(3, block.VolumeId, volumeNodeTags.ToArray(), volumeNodeCoor.ToArray());
            }
            //
            // Nodes of the target layer: a meshed target already holds them
            //
            if (projection != null)
            {
                // Groups the positions k within InteriorNodes by target surface, so each surface
                // gets a single AddNodes call. SurfaceIds[k] and ParametricCoords[2k..2k+1] are
                // indexed by that same position k.
                Dictionary<int, List<int>> surfaceIdNodeIndices = new Dictionary<int, List<int>>();
                for (int k = 0; k < interiorNodes.Length; k++)
                {
                    if (!surfaceIdNodeIndices.TryGetValue(projection.SurfaceIds[k], out List<int> indices))
                    {
                        indices = new List<int>();
                        surfaceIdNodeIndices.Add(projection.SurfaceIds[k], indices);
                    }
                    indices.Add(k);
                }
                foreach (var entry in surfaceIdNodeIndices)
                {
                    IntPtr[] tags = new IntPtr[entry.Value.Count];
                    double[] coor = new double[3 * entry.Value.Count];
                    double[] parameters = new double[2 * entry.Value.Count];
                    for (int i = 0; i < entry.Value.Count; i++)
                    {
                        int k = entry.Value[i];
                        // Only the interior nodes of the target layer are added here; pinned nodes
                        // of that layer are not.
                        int index = data.Index(lastLayer, interiorNodes[k]);
                        tags[i] = data.NodeTags[index];
                        Array.Copy(coords, 3 * index, coor, 3 * i, 3);
                        Array.Copy(projection.ParametricCoords, 2 * k, parameters, 2 * i, 2);
                    }
                    // Dimension 2 with parametric coordinates attaches each node to its surface
                    // entity together with its (u, v) on it.
                    Gmsh.Model.Mesh.AddNodes(2, entry.Key, tags, coor, parameters);
                }
            }
            //
            // Volume elements, oriented to a positive volume
            //
            Gmsh.Model.Mesh.GetMaxElementTag(out IntPtr maxElementTag);
            // New tags start above the model's current maximum; for example, a maximum of 120
            // makes the first volume element 121.
            long nextElementTag = maxElementTag.ToInt64() + 1;
            // Sized for a hexahedron's 8 nodes; a wedge uses only the first 6.
            int[] elementNodes = new int[8];
            List<IntPtr> hexaTags = new List<IntPtr>();
            List<IntPtr> hexaNodeTags = new List<IntPtr>();
            List<IntPtr> wedgeTags = new List<IntPtr>();
            List<IntPtr> wedgeNodeTags = new List<IntPtr>();
            for (int e = 0; e < data.SourceElements.Length; e++)
            {
                int numSourceNodes = data.SourceElements[e].Length;
                // A 4-node source element gives a hexahedron, and any other size is treated as a
                // triangle giving a wedge.
                List<IntPtr> tags = numSourceNodes == 4 ? hexaTags : wedgeTags;
                List<IntPtr> nodeTags = numSourceNodes == 4 ? hexaNodeTags : wedgeNodeTags;
                // lastLayer elements per source element, so NumLayers 5 gives 4 stacked elements.
                for (int layer = 0; layer < lastLayer; layer++)
                {
                    SweepQuality.GetElementNodes(data, e, layer, orientationFlip, elementNodes);
                    tags.Add((IntPtr)nextElementTag++);
                    // 2 * numSourceNodes node tags are copied: 8 for a quadrilateral source and 6
                    // for a triangle. This keeps each flat list a whole multiple of its type's
                    // node count.
                    for (int i = 0; i < 2 * numSourceNodes; i++)
                    {
                        nodeTags.Add(data.NodeTags[elementNodes[i]]);
                    }
                }
            }
            // Each AddElements call carries one element type, so hexahedra and wedges go in
            // separate calls, and an empty type is skipped.
            if (hexaTags.Count > 0)
            {
                Gmsh.Model.Mesh.AddElements(3, block.VolumeId, new[] { (int)GmshElementType.LinearHexa },
                    new IntPtr[][] { hexaTags.ToArray() }, new IntPtr[][] { hexaNodeTags.ToArray() });
            }
            if (wedgeTags.Count > 0)
            {
                Gmsh.Model.Mesh.AddElements(3, block.VolumeId, new[] { (int)GmshElementType.LinearWedge },
                    new IntPtr[][] { wedgeTags.ToArray() }, new IntPtr[][] { wedgeNodeTags.ToArray() });
            }
            //
            // Cap elements of the target surfaces, facing out of the volume
            //
            if (projection != null)
            {
                // nextElementTag is passed by value and already points past the last volume tag,
                // so cap tags follow without overlapping.
                AddCapElements(data, block, projection, orientationFlip, nextElementTag);
            }
        }

        private static void AddCapElements(SweepMeshData data, SweepBlock block, TargetProjection projection,
                                           bool orientationFlip, long nextElementTag)
        {
            int lastLayer = data.NumLayers - 1;
            int[] interiorNodes = data.InteriorNodes;
            // Maps each interior node id to its target surface for the vote in GetCapSurfaceId.
            // Nodes absent from the map do not vote.
            Dictionary<int, int> nodeSurfaceId = new Dictionary<int, int>();
            for (int k = 0; k < interiorNodes.Length; k++)
            {
                nodeSurfaceId[interiorNodes[k]] = projection.SurfaceIds[k];
            }
            //
            var batchTags = new Dictionary<Tuple<int, int>, List<IntPtr>>();
            var batchNodes = new Dictionary<Tuple<int, int>, List<IntPtr>>();
            double[] coor = new double[3];
            for (int e = 0; e < data.SourceElements.Length; e++)
            {
                int[] source = data.SourceElements[e];
                int surfaceId = GetCapSurfaceId(data, block, source, nodeSurfaceId, coor);
                int type = source.Length == 4 ? (int)GmshElementType.LinearQuadrilateral : (int)GmshElementType.LinearTriangle;
                var batch = new Tuple<int, int>(surfaceId, type);
                if (!batchTags.ContainsKey(batch))
                {
                    batchTags.Add(batch, new List<IntPtr>());
                    batchNodes.Add(batch, new List<IntPtr>());
                }
                batchTags[batch].Add((IntPtr)nextElementTag++);
                // the source element faces into the volume, so the unflipped cap faces out of it
                for (int i = 0; i < source.Length; i++)
                {
                    // With orientationFlip the node order is reversed, for example a, b, c, d
                    // becomes d, c, b, a. Reversing the order turns the face normal around.
                    int j = orientationFlip ? source.Length - 1 - i : i;
                    batchNodes[batch].Add(data.NodeTags[data.Index(lastLayer, source[j])]);
                }
            }
            foreach (var entry in batchTags)
            {
                // Item1 is the surface entity and Item2 the gmsh element type of the batch.
                Gmsh.Model.Mesh.AddElements(2, entry.Key.Item1, new[] { entry.Key.Item2 },
                    new IntPtr[][] { entry.Value.ToArray() }, new IntPtr[][] { batchNodes[entry.Key].ToArray() });
            }
        }

        /// <summary>
        /// The target surface of a cap element: the surface most of its interior nodes were projected
        /// onto or, for an element without interior nodes, the surface nearest to its center.
        /// </summary>
        private static int GetCapSurfaceId(SweepMeshData data, SweepBlock block, int[] source,
                                           Dictionary<int, int> nodeSurfaceId, double[] coor)
        {
            // With a single target surface there is nothing to choose, so voting and projection
            // are skipped.
            if (block.TargetSurfaceIds.Count == 1)
            {
                return block.TargetSurfaceIds.First();
            }
            Dictionary<int, int> votes = new Dictionary<int, int>();
            foreach (int node in source)
            {
                if (nodeSurfaceId.TryGetValue(node, out int surfaceId))
                {
                    // TryGetValue leaves count at 0 for a surface not yet seen, so its first vote
                    // stores 1.
                    votes.TryGetValue(surfaceId, out int count);
                    votes[surfaceId] = count + 1;
                }
            }
            if (votes.Count > 0)
            {
                // Ties go to the smaller surface id; for example, votes {7: 2, 3: 2, 9: 1} give 3.
                return votes.OrderByDescending(entry => entry.Value).ThenBy(entry => entry.Key).First().Key;
            }
            //
            double[] center = new double[3];
            foreach (int node in source)
            {
                // The centre is the mean of the element's target-layer node coordinates; coor is a
                // scratch buffer from the caller, reused for each node.
                data.GetCoor(data.NumLayers - 1, node, coor);
                for (int i = 0; i < 3; i++)
                {
                    center[i] += coor[i] / source.Length;
                }
            }
            int[] bestSurfaceId = new int[1];
            // Only the chosen surface id is used; the other output buffers are fresh and
            // discarded. A negative id means no surface was found.
            SweepProjector.ProjectOntoNearestSurface(center, block.TargetSurfaceIds, new double[3], null,
                                                     new double[1], bestSurfaceId);
            if (bestSurfaceId[0] < 0)
            {
                throw new CaeException("A target element of " + block.GetDescription() +
                                       " could not be assigned to a target surface.");
            }
            return bestSurfaceId[0];
        }
    }
}
