using CaeGlobals;
using System;

namespace CaeMesh
{
    /// <summary>
    /// Splits the tetrahedral mesh of a solid base part (the master region) by a splitter surface (the
    /// slave region), offset in its normal direction; the cut is remeshed with the sizes and the Hausdorff
    /// distance, or kept exactly on the surface.
    /// </summary>
    [Serializable]
    public class SplitPartMeshData : IMasterSlaveMultiRegion
    {
        // Variables                                                                                                                
        private string _masterRegionName;
        private RegionTypeEnum _masterRegionType;
        private int[] _masterCreationIds;
        private Selection _masterCreationData;
        private string _slaveRegionName;
        private RegionTypeEnum _slaveRegionType;
        private int[] _slaveCreationIds;
        private Selection _slaveCreationData;
        private double _offset;
        private double _maxH;
        private double _minH;
        private double _hausdorff;
        private bool _exact;


        // Properties                                                                                                               
        public string MasterRegionName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        public RegionTypeEnum MasterRegionType { get { return _masterRegionType; } set { _masterRegionType = value; } }
        public int[] MasterCreationIds { get { return _masterCreationIds; } set { _masterCreationIds = value; } }
        public Selection MasterCreationData { get { return _masterCreationData; } set { _masterCreationData = value; } }
        public string SlaveRegionName { get { return _slaveRegionName; } set { _slaveRegionName = value; } }
        public RegionTypeEnum SlaveRegionType { get { return _slaveRegionType; } set { _slaveRegionType = value; } }
        public int[] SlaveCreationIds { get { return _slaveCreationIds; } set { _slaveCreationIds = value; } }
        public Selection SlaveCreationData { get { return _slaveCreationData; } set { _slaveCreationData = value; } }
        // The base part is the master region
        public string BasePartRegionName { get { return _masterRegionName; } set { _masterRegionName = value; } }
        public RegionTypeEnum BasePartRegionType { get { return _masterRegionType; } set { _masterRegionType = value; } }
        public int[] BasePartCreationIds { get { return _masterCreationIds; } set { _masterCreationIds = value; } }
        /// <summary>
        /// The offset of the cut from the splitter surface in its normal direction.
        /// </summary>
        public double Offset { get { return _offset; } set { _offset = value; } }
        public double MaxH { get { return _maxH; } set { _maxH = value; } }
        public double MinH { get { return _minH; } set { _minH = value; } }
        public double Hausdorff { get { return _hausdorff; } set { _hausdorff = value; } }
        /// <summary>
        /// True if the cut follows the splitter surface exactly instead of being remeshed.
        /// </summary>
        public bool Exact { get { return _exact; } set { _exact = value; } }


        // Constructors                                                                                                             
        public SplitPartMeshData(RegionTypeEnum basePartRegionType, string basePartRegionName,
                                 RegionTypeEnum splitterRegionType, string splitterRegionName)
        {
            _masterRegionType = basePartRegionType;
            _masterRegionName = basePartRegionName;
            _slaveRegionType = splitterRegionType;
            _slaveRegionName = splitterRegionName;
            _offset = 0;
            _maxH = 1000;
            _minH = 0;
            _hausdorff = 0.01;
            _exact = false;
        }
    }
}
