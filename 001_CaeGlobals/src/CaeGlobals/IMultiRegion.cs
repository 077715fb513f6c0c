/*
 * Declares the shape of items defined on one region, or on a master region and a slave region,
 * each given by a name, a region type, creation ids and the selection it was created from.
 */
namespace CaeGlobals
{
    public interface IMultiRegion
    {
        string RegionName { get; set; }
        RegionTypeEnum RegionType { get; set; }
        int[] CreationIds { get; set; }
        Selection CreationData { get; set; }
    }

    public interface IMasterSlaveMultiRegion
    {
        string MasterRegionName { get; set; }
        RegionTypeEnum MasterRegionType { get; set; }
        int[] MasterCreationIds { get; set; }
        Selection MasterCreationData { get; set; }
        //
        string SlaveRegionName { get; set; }
        RegionTypeEnum SlaveRegionType { get; set; }
        int[] SlaveCreationIds { get; set; }
        Selection SlaveCreationData { get; set; }
    }
}
