/*
 * Holds the legend's color settings: where its range comes from, a user range and a color count.
 * The user range can only change through SetUserMinMax, which refuses a minimum above the maximum.
 * The color count is clamped to at least 2 when set. A new spectrum takes its range from the
 * current increment, with a user range of 0 to 1 and 9 colors.
 */
using System;

namespace vtkControl
{
    // The color spectrum of the legend and the range it spans
    [Serializable]
    public class vtkMaxColorSpectrum
    {
        // Variables                                                                                                                
        private vtkColorSpectrumMinMaxType _minMaxType;
        /// <summary>
        /// Read-only from outside, so both ends change together through SetUserMinMax and their
        /// order is checked.
        /// </summary>
        private double _minUserValue;
        private double _maxUserValue;
        private int _numberOfColors;


        // Properties                                                                                                               
        public vtkColorSpectrumMinMaxType MinMaxType { get { return _minMaxType; } set { _minMaxType = value; } }
        public double MinUserValue { get { return _minUserValue; } }
        public double MaxUserValue { get { return _maxUserValue; } }
        /// <summary>
        /// Values below 2 are raised to 2; for example, setting 0 or 1 stores 2, while setting 12
        /// stores 12.
        /// </summary>
        public int NumberOfColors { get { return _numberOfColors; } set { _numberOfColors = Math.Max(2, value); } }


        // Constructors                                                                                                             
        public vtkMaxColorSpectrum()
        {
            _minMaxType = vtkColorSpectrumMinMaxType.Current;
            _minUserValue = 0;
            _maxUserValue = 1;
            _numberOfColors = 9;
        }


        // Methods                                                                                                                  
        public void SetUserMinMax(double minValue, double maxValue)
        {
            // Equal ends pass, so a zero-width range such as 5 to 5 is accepted; when the call
            // throws, the stored range is left unchanged.
            if (minValue > maxValue) throw new ArgumentException("The minimum of the legend range is larger than its maximum.");
            _minUserValue = minValue;
            _maxUserValue = maxValue;
        }
    }
}
