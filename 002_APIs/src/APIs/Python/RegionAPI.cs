using CaeGlobals;

namespace APIs.Python
{
    /// <summary>
    /// A named region of the model, made by pmx.create.region, that a model item points at instead of carrying a selection.
    /// </summary>
    public class RegionAPI : BaseAPI
    {
        #region Fields

        // The region types a named region of the model carries
        public static readonly RegionTypeEnum[] NamedRegionTypes = new RegionTypeEnum[]
        {
            RegionTypeEnum.NodeSetName,
            RegionTypeEnum.ElementSetName,
            RegionTypeEnum.SurfaceName,
            RegionTypeEnum.ReferencePointName,
            RegionTypeEnum.PartName,
            RegionTypeEnum.MassSection
        };
        private readonly RegionTypeEnum _regionType;
        private readonly string _name;

        #endregion

        #region Properties

        internal RegionTypeEnum RegionType { get { return _regionType; } }

        [PythonAPI("The name of the region.", Returns = "str")]
        public string name { get { return _name; } }

        #endregion

        #region Constructors

        internal RegionAPI(RegionTypeEnum regionType, string name)
        {
            _regionType = regionType;
            _name = name;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return "Region(region_type='" + _regionType + "', name=" + StringListAPI.ToDisplayString(_name) + ")";
        }

        #endregion
    }
}
