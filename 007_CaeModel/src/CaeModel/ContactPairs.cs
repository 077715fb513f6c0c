using System;
using System.Drawing;
using CaeGlobals;

namespace CaeModel
{
    [Serializable]
    public enum ContactPairMethod
    {
        NodeToSurface,
        SurfaceToSurface,
        Mortar,
        Massless
    }

    /// <summary>
    /// A contact between a master and a slave surface with the behavior of its surface interaction. Small sliding
    /// applies to the node to surface method; with Adjust the slave nodes within the adjustment size are moved onto
    /// the master surface.
    /// </summary>
    [Serializable]
    public class ContactPair : NamedClass, IMasterSlaveMultiRegion
    {
        // Properties                                                                                                               
        public string SurfaceInteractionName { get; set; }
        public ContactPairMethod Method { get; set; }
        public bool SmallSliding { get; set; }
        public bool Adjust { get; set; }
        public double AdjustmentSize { get; set; }
        public string MasterRegionName { get; set; }
        public RegionTypeEnum MasterRegionType { get; set; }
        public int[] MasterCreationIds { get; set; }
        public Selection MasterCreationData { get; set; }
        public string SlaveRegionName { get; set; }
        public RegionTypeEnum SlaveRegionType { get; set; }
        public int[] SlaveCreationIds { get; set; }
        public Selection SlaveCreationData { get; set; }
        public Color MasterColor { get; set; }
        public Color SlaveColor { get; set; }


        // Constructors                                                                                                             
        public ContactPair(string name, string surfaceInteractionName, string masterRegionName,
                           RegionTypeEnum masterRegionType, string slaveRegionName, RegionTypeEnum slaveRegionType)
            : base(name)
        {
            SurfaceInteractionName = surfaceInteractionName;
            Method = ContactPairMethod.SurfaceToSurface;
            SmallSliding = false;
            Adjust = false;
            AdjustmentSize = double.NaN;
            MasterRegionName = masterRegionName;
            MasterRegionType = masterRegionType;
            SlaveRegionName = slaveRegionName;
            SlaveRegionType = slaveRegionType;
            MasterColor = Color.Yellow;
            SlaveColor = Color.Magenta;
        }
    }
}
