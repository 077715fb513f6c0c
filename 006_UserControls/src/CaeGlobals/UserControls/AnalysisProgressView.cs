/*
 * Plots the progress of a CalculiX analysis in three ZedGraph charts: increment size and iteration
 * count over total time, residuals and corrections per cumulative iteration on a log axis, and
 * energies over total time. Callers pass whole data sets to SetStatusData, SetConvergenceData and
 * SetEnergyData; each call clears that chart's curves, rebuilds them, recomputes its axes and
 * keeps the data in a field for tooltips and for the reset-scale menu item. In the log curves and
 * energy curves, values that cannot be drawn become gaps, and each point's tag holds its record
 * index so tooltips can find the record again. The right axes of the status and convergence charts
 * are sized so their ticks fall on the left axis gridlines. Zooms and pans of the convergence
 * chart are held within a fixed floor and span.
 */
using CaeJob;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using ZedGraph;

namespace UserControls
{
    public partial class AnalysisProgressView : UserControl
    {
        #region Names

        /// <summary>
        /// Each label is shown in the legend and is also matched, ordinally, by the point value
        /// handlers to pick the data array for a tooltip, so labels within one chart must stay
        /// distinct and a rename changes both.
        /// </summary>
        private const string IncrementSizeName = "Increment size";

        private const string IterationCountName = "Iteration count";

        private const string ResidualForceName = "Residual force";

        private const string DisplacementCorrectionName =
            "Displacement correction";

        private const string ResidualFluxName = "Residual flux";

        private const string TemperatureCorrectionName =
            "Temperature correction";

        private const string ContactElementCountName = "Contact elements";

        private const string TotalEnergyName = "Total energy";

        private const string InternalEnergyName = "Internal energy";

        private const string KineticEnergyName = "Kinetic energy";

        private const string EnergyReferenceName =
            "Initial energy + net work";

        private const string ContactEnergyName = "Contact energy";

        private const string FrictionEnergyName = "Friction energy";

        private const string RelativeBalanceName = "Energy balance";

        private const string MassScalingRelativeBalanceName =
            "Energy balance with mass scaling";

        #endregion

        #region Constants

        // Widest span of the convergence view in decades
        private const double MaxConvergenceDecades = 24.0;

        // Lowest lower bound of the convergence view
        private const double MinConvergenceValue = 1e-18;

        #endregion

        #region Fields

        /// <summary>
        /// Last data passed to SetStatusData, read by the tooltip handler and replayed by
        /// RestoreDefaultScale; null after ClearData.
        /// </summary>
        private CalculixStatusData _statusData;

        /// <summary>
        /// Same role for the convergence chart; it also decides whether the convergence tab is
        /// listed and supplies the contact count maximum when the right axis is realigned after a
        /// zoom or pan.
        /// </summary>
        private CalculixConvergenceData _convergenceData;

        /// <summary>
        /// Same role for the energy chart and the energy tab.
        /// </summary>
        private CalculixEnergyData _energyData;

        /// <summary>
        /// Empty means no unit: axis titles then get no bracketed suffix and tooltips no unit text.
        /// </summary>
        private string _timeUnit = "";

        /// <summary>
        /// Empty means no unit, as for the time unit.
        /// </summary>
        private string _energyUnit = "";

        // Non-public flag of ZedGraphControl that is set while panning
        private FieldInfo _isPanningField;

        #endregion

        #region Constructors

        /// <summary>
        /// The graphs must be configured before ClearData, which resets their scales and leaves the
        /// detail tab control showing only the empty convergence tab.
        /// </summary>
        public AnalysisProgressView()
        {
            InitializeComponent();
            ConfigureStatusGraph();
            ConfigureConvergenceGraph();
            ConfigureEnergyGraph();
            ClearData();
        }

        #endregion

        #region Graph Configuration

        /// <summary>
        /// Uses the left axis for increment size and a visible right axis for iteration count, both
        /// fixed to start at zero; the time titles come from UpdateTimeUnitLabels.
        /// </summary>
        private void ConfigureStatusGraph()
        {
            GraphPane pane = _statusGraph.GraphPane;
            ConfigureGraphPane(pane);
            UpdateTimeUnitLabels();
            pane.Y2Axis.Title.Text = "Iterations";
            pane.Y2Axis.IsVisible = true;
            pane.Y2Axis.Title.FontSpec.Size = 12;
            pane.Y2Axis.Scale.FontSpec.Size = 12;
            // Start the axes at zero
            pane.XAxis.Scale.Min = 0;
            pane.XAxis.Scale.MinAuto = false;
            pane.YAxis.Scale.Min = 0;
            pane.YAxis.Scale.MinAuto = false;
            pane.Y2Axis.Scale.Min = 0;
            pane.Y2Axis.Scale.MinAuto = false;
            _statusGraph.PointValueEvent += StatusGraph_PointValueEvent;
            _statusGraph.ContextMenuBuilder += Graph_ContextMenuBuilder;
        }

        /// <summary>
        /// Plots percentages on a log left axis whose lower bound follows the data, with a right
        /// axis that stays hidden until SetConvergenceData finds contact counts. The zoom and mouse
        /// move handlers keep the view inside the bounds tested by ConvergenceViewOutOfBounds.
        /// </summary>
        private void ConfigureConvergenceGraph()
        {
            GraphPane pane = _convergenceGraph.GraphPane;
            ConfigureGraphPane(pane);
            pane.XAxis.Title.Text = "Cumulative iteration";
            pane.YAxis.Title.Text = "Percent (log)";
            pane.YAxis.Type = AxisType.Log;
            // Three decades per major division
            pane.YAxis.Scale.MajorStep = 3;
            pane.YAxis.Scale.MajorStepAuto = false;
            // Let the lower bound follow the data
            pane.YAxis.Scale.MinAuto = true;
            pane.Y2Axis.Title.Text = ContactElementCountName;
            pane.Y2Axis.IsVisible = false;
            pane.Y2Axis.Title.FontSpec.Size = 12;
            pane.Y2Axis.Scale.FontSpec.Size = 12;
            // Start the count axis at zero
            pane.Y2Axis.Scale.Min = 0;
            pane.Y2Axis.Scale.MinAuto = false;
            // The cumulative iteration axis is fixed to start at 1.
            pane.XAxis.Scale.Min = 1;
            pane.XAxis.Scale.MinAuto = false;
            _convergenceGraph.PointValueEvent += ConvergenceGraph_PointValueEvent;
            _convergenceGraph.ContextMenuBuilder += Graph_ContextMenuBuilder;
            _convergenceGraph.ZoomEvent += Convergence_ZoomEvent;
            _convergenceGraph.MouseMove += Convergence_MouseMove;
        }

