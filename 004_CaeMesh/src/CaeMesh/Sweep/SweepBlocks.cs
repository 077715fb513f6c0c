using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;

namespace CaeMesh
{
    /// <summary>
    /// Parallel arrays with one entry per block: index k of each array describes block k, so all
    /// arrays must have the same length. The arrays are held and handed out by reference, not
    /// copied.
    /// </summary>
    public class SweepBlocks
    {
        private int[][] _sourceSurfaceIds;
        private int[][] _sideSurfaceIds;
        private int[][] _targetSurfaceIds;
        /// <summary>
        /// Per block, its layer groups, each group an array of edge ids.
        /// </summary>
        private int[][][] _layerGroupEdgeIds;
        private double[][] _arrowStarts;
        private double[][] _arrowDirections;
        /// <summary>
        /// Null entries mark blocks that are not revolved.
        /// </summary>
        private double[][] _revolveAxes;

        /// <summary>
        /// Source surfaces of each block.
        /// </summary>
        public int[][] SourceSurfaceIds { get { return _sourceSurfaceIds; } }

        /// <summary>
        /// Surfaces to be swept within each block.
        /// </summary>
        public int[][] SideSurfaceIds { get { return _sideSurfaceIds; } }

        /// <summary>
        /// Target surfaces of each block.
        /// </summary>
        public int[][] TargetSurfaceIds { get { return _targetSurfaceIds; } }

        /// <summary>
        /// Layer group edge ids of each block.
        /// </summary>
        public int[][][] LayerGroupEdgeIds { get { return _layerGroupEdgeIds; } }

        /// <summary>
        /// Start point and direction of each block's arrow, paired by index.
        /// </summary>
        public double[][] ArrowStarts { get { return _arrowStarts; } }
        public double[][] ArrowDirections { get { return _arrowDirections; } }

        /// <summary>
        /// Eje de revolucion de cada bloque; null para un bloque no revolucionado.
        /// </summary>
        public double[][] RevolveAxes { get { return _revolveAxes; } }

        /// <summary>
        /// True cuando algun bloque se barrio en rotacion.
        /// </summary>
        public bool HasRevolvedBlocks { get { return _revolveAxes.Any((axis) => axis != null); } }

        /// <summary>
        /// When revolveAxes is omitted, it becomes an all-null array as long as sourceSurfaceIds.
        /// This keeps RevolveAxes aligned with the other arrays, and sourceSurfaceIds must then be
        /// non-null.
        /// </summary>
        public SweepBlocks(
            int[][] sourceSurfaceIds,
            int[][] sideSurfaceIds,
            int[][] targetSurfaceIds,
            int[][][] layerGroupEdgeIds,
            double[][] arrowStarts,
            double[][] arrowDirections,
            double[][] revolveAxes = null)
        {
            _sourceSurfaceIds = sourceSurfaceIds;
            _sideSurfaceIds = sideSurfaceIds;
            _targetSurfaceIds = targetSurfaceIds;
            _layerGroupEdgeIds = layerGroupEdgeIds;
            _arrowStarts = arrowStarts;
            _arrowDirections = arrowDirections;
            // undefined => all swept in place (non-revolved)
            _revolveAxes = revolveAxes != null ? revolveAxes : new double[sourceSurfaceIds.Length][];
        }

        /// <summary>
        /// The mesh receives these same arrays, so later changes to either side are shared. The
        /// axes go out as null unless some block is revolved.
        /// </summary>
        public void CopyToSweepMesh(SweepMesh sweepMesh)
        {
            sweepMesh.BlockSourceSurfaceIds = _sourceSurfaceIds;
            sweepMesh.BlockSideSurfaceIds = _sideSurfaceIds;
            sweepMesh.BlockTargetSurfaceIds = _targetSurfaceIds;
            sweepMesh.LayerGroupEdgeIds = _layerGroupEdgeIds;
            sweepMesh.BlockArrowStarts = _arrowStarts;
            sweepMesh.BlockArrowDirections = _arrowDirections;
            sweepMesh.BlockRevolveAxes = HasRevolvedBlocks ? _revolveAxes : null;
        }

