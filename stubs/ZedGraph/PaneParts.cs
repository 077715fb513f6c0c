// Replacement for the ZedGraph plotting library, written from the calls PrePoMax makes (XYPlot,
// AnalysisProgressView): the small parts of a graph pane - fills, borders, fonts, labels, the legend
// and the data points.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ZedGraph
{
    public class Fill
    {
        // Properties                                                                                                               
        public Color Color { get; set; }
        public bool IsVisible { get; set; }


        // Constructors                                                                                                             
        public Fill(Color color)
        {
            Color = color;
            IsVisible = true;
        }


        // Methods                                                                                                                  
        public void Draw(Graphics g, RectangleF rect)
        {
            if (!IsVisible || Color.A == 0) return;
            //
            using (SolidBrush brush = new SolidBrush(Color)) g.FillRectangle(brush, rect);
        }
    }

    public class Border
    {
        // Properties                                                                                                               
        public bool IsVisible { get; set; }
        public Color Color { get; set; }
        public float Width { get; set; }


        // Constructors                                                                                                             
        public Border(Color color, float width)
        {
            IsVisible = true;
            Color = color;
            Width = width;
        }


        // Methods                                                                                                                  
        public void Draw(Graphics g, RectangleF rect)
        {
            if (!IsVisible) return;
            //
            using (Pen pen = new Pen(Color, Width)) g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }

    public class FontSpec
    {
        // Properties                                                                                                               
        public string Family { get; set; }
        public float Size { get; set; }
        public bool IsBold { get; set; }
        public Color FontColor { get; set; }


        // Constructors                                                                                                             
        public FontSpec(string family, float size, Color fontColor, bool isBold)
        {
            Family = family;
            Size = size;
            FontColor = fontColor;
            IsBold = isBold;
        }
        public FontSpec(FontSpec fontSpec)
            : this(fontSpec.Family, fontSpec.Size, fontSpec.FontColor, fontSpec.IsBold)
        {
        }


        // Methods                                                                                                                  
        public Font GetFont()
        {
            return new Font(Family, Size, IsBold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
        }
        public SizeF MeasureString(Graphics g, string text)
        {
            using (Font font = GetFont()) return g.MeasureString(text ?? "", font);
        }
        // Draws the text centered on the point, turned by the angle in degrees
        public void Draw(Graphics g, string text, float x, float y, float angle)
        {
            using (Font font = GetFont())
            using (SolidBrush brush = new SolidBrush(FontColor))
            using (StringFormat format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                //
                System.Drawing.Drawing2D.GraphicsState state = g.Save();
                g.TranslateTransform(x, y);
                g.RotateTransform(angle);
                g.DrawString(text, font, brush, 0, 0, format);
                g.Restore(state);
            }
        }
    }

    public class Label
    {
        // Properties                                                                                                               
        public string Text { get; set; }
        public FontSpec FontSpec { get; set; }
        public bool IsVisible { get; set; }


        // Constructors                                                                                                             
        public Label(string text, FontSpec fontSpec)
        {
            Text = text;
            FontSpec = fontSpec;
            IsVisible = true;
        }
    }

    public enum LegendPos
    {
        Top,
        Left,
        Right,
        Bottom,
        InsideTopLeft,
        InsideTopRight,
        InsideBotLeft,
        InsideBotRight,
        TopCenter,
        BottomCenter,
        TopFlushLeft,
        BottomFlushLeft,
        BottomRight
    }

    public class PointPair
    {
        // Variables                                                                                                                
        // The value of a missing point
        public const double Missing = double.MaxValue;


        // Properties                                                                                                               
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public object Tag { get; set; }
        public bool IsInvalid { get { return IsValueInvalid(X) || IsValueInvalid(Y) || IsValueInvalid(Z); } }


        // Constructors                                                                                                             
        public PointPair(double x, double y)
            : this(x, y, 0, null)
        {
        }
        public PointPair(double x, double y, double z, object tag)
        {
            X = x;
            Y = y;
            Z = z;
            Tag = tag;
        }


        // Methods                                                                                                                  
        public static bool IsValueInvalid(double value)
        {
            return value == Missing || double.IsNaN(value) || double.IsInfinity(value);
        }
        public override string ToString()
        {
            return "(" + X.ToString("G6") + ", " + Y.ToString("G6") + ")";
        }
    }

    public interface IPointList
    {
        int Count { get; }
        PointPair this[int index] { get; }
    }

    public class PointPairList : List<PointPair>, IPointList
    {
        // Constructors                                                                                                             
        public PointPairList()
        {
        }
        public PointPairList(double[] x, double[] y)
        {
            // Unlike ZedGraph, where the longer array sets the count, a missing value becomes
            // PointPair.Missing and a null array gives ordinal values, this stub keeps only as
            // many points as the shorter array holds and does not accept a null array.
            int count = Math.Min(x.Length, y.Length);
            for (int i = 0; i < count; i++) Add(new PointPair(x[i], y[i]));
        }
    }

    public class CurveList : List<CurveItem>
    {
    }

    // The scales of a pane at one moment, to go back to after a zoom or a pan
    public class ZoomState
    {
        // Variables                                                                                                                
        private readonly ScaleState _xScale;
        private readonly ScaleState _yScale;
        private readonly ScaleState _y2Scale;


        // Properties                                                                                                               
        public StateType Type { get; }


        // Constructors                                                                                                             
        public ZoomState(GraphPane pane, StateType type)
        {
            _xScale = new ScaleState(pane.XAxis.Scale);
            _yScale = new ScaleState(pane.YAxis.Scale);
            _y2Scale = new ScaleState(pane.Y2Axis.Scale);
            Type = type;
        }


        // Methods                                                                                                                  
        public void ApplyState(GraphPane pane)
        {
            _xScale.Apply(pane.XAxis.Scale);
            _yScale.Apply(pane.YAxis.Scale);
            _y2Scale.Apply(pane.Y2Axis.Scale);
        }


        // Types                                                                                                                    
        public enum StateType
        {
            Zoom,
            Pan
        }

        private class ScaleState
        {
            private readonly double _min, _max, _majorStep, _baseTic;
            private readonly bool _minAuto, _maxAuto, _majorStepAuto;

            public ScaleState(Scale scale)
            {
                _min = scale.Min;
                _max = scale.Max;
                _majorStep = scale.MajorStep;
                _baseTic = scale.BaseTic;
                _minAuto = scale.MinAuto;
                _maxAuto = scale.MaxAuto;
                _majorStepAuto = scale.MajorStepAuto;
            }
            public void Apply(Scale scale)
            {
                scale.Min = _min;
                scale.Max = _max;
                scale.MajorStep = _majorStep;
                scale.BaseTic = _baseTic;
                scale.MinAuto = _minAuto;
                scale.MaxAuto = _maxAuto;
                scale.MajorStepAuto = _majorStepAuto;
            }
        }
    }

    public class ZoomStateStack : List<ZoomState>
    {
        // Methods                                                                                                                  
        public ZoomState Push(GraphPane pane, ZoomState.StateType type)
        {
            ZoomState state = new ZoomState(pane, type);
            Add(state);
            return state;
        }
        // Goes back one state; returns the state applied or null
        public ZoomState Pop(GraphPane pane)
        {
            if (Count == 0) return null;
            //
            ZoomState state = this[Count - 1];
            RemoveAt(Count - 1);
            state.ApplyState(pane);
            return state;
        }
        // Goes back to the state before the first zoom or pan
        public ZoomState PopAll(GraphPane pane)
        {
            if (Count == 0) return null;
            //
            ZoomState state = this[0];
            Clear();
            state.ApplyState(pane);
            return state;
        }
    }
}