        /// <summary>
        /// Energies go on the left axis and the percentage balance curves on the right axis, which
        /// stays hidden until SetEnergyData adds one of them.
        /// </summary>
        private void ConfigureEnergyGraph()
        {
            GraphPane pane = _energyGraph.GraphPane;
            ConfigureGraphPane(pane);
            UpdateEnergyUnitLabels();
            pane.Y2Axis.Title.Text = "Energy balance [%]";
            pane.Y2Axis.IsVisible = false;
            pane.Y2Axis.Title.FontSpec.Size = 12;
            pane.Y2Axis.Scale.FontSpec.Size = 12;
            // Start the total time axis at zero
            pane.XAxis.Scale.Min = 0;
            pane.XAxis.Scale.MinAuto = false;
            _energyGraph.PointValueEvent += EnergyGraph_PointValueEvent;
            _energyGraph.ContextMenuBuilder += Graph_ContextMenuBuilder;
        }

        /// <summary>
        /// Shared look for all three panes. With font and pen scaling off, the 12 point fonts and
        /// line widths stay the same whatever size the control takes.
        /// </summary>
        private void ConfigureGraphPane(GraphPane pane)
        {
            pane.IsFontsScaled = false;
            pane.IsPenWidthScaled = false;
            pane.Fill = new Fill(SystemColors.Control);
            pane.Chart.Fill = new Fill(Color.White);
            pane.Title.IsVisible = false;
            pane.Legend.Position = LegendPos.TopCenter;
            pane.Legend.IsVisible = true;
            pane.Legend.FontSpec.Size = 12;
            pane.XAxis.Title.FontSpec.Size = 12;
            pane.XAxis.Scale.FontSpec.Size = 12;
            pane.YAxis.Title.FontSpec.Size = 12;
            pane.YAxis.Scale.FontSpec.Size = 12;
            // No minor tick or grid lines on the vertical axes
            pane.YAxis.MinorTic.IsAllTics = false;
            pane.YAxis.MinorGrid.IsVisible = false;
            pane.Y2Axis.MinorTic.IsAllTics = false;
            pane.Y2Axis.MinorGrid.IsVisible = false;
            pane.XAxis.MajorGrid.IsVisible = true;
            pane.XAxis.MajorGrid.Color = Color.Gainsboro;
            pane.YAxis.MajorGrid.IsVisible = true;
            pane.YAxis.MajorGrid.Color = Color.Gainsboro;
        }

        /// <summary>
        /// Drops all stored data and curves, puts every axis back to its default limits and
        /// rebuilds the detail tabs, which leaves only the convergence tab. Right axes hidden here
        /// stay hidden until new data shows them.
        /// </summary>
        public void ClearData()
        {
            _statusData = null;
            _convergenceData = null;
            _energyData = null;
            _statusGraph.GraphPane.CurveList.Clear();
            ResetStatusScale();
            _statusGraph.Invalidate();
            GraphPane convergencePane = _convergenceGraph.GraphPane;
            convergencePane.CurveList.Clear();
            convergencePane.Y2Axis.IsVisible = false;
            ResetConvergenceScale();
            _convergenceGraph.Invalidate();
            GraphPane energyPane = _energyGraph.GraphPane;
            energyPane.CurveList.Clear();
            energyPane.Y2Axis.IsVisible = false;
            ResetEnergyScale();
            _energyGraph.Invalidate();
            UpdateDetailTabs();
        }

        /// <summary>
        /// A null unit is stored as empty. Only the status and energy charts show time, so only
        /// they are redrawn.
        /// </summary>
        public void SetTimeUnit(string timeUnit)
        {
            _timeUnit = timeUnit ?? "";
            UpdateTimeUnitLabels();
            _statusGraph.Invalidate();
            _energyGraph.Invalidate();
        }

        public void SetEnergyUnit(string energyUnit)
        {
            _energyUnit = energyUnit ?? "";
            UpdateEnergyUnitLabels();
            _energyGraph.Invalidate();
        }

        /// <summary>
        /// Builds the suffix once and applies it to the time titles of both charts; with unit s the
        /// x title reads Total analysis time [s]. The status left axis plots increment sizes, which
        /// are times, so it gets the same suffix.
        /// </summary>
        private void UpdateTimeUnitLabels()
        {
            string suffix = _timeUnit.Length > 0 ? " [" + _timeUnit + "]" : "";
            GraphPane statusPane = _statusGraph.GraphPane;
            statusPane.XAxis.Title.Text = "Total analysis time" + suffix;
            statusPane.YAxis.Title.Text = IncrementSizeName + suffix;
            _energyGraph.GraphPane.XAxis.Title.Text =
                "Total analysis time" + suffix;
        }

        /// <summary>
        /// With unit J the title reads Energy [J]; with no unit just Energy.
        /// </summary>
        private void UpdateEnergyUnitLabels()
        {
            string suffix = _energyUnit.Length > 0
                ? " [" + _energyUnit + "]"
                : "";
            _energyGraph.GraphPane.YAxis.Title.Text = "Energy" + suffix;
        }