        /// <summary>
        /// Concatenates in enumeration order, so the blocks of each input are renumbered after
        /// those of the inputs before it. RevolveAxes is never null, so the axes stay aligned; no
        /// inputs give an empty set.
        /// </summary>
        public static SweepBlocks Merge(IEnumerable<SweepBlocks> blocks)
        {
            var sourceSurfaceIds = new List<int[]>();
            var sideSurfaceIds = new List<int[]>();
            var targetSurfaceIds = new List<int[]>();
            var layerGroupEdgeIds = new List<int[][]>();
            var arrowStarts = new List<double[]>();
            var arrowDirections = new List<double[]>();
            var revolveAxes = new List<double[]>();

            foreach (var block in blocks)
            {
                sourceSurfaceIds.AddRange(block.SourceSurfaceIds);
                sideSurfaceIds.AddRange(block.SideSurfaceIds);
                targetSurfaceIds.AddRange(block.TargetSurfaceIds);
                layerGroupEdgeIds.AddRange(block.LayerGroupEdgeIds);
                arrowStarts.AddRange(block.ArrowStarts);
                arrowDirections.AddRange(block.ArrowDirections);
                revolveAxes.AddRange(block.RevolveAxes);
            }

            return new SweepBlocks(
                sourceSurfaceIds.ToArray(), sideSurfaceIds.ToArray(), targetSurfaceIds.ToArray(),
                layerGroupEdgeIds.ToArray(), arrowStarts.ToArray(), arrowDirections.ToArray(),
                revolveAxes.ToArray());
        }
    }

    /// <summary>
    /// The outcome of checking one candidate block. Derived values come from the caller's delegate
    /// on the first request only, and later delegates are ignored.
    /// </summary>
    public class SweepBlockValidation
    {
        private readonly string _error;
        private readonly int[] _sideSurfaceIds;
        private readonly int[] _targetSurfaceIds;
        private readonly List<int[]> _layerSideSurfaceIds;
        private readonly int[] _directionEdgeIds;

        private readonly bool _reachedTarget;
        private readonly bool _unlikeEnds;

        private readonly string _qualityError;

        // Computed on first request and cached.
        private HashSet<int> _wallEdgeIds;
        /// <summary>
        /// Nullable so that a false answer is cached as well as a true one.
        /// </summary>
        private bool? _prismatic;
        private int[][][] _layerGroupEdgeIds;
        private bool _arrowFound;
        private double[] _arrowStart;
        private double[] _arrowDirection;

        public string Error { get { return _error; } }
        public int[] TargetSurfaceIds { get { return _targetSurfaceIds; } }
        public bool ReachedTarget { get { return _reachedTarget; } }
        public bool UnlikeEnds { get { return _unlikeEnds; } }
        public string QualityError { get { return _qualityError; } }

        public SweepBlockValidation(
            string error, int[] sideSurfaceIds, int[] targetSurfaceIds,
            List<int[]> layerSideSurfaceIds, int[] directionEdgeIds,
            bool reachedTarget, bool unlikeEnds, string qualityError)
        {
            _error = error;
            _reachedTarget = reachedTarget;
            _unlikeEnds = unlikeEnds;
            _qualityError = qualityError;
            _sideSurfaceIds = sideSurfaceIds;
            _targetSurfaceIds = targetSurfaceIds;
            _layerSideSurfaceIds = layerSideSurfaceIds;
            _directionEdgeIds = directionEdgeIds;
        }

        /// <summary>
        /// Copies out the members, so that the caller never holds the arrays kept here.
        /// </summary>
        public void CopyTo(out int[] sideSurfaceIds, out int[] targetSurfaceIds,
            out List<int[]> layerSideSurfaceIds, out int[] directionEdgeIds)
        {
            sideSurfaceIds = _sideSurfaceIds != null ? _sideSurfaceIds.ToArray() : null;
            targetSurfaceIds = _targetSurfaceIds != null ? _targetSurfaceIds.ToArray() : null;
            layerSideSurfaceIds = _layerSideSurfaceIds != null ?
                _layerSideSurfaceIds.Select((ids) => ids.ToArray()).ToList() : null;
            directionEdgeIds = _directionEdgeIds != null ? _directionEdgeIds.ToArray() : null;
        }
        /// <summary>
        /// The cached set itself is returned, so a caller's changes alter the cache. A null result
        /// is not cached, so find runs again next time.
        /// </summary>
        public HashSet<int> GetWallEdgeIds(Func<HashSet<int>> find)
        {
            if (_wallEdgeIds == null)
                _wallEdgeIds = find();
            return _wallEdgeIds;
        }

