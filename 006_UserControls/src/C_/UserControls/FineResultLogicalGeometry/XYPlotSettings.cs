/*
 * Holds the user-editable settings of an XY plot and shows them in a property grid through a
 * dynamic type descriptor. The settings cover the axis titles and ranges, the legend, point
 * symbols and font. The parameterless constructor sets the defaults; the copy constructor starts
 * from those defaults and then overwrites every value from another instance. Converters translate
 * the plot's own enums to ZedGraph's LegendPos and to font family names, falling back to TopCenter
 * and Segoe UI for anything not listed. UpdateVisibility does nothing until InstallProvider has
 * set _dctd, and because _dctd is not serialized, a deserialized instance has no descriptor until
 * InstallProvider runs again.
 */
using CaeGlobals;
using DynamicTypeDescriptor;
using System;
using System.ComponentModel;
using ZedGraph;


namespace UserControls {

    /// <summary>
    /// Serializable covers every value field; only the descriptor is excluded, because it is
    /// rebuilt per instance by InstallProvider.
    /// </summary>
    [Serializable]
    public class XYPlotSettings : IXYPlotSettings {
        // Methods                                                          Properties - field
        //                                               Constructors       _dctd

        // Methods                                                          Properties
        //                                               XAxisTitle
        //                                               XAxisAutoScale
        //                                               XAxisMin
        //                                               XAxisMax
        //                                               YAxisTitle
        //                                               YAxisAutoScale
        //                                               YAxisMin
        //                                               YAxisMax
        //                                               ShowLegend
        //                                               LegendPosition
        //                                               ShowPointSymbols
        //                                               FontFamily
        //                                               FontSize
        // Copy                                          CopyFrom
        // Serialization                                 GetFontFamilyName
        //                                               SetFontFamilyName
        //                                               GetLegendPos
        //                                               SetLegendPos
        // Property visibility                           InstallProvider
        //                                               UpdateVisibility

        #region Fields

        [NonSerialized]
        protected DynamicCustomTypeDescriptor _dctd;

        /// <summary>
        /// Initial axis titles given by the parameterless constructor.
        /// </summary>
        public const string DefaultXAxisTitle = "X axis";
        public const string DefaultYAxisTitle = "Y axis";

        /// <summary>
        /// Font sizes passed to the FontSize property's list in InstallProvider; every entry lies
        /// inside the 6 to 30 range that the FontSize setter clamps to.
        /// </summary>
        private static readonly float[] _fontSizes = {8, 9, 10, 11, 12, 14, 16, 18, 20, 24};
        #endregion


        #region Properties

        /// <summary>
        /// Backing fields. The constructors and CopyFrom write these directly, so the setters' null
        /// handling, clamping and visibility update do not run there.
        /// </summary>
        private string _xAxisTitle;
        private bool _xAxisAutoScale;
        private double _xAxisMin;
        private double _xAxisMax;
        private string _yAxisTitle;
        private bool _yAxisAutoScale;
        private double _yAxisMin;
        private double _yAxisMax;
        private bool _showLegend;
        private XYPlotLegendPositionEnum _legendPosition;
        private bool _showPointSymbols;
        private XYPlotFontFamilyEnum _fontFamily;
        private float _fontSize;

        /// <summary>
        /// The second Id argument is shared by every property of one category (1 X axis, 2 Y axis,
        /// 3 Legend, 4 Appearance), and the first counts the property within it, like the first
        /// OrderedDisplayName argument.
        /// </summary>
        [OrderedDisplayName(0, 10, "Title"), Description("The title shown below the X axis."), Category("X axis"), DynamicTypeDescriptor.Id(1, 1)]
        public string XAxisTitle {
            get { return _xAxisTitle; }
            // Null becomes an empty string, so a null assigned through the setter is never stored.
            set { _xAxisTitle = value ?? ""; }
        }

        [OrderedDisplayName(1, 10, "Auto scale"), Description("Compute the X axis range from the curve data."), Category("X axis"), DynamicTypeDescriptor.Id(2, 1)]
        public bool XAxisAutoScale {
            get { return _xAxisAutoScale; }
            set
            {
                // The field is stored before UpdateVisibility, because UpdateVisibility reads it
                // to decide whether Minimum and Maximum are shown.
                _xAxisAutoScale = value;
                UpdateVisibility();
            }
        }

