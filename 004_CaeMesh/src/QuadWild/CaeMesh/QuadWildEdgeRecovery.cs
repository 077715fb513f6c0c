/*
 * Recovers the model-edge topology of a re-meshed surface part by matching each input model edge
 * to a chain of output mesh edges, then writes that topology into the part and restores the face
 * order. Restore builds a TraceContext of unique mesh edges with lengths, boxes, a spatial grid
 * and node adjacency, and snaps every model vertex to a nearby mesh node. Free boundary edges are
 * matched first as whole loops, then the remaining edges are traced through a cost-weighted
 * shortest path inside a tube, strictly and then relaxed. Committed paths claim their mesh edges
 * through OwnerEdgeId, so edges traced later cannot reuse them, which makes the processing order
 * significant. The context's stamp arrays let each tube and coverage check mark mesh edges without
 * clearing arrays between traces.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CaeMesh
{
    // Restores the input geometry of an imported QuadWild model afterwards. QuadWild re-tessellates the whole model,
    // therefore the quad mesh only reaches the sources approximately and its internal topology carries no model
    // information.
    // The input geometry is looked up on its own. Every source edge is connected between its two end points over a
    // tube around the source edge itself.
    public static class QuadWildEdgeRecovery
    {
        /// <summary>Weight of the tube deviation, relative to the tube tolerance, in the cost of a mesh edge.</summary>
        private const double DeviationCostFactor = 4;
        /// <summary>A mesh edge that is not a feature costs three times as much.</summary>
        private const double NonFeatureCostFactor = 3;
        /// <summary>At most this many unmatched source edges are named in a warning.</summary>
        private const int MaxReportedFailures = 5;
        /// <summary>The distance of a bounding loop is measured over at most this many equally spaced loop nodes.</summary>
        private const int FreeLoopSampleCount = 32;

        /// <summary>
        /// Replaces the topology of the recovered QuadWild part over shared input model edges.
        /// </summary>
        public static QuadWildEdgeRecoveryInfo Restore(FeMesh mesh, string partName,
            QuadWildModelEdge[] modelEdges, int[][] modelFaceEdgeIds,
            Dictionary<int, string> elementIdMaterialName)
        {
            // Missing inputs are reported as a failed info object rather than thrown, so the
            // caller always gets a result to inspect.
            if (mesh == null)
                return Failed("The generated mesh is missing.");
            if (modelEdges == null)
                return Failed("The model-edge recovery data is missing.");
            if (!mesh.Parts.TryGetValue(partName, out BasePart part))
                return Failed("The output mesh part '" + partName + "' does not exist.");

            // An empty edge array skips tracing entirely; an empty dictionary still clears any
            // existing model-edge assignment through the topology setter.
            if (modelEdges.Length == 0)
            {
                // A model without any edge still gets its topology set and its geometry types detected.
                string topologyFailure = TrySetRecoveredTopology(mesh, part,
                    new Dictionary<int, List<int[]>>());
                if (topologyFailure != null)
                    return Failed("The zero-edge topology could not be restored. " + topologyFailure);
                TryDetectGeometryTypes(mesh, part);
                return new QuadWildEdgeRecoveryInfo(true, 0, 0, false, null);
            }

            // Every exception from the tracing and topology steps is caught below and turned into
            // a failed result, including the CaeException thrown when the visualization cells are
            // invalid.
            try
            {
                // The patch materials are only used to find the feature edges, therefore completeness of the material
                // information is a quality property rather than a requirement. A missing material would turn every
                // internal edge into a feature edge, therefore material based feature detection is dropped then instead
                // of rejecting an otherwise correct recovery.
                bool materialsComplete = elementIdMaterialName != null
                    && part.Labels.All(elementId => elementIdMaterialName.TryGetValue(elementId, out string name)
                        && !string.IsNullOrWhiteSpace(name));
                if (!materialsComplete)
                    elementIdMaterialName = null;

                // The context must exist before the anchors are resolved, because anchor lookup
                // queries its grid and median edge length.
                TraceContext context = BuildTraceContext(mesh, part, elementIdMaterialName);
                context.AnchorNodeIds = ResolveAnchorNodeIds(context, modelEdges);

                // Maps each model edge id to the edge cells of its committed mesh-edge path; a key
                // present here means the edge is done.
                Dictionary<int, List<int[]>> edgeIdEdgeCells = new Dictionary<int, List<int[]>>();
                List<string> failures = new List<string>();
                List<int> relaxedEdgeIds = new List<int>();
                // Sorting by id makes the claim order of mesh edges, and therefore the result,
                // independent of the input order.
                var orderedModelEdges = modelEdges.OrderBy(item => item.Id).ToArray();

                // The free edges come first, because a free edge of a model with holes can lie in the tube of another
                // edge by accident.
                string freeEdgeFailure = RecoverFreeBoundaryEdges(context, orderedModelEdges, edgeIdEdgeCells,
                    out int freeEdgeCount);

                // Strict failures are only recorded here; edges committed strictly have already
                // claimed their mesh edges before any relaxed retry runs.
                Dictionary<int, string> strictFailures = new Dictionary<int, string>();
                foreach (QuadWildModelEdge modelEdge in orderedModelEdges)
                {
                    // Free boundary edges committed by the loop matching are skipped, so only the
                    // remaining edges are traced.
                    if (!edgeIdEdgeCells.ContainsKey(modelEdge.Id))
                    {
                        List<CandidateEdge> path = TraceModelEdge(context, modelEdge, false, out string reason);
                        if (path == null)
                            strictFailures.Add(modelEdge.Id, reason);
                        else
                            Commit(modelEdge, path, edgeIdEdgeCells);
                    }
                }

                // Every edge that could not be traced strictly is retried with the relaxed tolerance, which also
                // admits mesh edges that are not features.
                foreach (QuadWildModelEdge modelEdge in orderedModelEdges)
                {
                    // The relaxed pass walks in id order too, and each relaxed success claims its
                    // mesh edges before the next retry starts.
                    if (strictFailures.ContainsKey(modelEdge.Id))
                    {
                        List<CandidateEdge> path = TraceModelEdge(context, modelEdge, true, out string reason);
                        if (path == null)
                            failures.Add(Describe(modelEdge, strictFailures[modelEdge.Id], reason));
                        else
                        {
                            Commit(modelEdge, path, edgeIdEdgeCells);
                            relaxedEdgeIds.Add(modelEdge.Id);
                        }
                    }
                }

                // A single unmatched edge rejects the whole recovery, and the topology of the part
                // is left untouched then.
                if (failures.Count > 0)
                {
                    // With eight failures only five reasons are joined and " And 3 more." is
                    // appended.
                    int reported = Math.Min(failures.Count, MaxReportedFailures);
                    string reasons = string.Join(" ", failures.Take(reported));
                    if (failures.Count > reported)
                        reasons += " And " + (failures.Count - reported) + " more.";
                    return Failed("Not all input model edges could be matched. " + reasons);
                }

                // The topology is written only after all edges were matched; on failure the setter
                // has already restored the previous visualization.
                string failure = TrySetRecoveredTopology(mesh, part, edgeIdEdgeCells);
                if (failure != null)
                    return Failed("The matched edge paths are not a valid model-edge topology. " + failure);

                // Face reordering runs after the topology is set, because it reads the face edge
                // ids that the new topology produces; a face-order problem only yields a warning.
                int reorderedFaceCount = RestoreFaceOrder(part, modelFaceEdgeIds, out string faceWarning);
                TryDetectGeometryTypes(mesh, part);

                // Any of the three degradations marks the result as a fallback, but the recovery
                // still counts as successful.
                bool usedFallback = !materialsComplete || relaxedEdgeIds.Count > 0 || freeEdgeFailure != null;
                string fallbackWarning = usedFallback
                    ? GetFallbackWarning(materialsComplete, relaxedEdgeIds, freeEdgeFailure) : null;

                // The counts are the number of matched model edges, the total number of mesh edge
                // cells over all paths, the free edges matched by loop splitting and the reordered
                // faces.
                return new QuadWildEdgeRecoveryInfo(true,
                    edgeIdEdgeCells.Count, edgeIdEdgeCells.Values.Sum(cells => cells.Count),
                    freeEdgeCount, reorderedFaceCount, usedFallback, fallbackWarning, faceWarning);
            }
            catch (Exception ex)
            {
                return Failed("The recovery algorithm could not complete. " + ex.Message);
            }
        }

        /// <summary>
        /// Marking the owner makes these mesh edges fail IsTubeCandidate for every later trace, so
        /// no mesh edge belongs to two model edges.
        /// </summary>
        private static void Commit(QuadWildModelEdge modelEdge, List<CandidateEdge> path,
            Dictionary<int, List<int[]>> edgeIdEdgeCells)
        {
            foreach (CandidateEdge candidate in path)
                candidate.OwnerEdgeId = modelEdge.Id;
            // Dictionary.Add throws on a second commit of the same model edge id, which the
            // callers avoid by checking the dictionary first.
            edgeIdEdgeCells.Add(modelEdge.Id, path.Select(item => item.EdgeCell).ToList());
        }

        /// <summary>
        /// Whether a node or element set was created for the QuadWild preview of the part (named by the part
        /// name followed by "_QW_" or "_patch_").
        /// </summary>
        public static bool IsQuadWildSetForPart(string setName, string partName)
        {
            // Ordinal comparison makes the prefix test case sensitive and independent of the
            // current culture.
            return setName.StartsWith(partName + "_QW_", StringComparison.Ordinal)
                || setName.StartsWith(partName + "_patch_", StringComparison.Ordinal);
        }

        private static QuadWildEdgeRecoveryInfo Failed(string warning)
        {
            // A failed result always carries zero edge and cell counts and no fallback flag, only
            // the warning text.
            return new QuadWildEdgeRecoveryInfo(false, 0, 0, false, warning);
        }

        /// <summary>
        /// Joins every applicable reason with semicolons into one sentence ending in a period.
        /// </summary>
        private static string GetFallbackWarning(bool completeMaterialData, List<int> relaxedEdgeIds, string freeReason)
        {
            List<string> reasons = new List<string>();
            if (!completeMaterialData)
                reasons.Add("the QuadWild patch materials were unusable");
            if (freeReason != null)
                reasons.Add("the free boundary edges were traced geometrically because " + freeReason);
            if (relaxedEdgeIds.Count > 0)
                reasons.Add("edges " + string.Join(", ", relaxedEdgeIds) + " required the relaxed tolerance");
            return string.Join("; ", reasons) + ".";
        }

        private static string Describe(QuadWildModelEdge modelEdge, string strictReason, string relaxedReason)
        {
            // The midpoint coordinates locate the failing edge for the user in the warning text.
            double[] middle = modelEdge.GetMidPoint();
            return "Edge " + modelEdge.Id + " near (" + Format(middle[0]) + ", " + Format(middle[1])
                + ", " + Format(middle[2]) + "): " + (relaxedReason ?? strictReason) + ".";
        }

        /// <summary>
        /// Four significant digits with the invariant culture keep the messages short and always
        /// use a decimal point.
        /// </summary>
        private static string Format(double value) => value.ToString("G4", CultureInfo.InvariantCulture);

        // ------------------------------------------------------------------------------------
        // Candidate edges: the boundary and the interior edges of the output surface mesh
        // ------------------------------------------------------------------------------------

        private static TraceContext BuildTraceContext(FeMesh mesh, BasePart part, Dictionary<int, string> elementIdMaterialName)
        {
            // Cells and CellIds are read in parallel by index below, so their lengths must match.
            VisualizationData visualization = part.Visualization;
            if (visualization == null || visualization.Cells == null || visualization.CellIds == null
                || visualization.Cells.Length != visualization.CellIds.Length)
                throw new CaeException("The QuadWild output does not contain valid visualization cells.");

            List<CandidateEdge> candidates = new List<CandidateEdge>();
            // The key is the sorted pair of end node ids, so the same mesh edge seen from its two
            // neighbouring cells maps to one candidate.
            Dictionary<(int, int), CandidateEdge> edgeIdCandidate = new Dictionary<(int, int), CandidateEdge>();

            for (int index = 0; index < visualization.Cells.Length; index++)
            {
                string materialName = null;
                if (elementIdMaterialName != null)
                    elementIdMaterialName.TryGetValue(visualization.CellIds[index], out materialName);
                // Each visualization cell is split into its boundary edge cells; for quadratic
                // cells an edge cell carries a third, middle node.
                int[][] boundaryEdges = FeMesh.GetVisualizationEdgeCells(visualization.Cells[index], ElementFaceType.Face);
                foreach (int[] edgeCell in boundaryEdges)
                {
                    // Degenerate edges with equal end nodes would have zero length and no
                    // direction, so they never become candidates.
                    if (edgeCell[0] == edgeCell[1])
                        continue;
                    var key = GetEdgeKey(edgeCell[0], edgeCell[1]);
                    if (!edgeIdCandidate.TryGetValue(key, out CandidateEdge candidate))
                    {
                        // The candidate index is its position in the list, which the stamp and
                        // cost arrays of the context use as their index.
                        candidate = new CandidateEdge(candidates.Count, edgeCell.ToArray());
                        edgeIdCandidate.Add(key, candidate);
                        candidates.Add(candidate);
                    }
                    // UseCount counts the cells sharing the edge: 1 marks a free boundary edge, 2
                    // a regular interior edge, more a non-manifold edge.
                    candidate.UseCount++;
                    // An edge between two differently named patches ends up with two material
                    // names, which makes it a feature edge.
                    if (!string.IsNullOrWhiteSpace(materialName))
                        candidate.MaterialNames.Add(materialName);
                }
            }

            // Edges already present in the visualization edge cells are flagged as angle detected;
            // edges not found among the cell edges are ignored.
            if (visualization.EdgeCells != null)
            {
                foreach (int[] edgeCell in visualization.EdgeCells)
                {
                    if (edgeCell == null || edgeCell.Length < 2) continue;
                    if (edgeIdCandidate.TryGetValue(GetEdgeKey(edgeCell[0], edgeCell[1]), out CandidateEdge candidate))
                        candidate.AngleDetected = true;
                }
            }

            // The grid is built from these boxes in candidate order, so grid query results are
            // candidate indices.
            List<double[]> boxes = new List<double[]>(candidates.Count);
            Dictionary<int, List<int>> nodeIdCandidateIndices = new Dictionary<int, List<int>>();
            foreach (CandidateEdge candidate in candidates)
            {
                FeNode nodeFrom = mesh.Nodes[candidate.EdgeCell[0]];
                FeNode nodeTo = mesh.Nodes[candidate.EdgeCell[1]];
                double dx = nodeTo.X - nodeFrom.X, dy = nodeTo.Y - nodeFrom.Y, dz = nodeTo.Z - nodeFrom.Z;
                candidate.Length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                candidate.Box = new double[]
                {
                    Math.Min(nodeFrom.X, nodeTo.X), Math.Min(nodeFrom.Y, nodeTo.Y), Math.Min(nodeFrom.Z, nodeTo.Z),
                    Math.Max(nodeFrom.X, nodeTo.X), Math.Max(nodeFrom.Y, nodeTo.Y), Math.Max(nodeFrom.Z, nodeTo.Z)
                };
                // A quadratic edge may bulge out through its middle node, so the box is widened to
                // include it; the length stays the chord between the end nodes.
                if (candidate.EdgeCell.Length == 3)
                {
                    FeNode nodeMid = mesh.Nodes[candidate.EdgeCell[2]];
                    candidate.Box[0] = Math.Min(candidate.Box[0], nodeMid.X);
                    candidate.Box[1] = Math.Min(candidate.Box[1], nodeMid.Y);
                    candidate.Box[2] = Math.Min(candidate.Box[2], nodeMid.Z);
                    candidate.Box[3] = Math.Max(candidate.Box[3], nodeMid.X);
                    candidate.Box[4] = Math.Max(candidate.Box[4], nodeMid.Y);
                    candidate.Box[5] = Math.Max(candidate.Box[5], nodeMid.Z);
                }
                boxes.Add(candidate.Box);
                // Only the two end nodes are indexed, so the path search never steps through a
                // middle node.
                for (int i = 0; i < 2; i++)
                {
                    if (nodeIdCandidateIndices.TryGetValue(candidate.EdgeCell[i], out List<int> indices))
                        indices.Add(candidate.Index);
                    else
                        nodeIdCandidateIndices.Add(candidate.EdgeCell[i], new List<int> { candidate.Index });
                }
            }

            // Zero-length edges are left out so that the median reflects real edge sizes.
            List<double> lengths = new List<double>(candidates.Count);
            foreach (CandidateEdge candidate in candidates)
            {
                if (candidate.Length > 0)
                    lengths.Add(candidate.Length);
            }
            if (lengths.Count == 0)
                throw new CaeException("The QuadWild output does not contain any mesh edges.");
            // Sorting prepares the median: with lengths 1, 2, 3 and 4 the element at index 4 / 2 =
            // 2 gives 3.
            lengths.Sort();

            // The three stamp arrays start at zero and the stamp starts at zero, so the first
            // increment to 1 marks nothing as seen yet.
            return new TraceContext
            {
                Mesh = mesh,
                Candidates = candidates,
                Grid = new QuadWildEdgeGrid(boxes),
                NodeIdCandidateIndices = nodeIdCandidateIndices,
                SeenIds = new int[candidates.Count],
                TubeIds = new int[candidates.Count],
                PathIds = new int[candidates.Count],
                Costs = new double[candidates.Count],
                Stamp = 0,
                MeshEdgeLength = lengths[lengths.Count / 2]
            };
        }

        /// <summary>
        /// Assigns every source vertex of each model edge the closest mesh node within the anchor search radius, which
        /// is derived from the median mesh edge length.
        /// </summary>
        private static Dictionary<int, int> ResolveAnchorNodeIds(TraceContext context, QuadWildModelEdge[] modelEdges)
        {
            // Keyed by model vertex id, so a vertex shared by several model edges is resolved only
            // once.
            Dictionary<int, double[]> nodeIdPoint = new Dictionary<int, double[]>();
            foreach (QuadWildModelEdge modelEdge in modelEdges)
            {
                nodeIdPoint[modelEdge.StartNodeId] = modelEdge.StartPoint;
                // A closed model edge has one vertex, its start, so its end point is not recorded
                // separately.
                if (!modelEdge.IsClosed)
                    nodeIdPoint[modelEdge.EndNodeId] = modelEdge.EndPoint;
            }

            // The radius is taken from the first model edge's model diagonal together with the
            // median mesh edge length.
            double radius = QuadWildModelEdge.GetAnchorSearchRadius(context.MeshEdgeLength,
                modelEdges[0].ModelDiagonal);
            double radiusSquared = radius * radius;

            Dictionary<int, int> nodeIdMeshNodeId = new Dictionary<int, int>();
            double[] boxMin = new double[6];
            // Resolving in ascending vertex id keeps the grid queries and the resulting map
            // reproducible.
            foreach (int nodeId in nodeIdPoint.Keys.OrderBy(id => id))
            {
                double[] point = nodeIdPoint[nodeId];
                // The six-value array holds the minimum corner in its first three entries and the
                // maximum corner in its last three; a point gives a zero-size box.
                for (int axis = 0; axis < 3; axis++)
                {
                    boxMin[axis] = point[axis];
                    boxMin[axis + 3] = point[axis];
                }
                // The grid returns candidates whose boxes lie near the point, filling the shared
                // QueryBuffer that is read right away.
                context.Grid.Query(boxMin, radius, context.QueryBuffer);

                // Both end points of a candidate are tested.
                int anchorNodeId = -1;
                double bestSquaredDistance = double.MaxValue;
                foreach (int candidateIndex in context.QueryBuffer)
                {
                    CandidateEdge candidate = context.Candidates[candidateIndex];
                    // Middle nodes of quadratic edges are not considered, so an anchor is always
                    // an end node of some mesh edge.
                    int[] endPoints = { candidate.EdgeCell[0], candidate.EdgeCell[1] };
                    foreach (int meshNodeId in endPoints)
                    {
                        FeNode node = context.Mesh.Nodes[meshNodeId];
                        double dx = node.X - point[0], dy = node.Y - point[1], dz = node.Z - point[2];
                        double squaredDistance = dx * dx + dy * dy + dz * dz;
                        // On an exact distance tie the smaller mesh node id wins, which keeps the
                        // choice independent of the query order.
                        if (squaredDistance < bestSquaredDistance
                            || (squaredDistance == bestSquaredDistance && meshNodeId < anchorNodeId))
                        {
                            bestSquaredDistance = squaredDistance;
                            anchorNodeId = meshNodeId;
                        }
                    }
                }
                // The grid may return candidates farther away than the radius, so the actual
                // distance is checked again; vertices without a node within radius stay unmapped.
                if (anchorNodeId != -1 && bestSquaredDistance <= radiusSquared)
                    nodeIdMeshNodeId.Add(nodeId, anchorNodeId);
            }
            return nodeIdMeshNodeId;
        }

        // ------------------------------------------------------------------------------------
        // Boundary loops
        // ------------------------------------------------------------------------------------

        private class FreeInputLoop
        {
            /// <summary>
            /// The model edges in walking order around the loop.
            /// </summary>
            public List<QuadWildModelEdge> ModelEdges;
            /// <summary>
            /// The model vertex at which each model edge starts in the walking order, parallel to
            /// ModelEdges.
            /// </summary>
            public List<int> VertexNodeIds;

            public FreeInputLoop(List<QuadWildModelEdge> modelEdges, List<int> vertexNodeIds)
            {
                ModelEdges = modelEdges;
                VertexNodeIds = vertexNodeIds;
            }
        }

        private class FreeOutputLoop
        {
            /// <summary>
            /// The free mesh edges in walking order; entry i joins NodeIds[i] to NodeIds[i + 1],
            /// wrapping at the end.
            /// </summary>
            public List<CandidateEdge> Candidates;
            /// <summary>
            /// The node at which each candidate starts in the walking order, so the count equals
            /// the candidate count.
            /// </summary>
            public List<int> NodeIds;

            public FreeOutputLoop()
            {
                Candidates = new List<CandidateEdge>();
                NodeIds = new List<int>();
            }
        }

        /// <summary>
        /// Carries the boundary loops of the input geometry over onto the free boundary loops of the output mesh. A free
        /// mesh edge can lie inside the tube of an unrelated model edge, therefore the loops are matched first and the
        /// individual tracing only covers the remainder.
        /// </summary>
        private static string RecoverFreeBoundaryEdges(TraceContext context, QuadWildModelEdge[] modelEdges,
            Dictionary<int, List<int[]>> edgeIdEdgeCells, out int recoveredEdgeCount)
        {
            // The out count stays zero on every early return, so a partial free-loop result never
            // counts.
            recoveredEdgeCount = 0;
            List<QuadWildModelEdge> freeModelEdges = new List<QuadWildModelEdge>();
            foreach (QuadWildModelEdge modelEdge in modelEdges)
            {
                if (modelEdge.IsOnFreeBoundary)
                    freeModelEdges.Add(modelEdge);
            }
            // A model without free boundary edges needs no loop matching and reports no reason.
            if (freeModelEdges.Count == 0)
                return null;

            string loopFailure;
            List<FreeInputLoop> inputLoops = GetFreeInputLoops(freeModelEdges, out loopFailure);
            // Any returned reason does not fail the recovery; the free edges are then traced one
            // by one like interior edges and the reason ends up in the fallback warning.
            if (inputLoops == null)
                return loopFailure;
            List<FreeOutputLoop> outputLoops = GetFreeOutputLoops(context, out loopFailure);
            if (outputLoops == null)
                return loopFailure;
            // Loops are paired one to one, so differing counts rule out a complete match.
            if (inputLoops.Count != outputLoops.Count)
                return "the input geometry has " + inputLoops.Count + " free boundary loop/s and the output mesh "
                    + outputLoops.Count;

            int[] inputIndexForOutputLoop = PairFreeLoops(context, inputLoops, outputLoops);
            if (inputIndexForOutputLoop == null)
                return "the free boundary loops of the input geometry and of the output mesh could not be paired";

            // The arcs are collected first and committed only after every loop was split, so one
            // bad loop leaves no free edge committed.
            List<KeyValuePair<QuadWildModelEdge, List<CandidateEdge>>> edgePaths
                = new List<KeyValuePair<QuadWildModelEdge, List<CandidateEdge>>>();
            for (int outputIndex = 0; outputIndex < outputLoops.Count; outputIndex++)
            {
                string reason = SplitFreeOutputLoop(context, inputLoops[inputIndexForOutputLoop[outputIndex]],
                    outputLoops[outputIndex], edgePaths);
                if (reason != null)
                    return reason;
            }

            // Commits in model edge id order, matching the order of the later tracing passes.
            foreach (var assignment in edgePaths.OrderBy(item => item.Key.Id))
                Commit(assignment.Key, assignment.Value, edgeIdEdgeCells);
            recoveredEdgeCount = edgePaths.Count;
            return null;
        }

        /// <summary>
        /// Connects the free model edges over their two end points, every loop separately. The order of the model edges
        /// and their orientation are derived from the shared vertices of the model.
        /// </summary>
        private static List<FreeInputLoop> GetFreeInputLoops(List<QuadWildModelEdge> freeModelEdges, out string reason)
        {
            // Returns null with a reason when the free edges do not form simple closed loops.
            reason = null;
            List<FreeInputLoop> inputLoops = new List<FreeInputLoop>();
            List<QuadWildModelEdge> openModelEdges = new List<QuadWildModelEdge>();

            // A closed model edge already is a whole boundary loop, every open model edge needs its partners.
            Dictionary<int, List<QuadWildModelEdge>> nodeIdModelEdges = new Dictionary<int, List<QuadWildModelEdge>>();
            foreach (QuadWildModelEdge modelEdge in freeModelEdges)
            {
                // A closed model edge forms a loop of its own, starting and ending at its start
                // vertex.
                if (modelEdge.IsClosed)
                {
                    inputLoops.Add(new FreeInputLoop(new List<QuadWildModelEdge> { modelEdge },
                        new List<int> { modelEdge.StartNodeId }));
                    continue;
                }
                openModelEdges.Add(modelEdge);
                // Each open free edge is indexed at both end vertices, so a vertex normally lists
                // the two edges meeting there.
                for (int end = 0; end < 2; end++)
                {
                    int nodeId = end == 0 ? modelEdge.StartNodeId : modelEdge.EndNodeId;
                    if (nodeIdModelEdges.TryGetValue(nodeId, out List<QuadWildModelEdge> connected))
                        connected.Add(modelEdge);
                    else
                        nodeIdModelEdges.Add(nodeId, new List<QuadWildModelEdge> { modelEdge });
                }
            }

            foreach (var item in nodeIdModelEdges)
            {
                // A count other than two means a dangling end or a branching vertex, where walking
                // a loop would be ambiguous.
                if (item.Value.Count != 2)
                {
                    reason = "a free boundary vertex of the input geometry joins " + item.Value.Count
                        + " free model edge/s";
                    return null;
                }
            }

            HashSet<int> usedIds = new HashSet<int>();
            foreach (QuadWildModelEdge first in openModelEdges)
            {
                if (usedIds.Contains(first.Id))
                    continue;
                List<int> vertexNodeIds = new List<int>();
                List<QuadWildModelEdge> loop = new List<QuadWildModelEdge>();
                QuadWildModelEdge current = first;
                // The walk begins at the start vertex of the first edge, which fixes the direction
                // of travel around this loop.
                int vertexNodeId = first.StartNodeId;
                while (true)
                {
                    loop.Add(current);
                    vertexNodeIds.Add(vertexNodeId);
                    usedIds.Add(current.Id);
                    // The next vertex is the end of the current edge opposite the vertex where it
                    // was entered.
                    int nextNodeId = current.StartNodeId == vertexNodeId ? current.EndNodeId : current.StartNodeId;
                    List<QuadWildModelEdge> candidates = nodeIdModelEdges[nextNodeId];
                    // Every vertex has exactly two edges, so the partner is whichever of the two
                    // is not the current edge.
                    QuadWildModelEdge next = candidates[0].Id == current.Id ? candidates[1] : candidates[0];
                    // Reaching the first edge again closes the loop.
                    if (next.Id == first.Id)
                        break;
                    // Reaching an edge already used in another loop without returning to the first
                    // edge means the walk cannot close.
                    if (usedIds.Contains(next.Id))
                    {
                        reason = "the free model edges of the input geometry do not form closed loops";
                        return null;
                    }
                    current = next;
                    vertexNodeId = nextNodeId;
                }
                inputLoops.Add(new FreeInputLoop(loop, vertexNodeIds));
            }
            return inputLoops;
        }

        /// <summary>
        /// Connects the free mesh edges of the output mesh into boundary loops. Every node on the free boundary must join
        /// exactly two free mesh edges.
        /// </summary>
        private static List<FreeOutputLoop> GetFreeOutputLoops(TraceContext context, out string reason)
        {
            // Returns null with a reason when the free mesh edges do not form simple closed loops.
            reason = null;
            List<CandidateEdge> freeCandidates = new List<CandidateEdge>();
            Dictionary<int, List<CandidateEdge>> nodeIdFreeCandidates = new Dictionary<int, List<CandidateEdge>>();
            foreach (CandidateEdge candidate in context.Candidates)
            {
                // Only edges used by exactly one cell lie on the free boundary.
                if (candidate.UseCount != 1)
                    continue;
                freeCandidates.Add(candidate);
                for (int end = 0; end < 2; end++)
                {
                    if (nodeIdFreeCandidates.TryGetValue(candidate.EdgeCell[end], out List<CandidateEdge> connected))
                        connected.Add(candidate);
                    else
                        nodeIdFreeCandidates.Add(candidate.EdgeCell[end], new List<CandidateEdge> { candidate });
                }
            }
            // With free model edges but no free mesh edges the boundary cannot be carried over.
            if (freeCandidates.Count == 0)
            {
                reason = "the output mesh does not contain any free mesh edges";
                return null;
            }

            foreach (var item in nodeIdFreeCandidates)
            {
                // A node joining one or more than two free edges would make the walk ambiguous,
                // for example where two boundary loops touch.
                if (item.Value.Count != 2)
                {
                    reason = "mesh node " + item.Key + " joins " + item.Value.Count + " free mesh edge/s";
                    return null;
                }
            }

            HashSet<int> usedIndices = new HashSet<int>();
            List<FreeOutputLoop> outputLoops = new List<FreeOutputLoop>();
            foreach (CandidateEdge first in freeCandidates)
            {
                if (usedIndices.Contains(first.Index))
                    continue;
                FreeOutputLoop loop = new FreeOutputLoop();
                CandidateEdge current = first;
                // The walk begins at the first end node of the first candidate, so the loop
                // direction follows that edge cell.
                int nodeId = first.EdgeCell[0];
                while (true)
                {
                    loop.Candidates.Add(current);
                    loop.NodeIds.Add(nodeId);
                    usedIndices.Add(current.Index);
                    int nextNodeId = current.EdgeCell[0] == nodeId ? current.EdgeCell[1] : current.EdgeCell[0];
                    List<CandidateEdge> connected = nodeIdFreeCandidates[nextNodeId];
                    // Each free node has exactly two free edges, so the next edge is the one that
                    // is not the current edge.
                    CandidateEdge next = connected[0].Index == current.Index ? connected[1] : connected[0];
                    if (next.Index == first.Index)
                        break;
                    if (usedIndices.Contains(next.Index))
                    {
                        reason = "the free mesh edges of the output mesh do not form closed loops";
                        return null;
                    }
                    current = next;
                    nodeId = nextNodeId;
                }
                outputLoops.Add(loop);
            }
            return outputLoops;
        }

        /// <summary>
        /// Matches every boundary loop of the output to the boundary loop of the input geometry that lies closest to its
        /// sampled nodes. The loops are matched on their absolute position; a pairing that is not one to one fails.
        /// </summary>
        private static int[] PairFreeLoops(TraceContext context, List<FreeInputLoop> inputLoops,
            List<FreeOutputLoop> outputLoops)
        {
            // The caller ensures equal loop counts, so both arrays can be sized by the output loop
            // count.
            int loopCount = outputLoops.Count;
            int[] inputIndexForOutputLoop = new int[loopCount];
            bool[] inputIndexTaken = new bool[loopCount];
            // Pairing is greedy in output loop order; each output loop picks its nearest input
            // loop without revisiting earlier choices.
            for (int outputIndex = 0; outputIndex < loopCount; outputIndex++)
            {
                int bestInputIndex = -1;
                double bestDistance = double.MaxValue;
                for (int inputIndex = 0; inputIndex < loopCount; inputIndex++)
                {
                    double distance = GetFreeLoopDistance(context, outputLoops[outputIndex], inputLoops[inputIndex]);
                    // Strict comparison keeps the lowest input index on a distance tie.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestInputIndex = inputIndex;
                    }
                }
                // If the nearest input loop was already taken by an earlier output loop, the
                // pairing fails instead of falling back to a farther loop.
                if (bestInputIndex == -1 || inputIndexTaken[bestInputIndex])
                    return null;
                inputIndexForOutputLoop[outputIndex] = bestInputIndex;
                inputIndexTaken[bestInputIndex] = true;
            }
            return inputIndexForOutputLoop;
        }

        private static double GetFreeLoopDistance(TraceContext context, FreeOutputLoop outputLoop,
            FreeInputLoop inputLoop)
        {
            // Long loops are sampled at no more than 32 equally spaced nodes, short loops at all
            // of their nodes.
            int sampleCount = Math.Min(outputLoop.NodeIds.Count, FreeLoopSampleCount);
            double sumDistance = 0;
            for (int sample = 0; sample < sampleCount; sample++)
            {
                // Integer division spreads the samples: with 100 nodes and 32 samples the indices
                // run 0, 3, 6, 9, 12, 15, 18, 21, 25 and so on.
                int nodeIndex = sample * outputLoop.NodeIds.Count / sampleCount;
                FeNode node = context.Mesh.Nodes[outputLoop.NodeIds[nodeIndex]];
                double minimumSquaredDistance = double.MaxValue;
                foreach (QuadWildModelEdge modelEdge in inputLoop.ModelEdges)
                    minimumSquaredDistance = Math.Min(minimumSquaredDistance,
                        modelEdge.GetDistanceSquared(node.X, node.Y, node.Z));
                // The nearest distance to any model edge of the input loop is summed, and the
                // average is returned as the loop distance.
                sumDistance += Math.Sqrt(minimumSquaredDistance);
            }
            return sumDistance / sampleCount;
        }

        /// <summary>
        /// Splits one boundary loop of the output into as many arcs as the boundary loop of the input geometry has model
        /// edges and assigns every arc to its model edge. Only free boundary edges are used, which keeps the arc from
        /// shortcutting through the interior.
        /// </summary>
        private static string SplitFreeOutputLoop(TraceContext context, FreeInputLoop inputLoop,
            FreeOutputLoop outputLoop, List<KeyValuePair<QuadWildModelEdge, List<CandidateEdge>>> edgePaths)
        {
            // Each model edge needs at least one mesh edge, so a loop with fewer mesh edges than
            // model edges cannot be split.
            int modelEdgeCount = inputLoop.ModelEdges.Count;
            int edgeCount = outputLoop.NodeIds.Count;
            if (edgeCount < modelEdgeCount)
                return "an output free boundary loop of " + edgeCount + " mesh edge/s cannot carry " + modelEdgeCount
                    + " model edge/s";

            // A single model edge here is a closed model edge, which takes every free mesh edge of
            // its output loop.
            if (modelEdgeCount == 1)
            {
                // A loop of a single model edge takes the whole output loop.
                edgePaths.Add(new KeyValuePair<QuadWildModelEdge, List<CandidateEdge>>(inputLoop.ModelEdges[0],
                    new List<CandidateEdge>(outputLoop.Candidates)));
                return null;
            }

            // Position i is the output loop node index closest to the start vertex of model edge
            // i.
            int[] forwardPositions = new int[modelEdgeCount];
            HashSet<int> distinctPositions = new HashSet<int>();
            for (int index = 0; index < modelEdgeCount; index++)
            {
                forwardPositions[index] = GetClosestFreeLoopPosition(context, outputLoop,
                    GetFreeVertexPoint(inputLoop, index));
                // Two vertices snapping to one node would give an empty arc between them.
                if (!distinctPositions.Add(forwardPositions[index]))
                    return "two source vertices of a free boundary loop resolve to the same mesh node, the output mesh"
                        + " is too coarse to carry the boundary";
            }

            // Both windings that pass every source vertex exactly once are tried, the one closer to the source edges
            // is taken.
            List<int> directions = new List<int>();
            // The sum of forward steps between successive positions equals the loop length only
            // when the positions are in cyclic order in that direction.
            if (GetFreeLoopAdvance(forwardPositions, edgeCount, 1) == edgeCount)
                directions.Add(1);
            if (GetFreeLoopAdvance(forwardPositions, edgeCount, -1) == edgeCount)
                directions.Add(-1);
            if (directions.Count == 0)
                return "the source vertices of a free boundary loop do not follow the output mesh boundary";

            // Both directions are compared on the squared deviation of their arcs from the model
            // edges, and the smaller one wins.
            double bestDeviation = double.MaxValue;
            List<List<CandidateEdge>> bestArcs = null;
            foreach (int direction in directions)
            {
                // Arc i runs from the position of vertex i to the position of vertex i + 1 and
                // belongs to model edge i.
                List<List<CandidateEdge>> arcs = GetFreeLoopArcs(outputLoop, forwardPositions, direction);
                if (arcs == null)
                    continue;
                double deviation = GetFreeLoopArcDeviation(context, inputLoop, arcs);
                if (deviation < bestDeviation)
                {
                    bestDeviation = deviation;
                    bestArcs = arcs;
                }
            }
            if (bestArcs == null)
                return "an output free boundary loop cannot be split into " + modelEdgeCount + " arcs";

            // The arcs are added in input loop order, so each arc is paired with the model edge
            // whose start vertex begins it.
            for (int index = 0; index < modelEdgeCount; index++)
            {
                edgePaths.Add(new KeyValuePair<QuadWildModelEdge, List<CandidateEdge>>(
                    inputLoop.ModelEdges[index], bestArcs[index]));
            }
            return null;
        }

        private static double[] GetFreeVertexPoint(FreeInputLoop inputLoop, int index)
        {
            QuadWildModelEdge modelEdge = inputLoop.ModelEdges[index];
            // Picks whichever end of the model edge is the vertex where the walk entered that
            // edge.
            return inputLoop.VertexNodeIds[index] == modelEdge.StartNodeId ? modelEdge.StartPoint : modelEdge.EndPoint;
        }

        private static int GetClosestFreeLoopPosition(TraceContext context, FreeOutputLoop outputLoop, double[] point)
        {
            // The loop is searched linearly; the earliest node index wins on a distance tie.
            int closestNodeIndex = 0;
            double minimumSquaredDistance = double.MaxValue;
            for (int nodeIndex = 0; nodeIndex < outputLoop.NodeIds.Count; nodeIndex++)
            {
                FeNode node = context.Mesh.Nodes[outputLoop.NodeIds[nodeIndex]];
                double dx = node.X - point[0], dy = node.Y - point[1], dz = node.Z - point[2];
                double squaredDistance = dx * dx + dy * dy + dz * dz;
                if (squaredDistance < minimumSquaredDistance)
                {
                    minimumSquaredDistance = squaredDistance;
                    closestNodeIndex = nodeIndex;
                }
            }
            return closestNodeIndex;
        }

        /// <summary>
        /// Sums the cyclic steps from each position to the next one in the given direction, with a
        /// zero or negative step wrapped by adding the node count.
        /// </summary>
        private static int GetFreeLoopAdvance(int[] forwardPositions, int nodeCount, int direction)
        {
            int advance = 0;
            for (int index = 0; index < forwardPositions.Length; index++)
            {
                int position = forwardPositions[index];
                int nextPosition = forwardPositions[(index + 1) % forwardPositions.Length];
                int distance = direction > 0 ? nextPosition - position : position - nextPosition;
                // With 10 nodes and positions 2, 5, 8 forward the steps are 3, 3 and 8 to 2 as -6
                // + 10 = 4, total 10, a full turn; backward they are 7, 7, 6, total 20, so only
                // forward is accepted.
                if (distance <= 0)
                    distance += nodeCount;
                advance += distance;
            }
            return advance;
        }

        /// <summary>
        /// Cuts one arc per source vertex in the given direction. The last edge of an arc ends exactly where the next
        /// one starts.
        /// </summary>
        private static List<List<CandidateEdge>> GetFreeLoopArcs(FreeOutputLoop outputLoop, int[] forwardPositions, int direction)
        {
            // The node count equals the candidate count of the loop, so positions index both
            // lists.
            int nodeCount = outputLoop.NodeIds.Count;
            List<List<CandidateEdge>> arcs = new List<List<CandidateEdge>>();
            for (int index = 0; index < forwardPositions.Length; index++)
            {
                int position = forwardPositions[index];
                int endPosition = forwardPositions[(index + 1) % forwardPositions.Length];
                List<CandidateEdge> arc = new List<CandidateEdge>();
                while (position != endPosition)
                {
                    // Going forward the candidate at the current position leaves that node, so it
                    // is taken before stepping.
                    if (direction > 0)
                    {
                        arc.Add(outputLoop.Candidates[position]);
                        position = (position + 1) % nodeCount;
                    }
                    else
                    {
                        // Going backward the candidate ending at the current node is the one at
                        // the previous position, so the step comes first.
                        position = (position - 1 + nodeCount) % nodeCount;
                        arc.Add(outputLoop.Candidates[position]);
                    }
                    // More edges than the loop holds would mean the end position is never reached,
                    // and the split is rejected.
                    if (arc.Count > nodeCount)
                        return null;
                }
                // An empty arc would leave a model edge without mesh edges.
                if (arc.Count == 0)
                    return null;
                arcs.Add(arc);
            }
            return arcs;
        }

        private static double GetFreeLoopArcDeviation(TraceContext context, FreeInputLoop inputLoop,
            List<List<CandidateEdge>> arcs)
        {
            // Only the first end node of each candidate is measured, the sum of squared distances
            // to the model edge assigned to its arc.
            double sumSquaredDeviation = 0;
            for (int index = 0; index < arcs.Count; index++)
            {
                QuadWildModelEdge modelEdge = inputLoop.ModelEdges[index];
                foreach (CandidateEdge candidate in arcs[index])
                {
                    FeNode node = context.Mesh.Nodes[candidate.EdgeCell[0]];
                    sumSquaredDeviation += modelEdge.GetDistanceSquared(node.X, node.Y, node.Z);
                }
            }
            return sumSquaredDeviation;
        }

        // ------------------------------------------------------------------------------------
        // Interior edges
        // ------------------------------------------------------------------------------------

        private static List<CandidateEdge> TraceModelEdge(TraceContext context, QuadWildModelEdge modelEdge,
            bool relaxed, out string failureReason)
        {
            failureReason = null;
            // The anchor search radius is computed here only to report it in the failure message.
            double radius = QuadWildModelEdge.GetAnchorSearchRadius(context.MeshEdgeLength, modelEdge.ModelDiagonal);
            if (!context.AnchorNodeIds.TryGetValue(modelEdge.StartNodeId, out int startNodeId))
                startNodeId = -1;
            // A closed model edge starts and ends at the same anchor and is traced as a cycle
            // through it.
            int endNodeId = modelEdge.IsClosed ? startNodeId
                : (context.AnchorNodeIds.TryGetValue(modelEdge.EndNodeId, out int id) ? id : -1);
            if (startNodeId == -1 || endNodeId == -1)
                return Failure("the source edge end points have no mesh node within "
                    + Format(radius), out failureReason);
            // An open edge whose two ends snap to one mesh node would need a zero-length path.
            if (!modelEdge.IsClosed && startNodeId == endNodeId)
                return Failure("both source edge end points resolve to the same mesh node, the output mesh is too coarse"
                    + " to carry this edge", out failureReason);

            // The relaxed flag selects the larger tolerance, and the same flag also admits mesh
            // edges that are not features.
            double tolerance = modelEdge.GetTubeTolerance(relaxed, context.MeshEdgeLength);
            List<int> tubeIndices = CollectTube(context, modelEdge, relaxed, tolerance, startNodeId, endNodeId);
            if (tubeIndices.Count == 0)
                return Failure("no mesh edge lies within " + Format(tolerance) + " of the source edge", out failureReason);

            // CollectTube has just advanced the stamp, so the current stamp is the one that marked
            // this tube in TubeIds.
            int stamp = context.Stamp;
            // Both searches only step along mesh edges marked with this tube stamp.
            List<CandidateEdge> chain = modelEdge.IsClosed
                ? FindShortestCycle(context, startNodeId, stamp)
                : FindShortestPath(context, startNodeId, endNodeId, stamp, -1);
            if (chain == null)
                return Failure("no connected mesh-edge path follows the source edge within " + Format(tolerance), out failureReason);

            // The path search only bounds the deviation of mesh nodes, so coverage checks the
            // opposite direction: that the source edge stays close to the path.
            double coverageTolerance = modelEdge.GetCoverageTolerance(context.MeshEdgeLength);
            if (!IsCovered(context, modelEdge, chain, coverageTolerance, out double deviation))
                return Failure("the closest mesh-edge path leaves the source edge by " + Format(deviation)
                    + " (allowed " + Format(coverageTolerance) + ")", out failureReason);

            return chain;
        }

        /// <summary>
        /// Lets a trace failure set the reason and return null in one statement.
        /// </summary>
        private static List<CandidateEdge> Failure(string reason, out string failureReason)
        {
            failureReason = reason;
            return null;
        }

        /// <summary>
        /// Collects the mesh edges that lie within the tolerance tube around a source edge. The mesh edges at the two
        /// anchor nodes are added first, their anchor node is exempt from the deviation, as the source end points rarely
        /// lie on the output nodes themselves.
        /// </summary>
        private static List<int> CollectTube(TraceContext context, QuadWildModelEdge modelEdge, bool relaxed,
            double tolerance, int startNodeId, int endNodeId)
        {
            // A fresh stamp marks this tube without clearing SeenIds and TubeIds from earlier
            // traces.
            context.Stamp++;
            int stamp = context.Stamp;
            List<int> tubeIndices = new List<int>();

            // Anchor edges are marked seen here, so the segment pass below never evaluates them
            // again without the anchor exemption.
            AddAnchorTubeCandidates(context, modelEdge, relaxed, tolerance, stamp, startNodeId, tubeIndices);
            // For a closed edge both anchors are the same node, so its edges are gathered once.
            if (endNodeId != startNodeId)
                AddAnchorTubeCandidates(context, modelEdge, relaxed, tolerance, stamp, endNodeId, tubeIndices);

            int segmentCount = modelEdge.SegmentCount;
            double[] point1, point2;
            double[] boxMin = new double[6];
            for (int segment = 0; segment < segmentCount; segment++)
            {
                // Each straight segment of the source edge is queried with its own box, which
                // keeps the tube tight along curved edges.
                modelEdge.GetSegment(segment, out point1, out point2);
                for (int axis = 0; axis < 3; axis++)
                {
                    boxMin[axis] = Math.Min(point1[axis], point2[axis]);
                    boxMin[axis + 3] = Math.Max(point1[axis], point2[axis]);
                }
                context.Grid.Query(boxMin, tolerance, context.QueryBuffer);
                foreach (int candidateIndex in context.QueryBuffer)
                {
                    // A mesh edge near several segments is evaluated only once per tube, at the
                    // first segment that finds it.
                    if (context.SeenIds[candidateIndex] == stamp)
                        continue;
                    context.SeenIds[candidateIndex] = stamp;
                    CandidateEdge candidate = context.Candidates[candidateIndex];
                    if (!IsTubeCandidate(candidate, relaxed))
                        continue;
                    // The box test is a cheap reject before the node distances are measured.
                    if (!modelEdge.BoxOverlaps(candidate.Box, tolerance))
                        continue;
                    double candidateDeviation = GetTubeDeviation(context, modelEdge, candidate, -1);
                    if (candidateDeviation > tolerance)
                        continue;
                    AddTubeCandidate(context, candidate, candidateDeviation, tolerance, stamp, tubeIndices);
                }
            }
            // The sorted list is only checked for emptiness by the caller; the tube membership
            // itself lives in TubeIds.
            tubeIndices.Sort();
            return tubeIndices;
        }

        private static void AddAnchorTubeCandidates(TraceContext context, QuadWildModelEdge modelEdge, bool relaxed,
            double tolerance, int stamp, int anchorNodeId, List<int> tubeIndices)
        {
            // An anchor without any mesh edge adds nothing, and the path search from it will fail.
            if (!context.NodeIdCandidateIndices.TryGetValue(anchorNodeId, out List<int> candidateIndices))
                return;
            foreach (int candidateIndex in candidateIndices)
            {
                if (context.SeenIds[candidateIndex] == stamp)
                    continue;
                context.SeenIds[candidateIndex] = stamp;
                CandidateEdge candidate = context.Candidates[candidateIndex];
                if (!IsTubeCandidate(candidate, relaxed))
                    continue;
                double candidateDeviation = GetTubeDeviation(context, modelEdge, candidate, anchorNodeId);
                if (candidateDeviation > tolerance)
                    continue;
                AddTubeCandidate(context, candidate, candidateDeviation, tolerance, stamp, tubeIndices);
            }
        }

        /// <summary>
        /// Mesh edges already owned by a model edge and zero-length edges never enter a tube.
        /// </summary>
        private static bool IsTubeCandidate(CandidateEdge candidate, bool relaxed)
        {
            if (candidate.OwnerEdgeId != -1 || candidate.Length <= 0)
                return false;
            // The strict pass admits only feature edges, the relaxed pass any unowned edge.
            return relaxed || candidate.IsFeature;
        }

        /// <summary>
        /// Measures how far a candidate edge sticks out of the tube around the source edge. The given anchor node is
        /// exempt, the end points of the output are not required to lie on the source end points.
        /// </summary>
        private static double GetTubeDeviation(TraceContext context, QuadWildModelEdge modelEdge,
            CandidateEdge candidate, int exemptNodeId)
        {
            // The deviation is the larger distance of the two end nodes; a middle node of a
            // quadratic edge is not measured.
            double deviation = 0;
            for (int node = 0; node < 2; node++)
            {
                // Passing -1 exempts no node, as the segment pass does.
                if (candidate.EdgeCell[node] == exemptNodeId)
                    continue;
                FeNode point = context.Mesh.Nodes[candidate.EdgeCell[node]];
                deviation = Math.Max(deviation, Math.Sqrt(modelEdge.GetDistanceSquared(point.X, point.Y, point.Z)));
            }
            return deviation;
        }

        private static void AddTubeCandidate(TraceContext context, CandidateEdge candidate, double deviation,
            double tolerance, int stamp, List<int> tubeIndices)
        {
            // The tube stamp makes this mesh edge walkable in the shortest path searches of the
            // current trace.
            context.TubeIds[candidate.Index] = stamp;
            // A short edge close to the source line is the preferred traversal. The length of every edge is weighted
            // with its deviation relative to the tube tolerance, and a mesh edge that is not a feature is made more
            // expensive, so that the path prefers the feature edges.
            context.Costs[candidate.Index] = candidate.Length * (1 + DeviationCostFactor * deviation / tolerance)
                * (candidate.IsFeature ? 1 : NonFeatureCostFactor);
            tubeIndices.Add(candidate.Index);
        }

        /// <summary>
        /// Finds the shortest cycle through the seed node. Every tube edge at the seed node is tried as the first step,
        /// the path back to the seed node must not use that first step again.
        /// </summary>
        private static List<CandidateEdge> FindShortestCycle(TraceContext context, int seedNodeId, int stamp)
        {
            // A seed without mesh edges cannot start a cycle.
            if (!context.NodeIdCandidateIndices.TryGetValue(seedNodeId, out List<int> firstStepIndices))
                return null;
            List<CandidateEdge> best = null;
            double bestCost = double.MaxValue;
            // First steps are tried in ascending candidate index, and the strict comparison below
            // keeps the earliest on a cost tie.
            foreach (int firstStepIndex in firstStepIndices.OrderBy(item => item))
            {
                // Only mesh edges inside the current tube may start the cycle.
                if (context.TubeIds[firstStepIndex] != stamp)
                    continue;
                CandidateEdge firstStep = context.Candidates[firstStepIndex];
                int nodeId = firstStep.EdgeCell[0] == seedNodeId ? firstStep.EdgeCell[1] : firstStep.EdgeCell[0];
                // Forbidding the first step stops the return path from simply walking back along
                // the same mesh edge.
                List<CandidateEdge> rest = FindShortestPath(context, nodeId, seedNodeId, stamp, firstStepIndex);
                if (rest == null)
                    continue;
                double cycleCost = context.Costs[firstStepIndex];
                foreach (CandidateEdge step in rest)
                    cycleCost += context.Costs[step.Index];
                if (cycleCost < bestCost)
                {
                    bestCost = cycleCost;
                    // The first step is prepended only for the winning candidate, so the cycle
                    // starts and ends at the seed.
                    rest.Insert(0, firstStep);
                    best = rest;
                }
            }
            return best;
        }

        /// <summary>
        /// Dijkstra over the mesh nodes of the tube. Equal costs are broken towards the smaller node so that a re-run
        /// follows the same path.
        /// </summary>
        private static List<CandidateEdge> FindShortestPath(TraceContext context, int startNodeId, int endNodeId,
            int stamp, int forbiddenCandidateIndex)
        {
            // Holds the best known cost per reached node; the queue holds each reached node once
            // with that cost.
            Dictionary<int, double> nodeIdCost = new Dictionary<int, double>();
            Dictionary<int, int> nodeIdPredecessorEdge = new Dictionary<int, int>();
            // The queue orders by cost and then node id, so on equal cost the smaller node is
            // taken first.
            SortedSet<(double cost, int nodeId)> queue = new SortedSet<(double cost, int nodeId)>();
            nodeIdCost.Add(startNodeId, 0);
            queue.Add((0, startNodeId));
            while (queue.Count > 0)
            {
                var smallest = queue.Min;
                queue.Remove(smallest);
                int nodeId = smallest.nodeId;
                // The search stops once the end node is taken from the queue, since its cost is
                // final then.
                if (nodeId == endNodeId)
                    break;
                // A stale entry with a higher cost than recorded is skipped.
                if (smallest.cost > nodeIdCost[nodeId])
                    continue;
                if (!context.NodeIdCandidateIndices.TryGetValue(nodeId, out List<int> candidateIndices))
                    continue;
                foreach (int candidateIndex in candidateIndices)
                {
                    // Only mesh edges of the current tube are walked, and the forbidden one is
                    // skipped for the cycle search.
                    if (context.TubeIds[candidateIndex] != stamp || candidateIndex == forbiddenCandidateIndex)
                        continue;
                    CandidateEdge candidate = context.Candidates[candidateIndex];
                    int otherNodeId = candidate.EdgeCell[0] == nodeId ? candidate.EdgeCell[1] : candidate.EdgeCell[0];
                    double cost = smallest.cost + context.Costs[candidateIndex];
                    if (nodeIdCost.TryGetValue(otherNodeId, out double otherCost))
                    {
                        // An equal cost does not replace the existing predecessor, so the first
                        // path found at that cost is kept.
                        if (cost >= otherCost)
                            continue;
                        // The old entry is removed before the improved one is inserted, keeping
                        // one queue entry per node.
                        queue.Remove((otherCost, otherNodeId));
                    }
                    nodeIdCost[otherNodeId] = cost;
                    nodeIdPredecessorEdge[otherNodeId] = candidateIndex;
                    queue.Add((cost, otherNodeId));
                }
            }
            // An unreached end node gives no path, and a start equal to the end gives no path
            // either.
            if (!nodeIdCost.ContainsKey(endNodeId) || endNodeId == startNodeId)
                return null;
            List<CandidateEdge> chain = new List<CandidateEdge>();
            int current = endNodeId;
            // The path is rebuilt backwards from the end node over the recorded predecessor edges.
            while (current != startNodeId)
            {
                if (!nodeIdPredecessorEdge.TryGetValue(current, out int candidateIndex))
                    return null;
                CandidateEdge candidate = context.Candidates[candidateIndex];
                chain.Add(candidate);
                current = candidate.EdgeCell[0] == current ? candidate.EdgeCell[1] : candidate.EdgeCell[0];
                // Stops with no path if the walk were ever longer than the number of mesh edges.
                if (chain.Count > context.Candidates.Count)
                    return null;
            }
            // Reversing puts the path in order from the start node to the end node.
            chain.Reverse();
            return chain;
        }

        /// <summary>
        /// Checks that every sample point of the source edge lies within the coverage tolerance of the traced path. On
        /// failure the distance of the first uncovered sample point from the path is returned.
        /// </summary>
        private static bool IsCovered(TraceContext context, QuadWildModelEdge modelEdge, List<CandidateEdge> chain,
            double coverageTolerance, out double deviation)
        {
            // A new stamp marks the path edges in PathIds, separate from the tube stamp used by
            // the search.
            context.Stamp++;
            int stamp = context.Stamp;
            foreach (CandidateEdge candidate in chain)
                context.PathIds[candidate.Index] = stamp;

            deviation = 0;
            double[] point, boxMin = new double[6];
            foreach (double[] samplePoint in modelEdge.GetSamplePoints())
            {
                point = samplePoint;
                for (int axis = 0; axis < 3; axis++)
                {
                    boxMin[axis] = point[axis];
                    boxMin[axis + 3] = point[axis];
                }
                // The grid query finds mesh edges near the sample point, and only those on the
                // path are measured.
                context.Grid.Query(boxMin, coverageTolerance, context.QueryBuffer);
                bool covered = false;
                foreach (int candidateIndex in context.QueryBuffer)
                {
                    if (context.PathIds[candidateIndex] != stamp)
                        continue;
                    // A sample point is covered as soon as one path edge lies within the
                    // tolerance; the comparison is done on squared distances.
                    if (GetPointToCandidateDistanceSquared(context, point, context.Candidates[candidateIndex])
                        <= coverageTolerance * coverageTolerance)
                    {
                        covered = true;
                        break;
                    }
                }
                if (!covered)
                {
                    // For the failure message the exact distance to the whole path is computed,
                    // not only to the queried edges.
                    deviation = Math.Sqrt(GetPointToPathDistanceSquared(context, point, chain));
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the squared distance from the point to the nearest edge of the path,
        /// double.MaxValue for an empty path.
        /// </summary>
        private static double GetPointToPathDistanceSquared(TraceContext context, double[] point, List<CandidateEdge> chain)
        {
            double minimumSquaredDistance = double.MaxValue;
            foreach (CandidateEdge candidate in chain)
                minimumSquaredDistance = Math.Min(minimumSquaredDistance,
                    GetPointToCandidateDistanceSquared(context, point, candidate));
            return minimumSquaredDistance;
        }

        /// <summary>
        /// Measures a point against a mesh edge, using its real end nodes rather than its box.
        /// </summary>
        private static double GetPointToCandidateDistanceSquared(TraceContext context, double[] point,
            CandidateEdge candidate)
        {
            FeNode node1 = context.Mesh.Nodes[candidate.EdgeCell[0]];
            FeNode node2 = context.Mesh.Nodes[candidate.EdgeCell[1]];
            if (candidate.EdgeCell.Length == 3)
            {
                // A quadratic edge is approximated by the two segments through its middle node.
                FeNode node3 = context.Mesh.Nodes[candidate.EdgeCell[2]];
                return Math.Min(
                    QuadWildModelEdge.GetPointToSegmentDistanceSquared(point[0], point[1], point[2],
                        node1.X, node1.Y, node1.Z, node3.X, node3.Y, node3.Z),
                    QuadWildModelEdge.GetPointToSegmentDistanceSquared(point[0], point[1], point[2],
                        node3.X, node3.Y, node3.Z, node2.X, node2.Y, node2.Z));
            }
            return QuadWildModelEdge.GetPointToSegmentDistanceSquared(point[0], point[1], point[2],
                node1.X, node1.Y, node1.Z, node2.X, node2.Y, node2.Z);
        }

        // ------------------------------------------------------------------------------------
        // Face orientation
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Lines up the output surface faces with the input model faces. Without this the geometry based selections and
        /// the thicken shell surfaces would be assigned to the wrong input faces.
        /// Every output face is matched to the input model face with the same set of bounding model edges.
        /// </summary>
        private static int RestoreFaceOrder(BasePart part, int[][] modelFaceEdgeIds, out string warning)
        {
            warning = null;
            // The face edge ids are read after the new model-edge topology was set, so they
            // reflect the traced paths.
            int[][] faceEdgeIds = part.Visualization.FaceEdgeIds;
            // Each early return yields zero reordered faces and a warning; the topology stays
            // valid and only the face order is kept as it is.
            if (modelFaceEdgeIds == null || faceEdgeIds == null)
            {
                warning = GetFaceOrderWarning("the input model faces were not recorded");
                return 0;
            }
            if (faceEdgeIds.Length != modelFaceEdgeIds.Length)
            {
                warning = GetFaceOrderWarning("the mesh contains " + faceEdgeIds.Length + " faces and the input geometry "
                    + modelFaceEdgeIds.Length);
                return 0;
            }

            // The array comparer makes keys compare by content rather than by reference.
            Dictionary<int[], int> modelEdgeIdsModelFaceIndex = new Dictionary<int[], int>(new CaeGlobals.CompareIntArray());
            for (int modelFaceIndex = 0; modelFaceIndex < modelFaceEdgeIds.Length; modelFaceIndex++)
            {
                // A model face with no edge list or with the same edge set as another face cannot
                // be identified uniquely, so no reordering is done.
                if (modelFaceEdgeIds[modelFaceIndex] == null
                    || modelEdgeIdsModelFaceIndex.ContainsKey(modelFaceEdgeIds[modelFaceIndex]))
                {
                    warning = GetFaceOrderWarning("the input model faces are not uniquely bounded by their model edges");
                    return 0;
                }
                modelEdgeIdsModelFaceIndex.Add(modelFaceEdgeIds[modelFaceIndex], modelFaceIndex);
            }

            int[] newModelFaceIndexForElementFaceIndex = new int[faceEdgeIds.Length];
            bool[] modelFaceIndexTaken = new bool[faceEdgeIds.Length];
            for (int faceIndex = 0; faceIndex < faceEdgeIds.Length; faceIndex++)
            {
                if (faceEdgeIds[faceIndex] == null || faceEdgeIds[faceIndex].Length == 0)
                {
                    warning = GetFaceOrderWarning("mesh face " + faceIndex + " is not bounded by any model edge");
                    return 0;
                }
                // The output face's edge ids are sorted into a copy, so the lookup expects each
                // recorded model face key in ascending order too.
                int[] key = faceEdgeIds[faceIndex].ToArray();
                Array.Sort(key);
                // Two output faces mapping to one model face would break the one-to-one order, so
                // that also stops the reordering.
                if (!modelEdgeIdsModelFaceIndex.TryGetValue(key, out int modelFaceIndex) || modelFaceIndexTaken[modelFaceIndex])
                {
                    warning = GetFaceOrderWarning("mesh face " + faceIndex + " does not match any input model face");
                    return 0;
                }
                // The array is indexed by model face index and holds the output face placed there;
                // with equal counts and no repeats it ends as a full permutation.
                newModelFaceIndexForElementFaceIndex[modelFaceIndex] = faceIndex;
                modelFaceIndexTaken[modelFaceIndex] = true;
            }

            part.RenumberVisualizationSurfaces(newModelFaceIndexForElementFaceIndex);
            // The count returned is the number of faces, as every face was placed.
            return newModelFaceIndexForElementFaceIndex.Length;
        }

        /// <summary>
        /// Builds the shared warning text, ending with the effect a wrong face order has on
        /// selections and thicken normals.
        /// </summary>
        private static string GetFaceOrderWarning(string reason)
        {
            return "The QuadWild model face order could not be restored because " + reason
                + ". Geometry based selections and the thicken shell mesh normals can be mapped to the wrong faces.";
        }

        // ------------------------------------------------------------------------------------
        // Topology and attributes
        // ------------------------------------------------------------------------------------

        /// <summary>
        /// Assigns the traced path to each model edge. The topology is written explicitly instead of being detected from
        /// the mesh again; on failure the previous visualization is restored.
        /// </summary>
        private static string TrySetRecoveredTopology(FeMesh mesh, BasePart part,
            Dictionary<int, List<int[]>> edgeIdEdgeCells)
        {
            // The visualization is deep copied first so a failed write can be undone completely.
            VisualizationData backup = part.Visualization.DeepCopy();
            try
            {
                mesh.SetPartVisualizationModelEdges(part, edgeIdEdgeCells);
                return null;
            }
            catch (Exception exception)
            {
                // Restoring the backup leaves the part exactly as before, and the exception
                // message becomes the failure reason.
                part.Visualization = backup;
                return exception.Message;
            }
        }

        /// <summary>
        /// Detects the shape types of the faces and edges. Failures neither change the topology nor invalidate the
        /// recovery.
        /// </summary>
        private static void TryDetectGeometryTypes(FeMesh mesh, BasePart part)
        {
            try
            {
                // Faces are detected before edges; an exception in either call is dropped and
                // leaves the types as detected so far.
                mesh.DetectPartFaceTypes(part, true);
                mesh.DetectPartEdgeTypes(part, true);
            }
            catch
            {
            }
        }

        private static (int, int) GetEdgeKey(int nodeId1, int nodeId2)
        {
            // Ordering the two ids makes the key the same for both directions of an edge, (5, 3)
            // and (3, 5) both becoming (3, 5).
            return nodeId1 < nodeId2 ? (nodeId1, nodeId2) : (nodeId2, nodeId1);
        }

        // ------------------------------------------------------------------------------------
        // Data
        // ------------------------------------------------------------------------------------

        private class CandidateEdge
        {
            /// <summary>
            /// The position of this candidate in the context's candidate list and the index into
            /// its stamp and cost arrays.
            /// </summary>
            public int Index;
            /// <summary>
            /// Two end node ids, followed by a middle node id for a quadratic edge.
            /// </summary>
            public int[] EdgeCell;
            /// <summary>
            /// The number of visualization cells sharing this edge.
            /// </summary>
            public int UseCount;
            /// <summary>
            /// The distinct non-blank patch material names of the cells next to the edge, compared
            /// ordinally.
            /// </summary>
            public HashSet<string> MaterialNames;
            /// <summary>
            /// Set when the edge is among the visualization's existing edge cells.
            /// </summary>
            public bool AngleDetected;
            /// <summary>
            /// The straight distance between the two end nodes.
            /// </summary>
            public double Length;
            /// <summary>
            /// Axis-aligned bounds as minimum x, y, z followed by maximum x, y, z, including a
            /// middle node.
            /// </summary>
            public double[] Box;
            /// <summary>
            /// The model edge id that claimed this mesh edge, or -1 while it is free.
            /// </summary>
            public int OwnerEdgeId;

            /// <summary>The mesh edge is not shared by exactly two cells, separates materials, or was detected by angle.</summary>
            public bool IsFeature => UseCount != 2 || MaterialNames.Count > 1 || AngleDetected;

            public CandidateEdge(int index, int[] edgeCell)
            {
                Index = index;
                EdgeCell = edgeCell;
                MaterialNames = new HashSet<string>(StringComparer.Ordinal);
                OwnerEdgeId = -1;
            }
        }

        /// <summary>
        /// Shared mutable state of one recovery run, built once and then used by every loop match
        /// and trace.
        /// </summary>
        private class TraceContext
        {
            public FeMesh Mesh;
            public List<CandidateEdge> Candidates;
            public QuadWildEdgeGrid Grid;
            /// <summary>
            /// For each end node, the indices of all candidates touching it; this is the graph the
            /// path searches walk.
            /// </summary>
            public Dictionary<int, List<int>> NodeIdCandidateIndices;
            /// <summary>
            /// Per-candidate marks compared against Stamp: seen during tube collection, inside the
            /// current tube, and on the path being checked.
            /// </summary>
            public int[] SeenIds, TubeIds, PathIds;
            /// <summary>
            /// The path cost of each candidate, valid only while its TubeIds mark equals the
            /// current tube stamp.
            /// </summary>
            public double[] Costs;
            /// <summary>
            /// Incremented before every tube and coverage check, so older marks never match the
            /// current one.
            /// </summary>
            public int Stamp;
            /// <summary>
            /// The median positive mesh edge length, used to scale the anchor radius and the
            /// tolerances.
            /// </summary>
            public double MeshEdgeLength;
            /// <summary>
            /// Maps model vertex ids to their snapped mesh node ids; vertices without a node within
            /// radius are absent.
            /// </summary>
            public Dictionary<int, int> AnchorNodeIds;
            /// <summary>
            /// Receives grid query results and is reused by every query, so each result is read
            /// before the next query is made.
            /// </summary>
            public List<int> QueryBuffer = new List<int>();
        }
    }
}