        /// <summary>
        /// Replaces the status curves. An automatic maximum is turned into a fixed one with head
        /// room for this layout and switched back to automatic at the end, so the next call
        /// computes its own maximum again; a maximum that was already fixed is left as it is. Null
        /// or empty data leaves the chart without curves.
        /// </summary>
        public void SetStatusData(CalculixStatusData data)
        {
            _statusData = data;
            GraphPane pane = _statusGraph.GraphPane;
            pane.CurveList.Clear();
            bool yAutoMax = pane.YAxis.Scale.MaxAuto;
            bool y2AutoMax = pane.Y2Axis.Scale.MaxAuto;
            bool y2AutoMajorStep = pane.Y2Axis.Scale.MajorStepAuto;
            if (data != null && data.Count > 0)
            {
                LineItem increment = pane.AddCurve(
                    IncrementSizeName,
                    data.TotalTimes,
                    data.IncrementTimes,
                    Color.DodgerBlue,
                    SymbolType.Circle);
                LineItem iteration = pane.AddCurve(
                    IterationCountName,
                    data.TotalTimes,
                    data.IterationCounts,
                    Color.DarkOrange,
                    SymbolType.Circle);
                // The iteration count is drawn on the right axis so its integer scale is
                // independent of the increment size.
                iteration.IsY2Axis = true;
                ConfigureCurve(increment);
                ConfigureCurve(iteration);
                // Example: increment sizes peaking at 0.5 give a left maximum of 0.55; iteration
                // counts peaking at 7 give a right maximum of 8.
                if (yAutoMax)
                {
                    pane.YAxis.Scale.Max =
                        GetMaximumWithHeadroom(data.IncrementTimes);
                    pane.YAxis.Scale.MaxAuto = false;
                }
                if (y2AutoMax)
                {
                    pane.Y2Axis.Scale.Max =
                        GetIterationMaximumWithHeadroom(data.IterationCounts);
                    pane.Y2Axis.Scale.MaxAuto = false;
                }
            }
            // AxisChange computes the left major step that AlignY2ToYGridLines reads, so alignment
            // must come after it; alignment then replaces the right maximum set above.
            _statusGraph.AxisChange();
            if (y2AutoMax && data != null && data.Count > 0)
            {
                AlignY2ToYGridLines(
                    pane,
                    GetMaximum(data.IterationCounts));
            }
            // Restore the saved auto flags, undoing the temporary fixed settings made above.
            pane.YAxis.Scale.MaxAuto = yAutoMax;
            pane.Y2Axis.Scale.MaxAuto = y2AutoMax;
            pane.Y2Axis.Scale.MajorStepAuto = y2AutoMajorStep;
            _statusGraph.Invalidate();
        }

        /// <summary>
        /// Replaces the convergence curves. Each of the four log curves is added only if it has a
        /// positive finite value, and the contact count curve with its right axis only if a count
        /// is positive. After AxisChange the lower bound is capped and the right axis aligned, then
        /// the saved auto flags are restored as in SetStatusData. The detail tabs are rebuilt
        /// because having data decides whether this tab is listed.
        /// </summary>
        public void SetConvergenceData(CalculixConvergenceData data)
        {
            _convergenceData = data;
            GraphPane pane = _convergenceGraph.GraphPane;
            pane.CurveList.Clear();
            pane.Y2Axis.IsVisible = false;
            bool y2AutoMax = pane.Y2Axis.Scale.MaxAuto;
            bool y2AutoMajorStep = pane.Y2Axis.Scale.MajorStepAuto;
            bool yAutoMin = pane.YAxis.Scale.MinAuto;
            if (data != null && data.Count > 0)
            {
                AddLogCurve(
                    pane,
                    ResidualForceName,
                    data.RecordNumbers,
                    data.ResidualForces,
                    Color.Red);
                AddLogCurve(
                    pane,
                    DisplacementCorrectionName,
                    data.RecordNumbers,
                    data.DisplacementCorrections,
                    Color.DodgerBlue);
                AddLogCurve(
                    pane,
                    ResidualFluxName,
                    data.RecordNumbers,
                    data.ResidualFluxes,
                    Color.ForestGreen);
                AddLogCurve(
                    pane,
                    TemperatureCorrectionName,
                    data.RecordNumbers,
                    data.TemperatureCorrections,
                    Color.DarkViolet);
                // Only show the count axis when contact elements are reported
                if (ContainsPositiveValue(data.ContactElementCounts))
                {
                    pane.Y2Axis.IsVisible = true;
                    LineItem contactCount = pane.AddCurve(
                        ContactElementCountName,
                        data.RecordNumbers,
                        data.ContactElementCounts,
                        Color.Black,
                        SymbolType.Circle);
                    contactCount.IsY2Axis = true;
                    ConfigureCurve(contactCount);
                    if (y2AutoMax)
                    {
                        pane.Y2Axis.Scale.Max =
                            GetIterationMaximumWithHeadroom(
                                data.ContactElementCounts);
                        pane.Y2Axis.Scale.MaxAuto = false;
                    }
                }
            }
            _convergenceGraph.AxisChange();
            // Capping runs only when the lower bound was automatic, so a bound fixed earlier is
            // kept.
            if (yAutoMin)
            {
                CapConvergenceYAxisMin(pane);
            }
            // The IsVisible test skips alignment when no contact curve was added.
            if (y2AutoMax && pane.Y2Axis.IsVisible && data != null
                && data.Count > 0)
            {
                AlignY2ToYGridLines(
                    pane,
                    GetMaximum(data.ContactElementCounts));
            }
            pane.YAxis.Scale.MinAuto = yAutoMin;
            pane.Y2Axis.Scale.MaxAuto = y2AutoMax;
            pane.Y2Axis.Scale.MajorStepAuto = y2AutoMajorStep;
            _convergenceGraph.Invalidate();
            UpdateDetailTabs();
        }

