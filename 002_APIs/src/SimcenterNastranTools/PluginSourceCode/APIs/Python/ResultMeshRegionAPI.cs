/*
 * Base for Python wrappers of a named region on a result mesh. It stores the result name, region
 * name and region type, which subclasses and ValidateForResult use together with the shared
 * MeshDataService.
 */
using CaeGlobals;

namespace APIs.Python
{
    public abstract class ResultMeshRegionAPI : BaseAPI
    {
        private readonly string _resultName;
        private readonly string _name;
        private readonly RegionTypeEnum _regionType;
        /// <summary>
        /// Internal so subclasses, such as the surface wrapper, can query the service directly.
        /// </summary>
        internal readonly MeshDataService MeshService;

        [PythonAPI("The existing result mesh region name.", Returns = "str")]
        public string name
        {
            get { return _name; }
        }

        internal string ResultName
        {
            get { return _resultName; }
        }

        internal RegionTypeEnum RegionType
        {
            get { return _regionType; }
        }

        internal ResultMeshRegionAPI(
            string resultName,
            string name,
            RegionTypeEnum regionType,
            MeshDataService meshService)
        {
            _resultName = resultName;
            _name = name;
            _regionType = regionType;
            MeshService = meshService;
        }

        internal void ValidateForResult(string resultName)
        {
            // Ordinal comparison: the result names must match exactly, character for character,
            // before any mesh lookup.
            if (!System.String.Equals(
                _resultName,
                resultName,
                System.StringComparison.Ordinal))
            {
                throw new PythonAPIException(
                    "The region '" + _name
                    + "' belongs to a different result.");
            }

            // Only then does the service check the region under its type, so a result mismatch is
            // always reported first.
            MeshService.ValidateUserRegion(
                _resultName,
                _regionType,
                _name);
        }
    }
}
