/*
 * Checks XYPlot end to end: it adds a curve, draws it, captures the plot state, rebuilds a second
 * plot from that state and finally removes all curves. A pixel scan reads the rendered graph, and
 * the restored plot is compared with the captured values, axis title and selection.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace UserControls.Tests
{
    public class XYPlotTests
    {
        [Fact]
        public void PlotDrawsAnAddedCurveAndRestoresItFromItsState()
        {
            // There are 21 x values 0, 0.5, ..., 10 with y = x squared, so the last point is (10,
            // 100).
            double[] x = Enumerable.Range(0, 21).Select(i => i * 0.5).ToArray();
            double[] y = x.Select(v => v * v).ToArray();
            //
            using (XYPlot plot = new XYPlot())
            {
                plot.Size = new Size(400, 300);
                Assert.True(plot.AddCurve("Displacement\nnode 17", x, y));
                Assert.Equal(1, plot.CurveCount);
                // The line break in the curve name is shown as a space in the legend label.
                Assert.Equal("Displacement node 17", plot.Pane.CurveList[0].Label.Text);
                // The curve is drawn in the first color of the plot
                using (Bitmap bitmap = new Bitmap(plot.Graph.Width, plot.Graph.Height))
                {
                    plot.Graph.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                    Color curveColor = Color.FromArgb(31, 119, 180);
                    bool drawn = false;
                    // Scans column by column and row by row, stopping at the first pixel of
                    // exactly that color.
                    for (int i = 0; i < bitmap.Width && !drawn; i++)
                        for (int j = 0; j < bitmap.Height && !drawn; j++)
                            drawn = bitmap.GetPixel(i, j).ToArgb() == curveColor.ToArgb();
                    Assert.True(drawn);
                }
                //
                plot.SelectedCurve = plot.Pane.CurveList[0];
                plot.XAxisTitle = "Time";
                // The state keeps the index of the selected curve and the values of each curve.
                XYPlotState state = plot.CaptureState();
                Assert.Equal(0, state.SelectedCurveIndex);
                Assert.Equal(y, state.Curves[0].YValues);
                //
                using (XYPlot restored = new XYPlot())
                {
                    Assert.True(restored.RestoreState(state));
                    Assert.Equal(1, restored.CurveCount);
                    Assert.Equal("Time", restored.XAxisTitle);
                    Assert.Same(restored.Pane.CurveList[0], restored.SelectedCurve);
                    // Point 20 is x = 10, so its y is 10 squared.
                    Assert.Equal(100, restored.Pane.CurveList[0].Points[20].Y);
                }
                //
                plot.RemoveAllCurves();
                // Removing all curves also clears the selection.
                Assert.Equal(0, plot.CurveCount);
                Assert.Null(plot.SelectedCurve);
            }
        }
    }
}