        /// <summary>
        /// Rebuilds the energy curves on fully automatic scales. A series with no usable value gets
        /// no curve, and the right axis is shown only when a balance curve was added. Contact and
        /// friction energies also need a non-zero value, so all-zero series of those are not
        /// plotted.
        /// </summary>
        public void SetEnergyData(CalculixEnergyData data)
        {
            _energyData = data;
            GraphPane pane = _energyGraph.GraphPane;
            pane.CurveList.Clear();
            pane.Y2Axis.IsVisible = false;
            if (data != null && data.Count > 0)
            {
                AddLinearCurve(
                    pane,
                    TotalEnergyName,
                    data.TotalTimes,
                    data.TotalEnergies,
                    Color.Black,
                    false);
                AddLinearCurve(
                    pane,
                    InternalEnergyName,
                    data.TotalTimes,
                    data.InternalEnergies,
                    Color.DodgerBlue,
                    false);
                AddLinearCurve(
                    pane,
                    KineticEnergyName,
                    data.TotalTimes,
                    data.KineticEnergies,
                    Color.DarkOrange,
                    false);
                // Drawn dashed to set the reference apart from the solid energy curves.
                LineItem reference = AddLinearCurve(
                    pane,
                    EnergyReferenceName,
                    data.TotalTimes,
                    GetEnergyReference(data),
                    Color.ForestGreen,
                    false);
                // AddLinearCurve returns null for a skipped series, so styling is guarded.
                if (reference != null)
                {
                    reference.Line.Style = DashStyle.Dash;
                }
                AddLinearCurve(
                    pane,
                    ContactEnergyName,
                    data.TotalTimes,
                    data.ContactEnergies,
                    Color.MediumVioletRed,
                    true);
                AddLinearCurve(
                    pane,
                    FrictionEnergyName,
                    data.TotalTimes,
                    data.FrictionEnergies,
                    Color.SaddleBrown,
                    true);
                LineItem relativeBalance = AddLinearCurve(
                    pane,
                    RelativeBalanceName,
                    data.TotalTimes,
                    data.RelativeBalances,
                    Color.DarkViolet,
                    false);
                if (relativeBalance != null)
                {
                    relativeBalance.IsY2Axis = true;
                    pane.Y2Axis.IsVisible = true;
                }
                LineItem massScalingBalance = AddLinearCurve(
                    pane,
                    MassScalingRelativeBalanceName,
                    data.TotalTimes,
                    data.MassScalingRelativeBalances,
                    Color.Firebrick,
                    false);
                if (massScalingBalance != null)
                {
                    massScalingBalance.IsY2Axis = true;
                    massScalingBalance.Line.Style = DashStyle.Dash;
                    pane.Y2Axis.IsVisible = true;
                }
            }
            _energyGraph.AxisChange();
            _energyGraph.Invalidate();
            UpdateDetailTabs();
        }

        /// <summary>
        /// Builds one point per record up to the shorter of the two arrays and returns the curve.
        /// It returns null without adding anything when y has no finite value, or, with
        /// requireNonZeroValue set, no finite non-zero value.
        /// </summary>
        private LineItem AddLinearCurve(
            GraphPane pane,
            string name,
            double[] x,
            double[] y,
            Color color,
            bool requireNonZeroValue)
        {
            if (requireNonZeroValue)
            {
                if (!ContainsNonZeroFiniteValue(y))
                {
                    return null;
                }
            }
            else if (!ContainsFiniteValue(y))
            {
                return null;
            }
            PointPairList points = new PointPairList();
            int count = Math.Min(x.Length, y.Length);
            for (int i = 0; i < count; i++)
            {
                double xValue = x[i];
                double yValue = y[i];
                // A non-finite value is added as a missing point
                // (double.MaxValue), which ZedGraph skips; the tag keeps
                // the record index
                if (IsFinite(xValue) && IsFinite(yValue))
                {
                    points.Add(new PointPair(xValue, yValue, 0, i));
                }
                else
                {
                    // The x of a missing point is the record index because the real x may itself
                    // be non-finite.
                    points.Add(
                        new PointPair(i, double.MaxValue, 0, i));
                }
            }
            LineItem curve = pane.AddCurve(
                name,
                points,
                color,
                SymbolType.Circle);
            ConfigureCurve(curve);
            return curve;
        }

        /// <summary>
        /// Per record: 10 initial plus 2.5 net work gives 12.5; a non-finite net work gives the
        /// initial energy alone; a non-finite initial energy gives NaN, which AddLinearCurve turns
        /// into a gap. InitialEnergies and NetWorks must have at least Count entries.
        /// </summary>
        private double[] GetEnergyReference(CalculixEnergyData data)
        {
            double[] values = new double[data.Count];
            for (int i = 0; i < values.Length; i++)
            {
                if (!IsFinite(data.InitialEnergies[i]))
                {
                    values[i] = double.NaN;
                }
                else if (IsFinite(data.NetWorks[i]))
                {
                    values[i] = data.InitialEnergies[i] + data.NetWorks[i];
                }
                else
                {
                    values[i] = data.InitialEnergies[i];
                }
            }
            return values;
        }

