/*
 * Caches per-part lookups used while planning sweeps, each keyed by BasePart.PartId. On the first
 * request for a part, a getter computes the value from the part, the geometry or a supplied
 * delegate, stores it, and returns that same instance on every later request. Callers therefore
 * share one object, and changes they make to it are seen by later callers. Apart from the
 * validation and extension caches, other arguments do not enter the key: a later
 * GetSmoothSurfaceIdGroups call with a different angleDeg returns the groups cached for the first
 * angle.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;
namespace CaeMesh {
    public class SweepPartMaps {
        private Dictionary<int, Dictionary<int, HashSet<int>>> _partIdSurfaceIdSurfaceNeighbourIds;
        private Dictionary<int, Dictionary<int, HashSet<int>>> _partIdVertexIdEdgeIds;
        private Dictionary<int, List<HashSet<int>>> _partIdSmoothSurfaceIdGroups;
        private Dictionary<int, bool> _partIdIsTransfiniteBlock;
        /// <summary>
        /// Starts empty for each part; GetSurfaceIdFaceData hands out the dictionary for callers to
        /// fill.
        /// </summary>
        private Dictionary<int, Dictionary<int, GeomFaceData>> _partIdSurfaceIdFaceData;
        private Dictionary<int, Dictionary<int[], double[]>> _partIdSurfaceIdPairAngles;
        private Dictionary<int, Dictionary<string, SweepBlockValidation>> _partIdSourceValidations;
        private Dictionary<int, Dictionary<string, HashSet<int>>> _partIdSourceExtensions;
        /// <summary>
        /// All maps start empty, and entries are only added, never removed.
        /// </summary>
        public SweepPartMaps() {
            _partIdSurfaceIdSurfaceNeighbourIds = new Dictionary<int, Dictionary<int, HashSet<int>>>();
            _partIdVertexIdEdgeIds = new Dictionary<int, Dictionary<int, HashSet<int>>>();
            _partIdSmoothSurfaceIdGroups = new Dictionary<int, List<HashSet<int>>>();
            _partIdIsTransfiniteBlock = new Dictionary<int, bool>();
            _partIdSurfaceIdFaceData = new Dictionary<int, Dictionary<int, GeomFaceData>>();
            _partIdSurfaceIdPairAngles = new Dictionary<int, Dictionary<int[], double[]>>();
            _partIdSourceValidations = new Dictionary<int, Dictionary<string, SweepBlockValidation>>();
            _partIdSourceExtensions = new Dictionary<int, Dictionary<string, HashSet<int>>>();
        }
        public Dictionary<int, HashSet<int>> GetSurfaceIdSurfaceNeighbourIds(BasePart part) {
            if (_partIdSurfaceIdSurfaceNeighbourIds.TryGetValue(part.PartId, out var surfaceIdSurfaceNeighbourIds)) {
                return surfaceIdSurfaceNeighbourIds;
            }
            surfaceIdSurfaceNeighbourIds = part.Visualization.GetSurfaceIdSurfaceNeighbourIds();
            _partIdSurfaceIdSurfaceNeighbourIds.Add(part.PartId, surfaceIdSurfaceNeighbourIds);
            return surfaceIdSurfaceNeighbourIds;
        }
        public Dictionary<int, HashSet<int>> GetVertexIdEdgeIds(BasePart part) {
            if (_partIdVertexIdEdgeIds.TryGetValue(part.PartId, out var vertexIdEdgeIds)) {
                return vertexIdEdgeIds;
            }
            vertexIdEdgeIds = part.Visualization.GetVertexIdEdgeIds();
            _partIdVertexIdEdgeIds.Add(part.PartId, vertexIdEdgeIds);
            return vertexIdEdgeIds;
        }
        /// <summary>
        /// The delegate runs only on the first query for a part; later calls return the cached
        /// result even if a different delegate is passed.
        /// </summary>
        public bool IsTransfiniteBlock(BasePart part, Func<BasePart, bool> isTransfiniteBlock) {
            if (_partIdIsTransfiniteBlock.TryGetValue(part.PartId, out var result)) {
                return result;
            }
            result = isTransfiniteBlock.Invoke(part);
            _partIdIsTransfiniteBlock.Add(part.PartId, result);
            return result;
        }
        public List<HashSet<int>> GetSmoothSurfaceIdGroups(FeMesh geometry, BasePart part, double angleDeg) {
            if (_partIdSmoothSurfaceIdGroups.TryGetValue(part.PartId, out var surfaceIdGroups)) {
                return surfaceIdGroups;
            }
            surfaceIdGroups = geometry.GetSmoothSurfaceIdGroups(part, angleDeg);
            _partIdSmoothSurfaceIdGroups.Add(part.PartId, surfaceIdGroups);
            return surfaceIdGroups;
        }
        /// <summary>
        /// Computes nothing itself: the first call creates and stores an empty dictionary, and
        /// later calls return that same dictionary with whatever callers have added.
        /// </summary>
        public Dictionary<int, GeomFaceData> GetSurfaceIdFaceData(BasePart part) {
            if (_partIdSurfaceIdFaceData.TryGetValue(part.PartId, out var surfaceIdFaceData)) {
                return surfaceIdFaceData;
            }
            surfaceIdFaceData = new Dictionary<int, GeomFaceData>();
            _partIdSurfaceIdFaceData.Add(part.PartId, surfaceIdFaceData);
            return surfaceIdFaceData;
        }
        public Dictionary<int[], double[]> GetSurfaceIdPairAngles(FeMesh geometry, BasePart part) {
            if (_partIdSurfaceIdPairAngles.TryGetValue(part.PartId, out var surfaceIdPairAngles)) {
                return surfaceIdPairAngles;
            }
            surfaceIdPairAngles = geometry.GetSurfaceIdPairAngles(part);
            _partIdSurfaceIdPairAngles.Add(part.PartId, surfaceIdPairAngles);
            return surfaceIdPairAngles;
        }
        /// <summary>
        /// The cache is two-level: part id, then a string key built from the flag and the source
        /// set, so one part can hold validations for several source sets.
        /// </summary>
        public SweepBlockValidation GetSweepBlockValidation(BasePart part, HashSet<int> sourceSurfaceIds, bool sharedSurfacesKnown, Func<SweepBlockValidation> validate) {
            if (!_partIdSourceValidations.TryGetValue(part.PartId, out var map)) {
                map = new Dictionary<string, SweepBlockValidation>();
                _partIdSourceValidations.Add(part.PartId, map);
            }
            // Sorting makes the key independent of set order. Example: {5, 2, 9} with
            // sharedSurfacesKnown true gives "shared:2,5,9", and the same set with false gives
            // "alone:2,5,9".
            string key = (sharedSurfacesKnown ? "shared:" : "alone:") + string.Join(",", sourceSurfaceIds.OrderBy(id => id));
            if (map.TryGetValue(key, out var validation)) {
                return validation;
            }
            // validate runs only on a cache miss, and its result is stored even if it reports a
            // failed validation.
            validation = validate.Invoke();
            map.Add(key, validation);
            return validation;
        }
        /// <summary>
        /// Same two-level caching as GetSweepBlockValidation, with keys prefixed "derived:" or
        /// "selected:". The returned set is the cached instance.
        /// </summary>
        public HashSet<int> GetExtendedSourceSurfaceIds(BasePart part, HashSet<int> sourceSurfaceIds, bool derived, Func<HashSet<int>> extend) {
            if (!_partIdSourceExtensions.TryGetValue(part.PartId, out var map)) {
                map = new Dictionary<string, HashSet<int>>();
                _partIdSourceExtensions.Add(part.PartId, map);
            }
            string key = (derived ? "derived:" : "selected:") + string.Join(",", sourceSurfaceIds.OrderBy(id => id));
            if (map.TryGetValue(key, out var extended)) {
                return extended;
            }
            extended = extend.Invoke();
            map.Add(key, extended);
            return extended;
        }
    }
}
