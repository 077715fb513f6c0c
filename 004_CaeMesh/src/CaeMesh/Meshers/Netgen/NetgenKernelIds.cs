/*
 * Builds maps from gmsh topology ids of faces and edges to 1-based kernel ids for meshing one or
 * more parts. For a single part each item takes its stored kernel id, or its own index plus one.
 * For several parts every part's kernel ids must be exactly 1 to its item count. They are then
 * renumbered into one run, with shared items reusing the number given to their earlier twin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace CaeMesh
{
    /// <summary>
    /// Maps the 0-based Visualization ids to the 1-based kernel ids.
    /// </summary>
    public static class NetgenKernelIds
    {
        public static bool Get(FeMesh geometry, BasePart[] parts,
            out Dictionary<int, int> faceKernelIds, out Dictionary<int, int> edgeKernelIds)
        {
            faceKernelIds = new Dictionary<int, int>();
            edgeKernelIds = new Dictionary<int, int>();

            if (parts.Length == 1)
            {
                VisualizationData visualization = parts[0].Visualization;
                for (int faceId = 0; faceId < visualization.FaceCount; faceId++)
                {
                    faceKernelIds.Add(FeMesh.GmshTopologyId(faceId, parts[0].PartId),
                        GetKernelId(visualization.FaceKernelIds, faceId));
                }
                for (int edgeId = 0; edgeId < visualization.EdgeCount; edgeId++)
                {
                    edgeKernelIds.Add(FeMesh.GmshTopologyId(edgeId, parts[0].PartId),
                        GetKernelId(visualization.EdgeKernelIds, edgeId));
                }
                return true;
            }

            // Each map sends a shared item's gmsh id to the gmsh id of the same item in a part
            // already handled.
            Dictionary<int, int> sharedFaceIds = geometry.GetSharedSurfaceIds(parts, true);
            Dictionary<int, int> sharedEdgeIds = geometry.GetSharedEdgeIds(parts, true);
            int numberOfFaceIds = 0;
            int numberOfEdgeIds = 0;

            foreach (var part in parts)
            {
                VisualizationData visualization = part.Visualization;
                if (!AddKernelIds(visualization.FaceKernelIds, visualization.FaceCount,
                    part.PartId, sharedFaceIds, faceKernelIds, ref numberOfFaceIds))
                    return false;
                if (!AddKernelIds(visualization.EdgeKernelIds, visualization.EdgeCount,
                    part.PartId, sharedEdgeIds, edgeKernelIds, ref numberOfEdgeIds))
                    return false;
            }
            return true;
        }

        static bool AddKernelIds(int[] partKernelIds, int numOfItems, int partId,
            Dictionary<int, int> earlierItemIds, Dictionary<int, int> kernelIds, ref int count)
        {
            int[] itemIds = Enumerable.Range(0, numOfItems).ToArray();
            int[] ids = itemIds.Select(itemId => GetKernelId(partKernelIds, itemId)).ToArray();
            // Sorting the ids with their items allows a check that they are exactly 1 to
            // numOfItems, and the items are then visited in kernel id order.
            Array.Sort(ids, itemIds);
            for (int i = 0; i < itemIds.Length; i++)
            {
                if (ids[i] != i + 1)
                    return false;
            }

            foreach (int itemId in itemIds)
            {
                int gmshId = FeMesh.GmshTopologyId(itemId, partId);
                int earlierId;
                // A shared item copies the number already assigned to its earlier twin; any other
                // item takes the next global number. For example, three faces in the first part
                // get 1 to 3, then in the second part a shared face copies its twin's number and a
                // new face gets 4.
                if (earlierItemIds.TryGetValue(gmshId, out earlierId))
                    kernelIds.Add(gmshId, kernelIds[earlierId]);
                else
                    kernelIds.Add(gmshId, ++count);
            }
            return true;
        }

        static int GetKernelId(int[] kernelIds, int itemId)
        {
            // The stored id is used only when present and positive; otherwise item 4 becomes
            // kernel id 5.
            if (kernelIds != null && itemId >= 0 && itemId < kernelIds.Length && kernelIds[itemId] > 0)
                return kernelIds[itemId];
            return itemId + 1;
        }
    }
}