        /// <summary>
        /// Rebuilds the tab list from the stored data: a tab for each data set that has records.
        /// The tab selected before is kept if still listed; otherwise the energy tab is chosen when
        /// only energy data exists, else the first tab.
        /// </summary>
        private void UpdateDetailTabs()
        {
            bool hasConvergenceData =
                _convergenceData != null && _convergenceData.Count > 0;
            bool hasEnergyData =
                _energyData != null && _energyData.Count > 0;
            TabPage selectedTab = _detailTabControl.SelectedTab;
            _detailTabControl.TabPages.Clear();
            // With no data at all the convergence tab alone is listed, so the control still shows
            // a page.
            if (!hasConvergenceData && !hasEnergyData)
            {
                _detailTabControl.TabPages.Add(_convergenceTabPage);
            }
            else
            {
                if (hasConvergenceData)
                {
                    _detailTabControl.TabPages.Add(_convergenceTabPage);
                }
                if (hasEnergyData)
                {
                    _detailTabControl.TabPages.Add(_energyTabPage);
                }
            }
            if (selectedTab != null
                && _detailTabControl.TabPages.Contains(selectedTab))
            {
                _detailTabControl.SelectedTab = selectedTab;
            }
            else if (hasEnergyData && !hasConvergenceData)
            {
                _detailTabControl.SelectedTab = _energyTabPage;
            }
            else if (_detailTabControl.TabPages.Count > 0)
            {
                _detailTabControl.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same pattern as AddLinearCurve for the log chart, but nothing is added when no value is
        /// positive and finite, and no curve is returned. Zero, negative or non-finite values
        /// become gaps at their own x value, and each tag holds the record index.
        /// </summary>
        private void AddLogCurve(
            GraphPane pane,
            string name,
            double[] x,
            double[] y,
            Color color)
        {
            if (!ContainsPositiveValue(y))
            {
                return;
            }
            PointPairList points = new PointPairList();
            int count = Math.Min(x.Length, y.Length);
            for (int i = 0; i < count; i++)
            {
                double yValue = y[i];
                // A logarithmic axis cannot draw non positive values
                if (yValue > 0 && !double.IsInfinity(yValue)
                    && !double.IsNaN(yValue))
                {
                    points.Add(new PointPair(x[i], yValue, 0, i));
                }
                else
                {
                    // Missing point
                    points.Add(
                        new PointPair(x[i], double.MaxValue, 0, i));
                }
            }
            LineItem curve = pane.AddCurve(
                name,
                points,
                color,
                SymbolType.Circle);
            ConfigureCurve(curve);
        }

        /// <summary>
        /// Common styling: antialiased 1.5 width lines with filled size 4 circle symbols in the
        /// curve color.
        /// </summary>
        private void ConfigureCurve(LineItem curve)
        {
            curve.Line.IsAntiAlias = true;
            curve.Line.Width = 1.5f;
            curve.Symbol.Fill = new Fill(curve.Color);
            curve.Symbol.Size = 4;
        }

        /// <summary>
        /// Example: a peak of 2 gives 2.2. When nothing is positive, including empty or all
        /// non-finite input, 1 is returned so the axis still has a range.
        /// </summary>
        private double GetMaximumWithHeadroom(double[] values)
        {
            double maximum = GetMaximum(values);
            if (maximum <= 0)
            {
                return 1;
            }
            return 1.1 * maximum;
        }

        // Rounds the maximum up and adds one unit of head room
        private double GetIterationMaximumWithHeadroom(double[] values)
        {
            // Example: 7 gives 8 and 7.2 gives 9; an empty or non-positive array gives 1.
            double maximum = GetMaximum(values);
            if (maximum <= 0)
            {
                return 1;
            }
            return Math.Ceiling(maximum) + 1;
        }

        // Sizes the right scale from zero so that its major steps fall on
        // the left scale's major gridlines
        private void AlignY2ToYGridLines(GraphPane pane, double dataMaximum)
        {
            // Let the base tic be computed automatically
            pane.Y2Axis.Scale.BaseTic = double.MaxValue;
            // The base tic is reset before any early return, so a base tic set by RealignY2OnZoom
            // after an earlier zoom does not linger.
            if (dataMaximum <= 0)
            {
                return;
            }
            // The span is in decades for a log axis and in axis units otherwise, so left.MajorStep
            // divided by it is the fraction of the axis one major step covers.
            Scale left = pane.YAxis.Scale;
            double decades = pane.YAxis.Type == AxisType.Log
                ? Math.Log10(left.Max) - Math.Log10(left.Min)
                : left.Max - left.Min;
            if (decades <= 0 || left.MajorStep <= 0)
            {
                return;
            }
            double decadesPerMajorStep = left.MajorStep / decades;
            // A fraction of 1 or more means at most one major step across the axis, leaving no
            // inner gridlines to match.
            if (decadesPerMajorStep <= 0 || decadesPerMajorStep >= 1)
            {
                return;
            }
            // Example: a log left axis from 1e-6 to 1e3 spans 9 decades with a 3 decade step, a
            // fraction of 1/3; a contact maximum of 40 needs a step of at least 13.3, rounded to
            // 20, giving a right axis 0 to 60 with ticks on the 1e-3 and 1 gridlines. On the
            // status chart, left 0 to 1.2 with step 0.2 and 7 iterations give step 2 and a right
            // axis 0 to 12.
            double niceStep = GetNiceStepAtLeast(
                dataMaximum * decadesPerMajorStep);
            double decadeSpan = niceStep / decadesPerMajorStep;
            Scale right = pane.Y2Axis.Scale;
            right.Min = 0;
            right.MinAuto = false;
            right.Max = decadeSpan;
            right.MaxAuto = false;
            right.MajorStep = niceStep;
            right.MajorStepAuto = false;
        }

        /// <summary>
        /// Rounds up to 1, 2, 5 or 10 times a power of ten: 13.3 has decade 10 and mantissa 1.33,
        /// so it gives 20; 0.03 gives 0.05; exactly 10 stays 10. Non-positive input gives 1.
        /// </summary>
        private double GetNiceStepAtLeast(double value)
        {
            if (value <= 0)
            {
                return 1;
            }
            double decade = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double mantissa = value / decade;
            double nice;
            if (mantissa <= 1)
            {
                nice = 1;
            }
            else if (mantissa <= 2)
            {
                nice = 2;
            }
            else if (mantissa <= 5)
            {
                nice = 5;
            }
            else
            {
                nice = 10;
            }
            return nice * decade;
        }

        // Rejects zooms that leave the convergence view bounds and keeps
        // the count axis aligned to the gridlines
        private void Convergence_ZoomEvent(
            ZedGraphControl sender,
            ZoomState oldState,
            ZoomState newState)
        {
            // The bounds test reads the pane's current scale; when it fails the old state is
            // applied back and the handler stops.
            GraphPane pane = _convergenceGraph.GraphPane;
            if (oldState != null && ConvergenceViewOutOfBounds(pane))
            {
                oldState.ApplyState(pane);
                _convergenceGraph.Invalidate();
                return;
            }
            // Keep the count axis aligned to the gridlines
            if (pane.Y2Axis.IsVisible && _convergenceData != null
                && _convergenceData.Count > 0)
            {
                RealignY2OnZoom(
                    pane,
                    GetMaximum(_convergenceData.ContactElementCounts));
                _convergenceGraph.Invalidate();
            }
        }

        // Limits the lower bound to the floor and to the widest span below
        // the upper bound
        private void CapConvergenceYAxisMin(GraphPane pane)
        {
            // Example: with an upper bound of 1e3 the floor is 1e-18, since 1e3 / 1e24 = 1e-21 is
            // lower; with 1e10 it is 1e-14, so a capped view spans at most 24 decades.
            Scale scale = pane.YAxis.Scale;
            if (scale.Min <= 0 || scale.Max <= 0)
            {
                return;
            }
            double floor = Math.Max(
                MinConvergenceValue,
                scale.Max / Math.Pow(10, MaxConvergenceDecades));
            if (scale.Min < floor)
            {
                scale.Min = floor;
                scale.MinAuto = false;
            }
        }

        /// <summary>
        /// Runs on every mouse move over the convergence chart but acts only during a pan. Refresh
        /// redraws at once, so the corrected bounds show while dragging.
        /// </summary>
        private void Convergence_MouseMove(object sender, MouseEventArgs e)
        {
            // Only panning is handled here
            if (!IsConvergencePanning())
            {
                return;
            }
            GraphPane pane = _convergenceGraph.GraphPane;
            bool repanned = ClampConvergencePanMinimum(pane);
            // Keep the count axis aligned to the gridlines
            if (pane.Y2Axis.IsVisible && _convergenceData != null
                && _convergenceData.Count > 0)
            {
                RealignY2OnZoom(
                    pane,
                    GetMaximum(_convergenceData.ContactElementCounts));
                repanned = true;
            }
            if (repanned)
            {
                _convergenceGraph.Refresh();
            }
        }

        // Reads ZedGraphControl's non-public _isPanning field through
        // reflection
        private bool IsConvergencePanning()
        {
            // The field is looked up once and cached; if the lookup fails it is tried again on
            // later calls and panning is reported as false.
            if (_isPanningField == null)
            {
                _isPanningField = typeof(ZedGraphControl).GetField(
                    "_isPanning",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            }
            return _isPanningField != null
                && (bool)_isPanningField.GetValue(_convergenceGraph);
        }

        // During a pan, slide the view up so that its lower bound is not
        // below the floor while keeping its span; the visible count axis
        // slides along
        private bool ClampConvergencePanMinimum(GraphPane pane)
        {
            // Nothing to do unless the lower bound has gone below the floor.
            Scale scale = pane.YAxis.Scale;
            if (scale.Min <= 0 || scale.Max <= 0
                || scale.Min >= MinConvergenceValue)
            {
                return false;
            }
            // Example: a pan to 1e-20 to 1e-5 is shifted up 2 decades to 1e-18 to 1e-3, keeping
            // its 15 decade span.
            double low = Math.Log10(scale.Min);
            double high = Math.Log10(scale.Max);
            double shift = Math.Log10(MinConvergenceValue) - low;
            scale.Min = MinConvergenceValue;
            scale.Max = Math.Pow(10, high + shift);
            scale.MinAuto = false;
            scale.MaxAuto = false;
            Scale right = pane.Y2Axis.Scale;
            double decades = high - low;
            if (pane.Y2Axis.IsVisible && decades > 0
                && right.Max > right.Min)
            {
                // The right axis moves by the same fraction of its span: for 0 to 60 over those 15
                // decades it slides by 2/15 of 60, to 8 to 68, so its ticks stay on the gridlines.
                double slide = shift / decades * (right.Max - right.Min);
                right.Min += slide;
                right.Max += slide;
                right.MinAuto = false;
                right.MaxAuto = false;
            }
            return true;
        }

        /// <summary>
        /// A view is out of bounds when its bounds are not positive and increasing, its lower bound
        /// is below the floor, or it spans more than 24 decades.
        /// </summary>
        private bool ConvergenceViewOutOfBounds(GraphPane pane)
        {
            Scale scale = pane.YAxis.Scale;
            if (scale.Min <= 0 || scale.Max <= scale.Min)
            {
                return true;
            }
            if (scale.Min < MinConvergenceValue)
            {
                return true;
            }
            return Math.Log10(scale.Max) - Math.Log10(scale.Min)
                > MaxConvergenceDecades;
        }

        // Places the right scale's ticks on the left scale's gridlines
        // after a zoom or a pan
        private void RealignY2OnZoom(GraphPane pane, double dataMaximum)
        {
            // Treats the left axis as logarithmic; the right axis keeps its span and only its
            // ticks move.
            Scale left = pane.YAxis.Scale;
            if (left.Min <= 0 || left.Max <= 0 || left.MajorStep <= 0)
            {
                return;
            }
            double low = Math.Log10(left.Min);
            double decades = Math.Log10(left.Max) - low;
            if (decades <= 0)
            {
                return;
            }
            // Fraction of the range up to the first whole decade
            double offset = (Math.Ceiling(low - 1e-9) - low) / decades;
            // Fraction of the range per major step
            double majorStep = left.MajorStep / decades;
            // Example: a left axis from 10^-6.5 to 10^2.5 spans 9 decades; the first whole decade,
            // 1e-6, sits 0.5/9 = 0.056 of the way up, and a 3 decade step is 1/3 of the range. An
            // offset of 1 or more means no whole decade lies below the top.
            if (offset < 0 || offset >= 1)
            {
                return;
            }
            Scale right = pane.Y2Axis.Scale;
            // A view starting on a whole decade with the right scale at
            // zero is realigned from the data maximum
            if (offset < 1e-6 && Math.Abs(right.Min) < 1e-9)
            {
                AlignY2ToYGridLines(pane, dataMaximum);
                return;
            }
            double span = right.Max - right.Min;
            if (span <= 0)
            {
                return;
            }
            // Continuing the example with a right axis of 0 to 60: the step becomes 20 and the
            // base tic 0.056 × 60 = 3.3, so ticks at 3.3, 23.3 and 43.3 sit on the 1e-6, 1e-3 and
            // 1 gridlines.
            right.MajorStep = majorStep * span;
            right.MajorStepAuto = false;
            right.BaseTic = right.Min + offset * span;
        }

        /// <summary>
        /// Swaps ZedGraph's menu item tagged set_default for one with the same text and tag whose
        /// click runs RestoreDefaultScale, so a reset also restores this control's own limits. Only
        /// the first matching item is replaced; if that item is not a ToolStripMenuItem the menu is
        /// left as built.
        /// </summary>
        private void Graph_ContextMenuBuilder(
            ZedGraphControl sender,
            ContextMenuStrip menuStrip,
            Point mousePt,
            ZedGraphControl.ContextMenuObjectState objState)
        {
            for (int i = 0; i < menuStrip.Items.Count; i++)
            {
                if (!String.Equals(
                    menuStrip.Items[i].Tag as String,
                    "set_default"))
                {
                    continue;
                }
                ToolStripMenuItem item = menuStrip.Items[i]
                    as ToolStripMenuItem;
                if (item == null)
                {
                    return;
                }
                ToolStripMenuItem resetItem = new ToolStripMenuItem(
                    item.Text)
                    {
                        Tag = "set_default"
                    };
                // The handler captures sender, so each chart's item resets that chart.
                resetItem.Click += delegate(object s, EventArgs e)
                {
                    RestoreDefaultScale(sender);
                };
                // Removing and inserting at the same index keeps the item's place in the menu.
                menuStrip.Items.RemoveAt(i);
                menuStrip.Items.Insert(i, resetItem);
                break;
            }
        }

        /// <summary>
        /// Clears the zoom history, puts the chart's axes back to their defaults and replays its
        /// stored data, so the matching set method recomputes maxima, caps and right axis alignment
        /// as on a fresh load.
        /// </summary>
        private void RestoreDefaultScale(ZedGraphControl graph)
        {
            graph.GraphPane.ZoomStack.Clear();
            if (Object.ReferenceEquals(graph, _statusGraph))
            {
                ResetStatusScale();
                SetStatusData(_statusData);
            }
            else if (Object.ReferenceEquals(graph, _convergenceGraph))
            {
                ResetConvergenceScale();
                SetConvergenceData(_convergenceData);
            }
            else if (Object.ReferenceEquals(graph, _energyGraph))
            {
                ResetEnergyScale();
                SetEnergyData(_energyData);
            }
        }

        /// <summary>
        /// Largest finite value, never below 0: empty, all negative or all non-finite input gives
        /// 0.
        /// </summary>
        private double GetMaximum(double[] values)
        {
            double maximum = 0;
            foreach (double value in values)
            {
                if (!double.IsInfinity(value) && !double.IsNaN(value))
                {
                    maximum = Math.Max(maximum, value);
                }
            }
            return maximum;
        }

        private bool ContainsPositiveValue(double[] values)
        {
            foreach (double value in values)
            {
                if (value > 0 && !double.IsInfinity(value)
                    && !double.IsNaN(value))
                {
                    return true;
                }
            }
            return false;
        }

        private bool ContainsFiniteValue(double[] values)
        {
            foreach (double value in values)
            {
                if (IsFinite(value))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Used for contact and friction energies, whose curves are skipped when every value is
        /// zero or non-finite.
        /// </summary>
        private bool ContainsNonZeroFiniteValue(double[] values)
        {
            foreach (double value in values)
            {
                if (IsFinite(value) && value != 0)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Tooltip text for a status point. The status curves are built straight from the data
        /// arrays, so the point index is the record index. With unit s the text reads Step 1,
        /// increment 3, attempt 1, then Total time: 0.25 s, then Increment size: 0.05 s; the
        /// iteration count gets no unit.
        /// </summary>
        private string StatusGraph_PointValueEvent(
            ZedGraphControl sender,
            GraphPane pane,
            CurveItem curve,
            int index)
        {
            if (_statusData == null || index < 0
                || index >= _statusData.Count)
            {
                return "";
            }
            bool iterationCountCurve =
                String.Equals(
                    curve.Label.Text,
                    IterationCountName,
                    StringComparison.Ordinal);
            // Any label other than the iteration count reads the increment size.
            double value = iterationCountCurve
                ? _statusData.IterationCounts[index]
                : _statusData.IncrementTimes[index];
            string timeUnit = _timeUnit.Length > 0
                ? " " + _timeUnit
                : "";
            string valueUnit = iterationCountCurve ? "" : timeUnit;
            return String.Format(
                CultureInfo.CurrentCulture,
                "Step {0}, increment {1}, attempt {2}\nTotal time: {3:G6}{4}\n{5}: {6:G6}{7}",
                _statusData.Steps[index],
                _statusData.Increments[index],
                _statusData.Attempts[index],
                _statusData.TotalTimes[index],
                timeUnit,
                curve.Label.Text,
                value,
                valueUnit);
        }

        /// <summary>
        /// Tooltip text for a convergence point. The contact count curve is built from the arrays,
        /// so its point index is used directly; the log curves use the record index kept in each
        /// point's tag. Any label not matched earlier is read as temperature correction, and every
        /// value but the contact count gets a percent sign.
        /// </summary>
        private string ConvergenceGraph_PointValueEvent(
            ZedGraphControl sender,
            GraphPane pane,
            CurveItem curve,
            int index)
        {
            if (_convergenceData == null || index < 0
                || index >= curve.Points.Count)
            {
                return "";
            }
            double value;
            int recordIndex = index;
            bool percentUnit = true;
            if (String.Equals(
                curve.Label.Text,
                ContactElementCountName,
                StringComparison.Ordinal))
            {
                value = _convergenceData.ContactElementCounts[index];
                percentUnit = false;
            }
            else
            {
                // Map back to the original convergence record index
                if (curve.Points[index].Tag is int)
                {
                    recordIndex = (int)curve.Points[index].Tag;
                }
                if (recordIndex < 0 || recordIndex >= _convergenceData.Count)
                {
                    return "";
                }
                if (String.Equals(
                    curve.Label.Text,
                    ResidualForceName,
                    StringComparison.Ordinal))
                {
                    value = _convergenceData.ResidualForces[recordIndex];
                }
                else if (String.Equals(
                    curve.Label.Text,
                    DisplacementCorrectionName,
                    StringComparison.Ordinal))
                {
                    value = _convergenceData
                        .DisplacementCorrections[recordIndex];
                }
                else if (String.Equals(
                    curve.Label.Text,
                    ResidualFluxName,
                    StringComparison.Ordinal))
                {
                    value = _convergenceData.ResidualFluxes[recordIndex];
                }
                else
                {
                    value = _convergenceData
                        .TemperatureCorrections[recordIndex];
                }
            }
            return String.Format(
                CultureInfo.CurrentCulture,
                "Step {0}, increment {1}, attempt {2}, iteration {3}\n{4}: {5:G6}{6}",
                _convergenceData.Steps[recordIndex],
                _convergenceData.Increments[recordIndex],
                _convergenceData.Attempts[recordIndex],
                _convergenceData.Iterations[recordIndex],
                curve.Label.Text,
                value,
                percentUnit ? "%" : "");
        }

        /// <summary>
        /// Tooltip text for an energy point, mapped to its record through the point tag. The
        /// reference is recomputed from initial energy and net work as GetEnergyReference does for
        /// a finite initial energy. Any label not matched earlier is read as the mass scaling
        /// balance; both balances get a percent sign, the others the energy unit.
        /// </summary>
        private string EnergyGraph_PointValueEvent(
            ZedGraphControl sender,
            GraphPane pane,
            CurveItem curve,
            int index)
        {
            if (_energyData == null || index < 0
                || index >= curve.Points.Count)
            {
                return "";
            }
            int recordIndex = index;
            if (curve.Points[index].Tag is int)
            {
                recordIndex = (int)curve.Points[index].Tag;
            }
            if (recordIndex < 0 || recordIndex >= _energyData.Count)
            {
                return "";
            }
            double value;
            bool percentUnit = false;
            if (String.Equals(
                curve.Label.Text,
                TotalEnergyName,
                StringComparison.Ordinal))
            {
                value = _energyData.TotalEnergies[recordIndex];
            }
            else if (String.Equals(
                curve.Label.Text,
                InternalEnergyName,
                StringComparison.Ordinal))
            {
                value = _energyData.InternalEnergies[recordIndex];
            }
            else if (String.Equals(
                curve.Label.Text,
                KineticEnergyName,
                StringComparison.Ordinal))
            {
                value = _energyData.KineticEnergies[recordIndex];
            }
            else if (String.Equals(
                curve.Label.Text,
                EnergyReferenceName,
                StringComparison.Ordinal))
            {
                value = _energyData.InitialEnergies[recordIndex];
                if (IsFinite(_energyData.NetWorks[recordIndex]))
                {
                    value += _energyData.NetWorks[recordIndex];
                }
            }
            else if (String.Equals(
                curve.Label.Text,
                ContactEnergyName,
                StringComparison.Ordinal))
            {
                value = _energyData.ContactEnergies[recordIndex];
            }
            else if (String.Equals(
                curve.Label.Text,
                FrictionEnergyName,
                StringComparison.Ordinal))
            {
                value = _energyData.FrictionEnergies[recordIndex];
            }
            else if (String.Equals(
                curve.Label.Text,
                RelativeBalanceName,
                StringComparison.Ordinal))
            {
                value = _energyData.RelativeBalances[recordIndex];
                percentUnit = true;
            }
            else
            {
                value = _energyData
                    .MassScalingRelativeBalances[recordIndex];
                percentUnit = true;
            }
            string timeUnit = _timeUnit.Length > 0
                ? " " + _timeUnit
                : "";
            string valueUnit = percentUnit
                ? "%"
                : _energyUnit.Length > 0
                ? " " + _energyUnit
                : "";
            return String.Format(
                CultureInfo.CurrentCulture,
                "Step {0}\nTotal time: {1:G6}{2}\n{3}: {4:G6}{5}",
                _energyData.Steps[recordIndex],
                _energyData.TotalTimes[recordIndex],
                timeUnit,
                curve.Label.Text,
                value,
                valueUnit);
        }

        /// <summary>
        /// Every status axis starts at zero with an automatic maximum, which SetStatusData turns
        /// into a maximum with head room.
        /// </summary>
        private void ResetStatusScale()
        {
            GraphPane pane = _statusGraph.GraphPane;
            pane.XAxis.Scale.Min = 0;
            pane.XAxis.Scale.MinAuto = false;
            pane.XAxis.Scale.MaxAuto = true;
            pane.YAxis.Scale.Min = 0;
            pane.YAxis.Scale.MinAuto = false;
            pane.YAxis.Scale.MaxAuto = true;
            pane.Y2Axis.Scale.Min = 0;
            pane.Y2Axis.Scale.MinAuto = false;
            pane.Y2Axis.Scale.MaxAuto = true;
        }

        /// <summary>
        /// The x axis starts at 1, the log axis follows the data at both ends, and the count axis
        /// starts at zero.
        /// </summary>
        private void ResetConvergenceScale()
        {
            GraphPane pane = _convergenceGraph.GraphPane;
            pane.XAxis.Scale.Min = 1;
            pane.XAxis.Scale.MinAuto = false;
            pane.XAxis.Scale.MaxAuto = true;
            pane.YAxis.Scale.MinAuto = true;
            pane.YAxis.Scale.MaxAuto = true;
            pane.Y2Axis.Scale.Min = 0;
            pane.Y2Axis.Scale.MinAuto = false;
            pane.Y2Axis.Scale.MaxAuto = true;
        }

        /// <summary>
        /// The time axis starts at zero and both value axes are fully automatic, so their ranges
        /// follow the data, below zero included.
        /// </summary>
        private void ResetEnergyScale()
        {
            GraphPane pane = _energyGraph.GraphPane;
            pane.XAxis.Scale.Min = 0;
            pane.XAxis.Scale.MinAuto = false;
            pane.XAxis.Scale.MaxAuto = true;
            pane.YAxis.Scale.MinAuto = true;
            pane.YAxis.Scale.MaxAuto = true;
            pane.Y2Axis.Scale.MinAuto = true;
            pane.Y2Axis.Scale.MaxAuto = true;
        }

        #endregion
    }
}
