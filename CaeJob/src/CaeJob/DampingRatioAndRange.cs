using System;

namespace CaeJob
{
    /// <summary>
    /// A modal damping ratio of the modes from the lowest to the highest one (direct modal damping).
    /// </summary>
    [Serializable]
    public class DampingRatioAndRange
    {
        #region Fields

        private double _dampingRatio;
        private int _lowestMode;
        private int _highestMode;

        #endregion

        #region Properties

        public double DampingRatio { get { return _dampingRatio; } set { _dampingRatio = value; } }
        public int LowestMode { get { return _lowestMode; } set { _lowestMode = value; } }
        public int HighestMode { get { return _highestMode; } set { _highestMode = value; } }

        #endregion

        #region Constructors

        public DampingRatioAndRange(double dampingRatio, int lowestMode, int highestMode)
        {
            _dampingRatio = dampingRatio;
            _lowestMode = lowestMode;
            _highestMode = highestMode;
        }

        #endregion
    }
}