        [OrderedDisplayName(2, 10, "Minimum"), Description("The minimum value of the X axis."), Category("X axis"), DynamicTypeDescriptor.Id(3, 1)]
        public double XAxisMin {
            get { return _xAxisMin; }
            // Nothing checks that the minimum stays below the maximum; both values are kept while
            // auto scale hides them.
            set { _xAxisMin = value; }
        }

        [OrderedDisplayName(3, 10, "Maximum"), Description("The maximum value of the X axis."), Category("X axis"), DynamicTypeDescriptor.Id(4, 1)]
        public double XAxisMax {
            get { return _xAxisMax; }
            set { _xAxisMax = value; }
        }

        [OrderedDisplayName(0, 10, "Title"), Description("The title shown left of the Y axis."), Category("Y axis"), DynamicTypeDescriptor.Id(1, 2)]
        public string YAxisTitle {
            get { return _yAxisTitle; }
            // Null becomes an empty string, as for the X axis title.
            set { _yAxisTitle = value ?? ""; }
        }

        [OrderedDisplayName(1, 10, "Auto scale"), Description("Compute the Y axis range from the curve data."), Category("Y axis"), DynamicTypeDescriptor.Id(2, 2)]
        public bool YAxisAutoScale {
            get { return _yAxisAutoScale; }
            set
            {
                // Stored first so UpdateVisibility sees the new value for the Y range rows.
                _yAxisAutoScale = value;
                UpdateVisibility();
            }
        }

        [OrderedDisplayName(2, 10, "Minimum"), Description("The minimum value of the Y axis."), Category("Y axis"), DynamicTypeDescriptor.Id(3, 2)]
        public double YAxisMin {
            get { return _yAxisMin; }
            set { _yAxisMin = value; }
        }

        [OrderedDisplayName(3, 10, "Maximum"), Description("The maximum value of the Y axis."), Category("Y axis"), DynamicTypeDescriptor.Id(4, 2)]
        public double YAxisMax {
            get { return _yAxisMax; }
            set { _yAxisMax = value; }
        }

        [OrderedDisplayName(0, 10, "Show legend"), Description("Show the curve names in the plot legend."), Category("Legend"), DynamicTypeDescriptor.Id(1, 3)]
        public bool ShowLegend {
            get { return _showLegend; }
            set
            {
                // Stored first because UpdateVisibility shows or hides LegendPosition from this
                // field.
                _showLegend = value;
                UpdateVisibility();
            }
        }

        [OrderedDisplayName(1, 10, "Position"), Description("The position of the legend inside or around the plot."), Category("Legend"), DynamicTypeDescriptor.Id(2, 3)]
        public XYPlotLegendPositionEnum LegendPosition {
            get { return _legendPosition; }
            // Kept even while the legend is hidden, so turning the legend back on restores the
            // previous position.
            set { _legendPosition = value; }
        }

        [OrderedDisplayName(0, 10, "Show point symbols"), Description("Draw a symbol at each curve data point."), Category("Appearance"), DynamicTypeDescriptor.Id(1, 4)]
        public bool ShowPointSymbols {
            get { return _showPointSymbols; }
            set { _showPointSymbols = value; }
        }

        [OrderedDisplayName(1, 10, "Font"), Description("The font of the legend, the axis titles and the axis labels."), Category("Appearance"), DynamicTypeDescriptor.Id(2, 4)]
        public XYPlotFontFamilyEnum FontFamily {
            get { return _fontFamily; }
            set { _fontFamily = value; }
        }

