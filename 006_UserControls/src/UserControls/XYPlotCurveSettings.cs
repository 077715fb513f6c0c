/*
 * Holds the editable look of one plot curve (name, visibility, color, line width and dash style)
 * and shows it in a property grid through a dynamic type descriptor. The attributes on each
 * property place it in the grid, and InstallProvider must run before the grid shows the object: it
 * creates the descriptor, labels the Visible choice Yes and No, and fills the width drop-down. The
 * descriptor is not serialized, so a deserialized or copied object needs InstallProvider again.
 * GetDashStyle and SetDashStyle translate the stored line style to and from the drawing library's
 * DashStyle.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using DynamicTypeDescriptor;

namespace UserControls
{
    // The settings of one curve of an XY plot
    [Serializable]
    public class XYPlotCurveSettings : IXYPlotSettings
    {
        // Variables                                                                                                                
        [NonSerialized]
        private DynamicCustomTypeDescriptor _dctd;
        private string _name;
        private bool _visible;
        private Color _color;
        private float _lineWidth;
        private XYPlotLineStyleEnum _lineStyle;
        /// <summary>
        /// Widths offered in the LineWidth drop-down; all lie within the 0.5 to 10 range the setter
        /// keeps, and being static they are shared by every curve.
        /// </summary>
        private static readonly float[] _lineWidths = { 1, 1.5f, 2, 3, 4, 5, 6 };


        // Properties                                                                                                               
        [Category("Curve")]
        [OrderedDisplayName(0, 10, "Name")]
        [Description("The name of the curve shown in the legend.")]
        [Id(1, 1)]
        public string Name { get { return _name; } set { _name = value ?? ""; } }
        //
        [Category("Curve")]
        [OrderedDisplayName(1, 10, "Visible")]
        [Description("Show the curve in the plot.")]
        [Id(2, 1)]
        public bool Visible { get { return _visible; } set { _visible = value; } }
        //
        [Category("Line")]
        [OrderedDisplayName(0, 10, "Color")]
        [Description("The color of the curve line and of its point symbols.")]
        [Id(1, 2)]
        public Color Color { get { return _color; } set { _color = value; } }
        //
        [Category("Line")]
        [OrderedDisplayName(1, 10, "Width")]
        [Description("The width of the curve line.")]
        [Id(2, 2)]
        public float LineWidth
        {
            get { return _lineWidth; }
            set
            {
                // Out-of-range widths are clamped instead of refused: 0.2 becomes 0.5, 12 becomes
                // 10, and 3 stays 3.
                if (value < 0.5f) _lineWidth = 0.5f;
                else if (value > 10) _lineWidth = 10;
                else _lineWidth = value;
            }
        }
        //
        [Category("Line")]
        [OrderedDisplayName(2, 10, "Style")]
        [Description("The dash style of the curve line.")]
        [Id(3, 2)]
        public XYPlotLineStyleEnum LineStyle { get { return _lineStyle; } set { _lineStyle = value; } }


        // Constructors                                                                                                             
        public XYPlotCurveSettings()
        {
            // Writes the fields directly; the known defaults need neither the null check of Name
            // nor the clamping of LineWidth.
            _name = "";
            _visible = true;
            _color = Color.Black;
            _lineWidth = 2;
            _lineStyle = XYPlotLineStyleEnum.Solid;
        }
        /// <summary>
        /// Runs the default constructor first, so a null source leaves a curve with the defaults
        /// instead of failing.
        /// </summary>
        public XYPlotCurveSettings(XYPlotCurveSettings settings)
            : this()
        {
            CopyFrom(settings);
        }


        // Methods                                                                                                                  
        public void CopyFrom(XYPlotCurveSettings settings)
        {
            // A null source is ignored and the current values stay. Only values are copied; the
            // source's descriptor is not shared, so this object has none until InstallProvider
            // runs on it.
            if (settings == null) return;
            //
            _name = settings.Name;
            _visible = settings.Visible;
            _color = settings.Color;
            _lineWidth = settings.LineWidth;
            _lineStyle = settings.LineStyle;
        }
        public DashStyle GetDashStyle()
        {
            // Maps each line style to the DashStyle of the same name; Solid and any unlisted value
            // give DashStyle.Solid.
            switch (_lineStyle)
            {
                case XYPlotLineStyleEnum.Dash: return DashStyle.Dash;
                case XYPlotLineStyleEnum.Dot: return DashStyle.Dot;
                case XYPlotLineStyleEnum.DashDot: return DashStyle.DashDot;
                case XYPlotLineStyleEnum.DashDotDot: return DashStyle.DashDotDot;
                default: return DashStyle.Solid;
            }
        }
        public void SetDashStyle(DashStyle dashStyle)
        {
            // DashStyle.Custom falls to the default branch with Solid, so a custom dash pattern
            // comes back as a solid line.
            switch (dashStyle)
            {
                case DashStyle.Dash: _lineStyle = XYPlotLineStyleEnum.Dash; break;
                case DashStyle.Dot: _lineStyle = XYPlotLineStyleEnum.Dot; break;
                case DashStyle.DashDot: _lineStyle = XYPlotLineStyleEnum.DashDot; break;
                case DashStyle.DashDotDot: _lineStyle = XYPlotLineStyleEnum.DashDotDot; break;
                default: _lineStyle = XYPlotLineStyleEnum.Solid; break;
            }
        }
        public void InstallProvider()
        {
            // Replaces any earlier descriptor of this object; the Yes/No labels and the width
            // values are set on the new one.
            _dctd = ProviderInstaller.Install(this);
            _dctd.RenameBooleanProperty(nameof(Visible), "Yes", "No");
            XYPlotSettingsTools.PopulateNumericProperty(_dctd, nameof(LineWidth), _lineWidths);
        }
        public void UpdateVisibility()
        {
            // No property of a curve depends on another
        }
    }
}
