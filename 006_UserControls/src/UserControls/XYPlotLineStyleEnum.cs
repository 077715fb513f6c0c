/*
 * Curve dash styles; XYPlotCurveSettings.GetDashStyle maps each to a DashStyle.
 */
using System;

namespace UserControls
{
    [Serializable]
    public enum XYPlotLineStyleEnum
    {
        Solid,
        Dash,
        Dot,
        DashDot,
        DashDotDot
    }
}
