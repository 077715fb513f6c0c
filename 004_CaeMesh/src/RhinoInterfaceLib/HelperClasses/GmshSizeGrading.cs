/*
 * Builds a mesh size field from the existing curve mesh of the current Gmsh model. FromCurveMesh
 * turns each curve element shorter than maxSize into a source point: the element's midpoint, with
 * the element's length as its size. GetSize returns the smallest value of size plus grading times
 * distance over all source points, capped by the incoming lc. The private constructor builds a
 * binary tree of bounding boxes over the points once. Queries then descend that tree and skip any
 * subtree whose lower bound cannot beat the best value found so far.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using GmshCommon;
using System.Linq;
namespace CaeMesh {
    public class GmshSizeGrading {
        private readonly double _grading;
        /// <summary>
        /// Flat xyz triples: source point i sits at indices 3i, 3i+1 and 3i+2, and _sizes[i] holds
        /// that point's element length.
        /// </summary>
        private readonly double[] _coor;
        private readonly double[] _sizes;
        /// <summary>
        /// A permutation of point indices that Build reorders in place, so that each tree node
        /// covers the contiguous range _nodeStarts[n] to _nodeStarts[n]+_nodeCounts[n]-1 of it.
        /// </summary>
        private readonly int[] _pointIds;
        /// <summary>
        /// These five lists run in parallel and are indexed by node number. A box holds min x, y, z
        /// and then max x, y, z. _nodeChildren holds the index of the first of two consecutive
        /// children, or -1 for a leaf.
        /// </summary>
        private readonly List<double[]> _nodeBoxes = new List<double[]>();
        private readonly List<double> _nodeMinSizes = new List<double>();
        private readonly List<int> _nodeStarts = new List<int>();
        private readonly List<int> _nodeCounts = new List<int>();
        private readonly List<int> _nodeChildren = new List<int>();
        private const int _leafSize = 8;
        public int NumOfSizes => _sizes.Length;
        private GmshSizeGrading(double grading, double[] coor, double[] sizes) {
            _grading = grading;
            _coor = coor;
            _sizes = sizes;
            _pointIds = Enumerable.Range(0, sizes.Length).ToArray();
            // The tree is built only when there are points; GetSize returns lc before touching the
            // empty node lists.
            if (sizes.Length > 0) {
                Build(0, sizes.Length, 0);
            }
        }
        public static GmshSizeGrading FromCurveMesh(double grading, double maxSize) {
            var coor = new List<double>();
            var sizes = new List<double>();
            // Reads dimension-1 entities from the current Gmsh model, so the curve mesh must
            // already be generated before this call.
            Gmsh.Model.GetEntities(out var entities, 1);
            foreach (var entity in entities) {
                Gmsh.Model.Mesh.GetElements(out int[] types, out nint[][] elementTagsArr, out nint[][] nn, 1, entity.Item2);
                Gmsh.Model.Mesh.GetNodes(out var nodeTags, out var nodeCoor, 1, entity.Item2, true, false);
                var indices = new Dictionary<nint, int>();
                // Maps each node tag to its position, so that its coordinates are found at
                // nodeCoor[3*position].
                for (int i = 0; i < nodeTags.Length; i++) indices[nodeTags[i]] = i;
                for (int j = 0; j < types.Length; j++) {
                    if (elementTagsArr[j].Length == 0) continue;
                    // k is the number of nodes per element; for example, 12 node tags over 4
                    // elements give k = 2. For higher-order lines, only the first two nodes, the
                    // end nodes in Gmsh ordering, are used.
                    int k = nn[j].Length / elementTagsArr[j].Length;
                    for (int l = 0; l < elementTagsArr[j].Length; l++) {
                        // Elements whose end node tags are missing from the returned node list are
                        // skipped.
                        if (!indices.TryGetValue(nn[j][l * k], out int n1) || !indices.TryGetValue(nn[j][l * k + 1], out int n2)) continue;
                        double dx = nodeCoor[3 * n2] - nodeCoor[3 * n1];
                        double dy = nodeCoor[3 * n2 + 1] - nodeCoor[3 * n1 + 1];
                        double dz = nodeCoor[3 * n2 + 2] - nodeCoor[3 * n1 + 2];
                        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        // Zero-length elements, and elements at or above maxSize, add no source
                        // point.
                        if (length <= 0 || length >= maxSize) continue;
                        coor.Add(nodeCoor[3 * n1] + 0.5 * dx);
                        coor.Add(nodeCoor[3 * n1 + 1] + 0.5 * dy);
                        coor.Add(nodeCoor[3 * n1 + 2] + 0.5 * dz);
                        sizes.Add(length);
                    }
                }
            }
            return new GmshSizeGrading(grading, coor.ToArray(), sizes.ToArray());
        }
        /// <summary>
        /// Matches the shape of a Gmsh size callback; dim and tag are ignored. Example: one source
        /// of size 0.1 at distance 2 with grading 0.3 gives 0.1 + 0.6 = 0.7, so lc = 1.0 returns
        /// 0.7 and lc = 0.5 returns 0.5.
        /// </summary>
        public double GetSize(int dim, int tag, double x, double y, double z, double lc) {
            if (_sizes.Length == 0) {
                return lc;
            }
            return GetSize(0, x, y, z, lc);
        }
        /// <summary>
        /// Branch and bound: best is the smallest value found so far, starting from lc, and it is
        /// passed down and returned so that each later subtree is pruned against it.
        /// </summary>
        private double GetSize(int node, double x, double y, double z, double best) {
            // No point in this node's box can give less than the bound, so the whole subtree is
            // skipped.
            if (GetLowerBound(node, x, y, z) >= best) {
                return best;
            }
            int children = _nodeChildren[node];
            if (children < 0) {
                int end = _nodeStarts[node] + _nodeCounts[node];
                for (int i = _nodeStarts[node]; i < end; i++) {
                    int point = _pointIds[i];
                    double dx = _coor[3 * point] - x;
                    double dy = _coor[3 * point + 1] - y;
                    double dz = _coor[3 * point + 2] - z;
                    double size = _sizes[point] + _grading * Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (size < best) best = size;
                }
                return best;
            }
            int first = children, second = children + 1;
            // Visits the child with the smaller lower bound first, so best drops sooner and the
            // second child is more likely to be pruned.
            if (GetLowerBound(second, x, y, z) < GetLowerBound(first, x, y, z)) {
                first = children + 1;
                second = children;
            }
            best = GetSize(first, x, y, z, best);
            return GetSize(second, x, y, z, best);
        }
        /// <summary>
        /// Per axis, the distance is how far the query lies outside the box, or 0 when it lies
        /// within the box's range. Example: for x in [0, 1] and a query at x = 1.5, dx = 0.5. The
        /// bound is the node's smallest size plus grading times that box distance.
        /// </summary>
        private double GetLowerBound(int node, double x, double y, double z) {
            double[] b = _nodeBoxes[node];
            double dx = Math.Max(0, Math.Max(b[0] - x, x - b[3]));
            double dy = Math.Max(0, Math.Max(b[1] - y, y - b[4]));
            double dz = Math.Max(0, Math.Max(b[2] - z, z - b[5]));
            return _nodeMinSizes[node] + _grading * Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Fills node from the points in _pointIds[start, start+count), then splits it until a node
        /// holds at most _leafSize points.
        /// </summary>
        private int Build(int start, int count, int node) {
            // Starts with inverted extents, so the first point sets both the minimum and the
            // maximum.
            double[] box = new double[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            double minSize = double.MaxValue;
            for (int i = start; i < start + count; i++) {
                int point = _pointIds[i];
                for (int j = 0; j < 3; j++) {
                    box[j] = Math.Min(box[j], _coor[3 * point + j]);
                    box[j + 3] = Math.Max(box[j + 3], _coor[3 * point + j]);
                }
                minSize = Math.Min(minSize, _sizes[point]);
            }
            // The root is appended here; children reuse the placeholder slots their parent
            // reserved.
            if (node == _nodeBoxes.Count) {
                _nodeBoxes.Add(box);
                _nodeMinSizes.Add(minSize);
                _nodeStarts.Add(start);
                _nodeCounts.Add(count);
                _nodeChildren.Add(-1);
            }
            else {
                _nodeBoxes[node] = box;
                _nodeMinSizes[node] = minSize;
                _nodeStarts[node] = start;
                _nodeCounts[node] = count;
            }
            if (count <= _leafSize) {
                return node;
            }
            // Picks the axis with the largest box extent.
            int axis = 0;
            for (int i = 1; i < 3; i++) {
                if (box[i + 3] - box[i] > box[axis + 3] - box[axis]) axis = i;
            }
            // Sorts only this node's range by the chosen coordinate, so each half is spatially
            // compact.
            Array.Sort(_pointIds, start, count, Comparer<int>.Create((a, b) => _coor[3 * a + axis].CompareTo(_coor[3 * b + axis])));
            // For example, count 20 splits 10/10 and count 9 splits 4/5; every child keeps at
            // least 4 points, because only counts above 8 reach here.
            int firstCount = count / 2;
            // Reserves both child slots before recursing, so the two children stay adjacent even
            // though deeper nodes are appended later.
            int firstChild = _nodeBoxes.Count;
            for (int i = 0; i < 2; i++) {
                _nodeBoxes.Add(null);
                _nodeMinSizes.Add(0);
                _nodeStarts.Add(0);
                _nodeCounts.Add(0);
                _nodeChildren.Add(-1);
            }
            _nodeChildren[node] = firstChild;
            Build(start, firstCount, firstChild);
            Build(start + firstCount, count - firstCount, firstChild + 1);
            return node;
        }
    }
}