        public bool IsPrismatic(Func<bool> tell)
        {
            if (!_prismatic.HasValue)
                _prismatic = tell();
            return _prismatic.Value;
        }

        /// <summary>
        /// Copies out the cached groups.
        /// </summary>
        public int[][][] GetLayerGroupEdgeIds(Func<int[][][]> find)
        {
            if (_layerGroupEdgeIds == null)
                _layerGroupEdgeIds = find();
            // Copies the outer array and each group array, but the innermost edge id arrays are
            // shared.
            return _layerGroupEdgeIds.Select((groups) => groups.ToArray()).ToArray();
        }

        /// <summary>
        /// Copies out the cached arrow, so that the caller never holds the arrays kept here.
        /// </summary>
        public void GetArrow(Func<double[][]> find, out double[] arrowStart, out double[] arrowDirection)
        {
            // A flag rather than a null test, so null arrow parts are cached too. find must return
            // at least two entries: the start, then the direction.
            if (!_arrowFound)
            {
                var arrow = find();
                _arrowStart = arrow[0];
                _arrowDirection = arrow[1];
                _arrowFound = true;
            }
            arrowStart = _arrowStart != null ? _arrowStart.ToArray() : null;
            arrowDirection = _arrowDirection != null ? _arrowDirection.ToArray() : null;
        }
    }

    /// <summary>
    /// The result of the automatic sweep block detection, together with a stamp of the
    /// parts it was computed from.
    /// </summary>
    public class SweepDetectionData
    {
        /// <summary>
        /// The blocks found by the detection. Null when none were found.
        /// </summary>
        private SweepBlocks _blocks;

        /// <summary>
        /// Partial blocks of the detection. Null when there are none.
        /// </summary>
        private SweepBlocks _partialBlocks;

        /// <summary>
        /// The reason why no blocks were found.
        /// </summary>
        private string _error;

        /// <summary>
        /// The name of the part the error refers to.
        /// </summary>
        private string _errorPartName;

        /// <summary>
        /// Ids of the parts that can be swept. Empty, not null, when there are none.
        /// </summary>
        private HashSet<int> _sweepablePartIds;

        // Stamp of the parts the data was computed from (see GetStamp).
        private string _stamp;

        // All the partitions found, best scoring first, and their scores.
        private SweepBlocks[] _directions;
        private double[] _directionScores;
        private Dictionary<int, string> _unreachedPartReasons;

        public SweepBlocks Blocks { get { return _blocks; } }
        public SweepBlocks PartialBlocks { get { return _partialBlocks; } }
        public string Error { get { return _error; } }
        public string ErrorPartName { get { return _errorPartName; } }
        public HashSet<int> SweepablePartIds { get { return _sweepablePartIds; } }
        public string Stamp { get { return _stamp; } }

        /// <summary>
        /// The partitions found, best scoring first, and the score of each.
        /// </summary>
        public SweepBlocks[] Directions { get { return _directions; } }
        public double[] DirectionScores { get { return _directionScores; } }
        public Dictionary<int, string> UnreachedPartReasons { get { return _unreachedPartReasons; } }

        /// <summary>
        /// True when any of the blocks is revolved.
        /// </summary>
        public bool IsRevolved { get { return _blocks != null && _blocks.HasRevolvedBlocks; } }

        public SweepDetectionData(SweepBlocks blocks, string error, string errorPartName,
            HashSet<int> sweepablePartIds, string stamp, SweepBlocks partialBlocks = null,
            IList<SweepBlocks> directions = null, IList<double> directionScores = null,
            Dictionary<int, string> unreachedPartReasons = null)
        {
            _blocks = blocks;
            _partialBlocks = partialBlocks;
            _error = error;
            _errorPartName = errorPartName;
            // Never null, so callers can test membership without a check.
            _sweepablePartIds = sweepablePartIds != null ? sweepablePartIds : new HashSet<int>();
            _stamp = stamp;
            _unreachedPartReasons = unreachedPartReasons != null ?
                unreachedPartReasons : new Dictionary<int, string>();
            if (directions == null || directionScores == null)
            {
                _directions = blocks != null ? new[] { blocks } : new SweepBlocks[0];
                _directionScores = blocks != null ? new[] { 0d } : new double[0];
                return;
            }
            // Best scoring first
            var order = Enumerable.Range(0, directions.Count).
                OrderByDescending((i => directionScores[i])).ToArray();
            _directions = order.Select((i) => directions[i]).ToArray();
            _directionScores = order.Select((i) => directionScores[i]).ToArray();
        }

