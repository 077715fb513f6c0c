// Replacement for the ZedGraph plotting library, written from the calls PrePoMax makes (XYPlot,
// AnalysisProgressView): an axis of a graph pane with its scale (linear or logarithmic), tics, grid
// lines and title.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace ZedGraph
{
    /// <summary>
    /// ZedGraph's AxisType also has date, text, ordinal and other kinds, but this stub offers only
    /// linear and logarithmic scales, and Scale reads only the Log value to switch to decades.
    /// </summary>
    public enum AxisType
    {
        Linear,
        Log
    }

    public enum AxisKind
    {
        X,
        Y,
        Y2
    }

    public class MajorGrid
    {
        public bool IsVisible { get; set; }
        public Color Color { get; set; } = Color.Black;
    }

    public class MinorGrid
    {
        public bool IsVisible { get; set; }
        public Color Color { get; set; } = Color.Gainsboro;
    }

    /// <summary>
    /// In ZedGraph, IsAllTics sets the inside, outside and opposite minor tic marks together. This
    /// stub has only this one flag, and Axis.Draw uses it to draw minor tics outward on the axis
    /// side.
    /// </summary>
    public class MinorTic
    {
        // Draw the minor tic marks
        public bool IsAllTics { get; set; } = true;
    }

    public class Axis
    {
        // Variables                                                                                                                
        private const float _majorTicSize = 5;
        private const float _minorTicSize = 3;
        private const float _gap = 4;


        // Properties                                                                                                               
        public AxisKind Kind { get; }
        public Label Title { get; }
        public Scale Scale { get; }
        public MajorGrid MajorGrid { get; }
        public MinorGrid MinorGrid { get; }
        public MinorTic MinorTic { get; }
        public bool IsVisible { get; set; }
        public Color Color { get; set; }
        public AxisType Type { get; set; }


        // Constructors                                                                                                             
        public Axis(AxisKind kind, string title)
        {
            Kind = kind;
            Title = new Label(title, new FontSpec("Arial", 14, Color.Black, true));
            Scale = new Scale(this);
            MajorGrid = new MajorGrid();
            MinorGrid = new MinorGrid();
            MinorTic = new MinorTic();
            IsVisible = kind != AxisKind.Y2;
            Color = Color.Black;
            Type = AxisType.Linear;
        }


        // Methods                                                                                                                  
        // The room the axis takes beside the chart: tic marks, tic labels and the title
        public float GetSpace(Graphics g)
        {
            if (!IsVisible) return 0;
            //
            float labelSize = 0;
            foreach (double value in Scale.GetMajorTics())
            {
                SizeF size = Scale.FontSpec.MeasureString(g, Scale.FormatValue(value));
                labelSize = Math.Max(labelSize, Kind == AxisKind.X ? size.Height : size.Width);
            }
            float titleSize = 0;
            if (Title.IsVisible && !string.IsNullOrEmpty(Title.Text)) titleSize = Title.FontSpec.MeasureString(g, Title.Text).Height + _gap;
            return _majorTicSize + _gap + labelSize + _gap + titleSize;
        }
        public void DrawGrid(Graphics g, RectangleF chart)
        {
            if (!IsVisible) return;
            //
            if (MinorGrid.IsVisible)
            {
                using (Pen pen = new Pen(MinorGrid.Color, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                {
                    foreach (double value in Scale.GetMinorTics()) DrawLineAt(g, pen, chart, Scale.Transform(value), chart.Width, chart.Height);
                }
            }
            if (MajorGrid.IsVisible)
            {
                using (Pen pen = new Pen(MajorGrid.Color, 1))
                {
                    foreach (double value in Scale.GetMajorTics()) DrawLineAt(g, pen, chart, Scale.Transform(value), chart.Width, chart.Height);
                }
            }
        }
        public void Draw(Graphics g, RectangleF chart)
        {
            if (!IsVisible) return;
            //
            using (Pen pen = new Pen(Color, 1))
            using (Font font = Scale.FontSpec.GetFont())
            using (SolidBrush brush = new SolidBrush(Scale.FontSpec.FontColor))
            {
                if (MinorTic.IsAllTics)
                {
                    foreach (double value in Scale.GetMinorTics()) DrawTic(g, pen, chart, Scale.Transform(value), _minorTicSize);
                }
                //
                float labelSize = 0;
                List<double> tics = Scale.GetMajorTics();
                int labelStep = GetLabelStep(g, font, tics);
                for (int i = 0; i < tics.Count; i++)
                {
                    double value = tics[i];
                    float pix = Scale.Transform(value);
                    DrawTic(g, pen, chart, pix, _majorTicSize);
                    if (i % labelStep != 0) continue;
                    //
                    string text = Scale.FormatValue(value);
                    SizeF size = g.MeasureString(text, font);
                    if (Kind == AxisKind.X)
                    {
                        g.DrawString(text, font, brush, pix - size.Width / 2, chart.Bottom + _majorTicSize + _gap);
                        labelSize = Math.Max(labelSize, size.Height);
                    }
                    else if (Kind == AxisKind.Y)
                    {
                        g.DrawString(text, font, brush, chart.Left - _majorTicSize - _gap - size.Width, pix - size.Height / 2);
                        labelSize = Math.Max(labelSize, size.Width);
                    }
                    else
                    {
                        g.DrawString(text, font, brush, chart.Right + _majorTicSize + _gap, pix - size.Height / 2);
                        labelSize = Math.Max(labelSize, size.Width);
                    }
                }
                //
                if (!Title.IsVisible || string.IsNullOrEmpty(Title.Text)) return;
                //
                float titleHeight = Title.FontSpec.MeasureString(g, Title.Text).Height;
                float offset = _majorTicSize + _gap + labelSize + _gap + titleHeight / 2;
                if (Kind == AxisKind.X) Title.FontSpec.Draw(g, Title.Text, chart.Left + chart.Width / 2, chart.Bottom + offset, 0);
                else if (Kind == AxisKind.Y) Title.FontSpec.Draw(g, Title.Text, chart.Left - offset, chart.Top + chart.Height / 2, -90);
                else Title.FontSpec.Draw(g, Title.Text, chart.Right + offset, chart.Top + chart.Height / 2, 90);
            }
        }
        // Every how many major tics a label is drawn, so that the labels do not overlap
        private int GetLabelStep(Graphics g, Font font, List<double> tics)
        {
            if (tics.Count < 2) return 1;
            //
            float extent = 0;
            foreach (double value in tics)
            {
                SizeF size = g.MeasureString(Scale.FormatValue(value), font);
                extent = Math.Max(extent, Kind == AxisKind.X ? size.Width : size.Height);
            }
            float spacing = Math.Abs(Scale.Transform(tics[1]) - Scale.Transform(tics[0]));
            if (!(spacing > 0)) return tics.Count;
            return Math.Max(1, (int)Math.Ceiling((extent + _gap) / spacing));
        }
        private void DrawLineAt(Graphics g, Pen pen, RectangleF chart, float pix, float width, float height)
        {
            if (Kind == AxisKind.X)
            {
                if (pix >= chart.Left - 0.5f && pix <= chart.Right + 0.5f) g.DrawLine(pen, pix, chart.Top, pix, chart.Bottom);
            }
            else if (pix >= chart.Top - 0.5f && pix <= chart.Bottom + 0.5f) g.DrawLine(pen, chart.Left, pix, chart.Right, pix);
        }
        private void DrawTic(Graphics g, Pen pen, RectangleF chart, float pix, float size)
        {
            if (Kind == AxisKind.X)
            {
                if (pix >= chart.Left - 0.5f && pix <= chart.Right + 0.5f) g.DrawLine(pen, pix, chart.Bottom, pix, chart.Bottom + size);
            }
            else if (pix < chart.Top - 0.5f || pix > chart.Bottom + 0.5f) return;
            else if (Kind == AxisKind.Y) g.DrawLine(pen, chart.Left - size, pix, chart.Left, pix);
            else g.DrawLine(pen, chart.Right, pix, chart.Right + size, pix);
        }
    }

    public class Scale
    {
        // Variables                                                                                                                
        private readonly Axis _axis;
        private double _min;
        private double _max;
        private double _majorStep;
        private float _minPix;
        private float _maxPix;
        private const int _maxTicCount = 1000;


        // Properties                                                                                                               
        // Setting the minimum or the maximum fixes it (MinAuto or MaxAuto false)
        public double Min { get { return _min; } set { _min = value; MinAuto = false; } }
        public double Max { get { return _max; } set { _max = value; MaxAuto = false; } }
        // The step between major tics: in data units, in decades on a logarithmic scale
        public double MajorStep { get { return _majorStep; } set { _majorStep = value; MajorStepAuto = false; } }
        public bool MinAuto { get; set; }
        public bool MaxAuto { get; set; }
        public bool MajorStepAuto { get; set; }
        // The value of the first major tic; double.MaxValue lets it be computed from Min and MajorStep
        public double BaseTic { get; set; }
        public FontSpec FontSpec { get; set; }
        public bool IsLog { get { return _axis.Type == AxisType.Log; } }


        // Constructors                                                                                                             
        public Scale(Axis axis)
        {
            _axis = axis;
            _min = 0;
            _max = 1;
            _majorStep = 0.1;
            MinAuto = true;
            MaxAuto = true;
            MajorStepAuto = true;
            BaseTic = double.MaxValue;
            FontSpec = new FontSpec("Arial", 14, Color.Black, false);
        }


        // Methods                                                                                                                  
        // Sets the automatic parts of the scale from the range of the data (dataMin > dataMax when there is none)
        public void PickScale(double dataMin, double dataMax)
        {
            if (IsLog)
            {
                if (!(dataMin > 0) || dataMin > dataMax)
                {
                    dataMin = 1;
                    dataMax = 10;
                }
                double low = MinAuto ? Math.Floor(Math.Log10(dataMin)) : Math.Log10(_min > 0 ? _min : dataMin);
                double high = MaxAuto ? Math.Ceiling(Math.Log10(dataMax)) : Math.Log10(_max > 0 ? _max : dataMax);
                if (high <= low) high = low + 1;
                if (MinAuto) _min = Math.Pow(10, low);
                if (MaxAuto) _max = Math.Pow(10, high);
                if (MajorStepAuto) _majorStep = Math.Max(1, Math.Ceiling((high - low) / 8));
                return;
            }
            //
            if (dataMin > dataMax)
            {
                dataMin = 0;
                dataMax = 1;
            }
            // ZedGraph's automatic range can stretch a positive minimum down to zero when it lies
            // close enough to zero (its zero lever). This stub takes the data minimum as it is and
            // only rounds it down to a whole step.
            double min = MinAuto ? dataMin : _min;
            double max = MaxAuto ? dataMax : _max;
            if (max <= min)
            {
                double delta = min == 0 ? 1 : Math.Abs(min) * 0.1;
                if (MinAuto) min -= delta;
                if (MaxAuto || max <= min) max = min + 2 * delta;
            }
            double step = GetNiceStep((max - min) / 5);
            if (MinAuto) _min = Math.Floor(min / step + 1e-9) * step;
            if (MaxAuto) _max = Math.Ceiling(max / step - 1e-9) * step;
            if (MajorStepAuto) _majorStep = GetNiceStep((_max - _min) / 5);
        }
        public static double GetNiceStep(double value)
        {
            if (!(value > 0) || double.IsInfinity(value)) return 1;
            //
            double decade = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double mantissa = value / decade;
            if (mantissa <= 1) return decade;
            if (mantissa <= 2) return 2 * decade;
            if (mantissa <= 5) return 5 * decade;
            return 10 * decade;
        }
        // Sets the pixel range of the scale: left to right, or bottom to top for a vertical axis
        public void SetPixelRange(float minPix, float maxPix)
        {
            _minPix = minPix;
            _maxPix = maxPix;
        }
        public float Transform(double value)
        {
            double low = Linearize(_min);
            double high = Linearize(_max);
            if (high == low) return _minPix;
            //
            double pix = _minPix + (Linearize(value) - low) / (high - low) * (_maxPix - _minPix);
            if (double.IsNaN(pix)) return _minPix;
            return (float)Math.Max(-1e6, Math.Min(1e6, pix));
        }
        public double ReverseTransform(float pix)
        {
            if (_maxPix == _minPix) return _min;
            //
            double low = Linearize(_min);
            double high = Linearize(_max);
            return DeLinearize(low + (pix - _minPix) / (_maxPix - _minPix) * (high - low));
        }
        public double Linearize(double value)
        {
            if (!IsLog) return value;
            return value > 0 ? Math.Log10(value) : -1000;
        }
        public double DeLinearize(double value)
        {
            return IsLog ? Math.Pow(10, value) : value;
        }
        public List<double> GetMajorTics()
        {
            List<double> tics = new List<double>();
            double low = Linearize(_min);
            double high = Linearize(_max);
            if (!(_majorStep > 0) || !(high > low) || (high - low) / _majorStep > _maxTicCount) return tics;
            //
            double first;
            if (IsLog) first = Math.Ceiling(low - 1e-9);
            else if (BaseTic != double.MaxValue) first = BaseTic - Math.Floor((BaseTic - low) / _majorStep + 1e-9) * _majorStep;
            else first = Math.Ceiling(low / _majorStep - 1e-9) * _majorStep;
            //
            double eps = 1e-9 * (high - low);
            for (double value = first; value <= high + eps; value += _majorStep)
            {
                if (value >= low - eps) tics.Add(DeLinearize(Math.Abs(value) < eps ? 0 : value));
            }
            return tics;
        }
        public List<double> GetMinorTics()
        {
            List<double> tics = new List<double>();
            if (IsLog)
            {
                double low = Linearize(_min);
                double high = Linearize(_max);
                if (!(high > low) || high - low > 12) return tics;
                //
                for (double decade = Math.Floor(low); decade < high; decade++)
                {
                    for (int i = 2; i < 10; i++)
                    {
                        double value = i * Math.Pow(10, decade);
                        if (value >= _min && value <= _max) tics.Add(value);
                    }
                }
                return tics;
            }
            //
            List<double> major = GetMajorTics();
            double minorStep = _majorStep / 5;
            if (major.Count == 0 || !(minorStep > 0)) return tics;
            for (double value = major[0] - _majorStep; value <= _max; value += minorStep)
            {
                if (value >= _min) tics.Add(value);
            }
            return tics;
        }
        /// <summary>
        /// ZedGraph can divide tic labels by a power of ten and show that factor beside the axis
        /// title. This stub writes each value in full, with G6 on a linear scale and G4 or 0E0 on a
        /// log scale.
        /// </summary>
        public string FormatValue(double value)
        {
            if (IsLog) return value.ToString(value >= 1e-3 && value <= 1e4 ? "G4" : "0E0", CultureInfo.CurrentCulture);
            // Round off the noise of summed steps
            double rounded = _majorStep > 0 ? Math.Round(value / _majorStep * 1e6) / 1e6 * _majorStep : value;
            return rounded.ToString("G6", CultureInfo.CurrentCulture);
        }
    }
}
