using CaeGlobals;
using System;

namespace CaeMesh
{
    /// <summary>
    /// A named group of ids: the nodes of a node set, the elements of an element set or of a part.
    /// </summary>
    [Serializable]
    public abstract class FeGroup : NamedClass
    {
        #region Fields

        protected int[] _labels;

        #endregion

        #region Properties

        public int[] Labels { get { return _labels; } set { _labels = value; } }

        #endregion

        #region Constructors

        public FeGroup(string name, int[] labels)
            : base(name)
        {
            _labels = labels;
        }

        #endregion
    }
}
