using CaeMesh;

namespace APIs.Python
{
    /// <summary>
    /// A splitting tool made by one of the pmx.create.split_tool_* methods: the geometry feature that defines the cut and the
    /// selections that give its splitter and direction, resolved when the tool is used.
    /// </summary>
    public class SplitToolAPI : BaseAPI
    {
        #region Fields

        private readonly GeometryFeature _geometryFeature;
        private readonly SelectionAPI _splitter;
        private readonly string _splitterArgumentName;
        private readonly SelectionAPI _directionSelection;

        #endregion

        #region Properties

        internal GeometryFeature GeometryFeature { get { return _geometryFeature; } }

        internal SelectionAPI Splitter { get { return _splitter; } }

        internal string SplitterArgumentName { get { return _splitterArgumentName; } }

        internal SelectionAPI DirectionSelection { get { return _directionSelection; } }

        #endregion

        #region Constructors

        internal SplitToolAPI(GeometryFeature geometryFeature, SelectionAPI splitter, string splitterArgumentName,
                              SelectionAPI directionSelection = null)
        {
            _geometryFeature = geometryFeature;
            _splitter = splitter;
            _splitterArgumentName = splitterArgumentName;
            _directionSelection = directionSelection;
        }

        #endregion

        #region Methods

        public override string ToString()
        {
            return "SplitTool(type=" + _geometryFeature.GetType().Name + ")";
        }

        #endregion
    }
}
