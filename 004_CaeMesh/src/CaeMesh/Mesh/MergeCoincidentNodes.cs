using CaeGlobals;
using System;

namespace CaeMesh
{
    [Serializable]
    public enum NodesToKeepEnum
    {
        SmallerID,
        LargerID
    }

    /// <summary>
    /// The data of merging the coincident nodes of the selected geometry or nodes.
    /// </summary>
    [Serializable]
    public class MergeCoincidentNodes
    {
        #region Properties

        /// <summary>The selected geometry ids or node ids.</summary>
        public int[] GeometryIds { get; set; }
        public Selection CreationData { get; set; }
        /// <summary>Nodes closer than the tolerance are merged.</summary>
        public double Tolerance { get; set; }
        /// <summary>Which node of the coincident ones is kept.</summary>
        public NodesToKeepEnum NodesToKeep { get; set; }

        #endregion

        #region Constructors

        public MergeCoincidentNodes()
        {
            GeometryIds = null;
            CreationData = null;
            Tolerance = 0.001;
            NodesToKeep = NodesToKeepEnum.SmallerID;
        }

        #endregion
    }
}
