/*
 * Two concrete FeGroup kinds, a node set and an element set, each also keeping the ids and
 * Selection it was created from. Their DeepCopy methods start from MemberwiseClone and then
 * replace each array and the Selection with copies. As a result, the copy shares no array with the
 * original, and members that are null stay null.
 */
using CaeGlobals;
using System;
using System.Linq;

namespace CaeMesh
{
    [Serializable]
    public class FeNodeSet : FeGroup
    {
        #region Fields

        private int[] _creationIds;
        /// <summary>
        /// The Selection the set was created from; null unless assigned.
        /// </summary>
        private Selection _creationData;
        private double[] _centerOfGravity;

        #endregion

        #region Properties

        /// <summary>The ids the set was created from (geometry or node ids).</summary>
        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }
        /// <summary>The mean of the node coordinates (see FeMesh.UpdateNodeSetCenterOfGravity); empty if unknown.</summary>
        public double[] CenterOfGravity { get { return _centerOfGravity; } set { _centerOfGravity = value; } }

        #endregion

        #region Constructors

        public FeNodeSet(string name, int[] labels)
            : base(name, labels)
        {
            _creationIds = null;
            _centerOfGravity = new double[0];
        }

        #endregion

        #region Methods

        public FeNodeSet DeepCopy()
        {
            // MemberwiseClone copies the value fields and the name; the lines below replace the
            // shared references.
            FeNodeSet copy = (FeNodeSet)MemberwiseClone();
            copy._labels = _labels?.ToArray();
            copy._centerOfGravity = _centerOfGravity?.ToArray();
            copy._creationIds = _creationIds?.ToArray();
            copy._creationData = _creationData?.DeepCopy(true, true);
            return copy;
        }

        #endregion
    }

    [Serializable]
    public class FeElementSet : FeGroup
    {
        #region Fields

        private int[] _creationIds;
        private Selection _creationData;
        private bool _createdFromParts;

        #endregion

        #region Properties

        public int[] CreationIds { get { return _creationIds; } set { _creationIds = value; } }
        public Selection CreationData { get { return _creationData; } set { _creationData = value; } }
        public bool CreatedFromParts { get { return _createdFromParts; } set { _createdFromParts = value; } }

        #endregion

        #region Constructors

        public FeElementSet(string name, int[] labels, bool createdFromParts)
            : base(name, labels)
        {
            _createdFromParts = createdFromParts;
            // Creation ids stay null until assigned, and so does the creation data.
            _creationIds = null;
        }

        #endregion

        #region Methods

        public FeElementSet DeepCopy()
        {
            FeElementSet copy = (FeElementSet)MemberwiseClone();
            copy._labels = _labels?.ToArray();
            copy._creationIds = _creationIds?.ToArray();
            copy._creationData = _creationData?.DeepCopy(true, true);
            return copy;
        }

        #endregion
    }
}
