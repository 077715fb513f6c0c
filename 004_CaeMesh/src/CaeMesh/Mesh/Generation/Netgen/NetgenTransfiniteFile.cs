/*
 * Writes a text file that lists the structured (transfinite) faces of the given parts, the sides
 * of each face and an element count for each edge involved, all keyed by kernel ids. Write first
 * maps part-local face and edge ids to kernel ids and splits the caller's counts into pinned
 * counts and counts that come from element sizes. It then walks the faces that
 * TransfiniteFaceDetector finds in each part, recording the face and side lines and the relations
 * each face's sides must keep. KeepElementSizes then solves one integer problem so that the sized
 * counts satisfy those relations, and the faces and edges are written.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CaeMesh
{
    public static class NetgenTransfiniteFile
    {
        /// <summary>
        /// Used by each solver run in KeepElementSizes, which makes at most two runs.
        /// </summary>
        private const int _timeoutSeconds = 20;

        /// <summary>
        /// Returns false only when the kernel ids cannot be obtained; otherwise it writes the file
        /// and returns true. The keys of both count dictionaries are part topology ids, as built by
        /// FeMesh.GmshTopologyId.
        /// </summary>
        static public bool Write(string fileName, FeMesh geometry, BasePart[] parts, TransfiniteThreeSidedEnum threeSided, 
                                 bool fourSided, double transfiniteAngleDeg, Dictionary<int, int> pinnedEdgeCounts,
                                 Dictionary<int, int> sizedEdgeCounts = null)
        {
            if (!NetgenKernelIds.Get(geometry, parts, out var partTopologyIdKernelEdgeId, out var edgeKernelIds))
                return false;
            // Kernel ids of the edges whose counts cannot be changed
            Dictionary<int, int> edgeKernelIdCount = new Dictionary<int, int>();
            if (pinnedEdgeCounts != null)
            {
                foreach (var entry in pinnedEdgeCounts)
                {
                    // Entries without a kernel id are dropped. When two topology ids map to one
                    // kernel edge, the later entry wins.
                    if (edgeKernelIds.TryGetValue(entry.Key, out var kernelEdgeId))
                        edgeKernelIdCount[kernelEdgeId] = entry.Value;
                }
            }
            // The counts of the remaining edges that come from their element sizes
            Dictionary<int, int> sizedEdgeKernelIdCount = new Dictionary<int, int>();
            if (sizedEdgeCounts != null)
            {
                foreach (var entry in sizedEdgeCounts)
                {
                    // A pinned count takes precedence, so a sized entry for an already pinned
                    // kernel edge is ignored.
                    if (edgeKernelIds.TryGetValue(entry.Key, out var kernelEdgeId) && !edgeKernelIdCount.ContainsKey(kernelEdgeId))
                        sizedEdgeKernelIdCount[kernelEdgeId] = entry.Value;
                }
            }
            List<TransfiniteSidePair> transfiniteSidePairs = new List<TransfiniteSidePair>();
            List<TransfiniteSideTriple> transfiniteSideTriples = new List<TransfiniteSideTriple>();
            Dictionary<int, string> faceKernelIdName = new Dictionary<int, string>();
            StringBuilder faces = new StringBuilder();
            HashSet<int> addedFaceIds = new HashSet<int>();
            Dictionary<int, string> addedEdgeKernelIdLine = new Dictionary<int, string>();
            foreach (var part in parts)
            {
                foreach (var transfiniteFace in TransfiniteFaceDetector.Detect(geometry, part, threeSided, fourSided, transfiniteAngleDeg))
                {
                    // The face is deduplicated by its kernel id, so only the first part that
                    // includes a shared surface writes it.
                    if (!addedFaceIds.Add(partTopologyIdKernelEdgeId[FeMesh.GmshTopologyId(transfiniteFace.FaceId, part.PartId)]))
                        continue; // a surface can be included by several parts of an assembly

                    // A value of -1 means there is no polar corner, and the face is not written
                    // with a polar entry.
                    int polarCornerIndex = threeSided == TransfiniteThreeSidedEnum.Triangular ? TransfiniteFaceDetector.GetPolarCornerIndex(geometry, part, transfiniteFace) : -1;
                    int kernelFaceId = partTopologyIdKernelEdgeId[FeMesh.GmshTopologyId(transfiniteFace.FaceId, part.PartId)];
                    // The label numbers surfaces from one, so face id 0 is written as surface 1.
                    faceKernelIdName[kernelFaceId] = "surface " + (transfiniteFace.FaceId + 1) + " of " + part.Name;
                    // The line format is "face <kernel id> <number of sides> [polar <corner>]
                    // <label>". One "side" line per side follows it.
                    faces.AppendLine("face " + kernelFaceId + " " + transfiniteFace.NumberOfSides + 
                                     (polarCornerIndex >= 0 ? " polar " + polarCornerIndex : "") + " " + faceKernelIdName[kernelFaceId]);
                    // Each side is turned into its kernel edge ids. The dictionary indexer throws
                    // if an edge has no kernel id.
                    var sides = transfiniteFace.SideEdgeIds.Select(side => side.Select(edgeId => edgeKernelIds[FeMesh.GmshTopologyId(edgeId, part.PartId)]).ToArray()).ToArray();
                    if (transfiniteFace.NumberOfSides == 4)
                    {
                        // sides 0 and 2 and sides 1 and 3 are opposite
                        transfiniteSidePairs.Add(new TransfiniteSidePair(kernelFaceId, sides[0], sides[2]));
                        transfiniteSidePairs.Add(new TransfiniteSidePair(kernelFaceId, sides[1], sides[3]));
                    }
                    else if (polarCornerIndex >= 0)
                    {
                        // the two sides meeting at the polar corner must have equal counts
                        transfiniteSidePairs.Add(new TransfiniteSidePair(kernelFaceId, sides[(polarCornerIndex + 2) % 3], sides[polarCornerIndex]));
                    }
                    else
                    {
                        // Only 3-sided faces without a polar corner reach here. Their three sides
                        // are constrained together as one triple.
                        transfiniteSideTriples.Add(new TransfiniteSideTriple(kernelFaceId, sides));
                    }
                    foreach (var side in transfiniteFace.SideEdgeIds)
                    {
                        faces.AppendLine("side " + side.Length + " " + string.Join(" ", side.Select(edgeId => edgeKernelIds[FeMesh.GmshTopologyId(edgeId, part.PartId)])));
                        foreach (var edgeId in side)
                        {
                            int partTopologyId = FeMesh.GmshTopologyId(edgeId, part.PartId);
                            int kernelEdgeId = edgeKernelIds[partTopologyId];
                            // An edge shared by several faces is written once, with the label of
                            // the first face that reached it.
                            if (!addedEdgeKernelIdLine.ContainsKey(kernelEdgeId))
                                addedEdgeKernelIdLine.Add(kernelEdgeId, "edge " + (edgeId + 1) + " of " + part.Name);
                        }
                    }
                }
            }
            // The edges with pinned counts are written too
            foreach (var part in parts)
            {
                // Pinned edges that lie on no structured face are added too, so their counts still
                // reach the file.
                for (int edgeId = 0; edgeId < part.Visualization.EdgeCount; edgeId++)
                {
                    int partTopologyId = FeMesh.GmshTopologyId(edgeId, part.PartId);
                    if (pinnedEdgeCounts != null && pinnedEdgeCounts.ContainsKey(partTopologyId) 
                        && edgeKernelIds.TryGetValue(partTopologyId, out int kernelEdgeId) && !addedEdgeKernelIdLine.ContainsKey(kernelEdgeId))
                        addedEdgeKernelIdLine.Add(kernelEdgeId, "edge " + (edgeId + 1) + " of " + part.Name);
                }
            }
            // The sizes decide the counts only for the edges whose counts are not pinned
            foreach (var entry in KeepElementSizes(transfiniteSidePairs, transfiniteSideTriples,
                                                   edgeKernelIdCount, sizedEdgeKernelIdCount, faceKernelIdName, addedEdgeKernelIdLine))
            {
                // KeepElementSizes returns only sized edges, and sized edges never include pinned
                // ones, so pinned counts are not overwritten here.
                edgeKernelIdCount[entry.Key] = entry.Value;
            }
            StringBuilder sb = new StringBuilder();
            // This equals the number of distinct kernel faces written above.
            sb.AppendLine("faces " + addedFaceIds.Count);
            sb.Append(faces);
            sb.AppendLine("edges " + addedEdgeKernelIdLine.Count);
            // Edges are written in ascending kernel id order. An edge that is neither pinned nor
            // solved, such as a side edge without a size entry, is written with 0.
            foreach (var entry in addedEdgeKernelIdLine.OrderBy(entry => entry.Key))
            {
                if (!edgeKernelIdCount.TryGetValue(entry.Key, out int numOfElements))
                    numOfElements = 0;
                sb.AppendLine("edge " + entry.Key + " " + numOfElements + " " + entry.Value);
            }
            // Any existing file at this path is replaced.
            File.WriteAllText(fileName, sb.ToString());
            return true;
        }

        /// <summary>
        /// Chooses the counts of the sized side edges of the structured faces so that the sides of each face
        /// agree, and reports the faces whose sizes cannot all be kept.
        /// </summary>
        static private Dictionary<int, int> KeepElementSizes(List<TransfiniteSidePair> pairs, List<TransfiniteSideTriple> triples, Dictionary<int, int> pinnedCounts,
                                                             Dictionary<int, int> sizedCounts, Dictionary<int, string> faceNames, Dictionary<int, string> edgeLines)
        {
            // Holds every kernel edge on any side of any pair or triple.
            HashSet<int> sideEdgeIds = new HashSet<int>(pairs.SelectMany(pair => pair.SideA.Concat(pair.SideB)));
            sideEdgeIds.UnionWith(triples.SelectMany(triple => triple.Sides.SelectMany(side => side)));
            // If no sized edge lies on a side, there is nothing to solve, and only the pinned
            // counts end up in the file.
            if (!sideEdgeIds.Any(edgeId => sizedCounts.ContainsKey(edgeId)))
                return new Dictionary<int, int>();
            // The function given to the problem maps each edge to its sized count, otherwise its
            // pinned count, otherwise 1.
            IntervalProblem problem = new IntervalProblem(edgeId => sizedCounts.TryGetValue(edgeId, out int n) ? n :
                                                                    pinnedCounts.TryGetValue(edgeId, out n) ? n : 1);
            foreach (var edgeId in sideEdgeIds)
            {
                if (pinnedCounts.TryGetValue(edgeId, out int pinnedCount))
                    problem.FixEdge(edgeId, pinnedCount);
                else if (sizedCounts.TryGetValue(edgeId, out int numOfElements))
                {
                    // For 8 elements the minimum is max(1, min(7, ceil(6.4))) = 7 and the maximum
                    // is max(9, floor(10)) = 10, so 7 to 10 is allowed. For 1 element the range is
                    // 1 to 2.
                    TransfiniteEdgeCountBalancer.GetElementSizeCountRange(numOfElements, out int minCount, out int maxCount);
                    problem.SetMinimum(edgeId, minCount);
                    problem.SetMaximum(edgeId, maxCount);
                }
                else
                    problem.SetWeight(edgeId, 1e-6);
            }
            foreach (var pair in pairs)
                problem.AddEqualSums(faceNames[pair.FaceId], IntervalRowTierEnum.Hard, pair.SideA, pair.SideB, pair.FaceId);
            foreach (var triple in triples)
                problem.AddThreeSided(faceNames[triple.FaceId], IntervalRowTierEnum.Hard, triple.Sides, triple.FaceId);
            var solution = problem.Solve(false, _timeoutSeconds, null);
            if (solution.HasCounts)
            {
                // Only sized edges that lie on a side are returned, each with its solved count.
                return sizedCounts.Where(entry => sideEdgeIds.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => solution.EdgeIdNumOfElements[entry.Key]);
            }
            // Status 2 is the one case followed by a conflict search. Any other status without
            // counts is thrown at once with its status name.
            if (solution.Status != 2)
                throw new CaeException("lp_solve found no element counts for the structured faces (" + solution.StatusName + ").");
            // The relations that cannot be kept are searched for and reported to the user
            var conflict = problem.Solve(true, _timeoutSeconds, null);
            List<IntervalRow> rows = conflict.HasCounts ? conflict.ViolatedRows : problem.Rows;
            Func<int, string> edgeDescription = edgeId =>
            {
                if (pinnedCounts.TryGetValue(edgeId, out int pinnedCount))
                    return edgeLines[edgeId] + " set to " + pinnedCount + " elements";
                TransfiniteEdgeCountBalancer.GetElementSizeCountRange(sizedCounts[edgeId], out int minCount, out int maxCount);
                return edgeLines[edgeId] + " given " + sizedCounts[edgeId] + " elements by its element size, which " + minCount + " to " + maxCount + " elements keep";
            };
            List<string> lines = new List<string>();
            foreach (var row in rows)
            {
                // For each row, only pinned or sized edges are listed, each once.
                var problemEdgeIds = row.Sides.SelectMany(side => side).Distinct().Where(edgeId => pinnedCounts.ContainsKey(edgeId) || sizedCounts.ContainsKey(edgeId)).ToArray();
                lines.Add("The sizes set on the edges of " + row.Name + " cannot all be kept by its structured grid (" + string.Join("; ", problemEdgeIds.Select(edgeDescription)) + ").");
            }
            lines.Add("Set element sizes and numbers of elements that agree on these edges, or switch off the transfinite meshing of the 3-sided and 4-sided surfaces.");
            // This path always ends in an exception, with one line per row plus an advice line.
            throw new CaeException(string.Join(Environment.NewLine, lines));
        }
    }
}
