/*
 * Builds and holds a layered node grid for sweeping a source surface mesh through a block. Every
 * layer repeats the same set of source node indices, so grid node (layer, node) sits at the flat
 * index layer * NumNodes + node. Create reads the source elements from Gmsh and builds their
 * adjacency tables. It then walks the wall surface meshes outwards from the edges they share with
 * the source, copies the resulting node lines into the grid, tags the interior nodes and records
 * imprint pins. CreateFromLayers fills the same tables from given arrays, and BlendPinnedLines
 * moves the pinned columns.
 */
using CaeGlobals;
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// Mesh data of a sweep block. The source surface mesh is the base of a
    /// node grid which consists of layers: layer 0 contains the source surface
    /// nodes and the following layers the nodes of the node lines, which are
    /// traced along the side surfaces in the sweep direction.
    /// </summary>
    public class SweepMeshData
    {
        /// <summary>
        /// Gmsh element type codes for the 3-node triangle and the 4-node quadrangle; source
        /// elements of any other type are rejected.
        /// </summary>
        private const int GmshTriangleType = 2;
        private const int GmshQuadrangleType = 3;

        /// <summary>
        /// Number of nodes in each layer, equal to the number of distinct source surface nodes;
        /// every per-layer array is sized by it.
        /// </summary>
        private int _numNodes;
        private int _numLayers;
        /// <summary>
        /// Node tags of the whole grid, layer after layer, addressed through Index(layer, node).
        /// </summary>
        private IntPtr[] _nodeTags;
        /// <summary>
        /// Coordinates as x, y, z triples in the same order as _nodeTags, so the length is 3 *
        /// _numLayers * _numNodes.
        /// </summary>
        private double[] _coords;
        /// <summary>
        /// One flag per source node, that is per column through all layers; true where the column
        /// is fixed by a wall node line or, after blending, by a pin.
        /// </summary>
        private bool[] _isBoundaryNode;
        /// <summary>
        /// Indices of the columns whose flag is false, rebuilt whenever the flags change.
        /// </summary>
        private int[] _interiorNodes;
        /// <summary>
        /// Pinned columns and their last-layer target coordinates share one index; both stay null
        /// when nothing is pinned.
        /// </summary>
        private int[] _pinnedNodes;
        private double[][] _pinnedTargetCoors;
        /// <summary>
        /// Source elements as arrays of layer-0 node indices, with parallel arrays for their Gmsh
        /// type and surface id.
        /// </summary>
        private int[][] _sourceElements;
        private int[] _sourceElementTypes;
        private int[] _sourceElementSurfaceIds;
        /// <summary>
        /// Compressed adjacency: the neighbours of node i are _adjNodes from _adjStart[i] up to but
        /// not including _adjStart[i + 1]; _nodeElementStart and _nodeElements list the source
        /// elements of each node the same way.
        /// </summary>
        private int[] _adjStart;
        private int[] _adjNodes;
        private int[] _nodeElementStart;
        private int[] _nodeElements;
        /// <summary>
        /// Layer-0 index to Gmsh tag and the reverse lookup, used to place node lines and pins in
        /// the grid.
        /// </summary>
        private IntPtr[] _sourceTags;
        private Dictionary<IntPtr, int> _sourceTagIndex;

        public int NumNodes { get { return _numNodes; } }
        public int NumLayers { get { return _numLayers; } }
        public IntPtr[] NodeTags { get { return _nodeTags; } }
        public double[] Coords { get { return _coords; } }
        public bool[] IsBoundaryNode { get { return _isBoundaryNode; } }
        public int[] InteriorNodes { get { return _interiorNodes; } }
        public int[] PinnedNodes
        {
            // Returns a fresh empty array instead of null when no node is pinned, so callers can
            // loop without a check.
            get { return _pinnedNodes ?? new int[0]; }
        }
        public int[][] SourceElements { get { return _sourceElements; } }
        public int[] SourceElementTypes { get { return _sourceElementTypes; } }
        public int[] SourceElementSurfaceIds { get { return _sourceElementSurfaceIds; } }
        public int[] AdjStart { get { return _adjStart; } }
        public int[] AdjNodes { get { return _adjNodes; } }
        public int[] NodeElementStart { get { return _nodeElementStart; } }
        public int[] NodeElements { get { return _nodeElements; } }

        private SweepMeshData()
        {
        }

        /// <summary>
        /// Flat grid index; with 100 nodes per layer, node 5 of layer 2 is 2 * 100 + 5 = 205.
        /// </summary>
        public int Index(int layer, int node)
        {
            return layer * _numNodes + node;
        }

        public void GetCoor(int layer, int node, double[] coor)
        {
            // For grid index 205 the triple starts at 615; coor must hold at least three values.
            int i = 3 * (layer * _numNodes + node);
            coor[0] = _coords[i];
            coor[1] = _coords[i + 1];
            coor[2] = _coords[i + 2];
        }

        public void SetCoor(int layer, int node, double[] coor)
        {
            // Writes straight into the array returned by Coords, so readers of that array see the
            // change at once.
            int i = 3 * (layer * _numNodes + node);
            _coords[i] = coor[0];
            _coords[i + 1] = coor[1];
            _coords[i + 2] = coor[2];
        }

        /// <summary>
        /// Average edge length of the source surface mesh
        /// </summary>
        public double GetAverageSourceEdgeLength()
        {
            // Each element contributes each of its sides once, closing the ring from the last node
            // back to the first, so a side shared by two elements counts twice; only layer-0
            // coordinates are read because source indices equal layer-0 grid indices.
            int n = 0;
            double len = 0;
            for (int i = 0; i < _sourceElements.Length; i++)
            {
                int[] elem = _sourceElements[i];
                for (int j = 0; j < elem.Length; j++)
                {
                    int j0 = 3 * elem[j];
                    int j1 = 3 * elem[(j + 1) % elem.Length];
                    // For a single triangle with sides 3, 4 and 5 the sum is 12 over n = 3, giving
                    // an average of 4.
                    len += Math.Sqrt(Math.Pow(_coords[j1] - _coords[j0], 2)
                        + Math.Pow(_coords[j1 + 1] - _coords[j0 + 1], 2)
                        + Math.Pow(_coords[j1 + 2] - _coords[j0 + 2], 2));
                    n++;
                }
            }
            // Returns 0 instead of dividing by zero when there are no elements.
            return n > 0 ? len / n : 0;
        }

        /// <summary>
        /// Build the node grid of a sweep block: the nodes of the source and
        /// the wall surfaces and the node lines that connect corresponding
        /// nodes of the source and the target surface
        /// </summary>
        public static SweepMeshData Create(SweepBlock block,
            Dictionary<int, int[]> surfaceIdEdgeIds)
        {
            // The order of the steps matters: ReadSourceMesh sets _numNodes and the tag index that
            // LayOutSweepLines needs, and PinImprintLines relies on the layer count and boundary
            // flags set by LayOutSweepLines.
            SweepMeshData data = new SweepMeshData();
            // Coordinates are gathered from source and wall surfaces together, because layer 0
            // takes them from the source and the later boundary layers take them from the walls.
            Dictionary<IntPtr, double[]> tagCoor = GetNodeCoordinates(
                block.SourceSurfaceIds.Union(block.WallSurfaceIds));
            data.ReadSourceMesh(block);
            Dictionary<IntPtr, List<IntPtr>> boundaryLines =
                TraceWallSweepLines(block, surfaceIdEdgeIds);
            data.LayOutSweepLines(boundaryLines, tagCoor);
            data.PinImprintLines(block);
            return data;
        }

        /// <summary>
        /// Pin the last layer nodes of the imprint edges to the nodes of their
        /// edge copies. The pinned nodes take the node tags of the copies and
        /// their coordinates are transferred to the node grid by
        /// BlendPinnedLines
        /// </summary>
        private void PinImprintLines(SweepBlock block)
        {
            // Returns with _pinnedNodes left null when the block has no imprint edge pairs.
            if (block.ImprintEdgeCopyIds == null || block.ImprintEdgeCopyIds.Count == 0)
            {
                return;
            }
            List<int> pinnedNodes = new List<int>();
            List<double[]> pinnedTargetCoors = new List<double[]>();
            foreach (KeyValuePair<int, int> pair in block.ImprintEdgeCopyIds)
            {
                // The nodes of the edge given by the dictionary value must be source mesh nodes,
                // while the key edge supplies the tags and coordinates that the last layer takes
                // over.
                GetOrderedCurveNodes(pair.Value, out IntPtr[] targetTags, out double[] targetCoors);
                GetOrderedCurveNodes(pair.Key, out IntPtr[] sourceTags, out double[] sourceCoors);
                // Nodes are paired by their position along both curves, so the node counts must
                // match.
                if (targetTags.Length != sourceTags.Length)
                {
                    throw new CaeException("An edge splitting the sweep target and the edge of the source " +
                        "below it carry a different number of nodes.");
                }
                // match the order of the edge copy nodes to the imprint edge nodes
                AlignCurveNodes(targetCoors, ref sourceTags, ref sourceCoors);
                for (int i = 0; i < targetTags.Length; i++)
                {
                    // The tag lookup turns each value edge node into the grid column j that gets
                    // pinned.
                    if (!_sourceTagIndex.TryGetValue(targetTags[i], out int j))
                    {
                        throw new CaeException("A node of an edge splitting the sweep source was not found " +
                            "in the source mesh.");
                    }
                    // boundary nodes are already constrained by the side surfaces
                    if (_isBoundaryNode[j] || pinnedNodes.Contains(j))
                    {
                        continue;
                    }
                    // The first pair to reach a column decides its target; only the last-layer tag
                    // changes now, while the coordinates wait in _pinnedTargetCoors.
                    pinnedNodes.Add(j);
                    pinnedTargetCoors.Add(new double[] { sourceCoors[3 * i], sourceCoors[3 * i + 1], sourceCoors[3 * i + 2] });
                    // This overwrites the tag that LayOutSweepLines gave the column in the last
                    // layer.
                    _nodeTags[Index(_numLayers - 1, j)] = sourceTags[i];
                }
            }
            // If every matched node was a boundary node, the fields stay null and BlendPinnedLines
            // does nothing.
            if (pinnedNodes.Count == 0)
            {
                return;
            }
            _pinnedNodes = pinnedNodes.ToArray();
            _pinnedTargetCoors = pinnedTargetCoors.ToArray();
        }

        /// <summary>
        /// Transfer the coordinates of the pinned nodes to the structured node
        /// grid blending them along the sweep direction. Call after the
        /// optimization of the node grid.
        /// </summary>
        /// <returns>True, if the node grid was modified</returns>
        public bool BlendPinnedLines()
        {
            // Without pins the grid is left unchanged and false is returned.
            if (_pinnedNodes == null || _pinnedNodes.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < _pinnedNodes.Length; i++)
            {
                int j = _pinnedNodes[i];
                int n = Index(_numLayers - 1, j);
                double[] d = new double[3];
                for (int k = 0; k < 3; k++)
                {
                    // d is the offset from the current last-layer position of the column to its
                    // stored target.
                    d[k] = _pinnedTargetCoors[i][k] - _coords[3 * n + k];
                }
                for (int l = 1; l < _numLayers; l++)
                {
                    // The factor grows linearly from 1/(L-1) in layer 1 to 1 in the last layer,
                    // and layer 0 is not moved; with five layers and d = (0, 0, 0.4), layers 1 to
                    // 4 move by 0.1, 0.2, 0.3 and 0.4 in z, so the last layer lands on the target.
                    double f = l / (double)(_numLayers - 1);
                    int m = Index(l, j);
                    for (int k = 0; k < 3; k++)
                    {
                        _coords[3 * m + k] += f * d[k];
                    }
                }
                // The pinned column counts as boundary from now on, so it drops out of the
                // interior list rebuilt below.
                _isBoundaryNode[j] = true;
            }
            List<int> interiorNodes = new List<int>();
            for (int i = 0; i < _numNodes; i++)
            {
                if (!_isBoundaryNode[i])
                {
                    interiorNodes.Add(i);
                }
            }
            // A second call finds the last layer already at the targets, so d is about zero, yet
            // it still returns true.
            _interiorNodes = interiorNodes.ToArray();
            return true;
        }

        /// <summary>
        /// Node tags and coordinates of a curve, ordered by walking from its
        /// first bounding point always to the nearest remaining node.
        /// </summary>
        private static void GetOrderedCurveNodes(int edgeId,
            out IntPtr[] tags, out double[] coor)
        {
            // Nodes of the curve including its end points, in the order Gmsh returns them.
            Gmsh.Model.Mesh.GetNodes(out IntPtr[] tags_in, out double[] coor_in,
                1, edgeId, includeBoundary: true, returnParamCoord: false);
            // The first bounding point of the curve starts the walk; its coordinates come from
            // evaluating that point entity.
            Gmsh.Model.GetAdjacencies(1, edgeId, out _, out int[] vertexTags);
            Gmsh.Model.GetValue(0, vertexTags[0], new double[] { 0, 0, 0 },
                out double[] origin);
            int n = tags_in.Length;
            bool[] used = new bool[n];
            tags = new IntPtr[n];
            coor = new double[3 * n];
            // Greedy nearest-neighbour walk: each step takes the unused node closest to the node
            // chosen last, beginning at the bounding point, so the work grows with the square of
            // the node count.
            for (int i = 0; i < n; i++)
            {
                int nearest = -1;
                double dmin = double.MaxValue;
                for (int j = 0; j < n; j++)
                {
                    if (used[j])
                    {
                        continue;
                    }
                    double d = Math.Pow(coor_in[3 * j] - origin[0], 2)
                        + Math.Pow(coor_in[3 * j + 1] - origin[1], 2)
                        + Math.Pow(coor_in[3 * j + 2] - origin[2], 2);
                    // On equal distances the node met first in Gmsh order wins, since only a
                    // strictly smaller distance replaces it.
                    if (d < dmin)
                    {
                        dmin = d;
                        nearest = j;
                    }
                }
                used[nearest] = true;
                tags[i] = tags_in[nearest];
                Array.Copy(coor_in, 3 * nearest, coor, 3 * i, 3);
                // The chosen node becomes the origin for the next step.
                origin = new double[] { coor_in[3 * nearest], coor_in[3 * nearest + 1],
                    coor_in[3 * nearest + 2] };
            }
        }

        /// <summary>
        /// Reverse the order of the target curve nodes, if the source curve,
        /// shifted by the mean offset, fits them better in reverse order.
        /// </summary>
        private static void AlignCurveNodes(double[] sourceCoor,
            ref IntPtr[] targetTags, ref double[] targetCoor)
        {
            // All coordinate arrays hold n x, y, z triples, so source and target must have the
            // same node count.
            int n = targetTags.Length;
            double[] shift = new double[3];
            // shift is the mean of target minus source over all nodes, which does not depend on
            // the node order.
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    shift[j] += (targetCoor[3 * i + j] - sourceCoor[3 * i + j]) / n;
                }
            }
            double fitting = 0;
            double fitting_reversed = 0;
            // Both sums add absolute coordinate differences between the shifted source and the
            // target, once position by position and once with the target read backwards; for
            // source x = 0, 1, 2 and target x = 12, 11, 10 the shift is 10, the direct sum is 2 +
            // 0 + 2 = 4 and the reversed sum is 0, so the target gets reversed.
            for (int i = 0; i < n; i++)
            {
                int j = n - 1 - i;
                for (int k = 0; k < 3; k++)
                {
                    double d = sourceCoor[3 * i + k] + shift[k];
                    fitting += Math.Abs(d - targetCoor[3 * i + k]);
                    fitting_reversed += Math.Abs(d - targetCoor[3 * j + k]);
                }
            }
            // On a tie the current order is kept.
            if (fitting_reversed >= fitting)
            {
                return;
            }
            // New arrays replace the ref arguments, so the caller's variables then point to the
            // reversed copies.
            IntPtr[] reversedTags = new IntPtr[n];
            double[] reversedCoor = new double[3 * n];
            for (int i = 0; i < n; i++)
            {
                reversedTags[i] = targetTags[n - 1 - i];
                Array.Copy(targetCoor, 3 * (n - 1 - i), reversedCoor, 3 * i, 3);
            }
            targetTags = reversedTags;
            targetCoor = reversedCoor;
        }

        /// <summary>
        /// Create a node grid from element layers, e.g. layers of an unstructured
        /// 3d mesh. The layer 0 must contain the (constrained) nodes of the source
        /// and the last layer the nodes of the target.
        /// </summary>
        public static SweepMeshData CreateFromLayers(int[][] sourceElements,
            int[] sourceElementSurfaceIds, IntPtr[] nodeTags, double[] coords,
            bool[] isBoundaryNode, int numLayers)
        {
            // An empty source has no elements to sweep, so it is rejected up front.
            if (sourceElements == null || sourceElements.Length == 0)
            {
                throw new CaeException("The sweep source mesh is empty.");
            }
            // One element layer needs two node layers.
            if (numLayers < 2)
            {
                throw new CaeException("A sweep block must have at least one element layer.");
            }
            SweepMeshData data = new SweepMeshData();
            // The node count per layer comes from the length of the boundary flag array, and the
            // size check below compares both tables against it.
            data._numNodes = isBoundaryNode.Length;
            data._numLayers = numLayers;
            data._sourceElements = sourceElements;
            data._isBoundaryNode = isBoundaryNode;
            data._nodeTags = nodeTags;
            data._coords = coords;
            // The fields are assigned before this check; on failure the exception discards the
            // object.
            if (nodeTags.Length != numLayers * data._numNodes
                || coords.Length != 3 * numLayers * data._numNodes)
            {
                throw new CaeException("The sweep node tables have an inconsistent size.");
            }
            // The element type is inferred from the node count alone.
            data._sourceElementTypes = new int[sourceElements.Length];
            for (int i = 0; i < sourceElements.Length; i++)
            {
                if (sourceElements[i].Length == 3)
                {
                    data._sourceElementTypes[i] = GmshTriangleType;
                }
                else if (sourceElements[i].Length == 4)
                {
                    data._sourceElementTypes[i] = GmshQuadrangleType;
                }
                else
                {
                    throw new CaeException("A sweep source element must have three or four nodes.");
                }
            }
            // Without surface ids every element gets surface id 0.
            data._sourceElementSurfaceIds = sourceElementSurfaceIds
                ?? new int[sourceElements.Length];
            // the source nodes are the nodes of layer 0
            data._sourceTags = new IntPtr[data._numNodes];
            data._sourceTagIndex = new Dictionary<IntPtr, int>();
            for (int i = 0; i < data._numNodes; i++)
            {
                data._sourceTags[i] = nodeTags[i];
                // If a tag repeats in layer 0, the lookup keeps its last index.
                data._sourceTagIndex[nodeTags[i]] = i;
            }
            // Columns not flagged as boundary become the interior nodes.
            List<int> interiorNodes = new List<int>();
            for (int i = 0; i < data._numNodes; i++)
            {
                if (!isBoundaryNode[i])
                {
                    interiorNodes.Add(i);
                }
            }
            data._interiorNodes = interiorNodes.ToArray();
            // Adjacency is built from the given elements, whose entries are layer-0 node indices
            // below the node count.
            data.BuildAdjacency();

            return data;
        }

        /// <summary>
        /// A node on several surfaces is returned for each of them; its tag keeps the coordinates
        /// of the last surface read.
        /// </summary>
        private static Dictionary<IntPtr, double[]> GetNodeCoordinates(IEnumerable<int> surfaceIds)
        {
            Dictionary<IntPtr, double[]> tagCoor = new Dictionary<IntPtr, double[]>();
            foreach (int id in surfaceIds)
            {
                Gmsh.Model.Mesh.GetNodes(out IntPtr[] tags, out double[] coor, 2, id,
                    includeBoundary: true, returnParamCoord: false);
                for (int i = 0; i < tags.Length; i++)
                {
                    double[] c = new double[3];
                    Array.Copy(coor, 3 * i, c, 0, 3);
                    tagCoor[tags[i]] = c;
                }
            }
            return tagCoor;
        }

        /// <summary>
        /// Read the source surface mesh
        /// </summary>
        private void ReadSourceMesh(SweepBlock block)
        {
            // Tags become compact indices from 0 in the order first met, so a node shared by two
            // elements or two source surfaces gets a single index.
            List<int[]> sourceElements = new List<int[]>();
            List<int> types = new List<int>();
            List<int> surfaceIds = new List<int>();
            List<IntPtr> sourceTags = new List<IntPtr>();
            Dictionary<IntPtr, int> sourceTagIndex = new Dictionary<IntPtr, int>();
            foreach (int id in block.SourceSurfaceIds)
            {
                // Gmsh groups the result by element type, with the node tags of all elements of
                // one type in a flat array of n tags per element.
                Gmsh.Model.Mesh.GetElements(out int[] elementTypes,
                    out IntPtr[][] elementTags_in, out IntPtr[][] nodeTags_in, 2, id);
                for (int j = 0; j < elementTypes.Length; j++)
                {
                    int n; // nodes per element
                    // Only the type code is checked; any other type, higher-order ones included,
                    // stops the sweep.
                    if (elementTypes[j] == GmshTriangleType)
                    {
                        n = 3;
                    }
                    else if (elementTypes[j] == GmshQuadrangleType)
                    {
                        n = 4;
                    }
                    else
                    {
                        throw new CaeException("The sweep source surfaces must be meshed with " +
                            "linear triangles or linear quadrilaterals.");
                    }
                    IntPtr[] nodeTags = nodeTags_in[j];
                    for (int e = 0; e < elementTags_in[j].Length; e++)
                    {
                        int[] elem = new int[n];
                        for (int k = 0; k < n; k++)
                        {
                            IntPtr tag = nodeTags[e * n + k];
                            if (!sourceTagIndex.TryGetValue(tag, out int nodeIndex))
                            {
                                nodeIndex = sourceTags.Count;
                                sourceTagIndex.Add(tag, nodeIndex);
                                sourceTags.Add(tag);
                            }
                            elem[k] = nodeIndex;
                        }
                        // Element, type and surface id are appended together, keeping the three
                        // lists parallel.
                        sourceElements.Add(elem);
                        types.Add(elementTypes[j]);
                        surfaceIds.Add(id);
                    }
                }
            }
            // Source surfaces without any elements leave nothing to sweep.
            if (sourceElements.Count == 0)
            {
                throw new CaeException("The sweep source surfaces contain no elements.");
            }
            _numNodes = sourceTags.Count;
            _sourceElements = sourceElements.ToArray();
            _sourceElementTypes = types.ToArray();
            _sourceElementSurfaceIds = surfaceIds.ToArray();
            _sourceTags = sourceTags.ToArray();
            _sourceTagIndex = sourceTagIndex;
            // Adjacency needs _numNodes and _sourceElements, both set just above.
            BuildAdjacency();
        }

        /// <summary>
        /// Adjacency tables of the source surface mesh
        /// </summary>
        private void BuildAdjacency()
        {
            // Sets remove neighbours that are reached again through another element.
            HashSet<int>[] adjacents = new HashSet<int>[_numNodes];
            List<int>[] elements = new List<int>[_numNodes];
            for (int i = 0; i < _numNodes; i++)
            {
                adjacents[i] = new HashSet<int>();
                elements[i] = new List<int>();
            }
            for (int j = 0; j < _sourceElements.Length; j++)
            {
                int[] elem = _sourceElements[j];
                int n = elem.Length;
                // For a triangle, k+1 and k+2 are the two other corners; for a quadrangle, k+1 and
                // k+3 are the corners sharing a side with k, and the opposite corner is skipped,
                // so quad [a, b, c, d] gives a the neighbours b and d.
                int diagonalStep = n == 3 ? 1 : 2;
                for (int k = 0; k < n; k++)
                {
                    adjacents[elem[k]].Add(elem[(k + 1) % n]);
                    adjacents[elem[k]].Add(elem[(k + 1 + diagonalStep) % n]);
                    // Each element is listed once for each of its nodes.
                    elements[elem[k]].Add(j);
                }
            }
            // Prefix sums of the list sizes; a node without elements gets an empty range.
            _adjStart = new int[_numNodes + 1];
            for (int i = 0; i < _numNodes; i++)
            {
                _adjStart[i + 1] = _adjStart[i] + adjacents[i].Count;
            }
            _adjNodes = new int[_adjStart[_numNodes]];
            for (int i = 0; i < _numNodes; i++)
            {
                // Within a range, neighbours follow the set's enumeration order.
                adjacents[i].CopyTo(_adjNodes, _adjStart[i]);
            }
            _nodeElementStart = new int[_numNodes + 1];
            for (int i = 0; i < _numNodes; i++)
            {
                _nodeElementStart[i + 1] = _nodeElementStart[i] + elements[i].Count;
            }
            _nodeElements = new int[_nodeElementStart[_numNodes]];
            for (int i = 0; i < _numNodes; i++)
            {
                elements[i].CopyTo(_nodeElements, _nodeElementStart[i]);
            }
        }

        /// <summary>
        /// Trace the node lines which connect the corresponding source and wall
        /// surface nodes along the sweep direction. Returns a dictionary, which
        /// maps every source node on the wall surfaces to its node line starting
        /// from that node (layer 0).
        /// </summary>
        private static Dictionary<IntPtr, List<IntPtr>> TraceWallSweepLines(SweepBlock block,
            Dictionary<int, int[]> surfaceIdEdgeIds)
        {
            // the start of the sweep lines is located on the edges that are
            // shared between the source and the wall surfaces
            HashSet<int> sourceEdgeIds = new HashSet<int>();
            HashSet<int> wallEdgeIds = new HashSet<int>();
            // Surfaces without an entry in surfaceIdEdgeIds contribute no edges.
            foreach (int id in block.SourceSurfaceIds)
            {
                if (surfaceIdEdgeIds.TryGetValue(id, out int[] edgeIds))
                {
                    sourceEdgeIds.UnionWith(edgeIds);
                }
            }
            foreach (int id in block.WallSurfaceIds)
            {
                if (surfaceIdEdgeIds.TryGetValue(id, out int[] edgeIds))
                {
                    wallEdgeIds.UnionWith(edgeIds);
                }
            }
            // Edges found in both sets carry the layer-0 starts of the node lines; their end
            // points are included.
            HashSet<int> sharedEdgeIds = sourceEdgeIds.Intersect(wallEdgeIds).ToHashSet();
            HashSet<IntPtr> firstNodes = new HashSet<IntPtr>();
            foreach (int edgeId in sharedEdgeIds)
            {
                Gmsh.Model.Mesh.GetNodes(out IntPtr[] nodeTags, out double[] coor,
                    1, edgeId, includeBoundary: true, returnParamCoord: false);
                firstNodes.UnionWith(nodeTags);
            }
            // Without shared edges there is no node to start a line from.
            if (firstNodes.Count == 0)
            {
                throw new CaeException("No edges shared between the source and the side surfaces of "
                    + block.GetDescription() + " were found.");
            }
            // The neighbour map holds every wall node, so its count is the number of nodes the
            // walk has to reach.
            Dictionary<IntPtr, HashSet<IntPtr>> neighbours = GetNodeNeighbours(block.WallSurfaceIds);
            Dictionary<IntPtr, List<IntPtr>> sweepLines = new Dictionary<IntPtr, List<IntPtr>>();
            Dictionary<IntPtr, IntPtr> lineStarts = new Dictionary<IntPtr, IntPtr>();
            foreach (IntPtr tag in firstNodes)
            {
                // Each start node opens a line that holds only itself.
                sweepLines.Add(tag, new List<IntPtr>() { tag });
            }
            // The walk advances one layer per pass: each node of the previous layer must have
            // exactly one neighbour outside its own layer and the layer before, and that neighbour
            // continues its line.
            HashSet<IntPtr> nodesInPreviousDepth = new HashSet<IntPtr>(firstNodes);
            HashSet<IntPtr> nodesSwept = new HashSet<IntPtr>(firstNodes);
            int numNodes = nodesInPreviousDepth.Count;
            int numIterations = 1;
            // If a pass adds no nodes, numNodes stops growing; the cap ends the loop one pass
            // after the number of wall nodes.
            int maxNumIterations = neighbours.Count + 1;
            while (numNodes < neighbours.Count)
            {
                if (numIterations > maxNumIterations)
                {
                    throw new CaeException("The side surfaces of " + block.GetDescription()
                        + " could not be walked layer by layer.");
                }
                HashSet<IntPtr> nodesInCurrentDepth = new HashSet<IntPtr>();
                foreach (IntPtr nodeTag in nodesInPreviousDepth)
                {
                    HashSet<IntPtr> nodesInNextDepth = neighbours[nodeTag].Except(nodesSwept).ToHashSet();
                    // No candidate or several candidates means the layers do not line up, and the
                    // message names the wall surfaces containing the node.
                    if (nodesInNextDepth.Count != 1)
                    {
                        throw new CaeException("The number of element layers is not the same " +
                            "on all side surfaces of " + block.GetDescription() + ": it changes at " +
                            "a node of " + DescribeSurfacesAtNode(block.WallSurfaceIds, nodeTag) +
                            ". Use the same number of elements on all edges that follow the sweep direction.");
                    }
                    IntPtr nodeInNextDepth = nodesInNextDepth.First();
                    // the next node belongs to the line started by the
                    // source node of the current node
                    if (!lineStarts.TryGetValue(nodeTag, out IntPtr lineStart))
                    {
                        lineStart = nodeTag;
                    }
                    // Recording the start for the new node lets the next pass extend the same
                    // line.
                    lineStarts[nodeInNextDepth] = lineStart;
                    sweepLines[lineStart].Add(nodeInNextDepth);
                    nodesInCurrentDepth.Add(nodeInNextDepth);
                }
                // Only the previous and the current layer are kept as swept, which is enough to
                // keep the walk from turning back.
                nodesSwept = new HashSet<IntPtr>(nodesInPreviousDepth);
                nodesSwept.UnionWith(nodesInCurrentDepth);
                nodesInPreviousDepth = nodesInCurrentDepth;
                // With three element layers on the walls, passes add layers 1, 2 and 3, ending
                // with numIterations 4, the number of node layers.
                numNodes += nodesInPreviousDepth.Count;
                numIterations++;
            }
            // a single element layer needs two node layers
            if (numIterations < 2)
            {
                throw new CaeException("The side surfaces of " + block.GetDescription()
                    + " must be divided into at least one element layer.");
            }
            // all node lines must come up to the target surface
            foreach (KeyValuePair<IntPtr, List<IntPtr>> pair in sweepLines)
            {
                // With numIterations 4, every line must hold 4 tags, from layer 0 to the last
                // layer.
                if (pair.Value.Count != numIterations)
                {
                    throw new CaeException("The side surfaces of " + block.GetDescription()
                        + " do not form a single structured grid.");
                }
            }
            // Keys are the layer-0 tags on the shared edges.
            return sweepLines;
        }

        /// <summary>
        /// Create a structured node grid from node lines whose nodes lay out on
        /// the surface meshes along the sweep direction
        /// </summary>
        private void LayOutSweepLines(Dictionary<IntPtr, List<IntPtr>> boundaryLines,
            Dictionary<IntPtr, double[]> tagCoor)
        {
            // All lines have the same length after the check in TraceWallSweepLines, so the first
            // gives the layer count.
            _numLayers = boundaryLines.First().Value.Count;
            _nodeTags = new IntPtr[_numLayers * _numNodes];
            _coords = new double[3 * _numLayers * _numNodes];
            // Columns start as interior; the loop over node lines below marks the boundary ones.
            _isBoundaryNode = new bool[_numNodes];

            // all source surface nodes constrain the layer 0
            for (int i = 0; i < _numNodes; i++)
            {
                // Layer-0 tags and coordinates come directly from the source nodes, in source
                // index order.
                _nodeTags[i] = _sourceTags[i];
                if (!tagCoor.TryGetValue(_sourceTags[i], out double[] c))
                {
                    throw new CaeException("A sweep source node without coordinates was encountered.");
                }
                _coords[3 * i] = c[0];
                _coords[3 * i + 1] = c[1];
                _coords[3 * i + 2] = c[2];
            }
            // node lines of the wall surfaces give the boundary nodes of the
            // following layers
            foreach (KeyValuePair<IntPtr, List<IntPtr>> pair in boundaryLines)
            {
                // The line start must be a source mesh node; its index selects the column.
                if (!_sourceTagIndex.TryGetValue(pair.Key, out int i))
                {
                    throw new CaeException("A sweep wall node was not found in the source surface mesh.");
                }
                _isBoundaryNode[i] = true;
                // Layer 0 is already filled, so the line is copied from its second tag on.
                for (int j = 1; j < _numLayers; j++)
                {
                    IntPtr nodeTag = pair.Value[j];
                    int index = Index(j, i);
                    _nodeTags[index] = nodeTag;
                    if (!tagCoor.TryGetValue(nodeTag, out double[] c))
                    {
                        throw new CaeException("A sweep wall node without coordinates was encountered.");
                    }
                    _coords[3 * index] = c[0];
                    _coords[3 * index + 1] = c[1];
                    _coords[3 * index + 2] = c[2];
                }
            }
            // The interior list holds every column that no node line reached.
            List<int> interiorNodes = new List<int>();
            for (int i = 0; i < _numNodes; i++)
            {
                if (!_isBoundaryNode[i])
                {
                    interiorNodes.Add(i);
                }
            }
            _interiorNodes = interiorNodes.ToArray();
            Gmsh.Model.Mesh.GetMaxNodeTag(out IntPtr maxNodeTag);
            // new node tags for the interior nodes of all layers above layer 0
            int nextNodeTag = maxNodeTag.ToInt32() + 1;
            for (int i = 1; i < _numLayers; i++)
            {
                for (int j = 0; j < _interiorNodes.Length; j++)
                {
                    // Numbering runs layer by layer; with maximum tag 1000 and two interior
                    // columns, layer 1 gets 1001 and 1002 and layer 2 gets 1003 and 1004, while
                    // the coordinates of these nodes are left at zero here.
                    _nodeTags[Index(i, _interiorNodes[j])] = (IntPtr)nextNodeTag++;
                }
            }
        }

        private static string DescribeSurfacesAtNode(IEnumerable<int> surfaceIds, IntPtr nodeTag)
        {
            List<string> names = new List<string>();
            // Surfaces are listed in ascending id, for example "surface 3 and surface 7"; the
            // result is empty if no wall surface has the node.
            foreach (int id in surfaceIds.OrderBy(id => id))
            {
                Gmsh.Model.Mesh.GetNodes(out IntPtr[] tags, out double[] coor,
                    2, id, includeBoundary: true, returnParamCoord: false);
                // Each surface's node list is fetched again here; the method is called only while
                // building an error message.
                if (tags.Contains(nodeTag))
                {
                    names.Add("surface " + id);
                }
            }
            return string.Join(" and ", names);
        }

        private static Dictionary<IntPtr, HashSet<IntPtr>> GetNodeNeighbours(IEnumerable<int> surfaceIds)
        {
            // diagonalStep is not assigned here; every path that reaches its use sets it first,
            // because other node counts throw.
            int n = 0, diagonalStep; // nodes per element and diagonal offset
            int dim = 0, order = 0, numPrimaryNodes = 0;
            double[] localNodeCoord = null;
            Dictionary<IntPtr, HashSet<IntPtr>> neighbours = new Dictionary<IntPtr, HashSet<IntPtr>>();
            foreach (int id in surfaceIds)
            {
                Gmsh.Model.Mesh.GetElements(out int[] elementTypes,
                    out IntPtr[][] elementTags, out IntPtr[][] nodeTags, 2, id);
                for (int i = 0; i < elementTypes.Length; i++)
                {
                    // The element properties give the node count n of this type, which selects the
                    // neighbour rule.
                    Gmsh.Model.Mesh.GetElementProperties(elementTypes[i],
                        ref dim, ref order, ref n, ref localNodeCoord, ref numPrimaryNodes);
                    // Unlike ReadSourceMesh, this check uses the node count rather than the type
                    // code.
                    if (n == 3)
                    {
                        diagonalStep = 1;
                    }
                    else if (n == 4)
                    {
                        diagonalStep = 2;
                    }
                    else
                    {
                        throw new CaeException("The sweep wall surfaces must be meshed with " +
                            "linear triangles or linear quadrilaterals.");
                    }
                    for (int j = 0; j < elementTags[i].Length; j++)
                    {
                        for (int k = 0; k < n; k++)
                        {
                            IntPtr tag = nodeTags[i][j * n + k];
                            if (!neighbours.TryGetValue(tag, out HashSet<IntPtr> nbrs))
                            {
                                nbrs = new HashSet<IntPtr>();
                                neighbours.Add(tag, nbrs);
                            }
                            // Same rule as BuildAdjacency: both other corners of a triangle, or
                            // the two corners sharing a side with node k in a quadrangle.
                            nbrs.Add(nodeTags[i][j * n + (k + 1) % n]);
                            nbrs.Add(nodeTags[i][j * n + (k + 1 + diagonalStep) % n]);
                        }
                    }
                }
            }
            // Keys cover every node of every wall element.
            return neighbours;
        }
    }
}
