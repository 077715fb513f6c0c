using System;
using System.Collections.Generic;
using CaeGlobals;

namespace CaeMesh {
    /// <summary>
    /// Cache for the exploded view offsets computed from the assembly contact graph.
    /// It is valid while the exploding direction, the tolerance and the state of the
    /// exploded view parts do not change.
    /// </summary>
    public class DisassemblyExplodedViewCache {
        private int _explodedDirection;
        private double _tolerance;
        /// <summary>
        /// IsValidFor compares names index by index, so callers must always pass them in the same
        /// sorted order.
        /// </summary>
        private string[] _partNames; // sorted names of the exploded view parts
        private double[] _partState;
        private ExplodedViewStagedOffsets _stagedOffsets;

        /// <summary>
        /// Number of stages to animate; 1 when no staged offsets are cached.
        /// </summary>
        public int StepCount {
            get {
                if (_stagedOffsets == null) {
                    // Without cached offsets, the view animates in a single step.
                    return 1;
                }
                return _stagedOffsets.StepCount;
            }
        }

        /// <summary>
        /// Builds a cache with the offsets computed for the given state.
        /// </summary>
        public DisassemblyExplodedViewCache(int explodedDirection, double tolerance, string[] sortedPartNames,
                                            double[] partState, ExplodedViewStagedOffsets stagedOffsets) {
            _explodedDirection = explodedDirection;
            _tolerance = tolerance;
            _partNames = sortedPartNames;
            _partState = partState;
            _stagedOffsets = stagedOffsets;
        }

        /// <summary>
        /// State vector of the exploded view parts, used to detect changes in the
        /// geometry between cache builds.
        /// </summary>
        public static double[] GetPartState(FeMesh mesh, string[] sortedPartNames) {
            // There are 7 values per part: the node count, then the min and max of the bounding
            // box in x, y and z.
            double[] state = new double[7 * sortedPartNames.Length];
            int i = 0;
            for (int k = 0; k < sortedPartNames.Length; k++) {
                if (!mesh.Parts.TryGetValue(sortedPartNames[k], out BasePart part)) {
                    // A part missing from the mesh leaves its 7 slots at zero, which keeps the
                    // slots of later parts aligned.
                    i += 7;
                    continue;
                }
                state[i++] = (part.NodeLabels != null ? part.NodeLabels.Length : 0);
                BoundingBox box = part.BoundingBox;
                state[i++] = box.MinX;
                state[i++] = box.MinY;
                state[i++] = box.MinZ;
                state[i++] = box.MaxX;
                state[i++] = box.MaxY;
                state[i++] = box.MaxZ;
            }
            return state;
        }

        /// <summary>
        /// Tells if the cached offsets are valid for the given state, i.e. for the same
        /// geometry, exploding direction and tolerance.
        /// </summary>
        public bool IsValidFor(int explodedDirection, double tolerance, string[] sortedPartNames, double[] partState) {
            // The tolerance must match exactly. A recomputed tolerance that differs even in its
            // last bit invalidates the cache.
            if (_explodedDirection != explodedDirection || _tolerance != tolerance) {
                return false;
            }
            // The lengths are checked first, so the element loops below stay in range.
            if (_partNames.Length != sortedPartNames.Length || _partState.Length != partState.Length) {
                return false;
            }
            for (int i = 0; i < _partNames.Length; i++) {
                if (!string.Equals(_partNames[i], sortedPartNames[i], StringComparison.Ordinal)) {
                    return false;
                }
            }
            for (int i = 0; i < _partState.Length; i++) {
                // Exact comparison means any change in node count or bounding box, however small,
                // invalidates the cache.
                if (_partState[i] != partState[i]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the offsets of every part for the given exploded view scale factor,
        /// or null if no staged offsets are cached.
        /// </summary>
        public Dictionary<string, double[]> GetPartOffsets(double scaleFactor, bool sequential) {
            if (_stagedOffsets == null) {
                return null;
            }
            return _stagedOffsets.GetPartOffsets(scaleFactor, sequential);
        }
    }
}
