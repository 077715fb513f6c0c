/*
 * Serializable snapshot of an XY plot: its settings, one entry per curve holding coordinate arrays
 * and curve settings, and the index of the selected curve.
 */
using System;
using System.Collections.Generic;

namespace UserControls
{
    // What an XY plot shows - its settings, its curves and the selected curve - to be restored later
    [Serializable]
    public class XYPlotState
    {
        // Properties                                                                                                               
        public XYPlotSettings Settings { get; set; }
        public List<XYPlotCurveState> Curves { get; set; }
        /// <summary>
        /// The constructor sets -1, meaning no curve is selected; other values index into Curves.
        /// </summary>
        public int SelectedCurveIndex { get; set; }


        // Constructors                                                                                                             
        public XYPlotState()
        {
            Settings = new XYPlotSettings();
            Curves = new List<XYPlotCurveState>();
            SelectedCurveIndex = -1;
        }
    }

    [Serializable]
    public class XYPlotCurveState
    {
        // Properties                                                                                                               
        public double[] XValues { get; set; }
        public double[] YValues { get; set; }
        public XYPlotCurveSettings Settings { get; set; }


        // Constructors                                                                                                             
        public XYPlotCurveState()
        {
            // A fresh curve state starts with empty arrays and a default-settings object rather
            // than nulls, so it can be read without null checks.
            XValues = new double[0];
            YValues = new double[0];
            Settings = new XYPlotCurveSettings();
        }
    }
}
