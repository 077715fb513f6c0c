/*
 * Holds one proposed sweep for a part, with its surfaces split into sources, targets and sides,
 * and decides how that proposal meets a neighbouring one across a shared surface. GetConflict and
 * Continue look up the role each candidate gives the shared surface; a null candidate stands for
 * tetrahedral meshing. Target surfaces met by a tetrahedral or source neighbour pass only if every
 * target edge is a wall edge. Two side surfaces are compared through groups of edge centroids
 * matched within a coordinate tolerance.
 */
using CaeGlobals;
using CaeMesh;
using System.Linq;
using System.Collections.Generic;
using System;

namespace CaeMesh {
    public class SweepCellCandidate {
        /// <summary>
        /// Surface roles as plain integers, returned by GetRole and compared in the static checks.
        /// </summary>
        private const int _tetrahedra = 0;
        private const int _source = 1;
        private const int _target = 2;
        private const int _wall = 3;
        private const int _none = 4;
        private readonly int _partId;
        private readonly HashSet<int> _sourceSurfaceIds, _sideSurfaceIds, _targetSurfaceIds;
        private readonly bool _prismatic;
        private readonly HashSet<int> _wallEdgeIds;
        private readonly int[][] _faceEdgeIds;
        /// <summary>
        /// For each side surface, groups of edge centroids; Continue treats the first two groups as
        /// the source and target sides.
        /// </summary>
        private readonly Dictionary<int, double[][][]> _wallIdSideCentroids;
        private readonly SweepBlocks _blocks;
        private readonly double _score;
        public int PartId => _partId;
        public HashSet<int> SourceSurfaceIds => _sourceSurfaceIds;
        public HashSet<int> SideSurfaceIds => _sideSurfaceIds;
        public HashSet<int> TargetSurfaceIds => _targetSurfaceIds;
        public SweepBlocks Blocks => _blocks;
        public double Score => _score;
        public SweepCellCandidate(int partId, int[] sourceSurfaceIds, int[] sideSurfaceIds, int[] targetSurfaceIds, bool prismatic,
            HashSet<int> wallEdgeIds, int[][] faceEdgeIds, Dictionary<int, double[][][]> wallIdSideCentroids,
            SweepBlocks blocks, double score) {
            _partId = partId;
            _sourceSurfaceIds = new HashSet<int>(sourceSurfaceIds);
            _sideSurfaceIds = new HashSet<int>(sideSurfaceIds);
            _targetSurfaceIds = new HashSet<int>(targetSurfaceIds);
            _prismatic = prismatic;
            _wallEdgeIds = wallEdgeIds;
            _faceEdgeIds = faceEdgeIds;
            _wallIdSideCentroids = wallIdSideCentroids;
            _blocks = blocks;
            _score = score;
        }
        /// <summary>
        /// firstSplit is reported only for a target-split result: true when candidateA's target is
        /// involved, false when candidateB's is.
        /// </summary>
        public static SweepCellConflictEnum GetConflict(SweepCellCandidate candidateA, int surfaceA, SweepCellCandidate candidateB, int surfaceB,
            double tolerance, out bool firstSplit) {
            firstSplit = true;
            int roleA = candidateA == null ? _tetrahedra : candidateA.GetRole(surfaceA);
            int roleB = candidateB == null ? _tetrahedra : candidateB.GetRole(surfaceB);
            // A target facing a tetrahedral or source neighbour is tested first, before the
            // general rule that a tetrahedral side means no conflict.
            if (roleA == _target) {
                if (roleB == _tetrahedra || roleB == _source) {
                    if (!candidateA.IsSplitOnlyAlongWalls(surfaceA)) {
                        return SweepCellConflictEnum.TargetSplitInside;
                    }
                    return SweepCellConflictEnum.None;
                }
            }
            if (roleB == _target) {
                if (roleA == _tetrahedra || roleA == _source) {
                    firstSplit = false;
                    if (!candidateB.IsSplitOnlyAlongWalls(surfaceB)) {
                        return SweepCellConflictEnum.TargetSplitInside;
                    }
                    return SweepCellConflictEnum.None;
                }
            }
            // Beyond the target cases above, a null or tetrahedral neighbour never conflicts.
            if (roleA == _tetrahedra || roleB == _tetrahedra) {
                return SweepCellConflictEnum.None;
            }
            if (roleA == _source && roleB == _source) {
                return SweepCellConflictEnum.None;
            }
            if (roleA == _target && roleB == _target) {
                return SweepCellConflictEnum.TargetsMeet;
            }
            if (roleA == _wall && roleB == _wall) {
                // The indexer requires both wall surfaces to have an entry in their side-centroid
                // maps.
                double[][][] sidesA = candidateA._wallIdSideCentroids[surfaceA];
                double[][][] sidesB = candidateB._wallIdSideCentroids[surfaceB];
                if (!AreSameWallSides(sidesA, sidesB, tolerance)) {
                    return SweepCellConflictEnum.WallSidesDiffer;
                }
                return SweepCellConflictEnum.None;//w2w along the same wall sides
            }
            if (roleA == _source && roleB == _wall || roleA == _wall && roleB == _source) {
                return SweepCellConflictEnum.None;
            }
            // A surface in none of a candidate's three sets cannot be classified.
            if (roleA == _none || roleB == _none) {
                return SweepCellConflictEnum.UnsortedSurface;
            }
            // Checked case by case, only a target meeting a wall reaches this line.
            return SweepCellConflictEnum.CapAgainstWall;
        }
        /// <summary>
        /// Returns true for a source or target meeting a source, for a source meeting a target, and
        /// for two walls whose non-cap edge groups match. It returns false for a null candidate and
        /// for any other pair.
        /// </summary>
        public static bool Continue(SweepCellCandidate candidateA, int surfaceA, SweepCellCandidate candidateB, int surfaceB, double tolerance) {
            if (candidateA == null || candidateB == null) {
                return false;
            }
            int roleA = candidateA.GetRole(surfaceA);
            int roleB = candidateB.GetRole(surfaceB);
            if (roleA == _source || roleA == _target) {
                if (roleB == _source) {
                    return true;
                }
            }
            if (roleA == _source && roleB == _target) {
                return true;
            }
            if (roleA == _wall && roleB == _wall) {
                double[][][] sidesA = candidateA._wallIdSideCentroids[surfaceA].Skip(2).ToArray();//skip source and target sides
                double[][][] sidesB = candidateB._wallIdSideCentroids[surfaceB].Skip(2).ToArray();//skip source and target sides
                return AreSameEdgeGroups(sidesA, sidesB, tolerance);
            }
            return false;
        }
        /// <summary>
        /// Returns the first edge of the target face that is not a wall edge, or -1 when there is
        /// none or the candidate is prismatic. _faceEdgeIds is indexed directly by surface id.
        /// </summary>
        public int GetEdgeSplittingTarget(int targetSurfaceId) {
            if (_prismatic) {
                return -1;
            }
            foreach (int edgeId in _faceEdgeIds[targetSurfaceId]) {
                if (!_wallEdgeIds.Contains(edgeId)) {//found a target edge that is not aligned with walls!
                    return edgeId;
                }
            }
            return -1;
        }
        private bool IsSplitOnlyAlongWalls(int targetSurfaceId) {
            return GetEdgeSplittingTarget(targetSurfaceId) < 0;
        }
        /// <summary>
        /// Order matters: a surface found in several sets gets the first matching role, source
        /// before target before side.
        /// </summary>
        private int GetRole(int surfaceId) {
            if (_sourceSurfaceIds.Contains(surfaceId)) {
                return _source;
            }
            if (_targetSurfaceIds.Contains(surfaceId)) {
                return _target;
            }
            if (_sideSurfaceIds.Contains(surfaceId)) {
                return _wall;
            }
            return _none;
        }
        private static bool AreSameWallSides(double[][][] sidesA, double[][][] sidesB, double tolerance) {
            return AreSameEdgeGroups(sidesA, sidesB, tolerance);
        }
        /// <summary>
        /// One-to-one matching: the counts must be equal, and each group in A claims the first
        /// unused group in B that has the same edges.
        /// </summary>
        private static bool AreSameEdgeGroups(double[][][] groupsA, double[][][] groupsB, double tolerance) {
            if (groupsA.Length != groupsB.Length) {
                return false;
            }
            bool[] usedB = new bool[groupsB.Length];
            foreach (double[][] centroidsA in groupsA) {
                int matchIndex = -1;
                for (int i = 0; i < groupsB.Length && matchIndex < 0; i++) {
                    if (!usedB[i] && AreSameEdges(centroidsA, groupsB[i], tolerance)) {
                        matchIndex = i;
                    }
                }
                if (matchIndex < 0) {
                    return false;
                }
                usedB[matchIndex] = true;
            }
            return true;
        }
        /// <summary>
        /// Same count, and every centroid in A has some centroid in B within tolerance on each axis
        /// separately. Example: with tolerance 0.01, (1, 2, 3) matches (1.005, 2, 2.995).
        /// </summary>
        private static bool AreSameEdges(double[][] centroidsA, double[][] centroidsB, double tolerance) {
            if (centroidsA.Length != centroidsB.Length) {
                return false;
            }
            foreach (double[] centroidA in centroidsA) {
                if (!centroidsB.Any(centroidB => {
                    return Math.Abs(centroidA[0] - centroidB[0]) <= tolerance
                        && Math.Abs(centroidA[1] - centroidB[1]) <= tolerance
                        && Math.Abs(centroidA[2] - centroidB[2]) <= tolerance;
                })) {
                    return false;
                }
            }
            return true;
        }
    }
}
