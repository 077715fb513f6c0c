using System;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// One CAD value of a geometry metadata entity: a list of numbers or a list of texts
    /// (a text is null when it is absent).
    /// </summary>
    [Serializable]
    public class GeometryMetadataProperty
    {
        #region Fields

        private readonly double[] _numericValues;
        private readonly string[] _textValues;
        #endregion

        #region Constructors

        public GeometryMetadataProperty(double[] values)
        {
            _numericValues = values;
            _textValues = null;
        }

        public GeometryMetadataProperty(string[] values)
        {
            _numericValues = null;
            _textValues = values;
        }
        #endregion

        #region Properties

        public bool IsNumeric { get { return _numericValues != null; } }

        public double[] NumericValues { get { return _numericValues; } }

        public string[] TextValues { get { return _textValues; } }
        #endregion

        #region Methods

        public GeometryMetadataProperty DeepCopy()
        {
            if (IsNumeric) return new GeometryMetadataProperty(_numericValues.ToArray());
            return new GeometryMetadataProperty(_textValues.ToArray());
        }
        #endregion
    }
}
