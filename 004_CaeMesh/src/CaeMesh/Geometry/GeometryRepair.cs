using System;

namespace CaeMesh
{
    /// <summary>
    /// The operations of a CAD geometry repair, handed to the CAD kernel as the bits of KernelOptions,
    /// and its tolerance (NaN: taken from the size of each part).
    /// </summary>
    [Serializable]
    public class GeometryRepair
    {
        // Properties                                                                                                               
        public bool SewFaces { get; set; }
        public bool FixShape { get; set; }
        public bool RemoveSmallFaces { get; set; }
        public bool RemoveSmallEdges { get; set; }
        public bool FuseFaces { get; set; }
        public bool JoinEdges { get; set; }
        public double Tolerance { get; set; }
        /// <summary>
        /// The selected operations as bits: 1 sew faces, 2 fix shape, 4 remove small faces, 8 remove small
        /// edges, 16 fuse faces, 32 join edges.
        /// </summary>
        public int KernelOptions
        {
            get
            {
                return (SewFaces ? 1 : 0) | (FixShape ? 2 : 0) | (RemoveSmallFaces ? 4 : 0) |
                       (RemoveSmallEdges ? 8 : 0) | (FuseFaces ? 16 : 0) | (JoinEdges ? 32 : 0);
            }
        }


        // Constructors                                                                                                             
        public GeometryRepair()
        {
            Tolerance = double.NaN;
        }
    }
}
