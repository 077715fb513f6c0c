// Replacement for the ZedGraph plotting library, written from the calls PrePoMax makes (XYPlot,
// AnalysisProgressView): the curves of a graph pane - a line through the points with a symbol at each.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZedGraph
{
    public enum SymbolType
    {
        None,
        Circle,
        Square
    }

    public class Line
    {
        // Properties                                                                                                               
        public Color Color { get; set; }
        public float Width { get; set; }
        public DashStyle Style { get; set; }
        public bool IsAntiAlias { get; set; }
        public bool IsVisible { get; set; }


        // Constructors                                                                                                             
        public Line(Color color)
        {
            Color = color;
            Width = 1;
            Style = DashStyle.Solid;
            IsVisible = true;
        }


        // Methods                                                                                                                  
        public Pen GetPen()
        {
            return new Pen(Color, Width) { DashStyle = Style };
        }
    }

    public class Symbol
    {
        // Properties                                                                                                               
        public SymbolType Type { get; set; }
        public float Size { get; set; }
        public Border Border { get; set; }
        public Fill Fill { get; set; }
        public bool IsVisible { get; set; }


        // Constructors                                                                                                             
        public Symbol(SymbolType type, Color color)
        {
            Type = type;
            Size = 7;
            Border = new Border(color, 1);
            Fill = new Fill(Color.White) { IsVisible = false };
            IsVisible = true;
        }


        // Methods                                                                                                                  
        public void Draw(Graphics g, float x, float y)
        {
            if (!IsVisible || Type == SymbolType.None) return;
            //
            RectangleF rect = new RectangleF(x - Size / 2, y - Size / 2, Size, Size);
            if (Fill.IsVisible)
            {
                using (SolidBrush brush = new SolidBrush(Fill.Color))
                {
                    if (Type == SymbolType.Circle) g.FillEllipse(brush, rect);
                    else g.FillRectangle(brush, rect);
                }
            }
            if (Border.IsVisible)
            {
                using (Pen pen = new Pen(Border.Color, Border.Width))
                {
                    if (Type == SymbolType.Circle) g.DrawEllipse(pen, rect);
                    else g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                }
            }
        }
    }

    public abstract class CurveItem
    {
        // Properties                                                                                                               
        public Label Label { get; set; }
        public IPointList Points { get; set; }
        public object Tag { get; set; }
        public bool IsVisible { get; set; }
        public bool IsY2Axis { get; set; }
        public abstract Color Color { get; set; }


        // Constructors                                                                                                             
        protected CurveItem(string label, IPointList points)
        {
            // A curve label has no font of its own until one is given: the legend's is used
            Label = new Label(label, null);
            Points = points;
            IsVisible = true;
        }


        // Methods                                                                                                                  
        public abstract void Draw(Graphics g, GraphPane pane);
        // Draws the key of the curve in the legend, in the given rectangle
        public abstract void DrawLegendKey(Graphics g, RectangleF rect);
        // The pixel position of each point, or null for a missing point
        public PointF?[] GetPixelPoints(GraphPane pane)
        {
            Scale xScale = pane.XAxis.Scale;
            Scale yScale = IsY2Axis ? pane.Y2Axis.Scale : pane.YAxis.Scale;
            int count = Points == null ? 0 : Points.Count;
            PointF?[] pixels = new PointF?[count];
            for (int i = 0; i < count; i++)
            {
                PointPair point = Points[i];
                bool invalid = point.IsInvalid || (xScale.IsLog && point.X <= 0) || (yScale.IsLog && point.Y <= 0);
                if (!invalid) pixels[i] = new PointF(xScale.Transform(point.X), yScale.Transform(point.Y));
            }
            return pixels;
        }
    }

    public class LineItem : CurveItem
    {
        // Properties                                                                                                               
        public Line Line { get; set; }
        public Symbol Symbol { get; set; }
        public override Color Color { get { return Line.Color; } set { Line.Color = value; Symbol.Border.Color = value; } }


        // Constructors                                                                                                             
        public LineItem(string label, IPointList points, Color color, SymbolType symbolType)
            : base(label, points)
        {
            Line = new Line(color);
            Symbol = new Symbol(symbolType, color);
        }


        // Methods                                                                                                                  
        public override void Draw(Graphics g, GraphPane pane)
        {
            if (!IsVisible) return;
            //
            PointF?[] pixels = GetPixelPoints(pane);
            SmoothingMode smoothingMode = g.SmoothingMode;
            g.SmoothingMode = Line.IsAntiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
            // Each run of valid points is one line; a missing point breaks the line
            if (Line.IsVisible && Line.Width > 0)
            {
                using (Pen pen = Line.GetPen())
                {
                    List<PointF> run = new List<PointF>();
                    for (int i = 0; i <= pixels.Length; i++)
                    {
                        if (i < pixels.Length && pixels[i].HasValue)
                        {
                            run.Add(pixels[i].Value);
                        }
                        else
                        {
                            if (run.Count > 1) g.DrawLines(pen, run.ToArray());
                            run.Clear();
                        }
                    }
                }
            }
            foreach (PointF? pixel in pixels)
            {
                if (pixel.HasValue) Symbol.Draw(g, pixel.Value.X, pixel.Value.Y);
            }
            g.SmoothingMode = smoothingMode;
        }
        public override void DrawLegendKey(Graphics g, RectangleF rect)
        {
            float y = rect.Top + rect.Height / 2;
            if (Line.IsVisible && Line.Width > 0)
            {
                using (Pen pen = Line.GetPen()) g.DrawLine(pen, rect.Left, y, rect.Right, y);
            }
            Symbol.Draw(g, rect.Left + rect.Width / 2, y);
        }
    }
}
