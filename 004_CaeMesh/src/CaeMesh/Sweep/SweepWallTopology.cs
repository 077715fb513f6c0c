/*
 * Sorts the edges of sweep wall surfaces into source, target and direction edges, orders the sides
 * of each wall, follows edge chains away from the source side, and works out which chain segments
 * must carry the same mesh node count. Geometry comes from the Gmsh model through edge adjacency,
 * curve evaluation and OCC curve length, so the queried entities have to exist in the current
 * model. Classify produces the SweepWall list and FollowChains the SweepChain list.
 * GetLevelSegmentPairs takes both, together with cross section vertex groups, and uses parent
 * arrays managed by Find and Unite to merge chain vertex positions into columns. It then pairs
 * edge segments that span the same two columns. DistributeElements, GetEdgeLengths and
 * GetElementCount are helpers for per-edge element counts.
 */
using CaeGlobals;
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CaeMesh.Sweep {
    public static class SweepWallTopology {
        /// <summary>
        /// Splits the edges of the wall surfaces into source, target and direction edges. A wall
        /// without direction edges takes its source and target edges from the source and target
        /// surfaces. A wall that contains direction edges is reached by a ring front starting at
        /// the source edges: its edges on the front are its source edges and its remaining edges
        /// become the next front. Walls that no front reaches take their source edges from the
        /// source surfaces.
        /// </summary>
        public static List<SweepWall> Classify(IEnumerable<int> sourceSurfaceIds,
                IEnumerable<int> wallSurfaceIds, IEnumerable<int> targetSurfaceIds,
                Dictionary<int, int[]> surfaceIdEdgeIds,
                HashSet<int> directionEdgeIds = null) {
            // The source edge set is the union of the edges of all source surfaces. Surfaces
            // missing from the map add nothing, and an edge shared by two source surfaces is kept
            // only once.
            HashSet<int> sourceEdgeIds = new HashSet<int>();
            int[] edgeIds;
            foreach (int surfaceId in sourceSurfaceIds) {
                if (surfaceIdEdgeIds.TryGetValue(surfaceId, out edgeIds))
                    sourceEdgeIds.UnionWith(edgeIds);
            }
            HashSet<int> targetEdgeIds = new HashSet<int>();
            foreach (int surfaceId in targetSurfaceIds) {
                if (surfaceIdEdgeIds.TryGetValue(surfaceId, out edgeIds))
                    targetEdgeIds.UnionWith(edgeIds);
            }
            // waitingIds keeps the walls that have direction edges. For each of them,
            // directionEdges and sideEdges store the direction edges and the remaining side edges,
            // so the ring front loop below never has to split the wall again.
            List<SweepWall> walls = new List<SweepWall>();
            List<int> waitingIds = new List<int>();
            Dictionary<int, int[]> directionEdges = new Dictionary<int, int[]>();
            Dictionary<int, HashSet<int>> sideEdges = new Dictionary<int, HashSet<int>>();
            foreach (int surfaceId in wallSurfaceIds) {
                if (!surfaceIdEdgeIds.TryGetValue(surfaceId, out edgeIds)) continue;
                // Distinct drops an edge that a surface lists twice, so each edge is classified
                // once.
                int[] wallEdgeIds = edgeIds.Distinct().ToArray();
                // A single direction edge is enough to defer the wall to the ring front.
                if (directionEdgeIds != null && wallEdgeIds.Any(directionEdgeIds.Contains)) {
                    // a face with a direction edge waits for the ring front
                    waitingIds.Add(surfaceId);
                    directionEdges.Add(surfaceId, wallEdgeIds.Where(
                        directionEdgeIds.Contains).ToArray());
                    sideEdges.Add(surfaceId, new HashSet<int>(wallEdgeIds.Where(
                        (int id) => !directionEdgeIds.Contains(id))));
                    continue;
                }
                List<int> source = new List<int>();
                List<int> target = new List<int>();
                List<int> direction = new List<int>();
                // Source wins over target when an edge lies on both, and any other edge becomes a
                // direction edge. Example: wall edges {1,2,3,4}, source edges {1}, target edges
                // {3} give source [1], target [3] and direction [2,4].
                foreach (int edgeId in wallEdgeIds) {
                    if (sourceEdgeIds.Contains(edgeId)) source.Add(edgeId);
                    else if (targetEdgeIds.Contains(edgeId)) target.Add(edgeId);
                    else direction.Add(edgeId);
                }
                walls.Add(new SweepWall(surfaceId, source.ToArray(),
                                        target.ToArray(), direction.ToArray()));
            }
            // advance the ring front across the waiting walls; a wall that
            // cannot be reached yet belongs to a later stage
            HashSet<int> frontierEdgeIds = new HashSet<int>(sourceEdgeIds);
            while (waitingIds.Count > 0) {
                // Each pass collects the edges that form the next front and the walls placed
                // during this pass. The front itself does not change within a pass, so every wall
                // in the pass is tested against the same front.
                HashSet<int> advancedEdgeIds = new HashSet<int>();
                List<int> advancedIds = new List<int>();
                foreach (int surfaceId in waitingIds) {
                    HashSet<int> wallEdgeIds = sideEdges[surfaceId];
                    // Side edges on the current front become the wall's source edges, and all its
                    // other side edges become target edges and join the next front. Example: front
                    // {1,2} and side edges {2,5} give source [2] and target [5], so 5 is on the
                    // next front. A wall that touches no front edge stays waiting.
                    int[] source = wallEdgeIds.Where(frontierEdgeIds.Contains).ToArray();
                    if (source.Length == 0) continue;
                    int[] target = wallEdgeIds.Where(
                        (int id) => !frontierEdgeIds.Contains(id)).ToArray();
                    walls.Add(new SweepWall(surfaceId, source, target,
                                            directionEdges[surfaceId]));
                    advancedEdgeIds.UnionWith(target);
                    advancedIds.Add(surfaceId);
                }
                // A pass that places no wall would repeat forever. The remaining walls therefore
                // fall back to the source surface edges and the loop stops. The loop also stops
                // when every waiting wall has been placed.
                if (advancedIds.Count == 0) {
                    // no ring front advances through the waiting walls any more:
                    // take their source edges from the source surfaces
                    foreach (int surfaceId in waitingIds) {
                        HashSet<int> wallEdgeIds = sideEdges[surfaceId];
                        walls.Add(new SweepWall(surfaceId,
                            wallEdgeIds.Where(sourceEdgeIds.Contains).ToArray(),
                            wallEdgeIds.Where(
                                (int id) => !sourceEdgeIds.Contains(id)).ToArray(),
                            directionEdges[surfaceId]));
                    }
                    break;
                }
                // Placed walls are removed only after the foreach, because removing items from
                // waitingIds while it is being enumerated would throw.
                foreach (int surfaceId in advancedIds) waitingIds.Remove(surfaceId);
                // The next front is only this pass's target edges, not the union with earlier
                // fronts. An edge from an earlier front therefore never becomes a source edge of a
                // later wall.
                frontierEdgeIds = advancedEdgeIds;
            }
            // The result lists walls without direction edges first, in input order, then the ring
            // front walls pass by pass, then any fallback walls.
            return walls;
        }

        /// <summary>
        /// The end vertices of the chains of direction edges of a wall, or null if the wall
        /// does not have exactly 4 of them.
        /// </summary>
        public static int[] GetCorners(SweepWall wall) {
            // One edge has only two ends, so fewer than two direction edges can never give four
            // corners.
            if (wall.DirectionEdgeIds.Length < 2) return null;
            Dictionary<int, int> vertexIdCount = new Dictionary<int, int>();
            int[] adjacentVertexIds;
            foreach (int edgeId in wall.DirectionEdgeIds) {
                // Every direction edge needs two distinct end vertices. A closed edge, or one with
                // any other vertex count, makes the result null.
                Gmsh.Model.GetAdjacencies(1, edgeId, out _, out adjacentVertexIds);
                if (adjacentVertexIds.Distinct().Count() != 2) return null;
                foreach (int vertexId in adjacentVertexIds) {
                    if (vertexIdCount.ContainsKey(vertexId))
                        vertexIdCount[vertexId]++;
                    else
                        vertexIdCount[vertexId] = 1;
                }
            }
            // An inner chain vertex is counted once for each of its two edges, so its count is
            // even, while a chain end is counted once and its count is odd. Example: chains a-b-c
            // and d-e give counts a1 b2 c1 d1 e1, so the corners are a, c, d and e.
            int[] corners = vertexIdCount.Where((KeyValuePair<int, int> entry)
                                                => entry.Value % 2 == 1)
                                         .Select((KeyValuePair<int, int> entry)
                                                 => entry.Key).ToArray();
            // A single chain gives 2 odd vertices and three chains give 6, and both cases return
            // null.
            return corners.Length == 4 ? corners : null;
        }

        /// <summary>
        /// Orders the source and target edges of a wall with equally many source and target
        /// edges so that the edges at corresponding positions are connected by direction edges.
        /// </summary>
        public static bool OrderWallSides(SweepWall wall, out int[] sourceEdgeIds,
                                          out int[] targetEdgeIds) {
            sourceEdgeIds = null; targetEdgeIds = null;
            // Unequal counts cannot be matched position by position, so the method returns false
            // and both outputs stay null.
            if (wall.SourceEdgeIds.Length != wall.TargetEdgeIds.Length) return false;
            return OrderWallSideChains(wall, out sourceEdgeIds, out targetEdgeIds);
        }

        /// <summary>
        /// Orders the edges of the source and target sides of a wall into vertex connected
        /// chains (edges are ordered along the chain), and reverses the target chain if its
        /// last end, not its first, is connected to the start of the source chain through the
        /// direction edges of the wall.
        /// </summary>
        public static bool OrderWallSideChains(SweepWall wall,
                out int[] sourceEdgeIds, out int[] targetEdgeIds) {
            sourceEdgeIds = null; targetEdgeIds = null;
            int[] sourceVertexIds, targetVertexIds;
            // One cache serves both sides and the direction edges, so the vertices of each edge
            // are queried from Gmsh only once.
            Dictionary<int, int[]> edgeIdVertexIds = new Dictionary<int, int[]>();
            // Each side must form a single open chain. On false the target output is null, while
            // the source output may already hold the ordered source chain if only the target side
            // failed.
            if (!OrderSideEdges(wall.SourceEdgeIds, edgeIdVertexIds,
                                out sourceEdgeIds, out sourceVertexIds) ||
                !OrderSideEdges(wall.TargetEdgeIds, edgeIdVertexIds,
                                out targetEdgeIds, out targetVertexIds))
                return false;
            int[] edgeVertexIds;
            bool changed = true;
            // A flood fill starts at the first end vertex of the source chain and adds vertices
            // along direction edges. The sweep repeats until nothing changes, because the edges
            // can come in any order and one pass may not reach vertices further along the path.
            HashSet<int> sourceLayerVertexIds = new HashSet<int>() { sourceVertexIds[0] };
            while (changed) {
                changed = false;
                foreach (int edgeId in wall.DirectionEdgeIds) {
                    edgeVertexIds = GetEdgeVertexIds(edgeId, edgeIdVertexIds);
                    // Direction edges without two distinct vertices are skipped and do not connect
                    // anything.
                    if (edgeVertexIds == null) continue;
                    if (sourceLayerVertexIds.Contains(edgeVertexIds[0]) &&
                        sourceLayerVertexIds.Add(edgeVertexIds[1]))
                        changed = true;
                    if (sourceLayerVertexIds.Contains(edgeVertexIds[1]) &&
                        sourceLayerVertexIds.Add(edgeVertexIds[0]))
                        changed = true;
                }
            }
            // If the flood reaches the target chain's start, the chain already runs the same way
            // as the source chain. If it reaches only the target's end, the chain is reversed. If
            // it reaches neither end, the method returns false. Example: source ends s0 and s1
            // with direction edge s0-t1 give the layer {s0,t1}, and the target chain is reversed
            // so it starts at t1.
            if (sourceLayerVertexIds.Contains(targetVertexIds[0])) return true;
            if (!sourceLayerVertexIds.Contains(targetVertexIds[1])) return false;
            targetEdgeIds = targetEdgeIds.Reverse().ToArray();
            return true;
        }

        /// <summary>
        /// On success the edges form one open chain walked from endVertexIds[0] to endVertexIds[1].
        /// On failure both outputs are null.
        /// </summary>
        private static bool OrderSideEdges(int[] edgeIds,
                Dictionary<int, int[]> edgeIdVertexIds,
                out int[] orderedEdgeIds, out int[] endVertexIds) {
            orderedEdgeIds = null; endVertexIds = null;
            int[] vertexIds;
            List<int> chainEdgeIds;
            // a chain of edges is open, the vertices at its ends have only one edge each
            Dictionary<int, List<int>> vertexIdEdgeIds = new Dictionary<int, List<int>>();
            foreach (int edgeId in edgeIds) {
                vertexIds = GetEdgeVertexIds(edgeId, edgeIdVertexIds);
                if (vertexIds == null) return false;
                foreach (int vertexId in vertexIds) {
                    if (!vertexIdEdgeIds.TryGetValue(vertexId, out chainEdgeIds))
                        vertexIdEdgeIds.Add(vertexId, chainEdgeIds = new List<int>());
                    chainEdgeIds.Add(edgeId);
                }
            }
            // Exactly two vertices of degree one are required. A closed loop has none, a branch
            // has three, and two separate chains have four.
            int[] endVertexIds1 = vertexIdEdgeIds.Where(
                    (KeyValuePair<int, List<int>> entry) => entry.Value.Count == 1)
                .Select((KeyValuePair<int, List<int>> entry) => entry.Key).ToArray();
            if (endVertexIds1.Length != 2) return false;
            int vertexId2 = endVertexIds1[0];
            List<int> sideEdgeIds = new List<int>();
            HashSet<int> usedEdgeIds = new HashSet<int>();
            // The walk takes the first unused edge at the current vertex and steps to that edge's
            // other vertex, until every edge has been placed.
            while (sideEdgeIds.Count < edgeIds.Length) {
                int edgeId2 = -1;
                foreach (int edgeId in vertexIdEdgeIds[vertexId2]) {
                    if (!usedEdgeIds.Contains(edgeId)) {
                        edgeId2 = edgeId;
                        break;
                    }
                }
                // Running out of unused edges before all edges are placed means the edges are not
                // one chain. One example is an open chain plus a separate loop, which still has
                // only two degree-one vertices.
                if (edgeId2 < 0) return false;
                usedEdgeIds.Add(edgeId2);
                sideEdgeIds.Add(edgeId2);
                // The cache holds a non-null entry here, because every edge passed the check in
                // the loop above.
                vertexIds = edgeIdVertexIds[edgeId2];
                vertexId2 = (vertexIds[0] == vertexId2 ? vertexIds[1] : vertexIds[0]);
            }
            // The walk has to finish at the second end vertex, or the chain is rejected.
            if (vertexId2 != endVertexIds1[1]) return false;
            orderedEdgeIds = sideEdgeIds.ToArray();
            endVertexIds = endVertexIds1;
            return true;
        }

        private static int[] GetEdgeVertexIds(int edgeId,
                                              Dictionary<int, int[]> edgeIdVertexIds) {
            int[] vertexIds;
            // Results are cached, including null, so a failed edge is not queried again.
            if (edgeIdVertexIds.TryGetValue(edgeId, out vertexIds)) return vertexIds;
            Gmsh.Model.GetAdjacencies(1, edgeId, out _, out vertexIds);
            vertexIds = vertexIds.Distinct().ToArray();
            // An edge without exactly two distinct vertices, such as a closed curve, is stored as
            // null.
            if (vertexIds.Length != 2) vertexIds = null;
            edgeIdVertexIds.Add(edgeId, vertexIds);
            return vertexIds;
        }

        /// <summary>
        /// Follows chains of wall edges that start at the vertices of the source edges; at each
        /// vertex a chain continues with the unexplored edge that bends least. The allowed edge
        /// ids restrict the chains, e.g. to the edges parallel to a sweep direction.
        /// </summary>
        public static List<SweepChain> FollowChains(IEnumerable<int> sourceEdgeIds,
                    IEnumerable<int> wallEdgeIds, HashSet<int> allowedEdgeIds) {
            // Source edges are removed from the candidates so that chains run away from the source
            // side. A null allowed set means there is no extra restriction.
            HashSet<int> sourceIds = new HashSet<int>(sourceEdgeIds);
            HashSet<int> edgeIds = new HashSet<int>(wallEdgeIds);
            edgeIds.ExceptWith(sourceIds);
            if (allowedEdgeIds != null) edgeIds.IntersectWith(allowedEdgeIds);
            int[] vertexIds;
            List<int> chainEdgeIds;
            Dictionary<int, int[]> edgeIdVertexIds = new Dictionary<int, int[]>();
            Dictionary<int, List<int>> vertexIdEdgeIds = new Dictionary<int, List<int>>();
            // Edges are indexed in ascending id order. This makes each vertex's edge list, and
            // therefore the choice between equally bending edges, deterministic.
            foreach (int edgeId in edgeIds.OrderBy((int id) => id)) {
                Gmsh.Model.GetAdjacencies(1, edgeId, out _, out vertexIds);
                // A closed edge keeps a single vertex here and ends its chain at the length check
                // below.
                vertexIds = vertexIds.Distinct().ToArray();
                edgeIdVertexIds.Add(edgeId, vertexIds);
                foreach (int vertexId in vertexIds) {
                    if (!vertexIdEdgeIds.TryGetValue(vertexId, out chainEdgeIds))
                        vertexIdEdgeIds.Add(vertexId, chainEdgeIds = new List<int>());
                    chainEdgeIds.Add(edgeId);
                }
            }
            List<int> sourceVertexIds = new List<int>();
            foreach (int edgeId in sourceIds) {
                Gmsh.Model.GetAdjacencies(1, edgeId, out _, out vertexIds);
                sourceVertexIds.AddRange(vertexIds);
            }
            HashSet<int> exploredEdgeIds = new HashSet<int>();
            List<SweepChain> chains = new List<SweepChain>();
            // Start vertices are taken in ascending id order. A vertex that touches no candidate
            // edge starts no chain.
            foreach (int sourceVertexId in sourceVertexIds.Distinct()
                    .OrderBy((int id) => id)) {
                if (!vertexIdEdgeIds.TryGetValue(sourceVertexId, out chainEdgeIds)) continue;
                // Each unexplored candidate edge at a start vertex begins a new chain.
                // exploredEdgeIds is shared by all chains, so an edge belongs to at most one
                // chain.
                foreach (int edgeId in chainEdgeIds.ToArray()) {
                    if (exploredEdgeIds.Contains(edgeId)) continue;
                    // follow a new chain starting with edgeId
                    int currentEdgeId = edgeId;
                    int currentVertexId = sourceVertexId;
                    List<int> chainEdgeIds1 = new List<int>();
                    // The vertex list starts with the start vertex and gains one vertex per edge,
                    // so it always has one more entry than the edge list.
                    List<int> chainVertexIds = new List<int>(new int[] { sourceVertexId });
                    while (true) {
                        exploredEdgeIds.Add(currentEdgeId);
                        chainEdgeIds1.Add(currentEdgeId);
                        // an edge without two distinct vertices ends the chain
                        if (edgeIdVertexIds[currentEdgeId].Length != 2) {
                            chainVertexIds.Add(currentVertexId);
                            break;
                        }
                        int nextVertexId = (edgeIdVertexIds[currentEdgeId][0] == currentVertexId
                            ? edgeIdVertexIds[currentEdgeId][1] : edgeIdVertexIds[currentEdgeId][0]);
                        chainVertexIds.Add(nextVertexId);
                        // The current edge's tangent at its far vertex points back into that edge,
                        // while a candidate's tangent at the same vertex points forward into the
                        // candidate. The negated normalized dot product is therefore 1 for a
                        // straight continuation and -1 for a full turn back.
                        double[] currentTangent = GetEdgeTangent(currentEdgeId, nextVertexId);
                        int nextEdgeId = -1;
                        // the edge with the smallest bend to the current tangent
                        double bestCosine = Math.Cos(Globals.SweepSwallowedWallAngle
                                                     * Math.PI / 180);
                        foreach (int nextEdgeId1 in vertexIdEdgeIds[nextVertexId]) {
                            if (exploredEdgeIds.Contains(nextEdgeId1)) continue;
                            double[] nextTangent = GetEdgeTangent(nextEdgeId1, nextVertexId);
                            double cosine = - (currentTangent[0] * nextTangent[0] +
                                               currentTangent[1] * nextTangent[1] +
                                               currentTangent[2] * nextTangent[2])
                                            / (GetLength(currentTangent) *
                                               GetLength(nextTangent));
                            // The strict comparison means that on equal bends the earlier edge,
                            // with the lower id, is kept.
                            if (cosine > bestCosine) {
                                bestCosine = cosine;
                                nextEdgeId = nextEdgeId1;
                            }
                        }
                        // If no edge passes the threshold the chain ends, and nextVertexId has
                        // already been added as its last vertex.
                        if (nextEdgeId < 0) break;
                        currentEdgeId = nextEdgeId;
                        currentVertexId = nextVertexId;
                    }
                    chains.Add(new SweepChain(chainEdgeIds1.ToArray(),
                                              chainVertexIds.ToArray()));
                }
            }
            return chains;
        }

        /// <summary>
        /// The tangent of an edge at one of its vertices, oriented along the edge.
        /// </summary>
        internal static double[] GetEdgeTangent(int edgeId, int vertexId) {
            double[] paramMin, paramMax;
            // Only the first component of the parameter bounds is used, as fits a curve.
            Gmsh.Model.GetParametrizationBounds(1, edgeId, out paramMin, out paramMax);
            double[] vertexCoor;
            Gmsh.Model.GetValue(0, vertexId, new double[3], out vertexCoor);
            double[] paramMinCoor, paramMaxCoor;
            bool minVertex;
            {
                double[] coor1, coor2;
                Gmsh.Model.GetValue(1, edgeId, new double[] { paramMin[0] }, out coor1);
                Gmsh.Model.GetValue(1, edgeId, new double[] { paramMax[0] }, out coor2);
                paramMinCoor = coor1;
                paramMaxCoor = coor2;
                // The edge end closer to the given vertex decides which parameter end the tangent
                // starts from. When both ends are equally close, as on a closed curve, the minimum
                // end is used.
                minVertex = GetDistance(coor1, vertexCoor) <= GetDistance(coor2, vertexCoor);
            }
            // The step is 0.1% of the parameter range, taken inward from the chosen end. The chord
            // from the end point to that point approximates the tangent direction into the edge.
            // The chord is not normalized, and callers divide by GetLength.
            double length = 0.001 * (paramMax[0] - paramMin[0]);
            double[] tangentCoor;
            Gmsh.Model.GetValue(1, edgeId, new double[] {
                minVertex ? paramMin[0] + length : paramMax[0] - length }, out tangentCoor);
            // The chord starts at the evaluated curve end point rather than at the vertex
            // coordinates.
            double[] nodeCoor = (minVertex ? paramMinCoor : paramMaxCoor);
            return new double[] { tangentCoor[0] - nodeCoor[0],
                                  tangentCoor[1] - nodeCoor[1],
                                  tangentCoor[2] - nodeCoor[2] };
        }

        /// <summary>
        /// Adding 1e-300 keeps the divisor above zero, so a zero tangent gives a cosine of 0
        /// instead of a division by zero.
        /// </summary>
        private static double GetLength(double[] vector)
            => Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1]
                         + vector[2] * vector[2]) + 1e-300;

        private static double GetDistance(double[] coor1, double[] coor2)
                    => Math.Sqrt(Math.Pow(coor1[0] - coor2[0], 2) +
                                 Math.Pow(coor1[1] - coor2[1], 2) +
                                 Math.Pow(coor1[2] - coor2[2], 2));

        /// <summary>
        /// The corresponding vertex pairs on the sides of a wall: vertices at the same relative
        /// position along the two direction sides, and along the source and target sides if
        /// all their edges belong to chains.
        /// </summary>
        private static List<int[]> GetWallSideVertexPairs(SweepWall wall,
                                                          Func<int, bool> isChainEdge) {
            // Pairs the vertices at matching relative positions on the two direction sides. It
            // also pairs the source and target sides when all their edges lie on chains, and it
            // returns an empty list unless the wall has exactly two direction sides.
            List<int[]> pairs = new List<int[]>();
            int[] vertexIds;
            // The vertices of the source edges are the start points for walking the direction
            // sides.
            HashSet<int> sourceVertexIds = new HashSet<int>();
            foreach (int edgeId in wall.SourceEdgeIds) {
                Gmsh.Model.GetAdjacencies(1, edgeId, out _, out vertexIds);
                sourceVertexIds.UnionWith(vertexIds);
            }
            List<List<Tuple<int, double>>> sides = new List<List<Tuple<int, double>>>();
            HashSet<int> usedEdgeIds = new HashSet<int>();
            // A walk starts at each direction edge end that lies on the source side. The shared
            // usedEdgeIds keeps a later walk from reusing edges, so the second start yields the
            // other direction side. A start whose edges are already used gives a walk without
            // length, which is null and is skipped.
            foreach (int edgeId in wall.DirectionEdgeIds) {
                Gmsh.Model.GetAdjacencies(1, edgeId, out _, out vertexIds);
                foreach (int vertexId in vertexIds.Where(sourceVertexIds.Contains)) {
                    List<Tuple<int, double>> sideVertices
                        = GetOrderedSideVertices(wall.DirectionEdgeIds, vertexId, usedEdgeIds);
                    if (sideVertices == null) continue;
                    sides.Add(sideVertices);
                }
            }
            if (sides.Count != 2) return pairs;

            AddSideVertexPairs(sides[0], sides[1], pairs);

            // the source side starts and the target side ends at the ends of the first
            // direction side
            var innerSides = sides.Select((List<Tuple<int, double>> side)
                                          => side.Take(side.Count - 1).ToList()).ToList();
            // isChainEdge tests whether an edge belongs to some chain, as passed in by
            // GetLevelSegmentPairs.
            if (wall.SourceEdgeIds.Concat(wall.TargetEdgeIds).All(isChainEdge)) {
                // Both walks start at the same direction side, one at its source end and one at
                // its target end, so corresponding positions line up across the wall. Each walk
                // gets a fresh used set.
                var sourceSide = GetOrderedSideVertices(wall.SourceEdgeIds,
                    innerSides[0][0].Item1, new HashSet<int>());
                var targetSide = GetOrderedSideVertices(wall.TargetEdgeIds,
                    innerSides[0].Last().Item1, new HashSet<int>());
                if (sourceSide != null && targetSide != null)
                    AddSideVertexPairs(sourceSide, targetSide, pairs);
            }
            return pairs;
        }

        /// <summary>
        /// The vertices of a chain of edges that starts at startVertexId, each with its
        /// relative position along the chain, followed by an entry with the chain length.
        /// </summary>
        private static List<Tuple<int, double>> GetOrderedSideVertices(int[] edgeIds,
                int startVertexId, HashSet<int> usedEdgeIds) {
            // Builds the walk along edgeIds from startVertexId. The result is null if any edge
            // lacks exactly two adjacent vertices or if the walk covers no length.
            Dictionary<int, int[]> edgeIdVertexIds = new Dictionary<int, int[]>();
            int[] vertexIds1;
            foreach (int edgeId1 in edgeIds) {
                Gmsh.Model.GetAdjacencies(1, edgeId1, out _, out vertexIds1);
                if (vertexIds1.Length != 2) return null;
                edgeIdVertexIds.Add(edgeId1, vertexIds1);
            }
            double position = 0;
            int vertexId = startVertexId;
            List<Tuple<int, double>> vertices
                = new List<Tuple<int, double>>() { new Tuple<int, double>(vertexId, 0) };
            while (true) {
                // The walk takes the first unused edge that touches the current vertex.
                // FirstOrDefault yields 0 when there is none, which ends the walk, and edges not
                // reachable this way are left out.
                int edgeId = edgeIdVertexIds.Keys.FirstOrDefault(
                    (int id) => !usedEdgeIds.Contains(id) &&
                        edgeIdVertexIds[id].Contains(vertexId));
                if (edgeId == 0) break;
                usedEdgeIds.Add(edgeId);
                double edgeLength;
                // OCC mass of a curve is its length, so each position is the cumulative length
                // from the start.
                Gmsh.Model.OCC.GetMass(1, edgeId, out edgeLength);
                position += edgeLength;
                vertexId = (edgeIdVertexIds[edgeId][0] == vertexId
                    ? edgeIdVertexIds[edgeId][1] : edgeIdVertexIds[edgeId][0]);
                vertices.Add(new Tuple<int, double>(vertexId, position));
            }
            if (vertices.Count < 2 || position <= 0) return null;
            // Positions are divided by the total length so that they run from 0 to 1. Example:
            // edges of length 2 and 3 give v0 0, v1 0.4, v2 1, followed by (-1, 5).
            List<Tuple<int, double>> result = vertices.Select(
                (Tuple<int, double> entry) => new Tuple<int, double>(
                    entry.Item1, entry.Item2 / position)).ToList();
            result.Add(new Tuple<int, double>(-1, position));
            return result;
        }

        /// <summary>
        /// The pairs of edge segments of the chains that must carry the same mesh node count:
        /// the chain vertices are united into columns through chain families and level vertex
        /// groups, and two different segments between the same two columns form a pair.
        /// </summary>
        public static List<int[][]> GetLevelSegmentPairs(List<SweepChain> chains,
                List<SweepWall> walls, List<int[]> crossSectionVertexIds,
                List<int> crossSectionBlockIndices, List<int> chainBlockIndices) {
            List<int> groupBlockIndices;
            List<int[][]> segmentPairs = new List<int[][]>();
            // Without chains there is nothing to pair, so the result is an empty list.
            if (chains.Count == 0) return segmentPairs;
            Dictionary<int, List<int>> edgeIdChainIndices;
            // Families merge chains that share an edge or pass through direction edges of the same
            // wall. edgeIdChainIndices also serves below as the test for whether an edge lies on a
            // chain.
            int[] familyParent = GetChainFamilyParents(
                chains, walls, out edgeIdChainIndices);
            // split the cross sections of each block into groups of cross sections
            // that share vertices
            var levelVertexIds = new List<int[]>();
            var levelGroupBlockIndices = new List<int>();
            // Cross sections are grouped by block. Within a block every pair of sections that
            // shares a vertex is united, and each resulting group becomes one level vertex set
            // tagged with that block.
            foreach (var entry in Enumerable.Range(0, crossSectionVertexIds.Count)
                                            .GroupBy((int g) => crossSectionBlockIndices[g])) {
                int[] sections = entry.ToArray();
                int[] sectionParent = Enumerable.Range(0, sections.Length).ToArray();
                for (int i = 0; i < sections.Length; i++)
                    for (int j = i + 1; j < sections.Length; j++)
                        if (crossSectionVertexIds[sections[i]].Intersect(
                                crossSectionVertexIds[sections[j]]).Any())
                            Unite(sectionParent, new List<int>() { i, j });
                foreach (var group in Enumerable.Range(0, sections.Length)
                                                .GroupBy((int i) => Find(sectionParent, i))) {
                    levelVertexIds.Add(group.SelectMany(
                                        (int i) => crossSectionVertexIds[sections[i]])
                                       .Distinct().ToArray());
                    levelGroupBlockIndices.Add(entry.Key);
                }
            }
            // The wall side runs and side vertex pairs are added to these level sets with block
            // index -1.
            List<int[]> chainVertexGroups
                = GetLevelVertexGroups(walls, levelVertexIds, levelGroupBlockIndices,
                    (int id) => edgeIdChainIndices.ContainsKey(id),
                    out groupBlockIndices);
            // number the vertex positions along the chains
            Func<int, int> getBlock = (int c) => chainBlockIndices != null
                && c < chainBlockIndices.Count ? chainBlockIndices[c] : -1;
            // Each occurrence of a vertex in a chain gets its own position, numbered consecutively
            // in chain order, so firstPosition[c] + j is vertex j of chain c. Example: chains with
            // 3 and 2 vertices give positions 0-2 for chain 0 and 3-4 for chain 1, with
            // firstPosition [0,3].
            List<int> chainOfPosition = new List<int>();
            int[] firstPosition = new int[chains.Count];
            Dictionary<int, List<int>> vertexIdPositions = new Dictionary<int, List<int>>();
            for (int d = 0; d < chains.Count; d++) {
                firstPosition[d] = chainOfPosition.Count;
                foreach (int vertexId in chains[d].VertexIds) {
                    List<int> positions;
                    if (!vertexIdPositions.TryGetValue(vertexId, out positions))
                        vertexIdPositions.Add(vertexId, positions = new List<int>());
                    positions.Add(chainOfPosition.Count);
                    chainOfPosition.Add(d);
                }
            }
            int[] columnParent = Enumerable.Range(0, chainOfPosition.Count).ToArray();
            Func<int, int> getFamily = (int position) => Find(familyParent,
                                                              chainOfPosition[position]);
            // the positions of the same vertex within one chain family form one column
            foreach (List<int> positions in vertexIdPositions.Values)
                foreach (var part in positions.GroupBy(getFamily))
                    Unite(columnParent, part.ToList());
            // the positions of each level vertex group are united per family, or all
            // together if the group belongs to a block; a family part that holds a
            // chain more than once is skipped
            for (int vertexGroup = 0; vertexGroup < chainVertexGroups.Count; vertexGroup++) {
                List<int> positions = new List<int>();
                foreach (int vertexId in chainVertexGroups[vertexGroup]) {
                    List<int> positions1;
                    if (!vertexIdPositions.TryGetValue(vertexId, out positions1))
                        continue;
                    // A group without a block takes every position. A block group takes positions
                    // of chains without a block or of chains in its own block.
                    positions.AddRange(positions1.Where(
                        (int position) => groupBlockIndices[vertexGroup] < 0
                            || getBlock(chainOfPosition[position])
                            < 0
                            || getBlock(chainOfPosition[position])
                            == groupBlockIndices[vertexGroup]));
                }
                // Positions are split per family. A part that holds two positions of the same
                // chain is dropped, because uniting them would put both ends of a span of that
                // chain into one column.
                List<List<int>> parts
                    = positions.Distinct().GroupBy(getFamily).Select(
                        (IGrouping<int, int> part) => part.ToList()).Where(
                        (List<int> part) => part.Select(
                        (int position) => chainOfPosition[position]).Distinct().Count()
                        == part.Count).ToList();
                // A block group merges all its family parts into one column, while a group without
                // a block merges only within each family.
                if (groupBlockIndices[vertexGroup] >= 0)
                    Unite(columnParent, parts.SelectMany((List<int> part) => part).ToList());
                else
                    foreach (var part in parts) Unite(columnParent, part);
            }
            // Segments are keyed by the unordered pair of their end columns. The key is min * P +
            // max, where P is the number of positions, and it is unique because every root is
            // below P; long keeps the product from overflowing. Example: P = 10 with roots 3 and 7
            // gives key 37.
            Dictionary<long, int[]> segments = new Dictionary<long, int[]>();
            for (int c = 0; c < chains.Count; c++) {
                int[] edgeIds = chains[c].EdgeIds;
                // Every contiguous run of a chain is tried: the run from vertex j to vertex i
                // covers edges j to i-1. A run whose two ends fall into the same column is
                // skipped.
                for (int j = 0; j < edgeIds.Length; j++)
                    for (int i = j + 1; i <= edgeIds.Length; i++) {
                        long root1 = Find(columnParent, firstPosition[c] + j);
                        long root2 = Find(columnParent, firstPosition[c] + i);
                        if (root1 == root2) continue;
                        long key = Math.Min(root1, root2) * chainOfPosition.Count
                                   + Math.Max(root1, root2);
                        int[] edgeIds1
                            = edgeIds.Skip(j).Take(i - j).ToArray();
                        int[] edgeIds2;
                        // The first segment between two columns is kept as the reference. A later
                        // segment with a different edge set, compared after sorting, is paired
                        // with it as [reference, new], while an identical set adds nothing.
                        if (!segments.TryGetValue(key, out edgeIds2))
                            segments.Add(key, edgeIds1);
                        else if (!edgeIds2.OrderBy((int id) => id).SequenceEqual(
                                    edgeIds1.OrderBy((int id) => id)))
                            segmentPairs.Add(new int[][] { edgeIds2, edgeIds1 });
                    }
            }
            return segmentPairs;
        }

        /// <summary>
        /// Unites chains that share an edge, and all chains that contain direction edges of
        /// the same wall, into families.
        /// </summary>
        private static int[] GetChainFamilyParents(List<SweepChain> chains,
                List<SweepWall> walls, out Dictionary<int, List<int>> edgeIdChainIndices) {
            // Chain i starts as its own root. The second output maps each chain edge to the
            // indices of all chains that contain it.
            int[] parent = Enumerable.Range(0, chains.Count).ToArray();
            edgeIdChainIndices = new Dictionary<int, List<int>>();
            for (int i = 0; i < chains.Count; i++)
                foreach (int edgeId in chains[i].EdgeIds) {
                    List<int> chainIndices;
                    if (!edgeIdChainIndices.TryGetValue(edgeId, out chainIndices)) {
                        chainIndices = new List<int>();
                        edgeIdChainIndices.Add(edgeId, chainIndices);
                    }
                    chainIndices.Add(i);
                }
            // All chains that share an edge are united into one family.
            foreach (var chainIndices in edgeIdChainIndices.Values) Unite(parent, chainIndices);
            // For each wall, every chain through any of its direction edges is united. A wall with
            // no direction edge on a chain gives an empty list, and Unite then does nothing.
            foreach (SweepWall wall in walls) {
                List<int> chainIndices = new List<int>();
                foreach (int edgeId in wall.DirectionEdgeIds) {
                    List<int> chainIndices1;
                    if (edgeIdChainIndices.TryGetValue(edgeId, out chainIndices1))
                        chainIndices.AddRange(chainIndices1);
                }
                Unite(parent, chainIndices);
            }
            return parent;
        }

        /// <summary>
        /// The vertex groups that lie on one level: the cross section groups, the connected
        /// runs of vertices on the source and target sides of each wall, and the corresponding
        /// vertex pairs on the sides of each wall.
        /// </summary>
        private static List<int[]> GetLevelVertexGroups(List<SweepWall> walls,
                List<int[]> crossSectionVertexIds, List<int> crossSectionBlockIndices,
                Func<int, bool> isChainEdge, out List<int> levelGroupBlockIndices) {
            int[] vertexIds;
            // The inputs are copied so that appending wall groups leaves the caller's lists
            // unchanged. The output block list stays aligned index by index with the groups.
            List<int[]> chainVertexGroups = new List<int[]>(crossSectionVertexIds);
            levelGroupBlockIndices = new List<int>(crossSectionBlockIndices);
            foreach (SweepWall wall in walls) {
                // For the source side and then the target side of each wall, the side's vertices
                // get local indices and the two vertices of each edge are united. Each connected
                // run of at least two vertices becomes a group with block -1.
                foreach (int[] wallEdgeIds in new int[][] {
                            wall.SourceEdgeIds, wall.TargetEdgeIds }) {
                    int[] runParent = null;
                    Dictionary<int, int> vertexIdIndex = new Dictionary<int, int>();
                    List<int[]> edgeIdVertexIds = new List<int[]>();
                    foreach (int edgeId in wallEdgeIds) {
                        Gmsh.Model.GetAdjacencies(1, edgeId, out _, out vertexIds);
                        edgeIdVertexIds.Add(vertexIds);
                        foreach (int vertexId in vertexIds)
                            if (!vertexIdIndex.ContainsKey(vertexId))
                                vertexIdIndex.Add(vertexId, vertexIdIndex.Count);
                    }
                    // unite the vertices of connected side edges into runs
                    runParent = Enumerable.Range(0, vertexIdIndex.Count).ToArray();
                    foreach (int[] wallEdgeVertexIds in edgeIdVertexIds)
                        Unite(runParent,
                              wallEdgeVertexIds.Select((int id) => vertexIdIndex[id]).ToList());
                    foreach (var run in vertexIdIndex.GroupBy(
                            (KeyValuePair<int, int> entry) => Find(runParent, entry.Value))) {
                        // a single vertex forms no group
                        if (run.Count() < 2) continue;
                        chainVertexGroups.Add(run.Select(
                            (KeyValuePair<int, int> entry) => entry.Key).ToArray());
                        levelGroupBlockIndices.Add(-1);
                    }
                }
                // The corresponding vertex pairs across the wall's sides are added as two-vertex
                // groups with block -1.
                foreach (int[] vertexIds1 in GetWallSideVertexPairs(wall, isChainEdge)) {
                    chainVertexGroups.Add(vertexIds1);
                    levelGroupBlockIndices.Add(-1);
                }
            }
            return chainVertexGroups;
        }

        private static void AddSideVertexPairs(List<Tuple<int, double>> side1,
                                               List<Tuple<int, double>> side2,
                                               List<int[]> pairs) {
            // The last entry of each side holds its absolute length, not a vertex.
            double sideLength1 = side1.Last().Item2;
            double sideLength2 = side2.Last().Item2;
            // only sides of about the same length are paired
            if (Math.Abs(sideLength1 - sideLength2) > 0.01
                * Math.Max(sideLength1, sideLength2)) return;
            // The bounds skip the start vertex at position 0 as well as the final vertex and the
            // length entry, so only inner vertices are paired. Their relative positions must agree
            // within 0.001. Example: v1 at 0.5 and w1 at 0.5005 form the pair {v1,w1}.
            for (int i = 1; i < side1.Count - 2; i++)
                for (int j = 1; j < side2.Count - 2; j++)
                    if (Math.Abs(side1[i].Item2 - side2[j].Item2) <= 0.001)
                        pairs.Add(new int[] { side1[i].Item1, side2[j].Item1 });
        }

        /// <summary>
        /// Follows parent links to the root without path compression, so lookup cost grows with the
        /// depth that the union order builds.
        /// </summary>
        private static int Find(int[] parent, int i) {
            while (parent[i] != i) i = parent[i];
            return i;
        }

        /// <summary>
        /// Attaches the root of every listed index to the root of the first index. An empty list or
        /// a list with one index changes nothing.
        /// </summary>
        private static void Unite(int[] parent, List<int> indices) {
            for (int i = 1; i < indices.Count; i++) {
                int root1 = Find(parent, indices[0]);
                int root2 = Find(parent, indices[i]);
                if (root1 != root2) parent[root2] = root1;
            }
        }

        /// <summary>
        /// Distributes an element count over sides proportionally to their lengths: every
        /// side has at least one element, and the final counts sum to the requested total.
        /// </summary>
        public static int[] DistributeElements(int total, double[] lengths) {
            int n = lengths.Length;
            int[] counts = new int[n];
            if (n == 0) return counts;
            // Raising the total to the side count guarantees one element per side, even when the
            // requested total is smaller.
            if (total < n) total = n;
            for (int j = 0; j < n; j++) counts[j] = 1;
            int remaining = total - n;
            if (remaining <= 0) return counts;
            double totalLength = 0;
            // Negative lengths count as zero.
            for (int i = 0; i < n; i++) totalLength += Math.Max(0, lengths[i]);
            int assigned = 0;
            double[] fraction = new double[n];
            for (int j = 0; j < n; j++) {
                // A zero total length splits the remaining elements evenly.
                double exact = totalLength > 0
                    ? remaining * Math.Max(0, lengths[j]) / totalLength
                    : (double)remaining / n;
                int floor = (int)Math.Floor(exact);
                counts[j] += floor;
                fraction[j] = exact - floor;
                assigned += floor;
            }
            // Elements left over after flooring go one each to the sides with the largest
            // fractional parts. Example: total 10 and lengths [1,2,3] start at [1,1,1] with 7
            // remaining. The exact shares 1.17, 2.33 and 3.5 floor to [2,3,4], and the last
            // element goes to fraction 0.5, giving [2,3,5].
            int[] order = Enumerable.Range(0, n).OrderByDescending(
                                     (int i) => fraction[i]).ToArray();
            for (int k = 0; k < remaining - assigned; k++)
                counts[order[k % n]]++;
            return counts;
        }

        /// <summary>
        /// Returns one length per edge in input order, using the OCC mass of each curve.
        /// </summary>
        public static double[] GetEdgeLengths(int[] edgeIds) {
            double length;
            double[] edgeLengths = new double[edgeIds.Length];
            for (int i = 0; i < edgeIds.Length; i++) {
                Gmsh.Model.OCC.GetMass(1, edgeIds[i], out length);
                edgeLengths[i] = length;
            }
            return edgeLengths;
        }

        /// <summary>
        /// Number of elements of an edge as it is already meshed, at least 1.
        /// </summary>
        public static int GetElementCount(int edgeId) {
            nint[] nodeIds;
            double[] _;
            // A line meshed with k nodes in a row has k-1 elements. An edge with fewer than two
            // nodes, such as an unmeshed one, still reports 1.
            Gmsh.Model.Mesh.GetNodes(out nodeIds, out _, 1, edgeId, true, false);
            return Math.Max(1, nodeIds.Length - 1);
        }
    }
}
