using CaeGlobals;
using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// Named selection of geometry items together with the data used to create it.
    /// </summary>
    [Serializable]
    public class GeometrySelection : NamedClass
    {
        #region Fields

        private int[] _geometryIds;
        private Selection _creationData;
        #endregion

        #region Properties

        /// <summary>
        /// Selection of geometry elements.
        /// </summary>
        public int[] GeometryIds { get { return _geometryIds; } set { _geometryIds = value; } }

        /// <summary>
        /// Data to create the selection.
        /// </summary>
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }

        #endregion

        #region  Constructors

        /// <summary>
        /// The constructor.
        /// </summary>
        public GeometrySelection(string name) : base(name) { Clear(); }

        public GeometrySelection(string name, int[] geometryIds, Selection creationDataClone) : this(name)
        {
            // Both arguments are stored as given, without copying, so later changes made through
            // the caller's references show in this selection.
            _geometryIds = geometryIds;
            _creationData = creationDataClone;
        }

        public GeometrySelection(GeometrySelection geometrySelection) : this(geometrySelection.Name)
        {
            // The id array is copied. Null ids or null creation data stay null instead of
            // throwing.
            _geometryIds = geometrySelection.GeometryIds?.ToArray();
            _creationData = geometrySelection.CreationData?.DeepCopy(true, false);
        }

        #endregion

        #region Methods

        public void Clear()
        {
            _geometryIds = null;
            _creationData = null;
        }
        #endregion
    }
}
