using System.Collections.Generic;
using System.Linq;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// A block of the geometry that can be swept.
    /// 
    /// The source and the target are the two degenerate boundary surfaces, and the walls are the
    /// surfaces that connect the two of them.
    /// </summary>
    public class SweepBlock
    {
        /// <summary>
        /// The sets are readonly and exposed directly, so SetSurfaces and every caller work on the
        /// same instances.
        /// </summary>
        readonly HashSet<int> _sourceSurfaceIds;
        readonly HashSet<int> _wallSurfaceIds;
        readonly HashSet<int> _targetSurfaceIds;

        public HashSet<int> SourceSurfaceIds { get { return _sourceSurfaceIds; } }
        public HashSet<int> WallSurfaceIds { get { return _wallSurfaceIds; } }
        public HashSet<int> TargetSurfaceIds { get { return _targetSurfaceIds; } }

        /// <summary>
        /// The volume of the block.
        /// </summary>
        public int VolumeId { get; set; }

        /// <summary>
        /// The curves a face of the condensed cross-section shares with the blocks it meets lengthwise,
        /// condensed - keyed by the curve of the cross-section - mapped to the curve of the same curve
        /// of this block's cross-section that its geometry was copied as.
        /// </summary>
        public Dictionary<int, int> ImprintEdgeCopyIds { get; set; }

        /// <summary>
        /// The condensed cross-section of this block is the cross-section of another one - shifted
        /// from it by this translation.
        /// </summary>
        public double[] ImprintTranslation { get; set; }

        /// <summary>
        /// Whether the two ends of the block bound it at the two sides of a seam of a revolved one.
        /// </summary>
        public bool ClosesRing { get; set; }

        /// <summary>
        /// Not null - the vector of the axis the block is revolved about -
        /// when the block is a sector revolved from Source inside a full 360-degree solid,
        /// which WallSurfaceIds then lists the wall of.
        /// </summary>
        public double[] RevolveAxis { get; set; }

        /// <summary>
        /// A block counts as revolved only through RevolveAxis being non-null.
        /// </summary>
        public bool IsRevolved { get { return RevolveAxis != null; } }

        public SweepBlock(IEnumerable<int> sourceSurfaceIds, IEnumerable<int> wallSurfaceIds,
                          IEnumerable<int> targetSurfaceIds)
        {
            // The inputs are copied into new sets, so duplicate ids collapse and later changes to
            // the caller's collections do not reach the block.
            _sourceSurfaceIds = new HashSet<int>(sourceSurfaceIds);
            _wallSurfaceIds = new HashSet<int>(wallSurfaceIds);
            _targetSurfaceIds = new HashSet<int>(targetSurfaceIds);
            // Defaults to 1 until the caller assigns the real volume.
            VolumeId = 1;
        }

        /// <summary>
        /// Sets the surfaces of the block. It is used when the block is imported, as by then the two
        /// degerated surfaces are known also at the nodes.
        /// </summary>
        public void SetSurfaces(IEnumerable<int> sourceSurfaceIds, IEnumerable<int> wallSurfaceIds,
                                IEnumerable<int> targetSurfaceIds)
        {
            // Cleared and refilled in place rather than replaced, so references to these sets held
            // elsewhere see the new surfaces.
            _sourceSurfaceIds.Clear();
            _sourceSurfaceIds.UnionWith(sourceSurfaceIds);
            _wallSurfaceIds.Clear();
            _wallSurfaceIds.UnionWith(wallSurfaceIds);
            _targetSurfaceIds.Clear();
            _targetSurfaceIds.UnionWith(targetSurfaceIds);
        }

        public string GetDescription()
        {
            // Sources are listed by ascending id, so the text does not depend on set order.
            // Sources {7, 3} read "the sweep block swept from surface 3, surface 7".
            string method = IsRevolved ? "the sweep block revolved from " : "the sweep block swept from ";
            return method +
                   string.Join(", ", _sourceSurfaceIds.OrderBy((id) => id).Select((id) => "surface " + id));
        }
    }
}
