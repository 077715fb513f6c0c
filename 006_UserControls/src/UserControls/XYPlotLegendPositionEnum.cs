/*
 * Legend placements of a plot: above, below or beside it, or in an inside corner, kept as
 * serializable values.
 */
using System;

namespace UserControls
{
    [Serializable]
    public enum XYPlotLegendPositionEnum
    {
        TopCenter,
        Top,
        TopFlushLeft,
        BottomCenter,
        Bottom,
        BottomFlushLeft,
        Left,
        Right,
        InsideTopLeft,
        InsideTopRight,
        InsideBotLeft,
        InsideBotRight
    }
}
