// Replacement for the ZedGraph plotting library, written from the calls PrePoMax makes (XYPlot,
// AnalysisProgressView): the graph pane - title, chart area, X/Y/Y2 axes, curves and legend - which
// scales its axes to the curves (AxisChange), lays itself out and draws itself with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ZedGraph
{
    public class Chart
    {
        public Fill Fill { get; set; } = new Fill(Color.White);
        public Border Border { get; set; } = new Border(Color.Black, 1);
        public RectangleF Rect { get; set; }
    }

    public class MasterPane
    {
        public Fill Fill { get; set; } = new Fill(Color.White);
    }

    public class Legend
    {
        // Variables                                                                                                                
        private const float _keyWidth = 30;
        private const float _gap = 5;
        private readonly List<KeyValuePair<RectangleF, int>> _entries = new List<KeyValuePair<RectangleF, int>>();


        // Properties                                                                                                               
        public LegendPos Position { get; set; }
        public bool IsVisible { get; set; }
        public Border Border { get; set; }
        public Fill Fill { get; set; }
        public FontSpec FontSpec { get; set; }
        public RectangleF Rect { get; private set; }
        public bool IsOutsideChart { get { return Position < LegendPos.InsideTopLeft || Position > LegendPos.InsideBotRight; } }
        public bool IsHorizontal
        {
            get { return IsOutsideChart && Position != LegendPos.Left && Position != LegendPos.Right; }
        }
        public bool IsAtTop
        {
            get { return Position == LegendPos.Top || Position == LegendPos.TopCenter || Position == LegendPos.TopFlushLeft; }
        }


        // Constructors                                                                                                             
        public Legend()
        {
            Position = LegendPos.Top;
            IsVisible = true;
            Border = new Border(Color.Black, 1);
            Fill = new Fill(Color.White);
            FontSpec = new FontSpec("Arial", 12, Color.Black, false);
        }


        // Methods                                                                                                                  
        // Lays the entries out in rows of the given width (horizontal) or in one column; returns the size
        public SizeF Measure(Graphics g, CurveList curves, float width)
        {
            _entries.Clear();
            if (!IsVisible) return SizeF.Empty;
            //
            float x = 0;
            float y = 0;
            float rowHeight = 0;
            float maxWidth = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                CurveItem curve = curves[i];
                if (!curve.IsVisible || !curve.Label.IsVisible || string.IsNullOrEmpty(curve.Label.Text)) continue;
                //
                SizeF textSize = (curve.Label.FontSpec ?? FontSpec).MeasureString(g, curve.Label.Text);
                SizeF size = new SizeF(_keyWidth + _gap + textSize.Width + _gap, textSize.Height);
                if (IsHorizontal && x > 0 && x + size.Width > width)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }
                else if (!IsHorizontal && _entries.Count > 0)
                {
                    x = 0;
                    y += rowHeight;
                    rowHeight = 0;
                }
                _entries.Add(new KeyValuePair<RectangleF, int>(new RectangleF(x, y, size.Width, size.Height), i));
                x += size.Width;
                rowHeight = Math.Max(rowHeight, size.Height);
                maxWidth = Math.Max(maxWidth, x);
            }
            if (_entries.Count == 0) return SizeF.Empty;
            return new SizeF(maxWidth + _gap, y + rowHeight + _gap);
        }
        // Places the measured legend with its top left corner at the point
        public void Place(PointF location, SizeF size)
        {
            Rect = new RectangleF(location, size);
        }
        public void Draw(Graphics g, CurveList curves)
        {
            if (!IsVisible || _entries.Count == 0) return;
            //
            Fill.Draw(g, Rect);
            Border.Draw(g, Rect);
            foreach (KeyValuePair<RectangleF, int> entry in _entries)
            {
                RectangleF rect = GetEntryRect(entry.Key);
                CurveItem curve = curves[entry.Value];
                curve.DrawLegendKey(g, new RectangleF(rect.Left + _gap, rect.Top, _keyWidth - _gap, rect.Height));
                //
                FontSpec fontSpec = curve.Label.FontSpec ?? FontSpec;
                using (Font font = fontSpec.GetFont())
                using (SolidBrush brush = new SolidBrush(fontSpec.FontColor))
                {
                    g.DrawString(curve.Label.Text, font, brush, rect.Left + _keyWidth + _gap, rect.Top);
                }
            }
        }
        // The index in the curve list of the entry under the point, or -1
        public int FindEntry(PointF point)
        {
            if (!IsVisible) return -1;
            //
            foreach (KeyValuePair<RectangleF, int> entry in _entries)
            {
                if (GetEntryRect(entry.Key).Contains(point)) return entry.Value;
            }
            return -1;
        }
        private RectangleF GetEntryRect(RectangleF entry)
        {
            return new RectangleF(Rect.Left + _gap / 2 + entry.Left, Rect.Top + _gap / 2 + entry.Top, entry.Width, entry.Height);
        }
    }

    public class GraphPane
    {
        // Variables                                                                                                                
        private const float _margin = 10;
        private const double _nearestTolerance = 7;
        private static readonly Bitmap _measureBitmap = new Bitmap(1, 1);


        // Properties                                                                                                               
        public RectangleF Rect { get; set; }
        public Label Title { get; }
        public Border Border { get; set; }
        public Fill Fill { get; set; }
        public Chart Chart { get; }
        public Axis XAxis { get; }
        public Axis YAxis { get; }
        public Axis Y2Axis { get; }
        public Legend Legend { get; }
        public CurveList CurveList { get; }
        /// <summary>
        /// ZedGraph draws its graph objects (text, arrows, boxes) with the pane. This stub only
        /// keeps the list: Draw and FindNearestObject never read it.
        /// </summary>
        public List<object> GraphObjList { get; }
        public ZoomStateStack ZoomStack { get; }
        // This replacement draws fonts and pens at their own size at any pane size, as callers set these to false
        public bool IsFontsScaled { get; set; }
        public bool IsPenWidthScaled { get; set; }


        // Constructors                                                                                                             
        public GraphPane()
        {
            Rect = new RectangleF(0, 0, 640, 480);
            Title = new Label("", new FontSpec("Arial", 16, Color.Black, true));
            Border = new Border(Color.Black, 1);
            Fill = new Fill(Color.White);
            Chart = new Chart();
            XAxis = new Axis(AxisKind.X, "X Axis");
            YAxis = new Axis(AxisKind.Y, "Y Axis");
            Y2Axis = new Axis(AxisKind.Y2, "Y2 Axis");
            Legend = new Legend();
            CurveList = new CurveList();
            GraphObjList = new List<object>();
            ZoomStack = new ZoomStateStack();
            IsFontsScaled = true;
            IsPenWidthScaled = true;
        }


        // Methods                                                                                                                  
        public LineItem AddCurve(string label, double[] x, double[] y, Color color, SymbolType symbolType)
        {
            return AddCurve(label, new PointPairList(x, y), color, symbolType);
        }
        public LineItem AddCurve(string label, IPointList points, Color color, SymbolType symbolType)
        {
            LineItem curve = new LineItem(label, points, color, symbolType);
            CurveList.Add(curve);
            return curve;
        }
        // Sets the automatic scale ranges and steps of the axes from the visible curves
        public void AxisChange()
        {
            using (Graphics g = Graphics.FromImage(_measureBitmap)) AxisChange(g);
        }
        public void AxisChange(Graphics g)
        {
            double[] x = GetDataRange(XAxis, c => true, p => p.X);
            double[] y = GetDataRange(YAxis, c => !c.IsY2Axis, p => p.Y);
            double[] y2 = GetDataRange(Y2Axis, c => c.IsY2Axis, p => p.Y);
            XAxis.Scale.PickScale(x[0], x[1]);
            YAxis.Scale.PickScale(y[0], y[1]);
            Y2Axis.Scale.PickScale(y2[0], y2[1]);
            Layout(g);
        }
        private double[] GetDataRange(Axis axis, Func<CurveItem, bool> onAxis, Func<PointPair, double> value)
        {
            double[] range = new double[] { double.MaxValue, -double.MaxValue };
            foreach (CurveItem curve in CurveList)
            {
                if (!curve.IsVisible || !onAxis(curve) || curve.Points == null) continue;
                //
                for (int i = 0; i < curve.Points.Count; i++)
                {
                    PointPair point = curve.Points[i];
                    double v = value(point);
                    if (point.IsInvalid || (axis.Type == AxisType.Log && v <= 0)) continue;
                    range[0] = Math.Min(range[0], v);
                    range[1] = Math.Max(range[1], v);
                }
            }
            return range;
        }
        // Places the title, the legend, the axes and the chart area in the pane rectangle
        public void Layout(Graphics g)
        {
            RectangleF rect = RectangleF.Inflate(Rect, -_margin, -_margin);
            if (Title.IsVisible && !string.IsNullOrEmpty(Title.Text))
            {
                float height = Title.FontSpec.MeasureString(g, Title.Text).Height;
                rect = new RectangleF(rect.Left, rect.Top + height, rect.Width, rect.Height - height);
            }
            // Legend outside the chart
            SizeF legendSize = Legend.Measure(g, CurveList, Legend.IsHorizontal ? rect.Width : float.MaxValue);
            if (Legend.IsOutsideChart && legendSize.Width > 0)
            {
                float left = Legend.Position == LegendPos.TopFlushLeft || Legend.Position == LegendPos.BottomFlushLeft
                    ? rect.Left
                    : Legend.Position == LegendPos.BottomRight ? rect.Right - legendSize.Width : rect.Left + (rect.Width - legendSize.Width) / 2;
                if (Legend.Position == LegendPos.Left)
                {
                    Legend.Place(new PointF(rect.Left, rect.Top), legendSize);
                    rect = new RectangleF(rect.Left + legendSize.Width + _margin, rect.Top, rect.Width - legendSize.Width - _margin, rect.Height);
                }
                else if (Legend.Position == LegendPos.Right)
                {
                    Legend.Place(new PointF(rect.Right - legendSize.Width, rect.Top), legendSize);
                    rect = new RectangleF(rect.Left, rect.Top, rect.Width - legendSize.Width - _margin, rect.Height);
                }
                else if (Legend.IsAtTop)
                {
                    Legend.Place(new PointF(left, rect.Top), legendSize);
                    rect = new RectangleF(rect.Left, rect.Top + legendSize.Height + _margin, rect.Width, rect.Height - legendSize.Height - _margin);
                }
                else
                {
                    Legend.Place(new PointF(left, rect.Bottom - legendSize.Height), legendSize);
                    rect = new RectangleF(rect.Left, rect.Top, rect.Width, rect.Height - legendSize.Height - _margin);
                }
            }
            // Chart area inside the axes
            float labelHeight = XAxis.Scale.FontSpec.MeasureString(g, "0").Height;
            float leftSpace = YAxis.GetSpace(g);
            float rightSpace = Y2Axis.IsVisible ? Y2Axis.GetSpace(g) : labelHeight;
            float bottomSpace = XAxis.GetSpace(g);
            RectangleF chart = new RectangleF(rect.Left + leftSpace, rect.Top + labelHeight / 2,
                                              Math.Max(1, rect.Width - leftSpace - rightSpace),
                                              Math.Max(1, rect.Height - bottomSpace - labelHeight / 2));
            Chart.Rect = chart;
            XAxis.Scale.SetPixelRange(chart.Left, chart.Right);
            YAxis.Scale.SetPixelRange(chart.Bottom, chart.Top);
            Y2Axis.Scale.SetPixelRange(chart.Bottom, chart.Top);
            // Legend inside the chart
            if (!Legend.IsOutsideChart && legendSize.Width > 0)
            {
                bool left = Legend.Position == LegendPos.InsideTopLeft || Legend.Position == LegendPos.InsideBotLeft;
                bool top = Legend.Position == LegendPos.InsideTopLeft || Legend.Position == LegendPos.InsideTopRight;
                Legend.Place(new PointF(left ? chart.Left + _margin : chart.Right - _margin - legendSize.Width,
                                        top ? chart.Top + _margin : chart.Bottom - _margin - legendSize.Height), legendSize);
            }
        }
        public void Draw(Graphics g)
        {
            Layout(g);
            //
            Fill.Draw(g, Rect);
            if (Title.IsVisible && !string.IsNullOrEmpty(Title.Text))
            {
                float height = Title.FontSpec.MeasureString(g, Title.Text).Height;
                Title.FontSpec.Draw(g, Title.Text, Rect.Left + Rect.Width / 2, Rect.Top + _margin + height / 2, 0);
            }
            Chart.Fill.Draw(g, Chart.Rect);
            XAxis.DrawGrid(g, Chart.Rect);
            YAxis.DrawGrid(g, Chart.Rect);
            Y2Axis.DrawGrid(g, Chart.Rect);
            // The first curve is drawn last, on top of the others
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            g.SetClip(Chart.Rect);
            for (int i = CurveList.Count - 1; i >= 0; i--) CurveList[i].Draw(g, this);
            g.Restore(state);
            //
            Chart.Border.Draw(g, Chart.Rect);
            XAxis.Draw(g, Chart.Rect);
            YAxis.Draw(g, Chart.Rect);
            Y2Axis.Draw(g, Chart.Rect);
            Legend.Draw(g, CurveList);
            Border.Draw(g, RectangleF.Inflate(Rect, -0.5f, -0.5f));
        }
        // Finds the legend entry (Legend, index of the curve) or the curve point (CurveItem, index of the point)
        // under the mouse point
        public bool FindNearestObject(PointF mousePt, Graphics g, out object nearestObj, out int index)
        {
            Layout(g);
            //
            index = Legend.FindEntry(mousePt);
            if (index >= 0)
            {
                nearestObj = Legend;
                return true;
            }
            if (FindNearestPoint(mousePt, out CurveItem curve, out index))
            {
                nearestObj = curve;
                return true;
            }
            nearestObj = null;
            return false;
        }
        public bool FindNearestPoint(PointF mousePt, out CurveItem nearestCurve, out int index)
        {
            nearestCurve = null;
            index = -1;
            if (!Chart.Rect.Contains(mousePt)) return false;
            //
            double minDistance = _nearestTolerance;
            foreach (CurveItem curve in CurveList)
            {
                if (!curve.IsVisible) continue;
                //
                PointF?[] pixels = curve.GetPixelPoints(this);
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (!pixels[i].HasValue) continue;
                    //
                    double dx = pixels[i].Value.X - mousePt.X;
                    double dy = pixels[i].Value.Y - mousePt.Y;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        nearestCurve = curve;
                        index = i;
                    }
                }
            }
            return nearestCurve != null;
        }
    }
}
