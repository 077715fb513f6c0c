/*
 * Builds a swept hexahedral mesh for a prism-shaped volume with three walls in gmsh. Create works
 * out the bottom cap, top cap, the three walls and the three edges joining the caps from edge and
 * vertex connectivity alone. It numbers them so that corner i, side i and wall i match on both
 * caps. Build then meshes or reuses each cap's ThreeBlockGrid and reads the structured quad grids
 * already on the walls. It stacks N layers of nodes, placing interior nodes by interpolating
 * between the caps plus harmonically smoothed wall offsets, and adds the hexahedra to the volume.
 * The two cap dictionaries act as a cache keyed by face id, so a cap met again is meshed only
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using GmshCommon;

namespace CaeMesh
{
    /// <summary>
    /// A prism with triangular caps. Each cap is meshed by a ThreeBlockGrid,
    /// and the volume is meshed by layers of hexahedra between the caps.
    /// </summary>
    public class GmshThreeBlockPrism
    {
        /// <summary>
        /// The gmsh volume tag under which Build adds the new interior nodes and hexahedra.
        /// </summary>
        int _volumeId;
        TransfiniteFace _bottomFace;
        TransfiniteFace _topFace;
        /// <summary>
        /// Index-aligned with the cap corners: edge i starts at bottom corner i and ends at top
        /// corner i.
        /// </summary>
        int[] _connectingEdgeIds;
        int[] _wallSurfaceIds;

        public int VolumeId { get { return _volumeId; } }

        /// <summary>The bottom cap, whose side i lies on wall i.</summary>
        public TransfiniteFace BottomFace { get { return _bottomFace; } }

        /// <summary>The top cap, with the same correspondence as BottomFace.</summary>
        public TransfiniteFace TopFace { get { return _topFace; } }

        /// <summary>For each corner, the edge between the two walls that meet there.</summary>
        public int[] ConnectingEdgeIds { get { return _connectingEdgeIds; } }

        /// <summary>For each side, the wall surface that holds this side of both caps.</summary>
        public int[] WallSurfaceIds { get { return _wallSurfaceIds; } }

        /// <summary>
        /// Stores the arrays as given; Create is the path that guarantees each has three entries
        /// aligned by corner and side index.
        /// </summary>
        public GmshThreeBlockPrism(int volumeId, TransfiniteFace bottomFace,
            TransfiniteFace topFace, int[] connectingEdgeIds, int[] wallSurfaceIds)
        {
            _volumeId = volumeId;
            _bottomFace = bottomFace;
            _topFace = topFace;
            _connectingEdgeIds = connectingEdgeIds;
            _wallSurfaceIds = wallSurfaceIds;
        }

        /// <summary>
        /// Construct the structure of a prism with triangular caps. The
        /// boundaries are recognized from their topology, so it does not
        /// matter in which order they are given.
        /// </summary>
        public static GmshThreeBlockPrism Create(int volumeId,
            int bottomSurfaceId, int[] bottomEdgeIds,
            int topSurfaceId, int[] topEdgeIds,
            Dictionary<int, int[]> wallSurfaceIdEdgeIds,
            Dictionary<int, int[]> edgeIdVertexIds)
        {
            int[] bottomCorners;
            // GetLoop fixes the numbering used everywhere else: bottom side i runs from
            // bottomCorners[i] to bottomCorners[i + 1], wrapping at 3.
            int[] bottomSides = GetLoop(bottomEdgeIds, edgeIdVertexIds, out bottomCorners);
            if (bottomSides == null || wallSurfaceIdEdgeIds.Count != 3)
                return null;

            // The edges connecting the two caps.
            HashSet<int> capEdgeIds = new HashSet<int>(bottomEdgeIds.Concat(topEdgeIds));
            // Each edge joining the caps lies on two walls, so it appears twice before Distinct;
            // exactly three must remain.
            int[] connectingEdgeIds = wallSurfaceIdEdgeIds.Values.SelectMany(edgeIds => edgeIds)
                .Where(edgeId => !capEdgeIds.Contains(edgeId)).Distinct().ToArray();
            if (connectingEdgeIds.Length != 3)
                return null;

            int[] connectingEdgeIdWithCorner = new int[3];
            int[] topCorners = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Each bottom corner must touch exactly one joining edge, and its other end gives
                // the top corner with the same index.
                int[] edgeIds = connectingEdgeIds.Where(edgeId => edgeIdVertexIds[edgeId].Contains(bottomCorners[i])).ToArray();
                if (edgeIds.Length != 1)
                    return null;
                connectingEdgeIdWithCorner[i] = edgeIds[0];
                int[] vertexIds = edgeIdVertexIds[edgeIds[0]];
                topCorners[i] = vertexIds[0] == bottomCorners[i] ? vertexIds[1] : vertexIds[0];
            }

            int[] topSides = new int[3];
            int[] wallSurfaceIds = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Top side i must join top corners i and i + 1, the same pattern as the bottom, so
                // bottom side i and top side i face each other across one wall.
                int[] edgeIds = topEdgeIds.Where(edgeId =>
                    edgeIdVertexIds[edgeId].Contains(topCorners[i]) &&
                    edgeIdVertexIds[edgeId].Contains(topCorners[(i + 1) % 3])).ToArray();
                if (edgeIds.Length != 1)
                    return null;
                topSides[i] = edgeIds[0];

                // The wall for index i is the only surface holding both side i edges, which makes
                // wall order follow side order.
                int[] surfaceIds = wallSurfaceIdEdgeIds.Where(entry =>
                    entry.Value.Contains(bottomSides[i]) && entry.Value.Contains(topSides[i]))
                    .Select(entry => entry.Key).ToArray();
                if (surfaceIds.Length != 1)
                    return null;
                wallSurfaceIds[i] = surfaceIds[0];
            }

            // Each cap side is one geometric edge, hence the single-element edge arrays.
            TransfiniteFace bottomFace = new TransfiniteFace(bottomSurfaceId, bottomCorners,
                new double[3], bottomSides.Select(edgeId => new int[] { edgeId }).ToArray());
            TransfiniteFace topFace = new TransfiniteFace(topSurfaceId, topCorners,
                new double[3], topSides.Select(edgeId => new int[] { edgeId }).ToArray());
            return new GmshThreeBlockPrism(volumeId, bottomFace, topFace,
                connectingEdgeIdWithCorner, wallSurfaceIds);
        }

        /// <summary>
        /// Order three edges into a loop. On return side i runs from
        /// corner i to corner i + 1.
        /// </summary>
        static int[] GetLoop(int[] edgeIds, Dictionary<int, int[]> edgeIdVertexIds, out int[] cornerIds)
        {
            cornerIds = null;
            // Rejects anything other than three edges, each with two distinct end vertices.
            if (edgeIds.Length != 3 ||
                edgeIds.Any(edgeId => edgeIdVertexIds[edgeId].Length != 2 || edgeIdVertexIds[edgeId][0] == edgeIdVertexIds[edgeId][1]))
                return null;

            int[] sides = new int[3];
            int[] corners = new int[3];
            sides[0] = edgeIds[0];
            // The first edge's vertex order fixes the loop direction. For example, edges 10 (1,2),
            // 11 (3,2), 12 (3,1) give sides 10, 11, 12 and corners 1, 2, 3.
            corners[0] = edgeIdVertexIds[sides[0]][0];
            corners[1] = edgeIdVertexIds[sides[0]][1];

            // The next side is the only other edge at corners[1]. Its far end becomes corners[2],
            // whichever way that edge is stored.
            int[] connected = edgeIds.Where(edgeId =>
                edgeId != sides[0] && edgeIdVertexIds[edgeId].Contains(corners[1])).ToArray();
            if (connected.Length != 1)
                return null;
            sides[1] = connected[0];
            corners[2] = edgeIdVertexIds[sides[1]][0] == corners[1]
                ? edgeIdVertexIds[sides[1]][1] : edgeIdVertexIds[sides[1]][0];

            sides[2] = edgeIds.Single(edgeId => edgeId != sides[0] && edgeId != sides[1]);
            // The last edge must close the loop back to corners[0]. The three corners must differ,
            // which rules out two edges sharing both ends.
            if (!edgeIdVertexIds[sides[2]].Contains(corners[2]) ||
                !edgeIdVertexIds[sides[2]].Contains(corners[0]) ||
                corners.Distinct().Count() != 3)
                return null;

            cornerIds = corners;
            return sides;
        }

        /// <summary>Generate the structured mesh of each cap, where not already present.</summary>
        public void MeshCaps(Dictionary<int, IntPtr[]> capNodeTags, Dictionary<int, ThreeBlockGrid> capGrids)
        {
            ThreeBlockGrid grid;
            // Only the caching side effect matters here; the grid returned through the out
            // parameter is discarded.
            MeshCap(_bottomFace, capNodeTags, capGrids, out grid);
            MeshCap(_topFace, capNodeTags, capGrids, out grid);
        }

        /// <summary>
        /// Mesh the volume by layers of hexahedra between the caps. The caps
        /// are meshed where not already present; the walls need to carry
        /// structured grids of quads beforehand.
        /// </summary>
        public void Build(Dictionary<int, IntPtr[]> capNodeTags, Dictionary<int, ThreeBlockGrid> capGrids)
        {
            ThreeBlockGrid bottomGrid;
            ThreeBlockGrid topGrid;
            // Bottom and top grids are used below with the same local node ids, so both caps must
            // come from grids of equal shape.
            IntPtr[] bottomTags = MeshCap(_bottomFace, capNodeTags, capGrids, out bottomGrid);
            IntPtr[] topTags = MeshCap(_topFace, capNodeTags, capGrids, out topGrid);

            int[] side = bottomGrid.SideCounts;
            for (int i = 0; i < 3; i++)
            {
                // Equal side counts make both caps' grids the same shape, so a local node id names
                // the same grid position on both caps.
                if (topGrid.SideCounts[i] != side[i])
                    throw new CaeException("The caps Surface " + _bottomFace.FaceId + " and Surface " + _topFace.FaceId +
                        " carry " + string.Join(", ", side) + " and " + string.Join(", ", topGrid.SideCounts) +
                        " elements on their sides.");
            }

            List<IntPtr>[] columns = new List<IntPtr>[3];
            for (int i = 0; i < 3; i++)
            {
                List<double[]> points;
                // Gives the nodes along joining edge i, from bottom corner i to top corner i. If
                // that order were reversed, the end checks in GetWallGrid would throw.
                GmshThreeBlockMesher.GetSideNodes(_wallSurfaceIds[i], _bottomFace.CornerNodeIds[i],
                    _topFace.CornerNodeIds[i], new int[] { _connectingEdgeIds[i] }, out columns[i], out points);
            }
            // N is the number of hexahedron layers, i.e. elements along each joining edge; all
            // three edges must agree.
            int N = columns[0].Count - 1;
            if (columns.Any(column => column.Count - 1 != N))
                throw new CaeException("The edges " + string.Join(", ", _connectingEdgeIds.Select(id => "Edge " + id)) +
                    " between the caps of the prism carry different numbers of elements.");

            // The nodes of each wall, column by column of its own grid.
            IntPtr[][,] wallTags = new IntPtr[3][,];
            for (int i = 0; i < 3; i++)
            {
                // Side i of a cap runs from corner i to corner i + 1. That is why the wall grid is
                // given column i first and column i + 1 last.
                IntPtr[] bottomRow = Enumerable.Range(0, side[i] + 1).Select(k => bottomTags[bottomGrid.GetBoundaryNodeId(i, k)]).ToArray();
                IntPtr[] topRow = Enumerable.Range(0, side[i] + 1).Select(k => topTags[topGrid.GetBoundaryNodeId(i, k)]).ToArray();
                wallTags[i] = GetWallGrid(_wallSurfaceIds[i], bottomRow, topRow, columns[i].ToArray(), columns[(i + 1) % 3].ToArray());
            }

            Dictionary<IntPtr, double[]> tagCoor = new Dictionary<IntPtr, double[]>();
            // Coordinates of every existing node on the walls and caps, including those on their
            // edges. The columns, rows and grid tags below are all looked up here.
            foreach (int surfaceId in _wallSurfaceIds.Concat(new int[] { _bottomFace.FaceId, _topFace.FaceId }))
                AddNodeCoordinates(surfaceId, tagCoor);

            int numberOfBottomNodes = bottomTags.Length;
            int numberOfBoundaryNodes = bottomGrid.NumberOfBoundaryNodes;

            // Every grid point of the prism, including its boundary.
            IntPtr[,] tags = new IntPtr[N + 1, numberOfBottomNodes];
            // Row j of tags is layer j; row 0 is the bottom cap and row N the top cap, indexed by
            // the bottom grid's local node ids.
            for (int i = 0; i < numberOfBottomNodes; i++)
            {
                tags[0, i] = bottomTags[i];
                tags[N, i] = topTags[i];
            }
            // Boundary node ids are 0 to numberOfBoundaryNodes - 1 and interior ids follow. The
            // middle rows take their boundary nodes from the existing wall nodes, while interior
            // entries are created below.
            for (int nodeId = 0; nodeId < numberOfBoundaryNodes; nodeId++)
            {
                int sideIndex;
                int index;
                bottomGrid.TryGetBoundaryNode(nodeId, out sideIndex, out index);
                for (int j = 1; j < N; j++)
                    tags[j, nodeId] = wallTags[sideIndex][index, j];
            }

            IntPtr maxTag;
            // New node tags continue after the largest tag already in the model, so they cannot
            // collide with existing nodes.
            Gmsh.Model.Mesh.GetMaxNodeTag(out maxTag);
            long nodeTag = maxTag.ToInt64();
            int numberOfInteriorNodes = numberOfBottomNodes - numberOfBoundaryNodes;
            IntPtr[] interiorTags = new IntPtr[(N - 1) * numberOfInteriorNodes];
            double[] coordinates = new double[3 * interiorTags.Length];

            // The Neighbours of each grid point, to spread the offsets harmonically.
            int[][] neighbours = GetNeighbours(numberOfBottomNodes, bottomGrid.Quads);

            // The layers are spaced by the averaged arc length along the edges between the caps.
            double[] layerFractions = GetLayerFractions(columns, tagCoor);

            // One offset array is reused for all layers. Its interior values from layer j - 1 are
            // the starting guess of the solver for layer j.
            double[][] offsets = new double[numberOfBottomNodes][];
            for (int i = 0; i < numberOfBottomNodes; i++)
                offsets[i] = new double[3];

            int index2 = 0;
            for (int j = 1; j < N; j++)
            {
                double fraction = layerFractions[j];

                // The offsets of the wall nodes from the interpolation between the caps
                // are spread harmonically into the interior.
                for (int nodeId = 0; nodeId < numberOfBoundaryNodes; nodeId++)
                {
                    // Offset of a wall node from the straight blend of its cap nodes. For example,
                    // bottom z 0, top z 10, fraction 0.3 and actual z 3.5 give a z offset of 0.5.
                    double[] coor = tagCoor[tags[j, nodeId]];
                    double[] bottom = tagCoor[tags[0, nodeId]];
                    double[] top = tagCoor[tags[N, nodeId]];
                    for (int k = 0; k < 3; k++)
                        offsets[nodeId][k] = coor[k] - ((1 - fraction) * bottom[k] + fraction * top[k]);
                }
                // Fills the interior offsets of this layer from the boundary offsets just set.
                SolveHarmonicOffsets(offsets, neighbours, numberOfBoundaryNodes);

                for (int nodeId = numberOfBoundaryNodes; nodeId < numberOfBottomNodes; nodeId++)
                {
                    // Only interior nodes get new tags; they are numbered layer by layer in the
                    // same order as coordinates.
                    tags[j, nodeId] = (IntPtr)(++nodeTag);
                    interiorTags[index2] = tags[j, nodeId];
                    double[] bottom = tagCoor[tags[0, nodeId]];
                    double[] top = tagCoor[tags[N, nodeId]];
                    for (int k = 0; k < 3; k++)
                        coordinates[3 * index2 + k] = (1 - fraction) * bottom[k] + fraction * top[k] + offsets[nodeId][k];
                    index2++;
                }
            }

            // The quads of the bottom cap are the bases of the cells of each layer.
            int[][] bottomQuads = bottomGrid.Quads;

            // The cells are hexahedra, whose corners need one common orientation.
            double signedVolume = 0;
            // The cross product of a quad's diagonals is twice its area normal. Its dot product
            // with the summed bottom-to-top displacement of its corners is positive when the quad
            // winding points into the prism.
            foreach (int[] quad in bottomQuads)
            {
                double[][] coor = quad.Select(nodeId => tagCoor[tags[0, nodeId]]).ToArray();
                double[] lift = new double[3];
                for (int i = 0; i < 4; i++)
                {
                    double[] top = tagCoor[tags[N, quad[i]]];
                    for (int k = 0; k < 3; k++)
                        lift[k] += top[k] - coor[i][k];
                }
                double[] a = Subtract(coor[2], coor[0]);
                double[] b = Subtract(coor[3], coor[1]);
                double[] normal = Cross(a, b);
                signedVolume += normal[0] * lift[0] + normal[1] * lift[1] + normal[2] * lift[2];
            }
            // The sign is summed over all quads rather than taken from one quad, so one strongly
            // skewed quad cannot flip the whole mesh.
            bool reverse = signedVolume < 0;

            IntPtr maxElementTag;
            Gmsh.Model.Mesh.GetMaxElementTag(out maxElementTag);
            long elementTag = maxElementTag.ToInt64();
            // N layers each copy every bottom quad, giving eight node tags per hexahedron.
            IntPtr[] elementTags = new IntPtr[N * bottomQuads.Length];
            IntPtr[] nodeTags = new IntPtr[8 * elementTags.Length];

            index2 = 0;
            for (int j = 0; j < N; j++)
            {
                foreach (int[] bottomQuad in bottomQuads)
                {
                    elementTags[index2] = (IntPtr)(++elementTag);
                    for (int i = 0; i < 4; i++)
                    {
                        // gmsh orders an 8-node hexahedron as four base nodes followed by the four
                        // above them in the same order. Reading the quad as 3, 2, 1, 0 reverses
                        // the base winding without changing which node lies above which.
                        int nodeId = bottomQuad[reverse ? 3 - i : i];
                        nodeTags[8 * index2 + i] = tags[j, nodeId];
                        nodeTags[8 * index2 + 4 + i] = tags[j + 1, nodeId];
                    }
                    index2++;
                }
            }

            // With N = 1, or a cap with no interior nodes, no new nodes exist and AddNodes is
            // skipped.
            if (interiorTags.Length > 0)
                Gmsh.Model.Mesh.AddNodes(3, _volumeId, interiorTags, coordinates);
            // Element type 5 is gmsh's 8-node hexahedron; all cells go in as one block.
            Gmsh.Model.Mesh.AddElements(3, _volumeId, new int[] { 5 }, new IntPtr[][] { elementTags }, new IntPtr[][] { nodeTags });
        }

        static IntPtr[] MeshCap(TransfiniteFace face, Dictionary<int, IntPtr[]> capNodeTags,
            Dictionary<int, ThreeBlockGrid> capGrids, out ThreeBlockGrid grid)
        {
            IntPtr[] tags;
            // The two dictionaries must be filled together, since a cached tag array is assumed to
            // have its grid under the same face id.
            if (capNodeTags.TryGetValue(face.FaceId, out tags))
            {
                grid = capGrids[face.FaceId];
                return tags;
            }

            tags = GmshThreeBlockMesher.Mesh(face, true, out grid);
            capNodeTags[face.FaceId] = tags;
            capGrids[face.FaceId] = grid;
            return tags;
        }

        /// <summary>
        /// Collect the nodes of a wall that is meshed by a structured grid,
        /// and return them in a grid whose first row and column are given.
        /// </summary>
        static IntPtr[,] GetWallGrid(int surfaceId, IntPtr[] bottomRow, IntPtr[] topRow,
            IntPtr[] firstColumn, IntPtr[] lastColumn)
        {
            int[] elementTypes;
            IntPtr[][] elementTags;
            IntPtr[][] nodeTags;
            Gmsh.Model.Mesh.GetElements(out elementTypes, out elementTags, out nodeTags, 2, surfaceId);

            // A wall that has been meshed by a structured grid of quads.
            Dictionary<Tuple<long, long>, List<IntPtr[]>> edgeToQuads = new Dictionary<Tuple<long, long>, List<IntPtr[]>>();
            for (int i = 0; i < elementTypes.Length; i++)
            {
                // gmsh element type 3 is the 4-node quadrangle; any other surface element type is
                // rejected.
                if (elementTypes[i] != 3)
                    throw new CaeException("Surface " + surfaceId + " is not meshed by a structured grid of quads.");
                for (int j = 0; j < elementTags[i].Length; j++)
                {
                    IntPtr[] quad = new IntPtr[4];
                    Array.Copy(nodeTags[i], 4 * j, quad, 0, 4);
                    for (int k = 0; k < 4; k++)
                    {
                        // The key ignores direction, so both quads on an edge are filed under it
                        // whichever way each one winds.
                        Tuple<long, long> edge = GetEdgeKey(quad[k], quad[(k + 1) % 4]);
                        List<IntPtr[]> quads;
                        if (!edgeToQuads.TryGetValue(edge, out quads))
                        {
                            quads = new List<IntPtr[]>();
                            edgeToQuads.Add(edge, quads);
                        }
                        quads.Add(quad);
                    }
                }
            }

            int m = bottomRow.Length;
            int n = firstColumn.Length;
            // wall[i, j] has i along the cap side and j up the joining edge. Row j = 0 and column
            // i = 0 are known in advance.
            IntPtr[,] wall = new IntPtr[m, n];
            for (int i = 0; i < m; i++)
                wall[i, 0] = bottomRow[i];
            for (int j = 0; j < n; j++)
                wall[0, j] = firstColumn[j];

            // Extend the grid into the interior of the wall, quad by quad.
            for (int j = 1; j < n; j++)
            {
                for (int i = 1; i < m; i++)
                {
                    // a and b are the bottom edge and c the left node of the unknown cell. The
                    // cell's quad is the one on edge a-b that also contains c, which excludes the
                    // quad below for j > 1.
                    IntPtr a = wall[i - 1, j - 1];
                    IntPtr b = wall[i, j - 1];
                    IntPtr c = wall[i - 1, j];

                    List<IntPtr[]> quads;
                    IntPtr[] quad = null;
                    if (edgeToQuads.TryGetValue(GetEdgeKey(a, b), out quads))
                        quad = quads.FirstOrDefault(q => q.Contains(c));
                    if (quad == null)
                        throw new CaeException("Surface " + surfaceId +
                            " is not meshed by a structured grid of quads between the caps of the prism.");

                    // The fourth node of that quad is the only one that is not a, b or c, and it
                    // becomes the upper right corner of the cell.
                    wall[i, j] = quad.First(tag => tag != a && tag != b && tag != c);
                }
            }

            // The grid built from the bottom row and first column must end exactly on the given
            // top row and last column. Otherwise the wall is not one structured grid spanning the
            // prism.
            for (int i = 0; i < m; i++)
            {
                if (wall[i, n - 1] != topRow[i])
                    throw new CaeException("The grid of Surface " + surfaceId + " does not end on the top cap.");
            }
            for (int j = 0; j < n; j++)
            {
                if (wall[m - 1, j] != lastColumn[j])
                    throw new CaeException("The grid of Surface " + surfaceId + " does not end on the edge between the caps.");
            }
            return wall;
        }

        static Tuple<long, long> GetEdgeKey(IntPtr a, IntPtr b)
        {
            long tag1 = a.ToInt64();
            long tag2 = b.ToInt64();
            // Orders the two tags so that (a, b) and (b, a) give the same key.
            return tag1 < tag2 ? new Tuple<long, long>(tag1, tag2) : new Tuple<long, long>(tag2, tag1);
        }

        static void AddNodeCoordinates(int surfaceId, Dictionary<IntPtr, double[]> tagCoor)
        {
            IntPtr[] tags;
            double[] coords;
            // Reads the nodes classified on the surface together with its boundary nodes, with
            // coordinates packed as x, y, z per node.
            Gmsh.Model.Mesh.GetNodes(out tags, out coords, 2, surfaceId, true, false);
            for (int i = 0; i < tags.Length; i++)
                tagCoor[tags[i]] = new double[] { coords[3 * i], coords[3 * i + 1], coords[3 * i + 2] };
        }

        /// <summary>
        /// The spacing of the layers: the normalized arc length at each layer,
        /// averaged over the edges between the caps.
        /// </summary>
        static double[] GetLayerFractions(List<IntPtr>[] columns, Dictionary<IntPtr, double[]> tagCoor)
        {
            // Each joining edge gets its cumulative arc length normalized to 0 at the bottom and 1
            // at the top, and the three results are averaged.
            int N = columns[0].Count - 1;

            double[] fractions = new double[N + 1];
            foreach (List<IntPtr> column in columns)
            {
                double[] lengths = new double[N + 1];
                for (int j = 1; j <= N; j++)
                {
                    double[] a = Subtract(tagCoor[column[j]], tagCoor[column[j - 1]]);
                    lengths[j] = lengths[j - 1] + Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
                }
                for (int j = 0; j <= N; j++)
                    fractions[j] += (lengths[N] > 0 ? lengths[j] / lengths[N] : (double)j / N) / columns.Length;
            }
            return fractions;
        }

        static int[][] GetNeighbours(int numOfNodes, int[][] quads)
        {
            SortedSet<int>[] neighbours = new SortedSet<int>[numOfNodes];
            for (int i = 0; i < numOfNodes; i++)
                neighbours[i] = new SortedSet<int>();
            foreach (int[] quad in quads)
            {
                for (int i = 0; i < 4; i++)
                {
                    // Neighbours are the two nodes sharing a quad edge with the node, never the
                    // diagonal one. The sorted set drops the duplicates coming from two quads on
                    // one edge.
                    neighbours[quad[i]].Add(quad[(i + 1) % 4]);
                    neighbours[quad[i]].Add(quad[(i + 3) % 4]);
                }
            }
            return neighbours.Select(set => set.ToArray()).ToArray();
        }

        /// <summary>
        /// Make each interior offset the mean of its Neighbours, keeping the
        /// offsets of the boundary nodes fixed.
        /// </summary>
        static void SolveHarmonicOffsets(double[][] offsets, int[][] neighbours, int numOfBoundaryNodes)
        {
            // Unknowns are the interior nodes, local ids numOfBoundaryNodes onward; with none, the
            // boundary offsets are all there is.
            int numOfUnknowns = offsets.Length - numOfBoundaryNodes;
            if (numOfUnknowns == 0)
                return;

            double[] b = new double[numOfUnknowns];
            double[] r = new double[numOfUnknowns];
            double[] z = new double[numOfUnknowns];
            double[] p = new double[numOfUnknowns];
            double[] Ap = new double[numOfUnknowns];

            // Apply multiplies by the graph Laplacian restricted to the interior: degree times own
            // value minus interior neighbour values. Boundary neighbours are known and moved to
            // the right-hand side.
            Action<double[], double[]> Apply = (vector, result) =>
            {
                for (int i = 0; i < numOfUnknowns; i++)
                {
                    int[] myNeighbours = neighbours[numOfBoundaryNodes + i];
                    double sum = myNeighbours.Length * vector[i];
                    foreach (int neighbour in myNeighbours)
                    {
                        if (neighbour >= numOfBoundaryNodes)
                            sum -= vector[neighbour - numOfBoundaryNodes];
                    }
                    result[i] = sum;
                }
            };

            // The three coordinates are independent systems with the same matrix, solved one after
            // another.
            for (int k = 0; k < 3; k++)
            {
                double bNorm = 0;
                for (int i = 0; i < numOfUnknowns; i++)
                {
                    // b holds the solution being iterated, started from the current offsets; r
                    // first holds the right-hand side, the sum of boundary neighbour offsets.
                    b[i] = offsets[numOfBoundaryNodes + i][k];
                    double s = 0;
                    foreach (int neighbour in neighbours[numOfBoundaryNodes + i])
                    {
                        if (neighbour < numOfBoundaryNodes)
                            s += offsets[neighbour][k];
                    }
                    r[i] = s;
                    bNorm += s * s;
                }

                // Conjugate gradients, started from the current offsets.
                Apply(b, Ap);
                double rNorm = 0;
                for (int i = 0; i < numOfUnknowns; i++)
                {
                    // Turns r into the residual of the starting guess; with no preconditioner the
                    // first search direction z equals it.
                    r[i] = r[i] - Ap[i];
                    z[i] = r[i];
                    rNorm += r[i] * r[i];
                }
                // Compares squared norms, so a relative residual of about 1e-13 stops the
                // iteration. The floor keeps the tolerance from being exactly zero.
                double tolerance = 1e-26 * Math.Max(bNorm, 1e-300);

                // The iteration cap bounds the work in case rounding prevents the residual from
                // ever reaching the tolerance.
                for (int iteration = 0; iteration < 10 * numOfUnknowns + 100 && rNorm > tolerance; iteration++)
                {
                    Apply(z, Ap);
                    double zNorm = 0;
                    for (int i = 0; i < numOfUnknowns; i++)
                        zNorm += z[i] * Ap[i];
                    // A non-positive or NaN curvature along z means no further useful step, so the
                    // current b is kept.
                    if (!(zNorm > 0))
                        break;
                    double alpha = rNorm / zNorm;

                    double rNormNext = 0;
                    for (int i = 0; i < numOfUnknowns; i++)
                    {
                        b[i] += alpha * z[i];
                        r[i] -= alpha * Ap[i];
                        rNormNext += r[i] * r[i];
                    }
                    double beta = rNormNext / rNorm;
                    for (int i = 0; i < numOfUnknowns; i++)
                        z[i] = r[i] + beta * z[i];
                    rNorm = rNormNext;
                }

                // At the solution each interior offset equals the mean of its neighbours' offsets.
                for (int i = 0; i < numOfUnknowns; i++)
                    offsets[numOfBoundaryNodes + i][k] = b[i];
            }
        }

        static double[] Subtract(double[] a, double[] b)
        {
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }

        static double[] Cross(double[] a, double[] b)
        {
            return new double[]
            {
                a[1] * b[2] - a[2] * b[1],
                a[2] * b[0] - a[0] * b[2],
                a[0] * b[1] - a[1] * b[0]
            };
        }
    }
}