        [OrderedDisplayName(2, 10, "Font size"), Description("The font size of the legend, the axis titles and the axis labels."), Category("Appearance"), DynamicTypeDescriptor.Id(3, 4)]
        public float FontSize {
            get { return _fontSize; }
            set
            {
                // Clamps to 6 to 30: 4 becomes 6, 40 becomes 30 and 12.5 is kept.
                if (value < 6) _fontSize = 6;
                else if (value > 30) _fontSize = 30;
                else _fontSize = value;
            }
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Both axes start in auto scale with a stored range of 0 to 1, which is used only once
        /// auto scale is turned off.
        /// </summary>
        public XYPlotSettings() {
            _xAxisTitle = DefaultXAxisTitle;
            _xAxisAutoScale = true;
            _xAxisMin = 0;
            _xAxisMax = 1;

            _yAxisTitle = DefaultYAxisTitle;
            _yAxisAutoScale = true;
            _yAxisMin = 0;
            _yAxisMax = 1;

            _showLegend = true;
            // TopCenter is also the value GetLegendPos and SetLegendPos fall back to.
            _legendPosition = XYPlotLegendPositionEnum.TopCenter;
            _showPointSymbols = false;

            // SegoeUI matches the fallback of both font name converters.
            _fontFamily = XYPlotFontFamilyEnum.SegoeUI;
            _fontSize = 16f;
        }

        /// <summary>
        /// Chaining to this() sets the defaults first, so a null argument, which CopyFrom ignores,
        /// leaves a default instance. The descriptor is not copied.
        /// </summary>
        public XYPlotSettings(XYPlotSettings settings) : this() {
            CopyFrom(settings);
        }
        #endregion


        #region Methods

        // Copy
        public void CopyFrom(XYPlotSettings settings) {
            // A null source leaves every current value unchanged.
            if (settings == null) return;
            // Values are read through the getters but written to the fields, so no setter logic
            // runs and an installed grid keeps its old row visibility until UpdateVisibility is
            // called.
            _xAxisTitle = settings.XAxisTitle;
            _xAxisAutoScale = settings.XAxisAutoScale;
            _xAxisMin = settings.XAxisMin;
            _xAxisMax = settings.XAxisMax;
            _yAxisTitle = settings.YAxisTitle;
            _yAxisAutoScale = settings.YAxisAutoScale;
            _yAxisMin = settings.YAxisMin;
            _yAxisMax = settings.YAxisMax;
            _showLegend = settings.ShowLegend;
            _legendPosition = settings.LegendPosition;
            _showPointSymbols = settings.ShowPointSymbols;
            _fontFamily = settings.FontFamily;
            // The source's font size is already within 6 to 30, since that field is set only by
            // the setter, the constructor default of 16 or another copy.
            _fontSize = settings.FontSize;
        }

        // Serialization
        #region Serialization

        public string GetFontFamilyName() {
            // Maps the font enum to the family name string; SegoeUI and any value not listed give
            // "Segoe UI".
            switch (_fontFamily) {
                case XYPlotFontFamilyEnum.Arial: return "Arial";
                case XYPlotFontFamilyEnum.Calibri: return "Calibri";
                case XYPlotFontFamilyEnum.Verdana: return "Verdana";
                case XYPlotFontFamilyEnum.Tahoma: return "Tahoma";
                case XYPlotFontFamilyEnum.TimesNewRoman: return "Times New Roman";
                case XYPlotFontFamilyEnum.Cambria: return "Cambria";
                case XYPlotFontFamilyEnum.Consolas: return "Consolas";
                default: return "Segoe UI";
            }
        }

        public void SetFontFamilyName(string fontFamilyName) {
            // Inverse of GetFontFamilyName. Matching is exact and case-sensitive, so "arial", an
            // unknown name or null all select SegoeUI.
            switch (fontFamilyName) {
                case "Arial": _fontFamily = XYPlotFontFamilyEnum.Arial; break;
                case "Calibri": _fontFamily = XYPlotFontFamilyEnum.Calibri; break;
                case "Verdana": _fontFamily = XYPlotFontFamilyEnum.Verdana; break;
                case "Tahoma": _fontFamily = XYPlotFontFamilyEnum.Tahoma; break;
                case "Times New Roman": _fontFamily = XYPlotFontFamilyEnum.TimesNewRoman; break;
                case "Cambria": _fontFamily = XYPlotFontFamilyEnum.Cambria; break;
                case "Consolas": _fontFamily = XYPlotFontFamilyEnum.Consolas; break;
                default: _fontFamily = XYPlotFontFamilyEnum.SegoeUI; break;
            }
        }

        /// <summary>
        /// Translates the settings enum to ZedGraph's LegendPos member of the same name; TopCenter
        /// and any unlisted value give LegendPos.TopCenter.
        /// </summary>
        public LegendPos GetLegendPos() {
            switch (_legendPosition) {
                case XYPlotLegendPositionEnum.Top: return LegendPos.Top;
                case XYPlotLegendPositionEnum.TopFlushLeft: return LegendPos.TopFlushLeft;
                case XYPlotLegendPositionEnum.BottomCenter: return LegendPos.BottomCenter;
                case XYPlotLegendPositionEnum.Bottom: return LegendPos.Bottom;
                case XYPlotLegendPositionEnum.BottomFlushLeft: return LegendPos.BottomFlushLeft;
                case XYPlotLegendPositionEnum.Left: return LegendPos.Left;
                case XYPlotLegendPositionEnum.Right: return LegendPos.Right;
                case XYPlotLegendPositionEnum.InsideTopLeft: return LegendPos.InsideTopLeft;
                case XYPlotLegendPositionEnum.InsideTopRight: return LegendPos.InsideTopRight;
                case XYPlotLegendPositionEnum.InsideBotLeft: return LegendPos.InsideBotLeft;
                case XYPlotLegendPositionEnum.InsideBotRight: return LegendPos.InsideBotRight;
                default: return LegendPos.TopCenter;
            }
        }

        /// <summary>
        /// Inverse of GetLegendPos; any LegendPos member not listed here is stored as TopCenter, so
        /// such a position does not survive a round trip.
        /// </summary>
        public void SetLegendPos(LegendPos legendPos) {
            switch (legendPos) {
                case LegendPos.Top: _legendPosition = XYPlotLegendPositionEnum.Top; break;
                case LegendPos.TopFlushLeft: _legendPosition = XYPlotLegendPositionEnum.TopFlushLeft; break;
                case LegendPos.BottomCenter: _legendPosition = XYPlotLegendPositionEnum.BottomCenter; break;
                case LegendPos.Bottom: _legendPosition = XYPlotLegendPositionEnum.Bottom; break;
                case LegendPos.BottomFlushLeft: _legendPosition = XYPlotLegendPositionEnum.BottomFlushLeft; break;
                case LegendPos.Left: _legendPosition = XYPlotLegendPositionEnum.Left; break;
                case LegendPos.Right: _legendPosition = XYPlotLegendPositionEnum.Right; break;
                case LegendPos.InsideTopLeft: _legendPosition = XYPlotLegendPositionEnum.InsideTopLeft; break;
                case LegendPos.InsideTopRight: _legendPosition = XYPlotLegendPositionEnum.InsideTopRight; break;
                case LegendPos.InsideBotLeft: _legendPosition = XYPlotLegendPositionEnum.InsideBotLeft; break;
                case LegendPos.InsideBotRight: _legendPosition = XYPlotLegendPositionEnum.InsideBotRight; break;
                default: _legendPosition = XYPlotLegendPositionEnum.TopCenter; break;
            }
        }
        #endregion


        // Property visibility
        #region Property visibility

        public void InstallProvider() {
            // The descriptor must be assigned before the calls below, which all act on it; the
            // boolean renames show the four yes/no properties as "Yes" and "No" instead of True
            // and False.
            _dctd = ProviderInstaller.Install(this);
            _dctd.RenameBooleanProperty("XAxisAutoScale", "Yes", "No");
            _dctd.RenameBooleanProperty("YAxisAutoScale", "Yes", "No");
            _dctd.RenameBooleanProperty("ShowLegend", "Yes", "No");
            _dctd.RenameBooleanProperty("ShowPointSymbols", "Yes", "No");
            // Offers the fixed size list for FontSize; a value typed outside it is still clamped
            // by the setter.
            XYPlotSettingsTools.PopulateNumericProperty(_dctd, "FontSize", _fontSizes);
        }

        public void UpdateVisibility() {
            // Before InstallProvider there is no descriptor, so setters called during construction
            // or deserialization only change the field.
            if (_dctd == null) return;
            // The manual range rows are browsable only while auto scale is off, for each axis
            // separately.
            _dctd.GetProperty("XAxisMin").SetIsBrowsable(!_xAxisAutoScale);
            _dctd.GetProperty("XAxisMax").SetIsBrowsable(!_xAxisAutoScale);
            _dctd.GetProperty("YAxisMin").SetIsBrowsable(!_yAxisAutoScale);
            _dctd.GetProperty("YAxisMax").SetIsBrowsable(!_yAxisAutoScale);
            // The position row is shown only while the legend is shown.
            _dctd.GetProperty("LegendPosition").SetIsBrowsable(_showLegend);
        }
        #endregion
        #endregion
    }
}
