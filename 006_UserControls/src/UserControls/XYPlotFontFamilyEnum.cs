/*
 * Font families a plot setting can choose, kept as serializable enum values.
 */
using System;

namespace UserControls
{
    [Serializable]
    public enum XYPlotFontFamilyEnum
    {
        SegoeUI,
        Arial,
        Calibri,
        Verdana,
        Tahoma,
        TimesNewRoman,
        Cambria,
        Consolas
    }
}