        /// <summary>
        /// A rendering of the parts' ids, counts, bounding boxes, edge lengths and face
        /// areas, to tell whether the parts changed since the data was computed.
        /// </summary>
        public static string GetStamp(IEnumerable<BasePart> parts)
        {
            // Parts are rendered in the order given, so the same parts in another order give a
            // different stamp. Each part reads: id|faces|edges|vertices, six coordinates,
            // edge-length fold, face-area fold, then ';'.
            var sb = new System.Text.StringBuilder();
            foreach (var part in parts)
            {
                var vis = part.Visualization;
                sb.Append(part.PartId);
                sb.Append('|');
                sb.Append(vis == null ? 0 : vis.FaceCount);
                sb.Append('|');
                sb.Append(vis == null || vis.EdgeCellIdsByEdge == null ? 0 : vis.EdgeCellIdsByEdge.Length);
                sb.Append('|');
                sb.Append(vis == null || vis.VertexNodeIds == null ? 0 : vis.VertexNodeIds.Length);
                var bb = part.BoundingBox;
                if (bb != null)
                {
                    // Coordinates are taken relative to the part's offset, where a missing offset
                    // counts as zero.
                    var offset = part.Offset != null ? part.Offset : new double[3];
                    var step = GetCoordinateStep(bb);
                    AppendCoordinate(sb, bb.MinX - offset[0], step);
                    AppendCoordinate(sb, bb.MinY - offset[1], step);
                    AppendCoordinate(sb, bb.MinZ - offset[2], step);
                    AppendCoordinate(sb, bb.MaxX - offset[0], step);
                    AppendCoordinate(sb, bb.MaxY - offset[1], step);
                    AppendCoordinate(sb, bb.MaxZ - offset[2], step);
                    // What the coordinates do not say about the part: its edge
                    // lengths and face areas.
                    var boxSize = GetBoxSize(bb);
                    // Areas grow with the square of the size, so their step is 1e-7 * size². For a
                    // box of size 10, lengths snap at 1e-6 and areas at 1e-5.
                    AppendMeasures(sb, vis, step, step * boxSize);
                }
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A step proportional to the part, so that noise around a coordinate
        /// snaps to the same step point.
        /// </summary>
        private static double GetCoordinateStep(BoundingBox bb)
        {
            // For a box of size 200 the step is 2e-5, so 12.3456 renders as 617280.
            return 1e-7 * GetBoxSize(bb);
        }

        private static double GetBoxSize(BoundingBox bb)
        {
            var size = System.Math.Max(bb.MaxX - bb.MinX,
                System.Math.Max(bb.MaxY - bb.MinY, bb.MaxZ - bb.MinZ));
            // Catches zero, negative and NaN sizes as well as infinite ones. The size falls back
            // to 1, so the step is never zero.
            if (!(size > 0) || double.IsInfinity(size))
                size = 1;
            return size;
        }

        /// <summary>
        /// Edge length and face area folds, snapped at the caller's steps.
        /// </summary>
        private static void AppendMeasures(System.Text.StringBuilder sb, VisualizationData vis,
            double lengthStep, double areaStep)
        {
            if (vis == null)
                return;
            sb.Append('|');
            sb.Append(FoldMeasures(vis.EdgeLengths, lengthStep));
            sb.Append('|');
            sb.Append(FoldMeasures(vis.FaceAreas, areaStep));
        }

        /// <summary>
        /// An order-sensitive fold with multiplier 31. In the default unchecked context it wraps on
        /// overflow instead of throwing. Non-finite values are skipped, and a null array folds to
        /// 0, the same as an empty one.
        /// </summary>
        private static long FoldMeasures(double[] measures, double step)
        {
            long hash = 0;
            if (measures == null)
                return hash;
            for (int i = 0; i < measures.Length; i++)
            {
                var m = measures[i];
                if (!double.IsNaN(m) && !double.IsInfinity(m))
                    hash = hash * 31 + (long)System.Math.Round(m / step);
            }
            return hash;
        }

        private static void AppendCoordinate(System.Text.StringBuilder sb, double value, double step)
        {
            sb.Append('|');
            // Adding 0d turns a negative zero into zero, so a value that rounds to zero from below
            // prints the same as one from above. "R" with the invariant culture keeps the text the
            // same on every machine.
            sb.Append((System.Math.Round(value / step) + 0d)
                .ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
