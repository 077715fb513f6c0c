using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using GmshCommon;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Turns the meshes of a sweep block about its revolution axis.
    /// </summary>
    public class SweepRevolvedBlock
    {
        public SweepBlock Block { get { return block; } }
        public double[] Levels { get { return levels; } }
        /// <summary>
        /// Each arc holds the edge identifier and the lower and upper angle, in radians, of its two
        /// end vertices.
        /// </summary>
        public List<Tuple<int, double, double>> Arcs { get { return arcs; } }
        public IEnumerable<int> ArcEdgeIds { get { return arcs.Select(arc => arc.Item1); } }
        /// <summary>
        /// Each chain pairs the source edge identifiers, sorted ascending, with the wall or target
        /// edge those source edges are turned onto.
        /// </summary>
        public List<Tuple<int[], int>> TargetEdgeChains { get { return edgeChains; } }

        /// <summary>
        /// Everything about the geometry is worked out here, once, so that Build only has to place
        /// nodes and elements; an inconsistent block fails here with a CaeException before any mesh
        /// is cleared.
        /// </summary>
        public SweepRevolvedBlock(SweepBlock block)
        {
            this.block = block;
            // RevolveAxis holds the axis point in entries 0 to 2, the direction in entries 3 to 5
            // and the angle in degrees in entry 6.
            center = new[] { block.RevolveAxis[0], block.RevolveAxis[1], block.RevolveAxis[2] };
            // The direction is made a unit vector because Rotate, DistanceFromAxis and the axial
            // dot products all assume unit length; a zero vector throws in Normalize.
            direction = Normalize(new[] { block.RevolveAxis[3], block.RevolveAxis[4], block.RevolveAxis[5] });
            angleRad = block.RevolveAxis[6] * System.Math.PI / 180.0;
            // The negated comparison also rejects an angle that is NaN. The upper limit is a full
            // turn in radians, so a closed 360° revolution is refused.
            if (!(angleRad > 0.0) || angleRad >= 6.283185306179586)
                throw new CaeException("The angle of " + GetDescription() + " must be larger than 0° and smaller than 360°.");
            // The angle tolerance is absolute, in radians, while the length tolerance set below
            // scales with the model.
            angleTolerance = 1e-6;

            // Counts the source surfaces each edge bounds; an edge shared by two source surfaces
            // reaches 2 and so is not a boundary edge of the source.
            var edgeUseCount = new Dictionary<int, int>();
            int[] adjacentTags;
            int[] adjacentEdgeTags;
            foreach (var surfaceId in block.SourceSurfaceIds)
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out adjacentTags, out adjacentEdgeTags);
                // Distinct makes an edge that appears twice in one surface's loop count once for
                // that surface, and Abs drops any sign on the tag.
                foreach (var edgeId in adjacentEdgeTags.Select(System.Math.Abs).Distinct())
                {
                    int count;
                    // TryGetValue leaves count at 0 for an edge seen for the first time.
                    edgeUseCount.TryGetValue(edgeId, out count);
                    edgeUseCount[edgeId] = count + 1;
                }
            }
            sourceEdgeIds = new HashSet<int>(edgeUseCount.Keys);
            var edgeVertexIds = new Dictionary<int, int[]>();
            foreach (var edgeId in sourceEdgeIds)
                edgeVertexIds.Add(edgeId, GetEdgeVertexIds(edgeId));
            // The source vertices are the end vertices of the source edges.
            sourceVertexIds = new HashSet<int>(sourceEdgeIds.SelectMany(id => edgeVertexIds[id]));
            wallEdgeIds = new HashSet<int>();
            foreach (var surfaceId in block.WallSurfaceIds)
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out adjacentTags, out adjacentEdgeTags);
                wallEdgeIds.UnionWith(adjacentEdgeTags.Select(System.Math.Abs));
            }
            targetEdgeIds = new HashSet<int>();
            foreach (var surfaceId in block.TargetSurfaceIds)
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out adjacentTags, out adjacentEdgeTags);
                targetEdgeIds.UnionWith(adjacentEdgeTags.Select(System.Math.Abs));
            }
            // Edges a wall or target shares with the source lie at angle 0 and are handled as
            // source edges, so they are removed from the wall and target sets.
            wallEdgeIds.ExceptWith(sourceEdgeIds);
            targetEdgeIds.ExceptWith(sourceEdgeIds);
            // An edge that is both a wall edge and a target edge is read from Gmsh once.
            foreach (var edgeId in wallEdgeIds.Concat(targetEdgeIds))
                if (!edgeVertexIds.ContainsKey(edgeId) )
                    edgeVertexIds.Add(edgeId, GetEdgeVertexIds(edgeId));
            wallVertexIds = new HashSet<int>(wallEdgeIds.SelectMany(id => edgeVertexIds[id]));
            targetVertexIds = new HashSet<int>(targetEdgeIds.SelectMany(id => edgeVertexIds[id]));

            // The bounding box of all vertices sets the scale of the length tolerance.
            var boundingBox = new BoundingBox();
            vertexCoor = new Dictionary<int, double[]>();
            foreach (var vertexId in sourceVertexIds.Concat(wallVertexIds).Concat(targetVertexIds).Distinct())
            {
                vertexCoor.Add(vertexId, GetVertexCoor(vertexId));
                boundingBox.IncludeCoor(vertexCoor[vertexId]);
            }
            // For example, a diagonal of 200 gives a tolerance of 2e-4; the floor of 1e-6 keeps
            // the tolerance positive, at 1e-12, when all vertices coincide.
            tolerance = 1e-6 * System.Math.Max(boundingBox.GetDiagonal(), 1e-6);
            // A boundary edge of the source bounds only one source surface and does not lie on the
            // axis; for two source faces sharing an edge, that edge has a count of 2 and is left
            // out.
            boundaryEdgeIds = new HashSet<int>(sourceEdgeIds.Where(id => edgeUseCount[id] == 1 && !IsAxisEdge(id, edgeVertexIds[id])));
            // Boundary vertices on the axis are left out, since their nodes do not move when
            // turned.
            boundaryVertexIds = new HashSet<int>(boundaryEdgeIds.SelectMany(id => edgeVertexIds[id]).Where(id => !IsOnAxis(vertexCoor[id])));

            //
            // each vertex stands at an angle about the axis
            //
            var vertexAngles = new Dictionary<int, double>();
            foreach (var entry in vertexCoor)
            {
                // Vertices on the axis get no angle; later, an edge whose vertices all lack an
                // angle is treated as unresolved.
                if (IsOnAxis(entry.Value))
                    continue;
                // Source vertices sit at angle 0 by definition; every other vertex is matched to a
                // source vertex on the same circle.
                if (sourceVertexIds.Contains(entry.Key))
                    vertexAngles.Add(entry.Key, 0.0);
                else
                    vertexAngles.Add(entry.Key, GetAngleFromSource(entry.Value));
            }

            //
            // the levels are the distinct angles of the vertices
            //
            var levelList = new List<double> { 0.0, angleRad };
            foreach (var angle in vertexAngles.Values)
                if (!levelList.Any(level => System.Math.Abs(level - angle) <= angleTolerance))
                    levelList.Add(angle);
            // Sorted ascending, so that levels[i] and levels[i + 1] bound one interval, as Build
            // and AddElements expect.
            levels = levelList.OrderBy(level => level).ToArray();

            //
            // the angular span of a wall is the span of its vertices
            //
            wallSpans = new Dictionary<int, double[]>();
            // GetWallId only tries walls whose span holds the angle of a point, which keeps it
            // from picking a wall at another part of the revolution.
            foreach (var surfaceId in block.WallSurfaceIds)
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out adjacentTags, out adjacentEdgeTags);
                var vertexIds = adjacentEdgeTags.Select(System.Math.Abs).SelectMany(id =>
                    edgeVertexIds.ContainsKey(id) ? edgeVertexIds[id] : GetEdgeVertexIds(id));
                var angles = vertexIds.Where(id => vertexAngles.ContainsKey(id)).Select(id => vertexAngles[id]).ToArray();
                // A wall with every vertex on the axis has no angle to span and is rejected.
                if (angles.Length == 0)
                    throw new CaeException("A wall of " + GetDescription() + " has no vertex off the axis.");
                wallSpans.Add(surfaceId, new[] { angles.Min(), angles.Max() });
            }

            //
            // the wall and target edges
            //
            arcs = new List<Tuple<int, double, double>>();
            var edgeAngles = new Dictionary<int, double>();
            // An edge is unresolved when none of its vertices has an angle, so it lies on the
            // axis, or when it is a degenerate closed edge whose middle falls on its single
            // vertex. Such edges are taken out of the wall and target sets so that Locate never
            // returns them.
            var unresolvedEdgeIds = (wallEdgeIds.Concat(targetEdgeIds).Where(id =>
                !edgeVertexIds[id].Any(vertexId => vertexAngles.ContainsKey(vertexId)) ||
                IsDegenerateEdge(id, edgeVertexIds[id]))).ToArray();
            wallEdgeIds.ExceptWith(unresolvedEdgeIds);
            targetEdgeIds.ExceptWith(unresolvedEdgeIds);
            foreach (var edgeId in wallEdgeIds.Concat(targetEdgeIds).Distinct())
            {
                var vertexIds = edgeVertexIds[edgeId];
                var resolvedVertexIds = vertexIds.Where(id => vertexAngles.ContainsKey(id)).ToArray();
                // An arc needs two distinct vertices, both off the axis, at the same radius and
                // height; its angles are stored lower first.
                if (resolvedVertexIds.Length == 2 && vertexIds.Length == 2 && IsArc(edgeId, vertexIds))
                {
                    var angle1 = vertexAngles[vertexIds[0]];
                    var angle2 = vertexAngles[vertexIds[1]];
                    arcs.Add(new Tuple<int, double, double>(edgeId, System.Math.Min(angle1, angle2), System.Math.Max(angle1, angle2)));
                    continue;
                }
                // Any other edge must stand at a single angle. A radial edge running from the axis
                // to a vertex at 30° has one resolved vertex and so stands at 30°.
                var angles = resolvedVertexIds.Select(id => vertexAngles[id]).ToArray();
                if (angles.Length == 0 || angles.Max() - angles.Min() > angleTolerance)
                    throw new CaeException(NameEdge(edgeId) + " of " + GetDescription() + " neither turns about the " +
                        "axis nor stands at one angle of the revolution.");
                // With the spread checked above, the first angle stands for all of them.
                edgeAngles.Add(edgeId, angles[0]);
            }

            //
            // the source edges that are turned onto each edge standing at one angle
            //
            edgeChains = new List<Tuple<int[], int>>();
            // Each edge at one angle must receive at least one turned source edge, or the mesh on
            // it could never match the turned source.
            foreach (var entry in edgeAngles)
            {
                // at the last angle every source edge off the axis may be turned onto
                // the edge, at other angles only the boundary edges of the source
                var candidateEdgeIds = System.Math.Abs(entry.Value - angleRad) <= angleTolerance
                    ? sourceEdgeIds.Where(id => !IsAxisEdge(id, edgeVertexIds[id]))
                    : boundaryEdgeIds;
                // A candidate source edge belongs to the chain when its middle point, turned by
                // the edge's angle, lies on the edge.
                var chainEdgeIds = candidateEdgeIds.Where(id => IsOnEdge(entry.Key, Turn(GetEdgeMiddle(id), entry.Value))).OrderBy(id => id).ToArray();
                if (chainEdgeIds.Length == 0)
                    throw new CaeException(NameEdge(entry.Key) + " of " + GetDescription() + " stands at an angle " +
                        "of the revolution, but no edge of the source is turned onto it.");
                edgeChains.Add(new Tuple<int[], int>(chainEdgeIds, entry.Key));
            }
        }

        /// <summary>
        /// Builds nodes and elements of the block. intervalCounts[i] gives the number of layers
        /// between levels[i] and levels[i + 1], so levels needs at least one entry more than
        /// intervalCounts.
        /// </summary>
        public void Build(double[] levels, int[] intervalCounts, HashSet<int> builtWallIds, Dictionary<Tuple<IntPtr, int>, IntPtr> wallNodeTags, Dictionary<IntPtr, IntPtr> capNodeOrigins)
        {
            // numAngles is the total number of layers; the angle array has one more entry, since
            // layer k lies between angles k and k + 1.
            var numAngles = intervalCounts.Sum();
            var angles = new double[numAngles + 1];
            var isLevel = new bool[numAngles + 1];
            var layerInterval = new int[numAngles];
            var number = 0;
            // isLevel marks the angles that fall on a level, where turned edge nodes may lie on
            // wall or target edges.
            isLevel[0] = true;
            for (var i = 0; i < intervalCounts.Length; i++)
            {
                for (var j = 0; j < intervalCounts[i]; j++)
                {
                    layerInterval[number] = i;
                    // For levels 0 and π/2 with intervalCounts [2], the angles become 0, π/4 and
                    // π/2, with isLevel true at indices 0 and 2 and layerInterval [0, 0].
                    angles[number] = levels[i] + (levels[i + 1] - levels[i]) * j / intervalCounts[i];
                    number++;
                }
                isLevel[number] = true;
            }
            // The last angle is set to the revolution angle itself, whatever the last level passed
            // in.
            angles[numAngles] = angleRad;

            //
            // the nodes and elements of the walls already built are untouched
            //
            var builtBefore = new HashSet<int>(builtWallIds);
            var wallSurfaces = new List<Tuple<int, int>>();
            foreach (var surfaceId in wallSpans.Keys)
            {
                if (!builtBefore.Contains(surfaceId))
                    wallSurfaces.Add(new Tuple<int, int>(2, surfaceId));
            }
            foreach (var surfaceId in block.TargetSurfaceIds)
                wallSurfaces.Add(new Tuple<int, int>(2, surfaceId));
            // The meshes of the walls still to be built and of all targets are cleared so that the
            // turned nodes and elements can be added fresh; walls built before keep theirs.
            Gmsh.Model.Mesh.Clear(wallSurfaces.ToArray());

            //
            // the mesh of the source
            //
            var sourceCoor = new Dictionary<IntPtr, double[]>();
            var sourceEntity = new Dictionary<IntPtr, Tuple<int, int>>();
            // Vertices are read before edges and surfaces; AddSourceNodes keeps the first entity
            // recorded for a node.
            AddSourceNodes(0, sourceVertexIds, sourceCoor, sourceEntity);
            AddSourceNodes(1, sourceEdgeIds, sourceCoor, sourceEntity);
            AddSourceNodes(2, block.SourceSurfaceIds, sourceCoor, sourceEntity);
            var edgeMiddles = new Dictionary<int, double[]>();
            foreach (var edgeId in sourceEdgeIds)
                edgeMiddles.Add(edgeId, GetEdgeMiddle(edgeId));

            //
            // the nodes of the block
            //
            IntPtr maxNodeTag;
            Gmsh.Model.Mesh.GetMaxNodeTag(out maxNodeTag);
            // New node tags follow the largest tag in the model, so they cannot collide with
            // existing nodes.
            var nextNodeTag = maxNodeTag.ToInt64() + 1;
            var newNodeTags = new List<IntPtr>();
            var newNodeCoor = new List<double>();
            var newWallNodeTags = new Dictionary<int, List<IntPtr>>();
            var newWallNodeCoor = new Dictionary<int, List<double>>();
            var targetTags = new List<IntPtr>();
            var targetCoor = new List<double>();
            // For each source node, its node tag at every angle index from 0 to numAngles; index 0
            // is the source node itself.
            var lines = new Dictionary<IntPtr, IntPtr[]>();
            // For each wall or target edge, the slots to fill with its existing inner nodes, each
            // with the line array, the angle index and the turned point; MoveEdgeNodes fills them.
            var edgeNodeRequests = new Dictionary<int, List<Tuple<IntPtr[], int, double[]>>>();
            // Locate is run once per source entity and angle index, since all nodes of that entity
            // at that angle share the result.
            var pointCache = new Dictionary<Tuple<int, int, int>, Tuple<int, int>>();
            foreach (var entry in sourceCoor)
            {
                var blockNodeTags = new IntPtr[numAngles + 1];
                blockNodeTags[0] = entry.Key;
                lines.Add(entry.Key, blockNodeTags);
                var coor = entry.Value;
                // A node on the axis does not move, so its tag is repeated at every angle and the
                // elements around it collapse into pyramids, tetrahedra or wedges.
                if (IsOnAxis(coor))
                {
                    for (var i = 1; i <= numAngles; i++)
                        blockNodeTags[i] = entry.Key;
                    continue;
                }
                var dim = sourceEntity[entry.Key].Item1;
                var tag = sourceEntity[entry.Key].Item2;
                // && binds tighter than ||, so this is true for a boundary vertex node or a
                // boundary edge node.
                var atBoundary = dim == 0 && boundaryVertexIds.Contains(tag) || dim == 1 && boundaryEdgeIds.Contains(tag);
                for (var i = 1; i <= numAngles; i++)
                {
                    var point = Turn(coor, angles[i]);
                    // Nodes that are neither on the source boundary nor at the last angle lie
                    // inside the volume and get new volume nodes directly.
                    if (!atBoundary && i < numAngles)
                    {
                        blockNodeTags[i] = (IntPtr)nextNodeTag++;
                        newNodeTags.Add(blockNodeTags[i]);
                        newNodeCoor.AddRange(point);
                        continue;
                    }
                    var pointKey = new Tuple<int, int, int>(dim, tag, i);
                    Tuple<int, int> location;
                    if (!pointCache.TryGetValue(pointKey, out location))
                    {
                        // For an edge node, the middle of its source edge is located rather than
                        // the node itself, so all nodes of one source edge land on the same
                        // entity. For a surface node only the last angle reaches here, where
                        // Locate returns the target whatever the point, so one cached entry serves
                        // the whole surface.
                        var entityPoint = dim == 1 ? edgeMiddles[tag] : dim == 0 ? vertexCoor[tag] : coor;
                        location = Locate(Turn(entityPoint, angles[i]), angles[i], dim, isLevel[i], i == numAngles);
                        pointCache.Add(pointKey, location);
                    }
                    
                    // A turned node on a wall or target vertex reuses that vertex's mesh node.
                    if (location.Item1 == 0)
                        blockNodeTags[i] = GetVertexNodeTag(location.Item2);
                    else if (location.Item1 == 1)
                    {
                        if (!edgeNodeRequests.ContainsKey(location.Item2))
                            edgeNodeRequests.Add(location.Item2, new List<Tuple<IntPtr[], int, double[]>>());
                        edgeNodeRequests[location.Item2].Add(new Tuple<IntPtr[], int, double[]>(blockNodeTags, i, point));
                    }
                    else if (i == numAngles)
                    {
                        blockNodeTags[i] = (IntPtr)nextNodeTag++;
                        targetTags.Add(blockNodeTags[i]);
                        targetCoor.AddRange(point);
                        if (dim == 2)
                        {
                            IntPtr capNodeOrigin;
                            // The origin carries through chained blocks: if source node A gave cap
                            // node B in an earlier call and B is now a source node, the new cap
                            // node is also mapped to A.
                            if (!capNodeOrigins.TryGetValue(entry.Key, out capNodeOrigin))
                                capNodeOrigin = entry.Key;
                            capNodeOrigins[blockNodeTags[i]] = capNodeOrigin;
                        }
                    }
                    else
                    {
                        // Otherwise the node lies inside the wall chosen by GetWallId.
                        var wallId = location.Item2;
                        var sharedPointKey = new Tuple<IntPtr, int>(entry.Key, i);
                        // A wall built before must already hold a node recorded under the same
                        // source node and angle index, which is how two blocks share the nodes of
                        // a common wall.
                        if (builtBefore.Contains(wallId) )
                        {
                            if (!wallNodeTags.TryGetValue(sharedPointKey, out blockNodeTags[i]))
                                throw new CaeException("A wall " + GetDescription() + " shares with a revolved block built " +
                                    "before it has no node where the turned source puts one.");
                        }
                        else
                        {
                            if (!newWallNodeTags.ContainsKey(wallId))
                            {
                                newWallNodeTags.Add(wallId, new List<IntPtr>());
                                newWallNodeCoor.Add(wallId, new List<double>());
                            }
                            blockNodeTags[i] = (IntPtr)nextNodeTag++;
                            newWallNodeTags[wallId].Add(blockNodeTags[i]);
                            newWallNodeCoor[wallId].AddRange(point);
                            // The node is recorded so that a later call sharing this wall finds
                            // it.
                            wallNodeTags[sharedPointKey] = blockNodeTags[i];
                        }
                    }
                }
            }

            //
            // the nodes inside the wall and target edges are given to the turned
            // source nodes that fall on those edges
            //
            foreach (var entry in edgeNodeRequests)
            {
                IntPtr[] edgeNodeTags;
                double[] edgeNodeCoor;
                Gmsh.Model.Mesh.GetNodes(out edgeNodeTags, out edgeNodeCoor, 1, entry.Key, false, false);
                // The turned source must put exactly one node on each inner node of the edge,
                // otherwise the meshes would not match.
                if (edgeNodeTags.Length != entry.Value.Count)
                    throw new CaeException(NameEdge(entry.Key) + " of " + GetDescription() + " has " +
                        edgeNodeTags.Length + " nodes inside it, but the turned source puts " + entry.Value.Count + " there.");
                var coorByTag = new Dictionary<IntPtr, double[]>();
                for (var i = 0; i < edgeNodeTags.Length; i++)
                    coorByTag.Add(edgeNodeTags[i], new[] { edgeNodeCoor[3 * i], edgeNodeCoor[3 * i + 1], edgeNodeCoor[3 * i + 2] });
                MoveEdgeNodes(entry.Key, edgeNodeTags.ToList(), coorByTag, entry.Value);
            }
            // Volume nodes are added before the elements that use them.
            if (newNodeTags.Count > 0)
                Gmsh.Model.Mesh.AddNodes(3, block.VolumeId, newNodeTags.ToArray(), newNodeCoor.ToArray());
            foreach (var entry in newWallNodeTags)
            {
                var coor = newWallNodeCoor[entry.Key].ToArray();
                double[] parameters;
                // The parametric coordinates of the new wall nodes on their surface are passed
                // along with the coordinates.
                Gmsh.Model.GetParametrization(2, entry.Key, coor, out parameters);
                Gmsh.Model.Mesh.AddNodes(2, entry.Key, entry.Value.ToArray(), coor, parameters);
            }
            var targetNodeSurfaceIds = AddTargetNodes(targetTags, targetCoor);

            //
            // the elements of the block
            //
            AddElements(lines, sourceCoor, angles, layerInterval, levels, edgeMiddles, targetNodeSurfaceIds, builtBefore);
            //
            // the mesh of each surface built here must end on the line elements of
            // the edges around it
            //
            CheckSurfaceBoundaries(block.TargetSurfaceIds.Concat(wallSpans.Keys.Where(id => !builtBefore.Contains(id))));
            // All walls of this block, including those it reused, are marked as built for later
            // calls.
            builtWallIds.UnionWith(wallSpans.Keys);
        }

        /// <summary>
        /// Finds the vertex, edge or surface a turned node lies on.
        /// </summary>
        private Tuple<int, int> Locate(double[] point, double angle, int dim, bool atLevel, bool atTarget)
        {
            if (dim == 0)
            {
                foreach (var vertexId in atTarget ? targetVertexIds : wallVertexIds)
                {
                    if (Distance(vertexCoor[vertexId], point) <= 100.0 * tolerance)
                        return new Tuple<int, int>(0, vertexId);
                }
            }
            if (dim <= 1 && (atLevel || dim == 0))
            {
                foreach (var edgeId in atTarget ? targetEdgeIds : wallEdgeIds)
                    if (IsOnEdge(edgeId, point))
                        return new Tuple<int, int>(1, edgeId);
            }
            // At the target the surface is left as -1, because AddTargetNodes picks the target
            // surface of each node by projection.
            return atTarget ? new Tuple<int, int>(2, -1) : new Tuple<int, int>(2, GetWallId(point, angle));
        }

        /// <summary>
        /// Picks among the walls whose angular span holds the angle. A wall on which the point
        /// lies, being within 100 tolerances of its closest point and inside it, is preferred;
        /// otherwise the nearest wall wins. The result must be within 1000 tolerances, else it
        /// throws.
        /// </summary>
        private int GetWallId(double[] point, double angle)
        {
            var inside = -1;
            var onSurface = false;
            var distance = double.MaxValue;
            foreach (var entry in wallSpans)
            {
                if (angle < entry.Value[0] - angleTolerance || angle > entry.Value[1] + angleTolerance)
                    continue;
                double[] closestPoint, parameters;
                Gmsh.Model.GetClosestPoint(2, entry.Key, point, out closestPoint, out parameters);
                var newDistance = Distance(closestPoint, point);
                var isInside = newDistance <= 100.0 * tolerance && Gmsh.Model.IsInside(2, entry.Key, point, false) > 0;
                // Read as (isInside && !onSurface) || (isInside == onSurface && closer). A wall
                // holding the point replaces any wall that does not, and among walls of the same
                // kind the closer one wins; for example, an inside wall at 1e-9 beats an outside
                // wall at 0.
                if (isInside && !onSurface || isInside == onSurface && newDistance < distance)
                {
                    onSurface = isInside;
                    distance = newDistance;
                    inside = entry.Key;
                }
            }
            if (inside < 0 || distance > 1000.0 * tolerance)
                throw new CaeException("A turned edge of the source of " + GetDescription() + " lies on none of its walls.");
            return inside;
        }

        /// <summary>
        /// Collects the nodes of the mesh that already exist on source
        /// entities. These are the nodes and coordinates that must be kept.
        /// </summary>
        /// <param name="dim">The dimension of the source entities.</param>
        /// <param name="entityIds">The identifiers of the source entities.</param>
        /// <param name="sourceCoor">
        /// A dictionary mapping the tag of a source node to its coordinates.
        /// Source nodes on the revolution axis are included.
        /// </param>
        /// <param name="sourceEntity">
        /// A dictionary mapping the tag of a source node to the dimension and
        /// identifier of the source entity that contains it.
        /// </param>
        private void AddSourceNodes(int dim, IEnumerable<int> entityIds, Dictionary<IntPtr, double[]> sourceCoor,
            Dictionary<IntPtr, Tuple<int, int>> sourceEntity)
        {
            IntPtr[] nodeTags;
            double[] nodeCoord;
            foreach (var entityId in entityIds)
            {
                Gmsh.Model.Mesh.GetNodes(out nodeTags, out nodeCoord, dim, entityId, false, false);
                for (var j = 0; j < nodeTags.Length; j++)
                {
                    // A node met again is skipped, so it keeps the entity it was first recorded
                    // with.
                    if (sourceCoor.ContainsKey(nodeTags[j]))
                        continue;
                    sourceCoor.Add(nodeTags[j], new[] { nodeCoord[3 * j], nodeCoord[3 * j + 1], nodeCoord[3 * j + 2] });
                    sourceEntity.Add(nodeTags[j], new Tuple<int, int>(dim, entityId));
                }
            }
        }

        /// <summary>
        /// Gives the nodes of an edge to the requests in the order of increasing
        /// parameter and moves them to the requested coordinates.
        /// </summary>
        private static void MoveEdgeNodes(int edgeId, List<IntPtr> nodeTags, Dictionary<IntPtr, double[]> nodeCoor,
            List<Tuple<IntPtr[], int, double[]>> requests)
        {
            // The counts of nodes and requests were checked equal by the caller, so an edge
            // without inner nodes has no requests either.
            if (nodeTags.Count == 0)
                return;
            var coordinates = nodeTags.SelectMany(tag => nodeCoor[tag]).ToArray();
            var requestedCoordinates = requests.SelectMany(request => request.Item3).ToArray();
            double[] currentParameters, requestedParameters;
            Gmsh.Model.GetParametrization(1, edgeId, coordinates, out currentParameters);
            Gmsh.Model.GetParametrization(1, edgeId, requestedCoordinates, out requestedParameters);
            // Nodes and requests are paired by rank of parameter. With nodes at parameters 0.7 and
            // 0.2 and requests at 0.25 and 0.65, the node at 0.2 fills the request at 0.25 and the
            // node at 0.7 the one at 0.65.
            var nodeOrder = Enumerable.Range(0, nodeTags.Count).OrderBy(i => currentParameters[i]).ToArray();
            var requestOrder = Enumerable.Range(0, requests.Count).OrderBy(i => requestedParameters[i]).ToArray();
            for (var i = 0; i < nodeOrder.Length; i++)
            {
                var nodeTag = nodeTags[nodeOrder[i]];
                var request = requests[requestOrder[i]];
                request.Item1[request.Item2] = nodeTag;
                // The node keeps its tag but is moved to the turned point, with the matching
                // parameter on the edge.
                Gmsh.Model.Mesh.SetNode(nodeTag, request.Item3, new[] { requestedParameters[requestOrder[i]] });
            }
        }

        /// <summary>
        /// Projects each new target node onto the nearest target surface and adds the nodes surface
        /// by surface, with their parametric coordinates. The nodes keep the turned coordinates
        /// while the parameters come from the projection. Returns the surface chosen for each node,
        /// which GetCapSurfaceId uses.
        /// </summary>
        private Dictionary<IntPtr, int> AddTargetNodes(List<IntPtr> targetTags, List<double> targetCoor)
        {
            var targetNodeSurfaceIds = new Dictionary<IntPtr, int>();
            var numNodes = targetTags.Count;
            if (numNodes == 0)
                return targetNodeSurfaceIds;
            var targetCoordArray = targetCoor.ToArray();
            var projectedCoor = new double[3 * numNodes];
            var parameters = new double[2 * numNodes];
            var distances = new double[numNodes];
            var surfaceIdArray = new int[numNodes];
            SweepProjector.ProjectOntoNearestSurface(targetCoordArray, block.TargetSurfaceIds, projectedCoor,
                parameters, distances, surfaceIdArray);
            var pointsPerSurface = new Dictionary<int, List<int>>();
            for (var i = 0; i < numNodes; i++)
            {
                // A negative surface identifier means the projection found no target surface for
                // the node.
                if (surfaceIdArray[i] < 0)
                    throw new CaeException("A node of the target of " + GetDescription() + " could not be put on " +
                        "a target surface.");
                if (!pointsPerSurface.ContainsKey(surfaceIdArray[i]))
                    pointsPerSurface.Add(surfaceIdArray[i], new List<int>());
                pointsPerSurface[surfaceIdArray[i]].Add(i);
                targetNodeSurfaceIds.Add(targetTags[i], surfaceIdArray[i]);
            }
            foreach (var entry in pointsPerSurface)
            {
                var pointIndices = entry.Value;
                var tags = new IntPtr[pointIndices.Count];
                var coor = new double[3 * pointIndices.Count];
                var param = new double[2 * pointIndices.Count];
                for (var i = 0; i < pointIndices.Count; i++)
                {
                    var sourceIndex = pointIndices[i];
                    tags[i] = targetTags[sourceIndex];
                    // Coordinates and parameters are gathered from the flat arrays, three and two
                    // values per node.
                    Array.Copy(targetCoordArray, 3 * sourceIndex, coor, 3 * i, 3);
                    Array.Copy(parameters, 2 * sourceIndex, param, 2 * i, 2);
                }
                Gmsh.Model.Mesh.AddNodes(2, entry.Key, tags, coor, param);
            }
            return targetNodeSurfaceIds;
        }

        /// <summary>
        /// Adds the elements of the block, one entity, element type and node count
        /// at a time.
        /// </summary>
        /// <remarks>
        /// Each source element is turned about the revolution axis as one planar
        /// section. The target is the turned copy of the source, which is meshed with
        /// the same topology. The elements of each wall are built on the entity of
        /// their wall.
        /// </remarks>
        /// <param name="lines">A dictionary mapping a source node to its nodes at the angles.</param>
        /// <param name="sourceCoor">A dictionary mapping a node of the source to its coordinates.</param>
        /// <param name="angles">The angles at which nodes are created, including block limits.</param>
        /// <param name="layerInterval">The index of the level interval of each layer.</param>
        /// <param name="levels">The angular levels between which block layers lie.</param>
        /// <param name="edgeMiddles">The middle point of each source edge.</param>
        /// <param name="targetNodeSurfaceIds">The surface of each node of the target.</param>
        private void AddElements(Dictionary<IntPtr, IntPtr[]> lines, Dictionary<IntPtr, double[]> sourceCoor,
            double[] angles, int[] layerInterval, double[] levels, Dictionary<int, double[]> edgeMiddles,
            Dictionary<IntPtr, int> targetNodeSurfaceIds, HashSet<int> builtBefore)
        {
            // angles includes both the source angle 0 and the revolution angle, so the number of
            // layers is one fewer.
            int numAngles = angles.Length - 1;
            IntPtr maxElementTag;
            Gmsh.Model.Mesh.GetMaxElementTag(out maxElementTag);
            var nextElementTag = maxElementTag.ToInt64() + 1;
            var batchTags = new Dictionary<Tuple<int, int, int>, List<IntPtr>>();
            var batchNodes = new Dictionary<Tuple<int, int, int>, List<IntPtr>>();
            // Elements are grouped by dimension, entity and type so that each group is passed to
            // Gmsh in one call; element tags are handed out consecutively above the largest tag in
            // the model.
            Action<int, int, GmshElementType, IntPtr[]> add = (dim, entityId, type, elementNodeTags) =>
            {
                var batch = new Tuple<int, int, int>(dim, entityId, (int)type);
                if (!batchTags.ContainsKey(batch))
                {
                    batchTags.Add(batch, new List<IntPtr>());
                    batchNodes.Add(batch, new List<IntPtr>());
                }
                batchTags[batch].Add((IntPtr)nextElementTag++);
                batchNodes[batch].AddRange(elementNodeTags);
            };
            var sourceElements = new List<IntPtr[]>();
            foreach (var surfaceId in block.SourceSurfaceIds)
            {
                int[] elementTypes;
                IntPtr[][] elementTags, elementNodeTags;
                Gmsh.Model.Mesh.GetElements(out elementTypes, out elementTags, out elementNodeTags, 2, surfaceId);
                for (var i = 0; i < elementTypes.Length; i++)
                {
                    int numNodes;
                    // Gmsh element types 2 and 3 are the 3-node triangle and the 4-node
                    // quadrilateral; any other type in the source mesh is rejected.
                    if (elementTypes[i] == 2)
                        numNodes = 3;
                    else if (elementTypes[i] == 3)
                        numNodes = 4;
                    else
                        throw new CaeException("The source of " + GetDescription() + " is meshed by elements that are " +
                            "neither linear triangles nor linear quadrilaterals.");
                    for (var j = 0; j < elementTags[i].Length; j++)
                    {
                        var nodes = new IntPtr[numNodes];
                        Array.Copy(elementNodeTags[i], j * numNodes, nodes, 0, numNodes);
                        sourceElements.Add(nodes);
                    }
                }
            }
            if (sourceElements.Count == 0)
                throw new CaeException("The source of " + GetDescription() + " is not meshed.");

            //
            // the center of the source element at each of its edges orients the
            // wall elements turned from that edge
            //
            var edgeMiddle = new Dictionary<Tuple<IntPtr, IntPtr>, double[]>();
            // An inner edge of the source mesh is written twice and keeps the second element's
            // center, but a boundary edge belongs to one element, so its entry is that element's
            // center.
            foreach (var nodeTags in sourceElements)
            {
                var middle = GetCenter(nodeTags, sourceCoor);
                for (var i = 0; i < nodeTags.Length; i++)
                    edgeMiddle[GetEdgeKey(nodeTags[i], nodeTags[(i + 1) % nodeTags.Length])] = middle;
            }

            //
            // the volume elements of all layers and the cap element of each source element
            //
            foreach (var sourceNodeIds in sourceElements)
            {
                // The winding is made outward first, then rotated so that nodes on the axis come
                // first, which AddVolumeElements relies on.
                var outwardNodeTags = GetOutwardSourceNodeIds(sourceNodeIds, sourceCoor, center, direction, angles[1]);
                int numAxisNodes;
                var orientedNodeTags = RotateSourceNodeIdsToAxis(outwardNodeTags, sourceCoor,
                    center, direction, tolerance, out numAxisNodes);
                for (var i = 0; i < numAngles; i++)
                    AddVolumeElements(orientedNodeTags, numAxisNodes, lines, i, add);

                //
                // the cap element takes the nodes of the last angle in reversed order
                //
                IntPtr[] permuted;
                // The winding of the oriented element is reversed at the last angle, keeping the
                // first node.
                if (orientedNodeTags.Length == 3)
                    permuted = new[] { lines[orientedNodeTags[0]][numAngles], lines[orientedNodeTags[2]][numAngles], lines[orientedNodeTags[1]][numAngles] };
                else
                    permuted = new[] { lines[orientedNodeTags[0]][numAngles], lines[orientedNodeTags[3]][numAngles], lines[orientedNodeTags[2]][numAngles], lines[orientedNodeTags[1]][numAngles] };
                add(2, GetCapSurfaceId(permuted, targetNodeSurfaceIds, sourceCoor, orientedNodeTags),
                    orientedNodeTags.Length == 3 ? GmshElementType.LinearTriangle : GmshElementType.LinearQuadrilateral, permuted);
            }

            //
            // the wall elements are turned from the line elements of the boundary
            // edges of the source; walls built before are left as they are
            //
            var wallLevelOfIndex = new Dictionary<Tuple<int, int>, int>();
            // The wall id of a boundary edge is looked up once per level interval, keyed by edge
            // and interval.
            foreach (var edgeId in boundaryEdgeIds)
            {
                int[] elementTypes;
                IntPtr[][] elementTags, elementNodeTags;
                Gmsh.Model.Mesh.GetElements(out elementTypes, out elementTags, out elementNodeTags, 1, edgeId);
                for (var i = 0; i < elementTypes.Length; i++)
                {
                    // Only 2-node line elements, Gmsh type 1, are turned into wall elements.
                    if (elementTypes[i] != 1)
                        continue;
                    for (var j = 0; j < elementTags[i].Length; j++)
                    {
                        var tag0 = elementNodeTags[i][2 * j];
                        var tag1 = elementNodeTags[i][2 * j + 1];
                        var onAxis0 = IsOnAxis(sourceCoor[tag0]);
                        var onAxis1 = IsOnAxis(sourceCoor[tag1]);
                        // A line element with both nodes on the axis does not move and sweeps no
                        // area.
                        if (onAxis0 && onAxis1)
                            continue;
                        double[] middle;
                        // A line element that is no edge of any source element has no element
                        // center to orient by and is skipped.
                        if (!edgeMiddle.TryGetValue(GetEdgeKey(tag0, tag1), out middle))
                            continue;
                        var sourceMiddle = GetCenter(new[] { tag0, tag1 }, sourceCoor);
                        // The outward direction runs from the element's center to the middle of
                        // its edge. The sign of its dot product with the edge direction crossed
                        // with the turning direction decides whether the wall element must be
                        // reversed.
                        var sourceOutwardDirection = Subtract(sourceMiddle, middle);
                        var sourceEdgeDirection = Subtract(sourceCoor[tag1], sourceCoor[tag0]);
                        var sourceRadialDirection = Cross(direction, Subtract(sourceMiddle, center));
                        var makeClockwise = Dot(Cross(sourceEdgeDirection, sourceRadialDirection), sourceOutwardDirection) < 0.0;
                        for (var k = 0; k < numAngles; k++)
                        {
                            var levelKey = new Tuple<int, int>(edgeId, layerInterval[k]);
                            int wallId;
                            if (!wallLevelOfIndex.TryGetValue(levelKey, out wallId))
                            {
                                // The wall is looked up at the middle angle of the level interval,
                                // away from the interval's limits where two walls may meet.
                                var averageAngle = 0.5 * (levels[layerInterval[k]] + levels[layerInterval[k] + 1]);
                                wallId = GetWallId(Turn(edgeMiddles[edgeId], averageAngle), averageAngle);
                                wallLevelOfIndex.Add(levelKey, wallId);
                            }
                            if (builtBefore.Contains(wallId))
                                continue;
                            IntPtr[] permuted;
                            // When one end lies on the axis, its two turned nodes are the same
                            // node, so the wall element is a triangle.
                            if (onAxis0)
                                permuted = new[] { lines[tag0][k], lines[tag1][k], lines[tag1][k + 1] };
                            else if (onAxis1)
                                permuted = new[] { lines[tag0][k], lines[tag1][k], lines[tag0][k + 1] };
                            else
                                permuted = new[] { lines[tag0][k], lines[tag1][k], lines[tag1][k + 1], lines[tag0][k + 1] };
                            if (makeClockwise)
                                Array.Reverse(permuted);
                            add(2, wallId, permuted.Length == 3 ? GmshElementType.LinearTriangle : GmshElementType.LinearQuadrilateral,
                                permuted);
                        }
                    }
                }
            }

            //
            // add the elements batch by batch
            //
            foreach (var entry in batchTags)
                Gmsh.Model.Mesh.AddElements(entry.Key.Item1, entry.Key.Item2, new[] { entry.Key.Item3 },
                    new IntPtr[][] { entry.Value.ToArray() }, new IntPtr[][] { batchNodes[entry.Key].ToArray() });
        }

        /// <summary>
        /// Checks that the elements of each surface end on the line elements of
        /// the edges around it.
        /// </summary>
        /// <remarks>
        /// The element edges used only once must be exactly the line elements of
        /// the edges around the surface.
        /// </remarks>
        private void CheckSurfaceBoundaries(IEnumerable<int> surfaceIds)
        {
            // For each surface, an element edge used by exactly one element lies on the mesh
            // boundary; those edges, with nodes sorted, must be exactly the line elements of the
            // surface's edges.
            foreach (var surfaceId in surfaceIds)
            {
                var edgeUseCount = new Dictionary<Tuple<IntPtr, IntPtr>, int>();
                int[] elementTypes;
                IntPtr[][] elementTags, elementNodeTags;
                Gmsh.Model.Mesh.GetElements(out elementTypes, out elementTags, out elementNodeTags, 2, surfaceId);
                for (var i = 0; i < elementTypes.Length; i++)
                {
                    // Type 2 is the 3-node triangle; other types are counted as 4-node
                    // quadrilaterals here.
                    var numNodes = elementTypes[i] == 2 ? 3 : 4;
                    for (var j = 0; j < elementTags[i].Length; j++)
                        for (var k = 0; k < numNodes; k++)
                        {
                            var key = GetEdgeKey(elementNodeTags[i][j * numNodes + k], elementNodeTags[i][j * numNodes + (k + 1) % numNodes]);
                            int count;
                            edgeUseCount.TryGetValue(key, out count);
                            edgeUseCount[key] = count + 1;
                        }
                }
                var elementBoundary = new HashSet<Tuple<IntPtr, IntPtr>>(edgeUseCount.Where(entry => entry.Value == 1).Select(entry => entry.Key));
                var surfaceBoundary = new HashSet<Tuple<IntPtr, IntPtr>>();
                int[] boundaryTags;
                int[] boundaryEdgeTags;
                Gmsh.Model.GetAdjacencies(2, surfaceId, out boundaryTags, out boundaryEdgeTags);
                foreach (var edgeId in boundaryEdgeTags.Select(System.Math.Abs))
                {
                    Gmsh.Model.Mesh.GetElements(out elementTypes, out elementTags, out elementNodeTags, 1, edgeId);
                    for (var i = 0; i < elementTypes.Length; i++)
                        for (var j = 0; j < elementTags[i].Length; j++)
                            surfaceBoundary.Add(GetEdgeKey(elementNodeTags[i][2 * j], elementNodeTags[i][2 * j + 1]));
                }
                // A mismatch means a node on the boundary was not shared with the edge mesh, for
                // instance a turned node that missed an edge node.
                if (!elementBoundary.SetEquals(surfaceBoundary))
                    throw new CaeException("The mesh " + GetDescription() + " builds on surface " + surfaceId +
                        " does not end on the line elements of the edges around it.");
            }
        }

        /// <summary>
        /// Adds the elements of layer k for one oriented source element n, whose nodes on the axis
        /// come first. Wedges and hexahedra list the nodes at angle k + 1 before those at angle k;
        /// nodes on the axis have the same tag at both angles, so the elements lose those corners.
        /// </summary>
        private void AddVolumeElements(IntPtr[] n, int numAxisNodes, Dictionary<IntPtr, IntPtr[]> lines, int k,
            Action<int, int, GmshElementType, IntPtr[]> add)
        {
            var volumeId = block.VolumeId;
            Func<int, int, IntPtr> line = (i, layer) => lines[n[i]][layer];
            if (n.Length == 3)
            {
                // A triangle with one axis node gives a pyramid with its base on the turned edge
                // from node 1 to node 2 and its apex at axis node 0; with two axis nodes it gives
                // a tetrahedron.
                if (numAxisNodes == 0)
                    add(3, volumeId, GmshElementType.LinearWedge,
                        new[] { line(0, k + 1), line(1, k + 1), line(2, k + 1), line(0, k), line(1, k), line(2, k) });
                else if (numAxisNodes == 1)
                    add(3, volumeId, GmshElementType.LinearPyramid,
                        new[] { line(1, k), line(2, k), line(2, k + 1), line(1, k + 1), line(0, k) });
                else if (numAxisNodes == 2)
                    add(3, volumeId, GmshElementType.LinearTetra,
                        new[] { line(0, k), line(1, k), line(2, k + 1), line(2, k) });
                else
                    throw new NotSupportedException();
            }
            else
            {
                // A quadrilateral with one axis node gives two pyramids with apex at node 0, one
                // on the turned edge from 1 to 2 and one on the turned edge from 2 to 3. With
                // nodes 0 and 1 on the axis it gives a wedge with triangles 3, 0, 3' and 2, 1, 2'.
                if (numAxisNodes == 0)
                    add(3, volumeId, GmshElementType.LinearHexa,
                        new[] { line(0, k + 1), line(1, k + 1), line(2, k + 1), line(3, k + 1), line(0, k), line(1, k), line(2, k), line(3, k) });
                else if (numAxisNodes == 1)
                {
                    add(3, volumeId, GmshElementType.LinearPyramid, new[] { line(1, k), line(2, k), line(2, k + 1), line(1, k + 1), line(0, k) });
                    add(3, volumeId, GmshElementType.LinearPyramid, new[] { line(2, k), line(3, k), line(3, k + 1), line(2, k + 1), line(0, k) });
                }
                else if (numAxisNodes == 2)
                    add(3, volumeId, GmshElementType.LinearWedge,
                        new[] { line(3, k), line(0, k), line(3, k + 1), line(2, k), line(1, k), line(2, k + 1) });
                else
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A single target surface takes every cap element. Otherwise the cap goes to the surface
        /// holding most of its nodes, as recorded by AddTargetNodes. When none of its nodes is
        /// recorded, for example when they all sit on target vertices, edges or the axis, the
        /// turned element center is projected.
        /// </summary>
        private int GetCapSurfaceId(IntPtr[] cap, Dictionary<IntPtr, int> targetNodeSurfaceIds,
            Dictionary<IntPtr, double[]> sourceCoor, IntPtr[] oriented)
        {
            if (block.TargetSurfaceIds.Count == 1)
                return block.TargetSurfaceIds.First();
            var surfaceScore = new Dictionary<int, int>();
            foreach (var tag in cap)
            {
                int surfaceId;
                if (targetNodeSurfaceIds.TryGetValue(tag, out surfaceId))
                {
                    int score;
                    surfaceScore.TryGetValue(surfaceId, out score);
                    surfaceScore[surfaceId] = score + 1;
                }
            }
            if (surfaceScore.Count > 0)
                return surfaceScore.OrderByDescending(entry => entry.Value).First().Key;
            var point = Turn(GetCenter(oriented, sourceCoor), angleRad);
            var surfaceIdArray = new int[1];
            double[] distancesArray = { 0.0 };
            SweepProjector.ProjectOntoNearestSurface(point, block.TargetSurfaceIds,
                null, null, distancesArray, surfaceIdArray);
            if (surfaceIdArray[0] < 0)
                throw new CaeException("A target element of " + GetDescription() + " could not be assigned to a target surface.");
            return surfaceIdArray[0];
        }

        /// <summary>
        /// Computes the angle by which a source vertex on the same circle about
        /// the axis is turned onto a point.
        /// </summary>
        private double GetAngleFromSource(double[] point)
        {
            var radius = DistanceFromAxis(point, center, direction);
            var height = Dot(Subtract(point, center), direction);
            foreach (var vertexId in sourceVertexIds)
            {
                var sourcePoint = vertexCoor[vertexId];
                if (System.Math.Abs(DistanceFromAxis(sourcePoint, center, direction) - radius) > 100.0 * tolerance ||
                    System.Math.Abs(Dot(Subtract(sourcePoint, center), direction) - height) > 100.0 * tolerance)
                    continue;
                var sourceRadial = GetRadial(sourcePoint);
                var radial = GetRadial(point);
                // Atan2 gives an angle in (-π, π], measured with the right-hand rule about the
                // direction.
                var angle = System.Math.Atan2(Dot(Cross(sourceRadial, radial), direction), Dot(sourceRadial, radial));
                // Negative angles are moved into a full turn, so -90° becomes 270°; an angle just
                // below zero, within the tolerance, is clamped to 0 instead.
                if (angle < -angleTolerance)
                    angle += 2.0 * System.Math.PI;
                return System.Math.Max(0.0, angle);
            }
            throw new CaeException("A vertex of " + GetDescription() + " lies on no circle a vertex of its source turns on.");
        }

        /// <summary>
        /// Returns the part of the vector from the center to the point that is perpendicular to the
        /// axis.
        /// </summary>
        private double[] GetRadial(double[] point)
        {
            var vector = Subtract(point, center);
            var componentAlongAxis = Dot(vector, direction);
            return new[] {
                vector[0] - componentAlongAxis * direction[0],
                vector[1] - componentAlongAxis * direction[1],
                vector[2] - componentAlongAxis * direction[2]
            };
        }

        /// <summary>
        /// Tells whether an edge is an arc about the axis: its vertices and its middle
        /// lie at the same radius and height.
        /// </summary>
        private bool IsArc(int edgeId, int[] vertexIds)
        {
            var point1 = vertexCoor[vertexIds[0]];
            var point2 = vertexCoor[vertexIds[1]];
            var radius = DistanceFromAxis(point1, center, direction);
            var height = Dot(Subtract(point1, center), direction);
            if (System.Math.Abs(DistanceFromAxis(point2, center, direction) - radius) > 100.0 * tolerance ||
                System.Math.Abs(Dot(Subtract(point2, center), direction) - height) > 100.0 * tolerance)
                return false;
            var middle = GetEdgeMiddle(edgeId);
            return System.Math.Abs(DistanceFromAxis(middle, center, direction) - radius) <= 100.0 * tolerance &&
                System.Math.Abs(Dot(Subtract(middle, center), direction) - height) <= 100.0 * tolerance &&
                Distance(point1, point2) > 100.0 * tolerance;
        }

        private bool IsOnAxis(double[] point)
        {
            // The tolerance here is the plain length tolerance, tighter than the 100 tolerances
            // used for matching points.
            return DistanceFromAxis(point, center, direction) <= tolerance;
        }

        /// <summary>
        /// All vertices must lie on the axis and so must the middle, so a curve leaving the axis
        /// between two axis vertices is not an axis edge.
        /// </summary>
        private bool IsAxisEdge(int edgeId, int[] vertexIds)
        {
            foreach (var vertexId in vertexIds)
                if (!IsOnAxis(GetVertexCoor(vertexId)))
                    return false;
            return IsOnAxis(GetEdgeMiddle(edgeId));
        }

        private bool IsDegenerateEdge(int edgeId, int[] vertexIds)
        {
            // Only a closed edge with a single vertex can be degenerate, when its middle point
            // coincides with that vertex.
            return vertexIds.Length == 1 && Distance(GetEdgeMiddle(edgeId), vertexCoor[vertexIds[0]]) <= tolerance;
        }

        /// <summary>
        /// Tells whether a point lies on an edge of the model.
        /// </summary>
        private bool IsOnEdge(int edgeId, double[] point)
        {
            double[] closestCoor, closestParameters, lowerBound, upperBound;
            Gmsh.Model.GetClosestPoint(1, edgeId, point, out closestCoor, out closestParameters);
            if (Distance(closestCoor, point) > 100.0 * tolerance)
                return false;
            Gmsh.Model.GetParametrization(1, edgeId, closestCoor, out closestParameters);
            Gmsh.Model.GetParametrizationBounds(1, edgeId, out lowerBound, out upperBound);
            var parameterTolerance = 1e-9 * System.Math.Max(1.0, System.Math.Abs(upperBound[0] - lowerBound[0]));
            return closestParameters[0] >= lowerBound[0] - parameterTolerance && closestParameters[0] <= upperBound[0] + parameterTolerance;
        }

        /// <summary>
        /// Turns a point about the block's axis; positive angles follow the right-hand rule about
        /// the direction.
        /// </summary>
        private double[] Turn(double[] point, double angle)
        {
            return Rotate(point, center, direction, angle);
        }

        private readonly SweepBlock block;
        private readonly double[] center;
        private readonly double[] direction;
        /// <summary>
        /// The revolution angle in radians, greater than 0 and less than a full turn.
        /// </summary>
        private readonly double angleRad;
        /// <summary>
        /// The length tolerance, a millionth of the bounding box diagonal.
        /// </summary>
        private readonly double tolerance;
        private readonly double angleTolerance;
        private readonly HashSet<int> sourceVertexIds;
        private readonly HashSet<int> sourceEdgeIds;
        private readonly HashSet<int> boundaryEdgeIds;
        private readonly HashSet<int> boundaryVertexIds;
        private readonly HashSet<int> targetVertexIds;
        private readonly HashSet<int> targetEdgeIds;
        private readonly HashSet<int> wallVertexIds;
        private readonly HashSet<int> wallEdgeIds;
        /// <summary>
        /// For each wall surface, the lowest and highest angle of its vertices off the axis.
        /// </summary>
        private readonly Dictionary<int, double[]> wallSpans;
        private readonly Dictionary<int, double[]> vertexCoor;
        /// <summary>
        /// The sorted distinct vertex angles, starting at 0.
        /// </summary>
        private readonly double[] levels;
        private readonly List<Tuple<int, double, double>> arcs;
        private readonly List<Tuple<int[], int>> edgeChains;

        private string GetDescription()
        {
            return block.GetDescription();
        }

        private static string NameEdge(int edgeId)
        {
            return "The edge " + edgeId;
        }

        /// <summary>
        /// Returns the distinct vertex tags at the ends of an edge; a closed edge yields a single
        /// vertex.
        /// </summary>
        private static int[] GetEdgeVertexIds(int edgeId)
        {
            int[] adjacentTags, adjacentVertexTags;
            Gmsh.Model.GetAdjacencies(1, edgeId, out adjacentTags, out adjacentVertexTags);
            return adjacentVertexTags.Select(System.Math.Abs).Distinct().ToArray();
        }

        private static double[] GetVertexCoor(int vertexId)
        {
            double[] coor;
            // An empty parameter array asks Gmsh for the coordinates of the point entity.
            Gmsh.Model.GetValue(0, vertexId, new double[0], out coor);
            return coor;
        }

        /// <summary>
        /// The middle is taken at the middle of the parameter range, which need not be the middle
        /// of the arc length.
        /// </summary>
        private static double[] GetEdgeMiddle(int edgeId)
        {
            double[] lowerBound, upperBound, middle;
            Gmsh.Model.GetParametrizationBounds(1, edgeId, out lowerBound, out upperBound);
            Gmsh.Model.GetValue(1, edgeId, new double[] { 0.5 * (lowerBound[0] + upperBound[0]) }, out middle);
            return middle;
        }

        private static IntPtr GetVertexNodeTag(int vertexId)
        {
            IntPtr[] nodeTags;
            double[] nodeCoord;
            Gmsh.Model.Mesh.GetNodes(out nodeTags, out nodeCoord, 0, vertexId, false, false);
            if (nodeTags.Length != 1)
                throw new CaeException("A vertex of a revolved sweep block has no mesh node.");
            return nodeTags[0];
        }

        /// <summary>
        /// Orders the two node tags so that an element edge gets the same key whichever way it is
        /// traversed.
        /// </summary>
        private static Tuple<IntPtr, IntPtr> GetEdgeKey(IntPtr node0, IntPtr node1)
        {
            return node0.ToInt64() < node1.ToInt64() ? new Tuple<IntPtr, IntPtr>(node0, node1) : new Tuple<IntPtr, IntPtr>(node1, node0);
        }

        /// <summary>
        /// Averages the coordinates of the nodes.
        /// </summary>
        private static double[] GetCenter(IntPtr[] nodeTags, Dictionary<IntPtr, double[]> coor)
        {
            var center = new double[3];
            foreach (var tag in nodeTags)
            {
                center[0] += coor[tag][0];
                center[1] += coor[tag][1];
                center[2] += coor[tag][2];
            }
            return new[] { center[0] / nodeTags.Length, center[1] / nodeTags.Length, center[2] / nodeTags.Length };
        }

        private static double[] Normalize(double[] vector)
        {
            var norm = System.Math.Sqrt(Dot(vector, vector));
            if (norm <= 0.0)
                throw new CaeException("The axis of a revolved sweep block has no direction.");
            return new[] { vector[0] / norm, vector[1] / norm, vector[2] / norm };
        }

        private static double[] Subtract(double[] a, double[] b)
        {
            return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static double Distance(double[] a, double[] b)
        {
            return System.Math.Sqrt(Dot(Subtract(a, b), Subtract(a, b)));
        }

        /// <summary>
        /// Orders the nodes of a source element so that its normal points away
        /// from the direction in which the first layer is turned.
        /// </summary>
        private static IntPtr[] GetOutwardSourceNodeIds(IntPtr[] sourceNodeIds, Dictionary<IntPtr, double[]> sourceNodeCoordinates,
            double[] axisCenter, double[] axisDirection, double firstLayerAngleRad)
        {
            var outwardNodeIds = sourceNodeIds.ToArray();
            var sourceNormal = new double[3];
            var firstVector = new double[3];
            var firstVertex = sourceNodeCoordinates[sourceNodeIds[0]];
            var source = new double[3];
            for (var j = 0; j < sourceNodeIds.Length; j++)
            {
                var vertex = sourceNodeCoordinates[sourceNodeIds[j]];
                source[0] += vertex[0];
                source[1] += vertex[1];
                source[2] += vertex[2];
            }
            source[0] /= sourceNodeIds.Length;
            source[1] /= sourceNodeIds.Length;
            source[2] /= sourceNodeIds.Length;
            for (var j = 1; j < sourceNodeIds.Length - 1; j++)
            {
                var second = sourceNodeCoordinates[sourceNodeIds[j]];
                var third = sourceNodeCoordinates[sourceNodeIds[j + 1]];
                var dsx = second[0] - firstVertex[0];
                var dsy = second[1] - firstVertex[1];
                var dsz = second[2] - firstVertex[2];
                var dtx = third[0] - firstVertex[0];
                var dty = third[1] - firstVertex[1];
                var dtz = third[2] - firstVertex[2];
                sourceNormal[0] += dsy * dtz - dsz * dty;
                sourceNormal[1] += dsz * dtx - dsx * dtz;
                sourceNormal[2] += dsx * dty - dsy * dtx;
            }
            var turned = Rotate(source, axisCenter, axisDirection, firstLayerAngleRad);
            firstVector[0] = turned[0] - source[0];
            firstVector[1] = turned[1] - source[1];
            firstVector[2] = turned[2] - source[2];
            var sourceNormalLength = System.Math.Sqrt(sourceNormal[0] * sourceNormal[0] +
                sourceNormal[1] * sourceNormal[1] + sourceNormal[2] * sourceNormal[2]);
            var firstVectorLength = System.Math.Sqrt(firstVector[0]*firstVector[0]+ firstVector[1]*firstVector[1]+ firstVector[2]*firstVector[2]);
            // A collapsed element, or a center on the axis that does not move, leaves no direction
            // to compare.
            if (sourceNormalLength <= 1e-30 || firstVectorLength <= 1e-30)
                throw new CaeException("The orientation of a revolved source element could not be determined.");
            var orientation = sourceNormal[0] * firstVector[0] + sourceNormal[1] * firstVector[1] +
                sourceNormal[2] * firstVector[2];
            // A normal nearly perpendicular to the turning direction, relative to both lengths,
            // gives no reliable sign.
            if (System.Math.Abs(orientation) <= 1e-12 * sourceNormalLength*firstVectorLength)
                throw new CaeException("The orientation of a revolved source element could not be determined.");
            if (orientation > 0.0)
            {
                if (outwardNodeIds.Length == 3)
                {
                    var second = outwardNodeIds[1];
                    outwardNodeIds[1] = outwardNodeIds[2];
                    outwardNodeIds[2] = second;
                }
                else if (outwardNodeIds.Length == 4)
                {
                    var second = outwardNodeIds[1];
                    outwardNodeIds[1] = outwardNodeIds[3];
                    outwardNodeIds[3] = second;
                }
                else
                    throw new NotSupportedException();
            }
            return outwardNodeIds;
        }

        /// <summary>
        /// Rotates the node order cyclically, which keeps the winding, so that the nodes on the
        /// axis come first. For a quadrilateral with axis nodes at indices 2 and 3 the order
        /// becomes 2, 3, 0, 1; for a triangle with axis nodes at 0 and 2 the pair starts at index
        /// 2, giving 2, 0, 1.
        /// </summary>
        private static IntPtr[] RotateSourceNodeIdsToAxis(IntPtr[] sourceNodeIds, Dictionary<IntPtr, double[]> sourceNodeCoordinates,
            double[] axisCenter, double[] axisDirection, double axisTolerance, out int numAxisNodes)
        {
            var isAxisNode = new bool[sourceNodeIds.Length];
            numAxisNodes = 0;
            for (var j = 0; j < sourceNodeIds.Length; j++)
            {
                isAxisNode[j] = DistanceFromAxis(sourceNodeCoordinates[sourceNodeIds[j]], axisCenter, axisDirection) <= axisTolerance;
                if (isAxisNode[j])
                    numAxisNodes++;
            }
            if (numAxisNodes == 0)
                return sourceNodeIds.ToArray();
            // Three or four axis nodes would collapse the whole element.
            if (numAxisNodes > 2)
                throw new CaeException("A revolved source element has more than one edge on the revolution axis.");
            int firstAxisNodeIndex = -1;
            if (numAxisNodes == 1)
                firstAxisNodeIndex = Array.IndexOf(isAxisNode, true);
            else
            {
                for (var j = 0; j < sourceNodeIds.Length; j++)
                {
                    // Two axis nodes must be neighbours in the cycle, so that they form one edge
                    // of the element.
                    if (isAxisNode[j] && isAxisNode[(j + 1) % sourceNodeIds.Length])
                    {
                        firstAxisNodeIndex = j;
                        break;
                    }
                }
                if (firstAxisNodeIndex == -1)
                    throw new CaeException("The axis nodes of a revolved source element do not form an edge.");
            }
            var rotatedNodeIds = new IntPtr[sourceNodeIds.Length];
            for (var j = 0; j < sourceNodeIds.Length; j++)
                rotatedNodeIds[j] = sourceNodeIds[(firstAxisNodeIndex + j) % sourceNodeIds.Length];
            return rotatedNodeIds;
        }

        /// <summary>
        /// Rodrigues' rotation formula: the part along the axis is kept, and the perpendicular part
        /// turns by the angle in the plane spanned by it and the direction crossed with it. The
        /// direction must be a unit vector.
        /// </summary>
        private static double[] Rotate(double[] point, double[] axisCenter, double[] axisDirection, double angle)
        {
            var vx = point[0] - axisCenter[0];
            var vy = point[1] - axisCenter[1];
            var vz = point[2] - axisCenter[2];
            var wx = axisDirection[0];
            var wy = axisDirection[1];
            var wz = axisDirection[2];
            var axialComponent = wx * vx + wy * vy + wz * vz;
            var crossX = wy * vz - wz * vy;
            var crossY = wz * vx - wx * vz;
            var crossZ = wx * vy - wy * vx;
            var cosA = System.Math.Cos(angle);
            var sinA = System.Math.Sin(angle);
            var cos1A = 1.0 - cosA;
            return new[] {
                axisCenter[0] + vx*cosA + crossX*sinA + wx*axialComponent*cos1A,
                axisCenter[1] + vy*cosA + crossY*sinA + wy*axialComponent*cos1A,
                axisCenter[2] + vz*cosA + crossZ*sinA + wz*axialComponent*cos1A
            };
        }

        /// <summary>
        /// Removes the part of the vector along the unit direction and returns the length of what
        /// remains.
        /// </summary>
        private static double DistanceFromAxis(double[] point, double[] axisCenter, double[] axisDirection)
        {
            var vx = point[0] - axisCenter[0];
            var vy = point[1] - axisCenter[1];
            var vz = point[2] - axisCenter[2];
            var axialComponent = axisDirection[0] * vx + axisDirection[1] * vy + axisDirection[2] * vz;
            vx -= axialComponent * axisDirection[0];
            vy -= axialComponent * axisDirection[1];
            vz -= axialComponent * axisDirection[2];
            return System.Math.Sqrt(vx * vx + vy * vy + vz * vz);
        }
    }
}
