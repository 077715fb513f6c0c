/*
 * Wraps a ZedGraph chart in a WinForms control that holds a capped number of XY curves and lets
 * the user select, edit, delete and reset them, and can capture and restore its whole content as a
 * state object. Mouse handlers on the panel and graph raise SelectedEvent and find the curve under
 * the cursor, first through ZedGraph's own hit test and then through a pixel-distance search. The
 * selected curve is shared state that UpdateCurveStyles reads to widen and bold it and dim the
 * others. Each curve keeps its XYPlotCurveSettings in its Tag, and the visible style is always
 * rebuilt from that object. Changes go through Apply methods that restyle, rescale the axes,
 * repaint and raise PlotChangedEvent. Settings dialogs preview edits live and roll back to a saved
 * copy when not confirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CaeGlobals;
using ZedGraph;

namespace UserControls
{

    public class XYPlot : UserControl
    {

        #region Constants

        /// <summary>
        /// Base line width for new and reset curves; OnPaint also uses it as the border pen width.
        /// </summary>
        private const float _curveWidth = 2.0f;
        /// <summary>
        /// Added to a curve's own width while it is selected, so a width of 2 is drawn as 4.
        /// </summary>
        private const float _selectedCurveWidthIncrement = 2.0f;
        /// <summary>
        /// Alpha out of 255 given to every unselected curve, but only while some curve is selected.
        /// </summary>
        private const int _dimmedCurveAlpha = 60;
        /// <summary>
        /// Hit radius in pixels, measured after the axis transform; a curve counts only if it is
        /// strictly closer than this.
        /// </summary>
        private const double _curveHitTolerance = 8.0;
        /// <summary>
        /// These defaults feed the constructor, and the first two also feed GetDefaultPlotSettings.
        /// </summary>
        private const bool _defaultShowPointSymbols = true;
        private const float _defaultFontSize = 12.0f;
        private const string _defaultFontFamily = "Segoe UI";
        private const float _pointSymbolSize = 6.0f;

        #endregion

        #region Class variables

        /// <summary>
        /// AddCurve refuses once the curve count reaches this; the property setter keeps it at
        /// least 1, and the constructor sets 10.
        /// </summary>
        private int _maxCurveCount;
        private bool _showPointSymbols;
        private float _fontSize;
        private string _fontFamily;
        /// <summary>
        /// Combined with the mouse position to decide whether the close button shows.
        /// </summary>
        private bool _closeButtonEnabled;

        /// <summary>
        /// Null means nothing is selected; otherwise it must be a curve in the pane's CurveList,
        /// and UpdateAfterCurvesChanged clears it once that curve is removed.
        /// </summary>
        private CurveItem _selectedCurve;

        /// <summary>
        /// Chooses between the highlight and border colors when OnPaint draws the frame.
        /// </summary>
        private bool _highlighted = false;
        private Color _borderColor;
        private Color _highlightColor;

        private System.ComponentModel.IContainer components;
        private Panel panPlot;
        private Button btnClose;
        private ZedGraphControl zedGraph;

        /// <summary>
        /// Palette of eight colors picked by curve position modulo its length, so a ninth curve
        /// reuses the first color.
        /// </summary>
        private static readonly Color[] _curveColors = new Color[]
        {
            Color.FromArgb(31, 119, 180),
            Color.FromArgb(214, 39, 40),
            Color.FromArgb(44, 160, 44),
            Color.FromArgb(255, 127, 14),
            Color.FromArgb(148, 103, 189),
            Color.FromArgb(23, 190, 207),
            Color.FromArgb(140, 86, 75),
            Color.FromArgb(227, 119, 194)
        };

        /// <summary>
        /// Context menu items whose string Tag matches one of these are removed each time the menu
        /// is built.
        /// </summary>
        private static readonly string[] _hiddenMenuItemTags = new string[] { "save_as", "page_setup", "print" };

        #endregion

        #region Events

        /// <summary>
        /// Only raised; the plot neither hides nor disposes itself when its close button is
        /// pressed.
        /// </summary>
        public event Action<XYPlot> CloseButtonPressedEvent;
        /// <summary>
        /// Raised on any mouse press over the panel or graph and whenever the context menu opens.
        /// </summary>
        public event Action<XYPlot> SelectedEvent;
        /// <summary>
        /// Raised after curves or plot settings change, including each live preview while a
        /// settings dialog is open.
        /// </summary>
        public event Action<XYPlot> PlotChangedEvent;
        /// <summary>
        /// Raised by SelectCurve only when the selection really changes, and by the reset methods
        /// when a selection was cleared.
        /// </summary>
        public event Action<XYPlot> CurveSelectedEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// The order matters: InitializeComponent must create the child controls before
        /// InitializeGraphPane or any handler wiring touches them, and the font fields must be set
        /// before InitializeGraphPane because it calls UpdateFonts, which reads them.
        /// </summary>
        public XYPlot()
        {
            DoubleBuffered = true;

            InitializeComponent();
            // Forces a full repaint on resize so the border rectangle drawn in OnPaint follows the
            // new size.
            SetStyle(ControlStyles.ResizeRedraw, true);

            _closeButtonEnabled = true;
            _maxCurveCount = 10;
            _showPointSymbols = _defaultShowPointSymbols;
            _fontSize = _defaultFontSize;
            _fontFamily = _defaultFontFamily;
            _selectedCurve = null;
            _highlighted = false;
            _borderColor = SystemColors.ControlDark;
            _highlightColor = SystemColors.Highlight;

            InitializeGraphPane();

            panPlot.MouseDown += Child_MouseDown;
            zedGraph.MouseDownEvent += ZedGraph_MouseDownEvent;
            zedGraph.DoubleClickEvent += ZedGraph_DoubleClickEvent;
            zedGraph.ContextMenuBuilder += ZedGraph_ContextMenuBuilder;

            // Enter and leave are hooked on all three layers because moving onto a child raises
            // leave on its parent; each handler recomputes visibility from the cursor position
            // rather than trusting which event fired.
            MouseEnter += Child_MouseEnter;
            MouseLeave += Child_MouseLeave;
            panPlot.MouseEnter += Child_MouseEnter;
            panPlot.MouseLeave += Child_MouseLeave;
            zedGraph.MouseEnter += Child_MouseEnter;
            zedGraph.MouseLeave += Child_MouseLeave;
        }

        #endregion

        #region Child control events

        /// <summary>
        /// Handles presses on the panel area outside the graph; exceptions from subscribers are
        /// dropped.
        /// </summary>
        private void Child_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                SelectedEvent?.Invoke(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returning false lets ZedGraph go on with its own handling of the press, such as zooming
        /// or panning.
        /// </summary>
        private bool ZedGraph_MouseDownEvent(ZedGraphControl sender, MouseEventArgs e)
        {
            try
            {
                SelectedEvent?.Invoke(this);
                // Gives the graph keyboard focus so a later Delete key reaches ProcessCmdKey.
                _ = zedGraph.Focus();
                // A press on empty space finds no curve, so SelectCurve(null) clears any
                // selection.
                SelectCurve(GetCurveAtPoint(e.Location));
            }
            catch
            {
                // MUST NOT allow an exception to propagate back into ZedGraph.
            }

            return false;
        }

        /// <summary>
        /// A curve under the cursor opens the curve dialog, anything else opens the plot dialog;
        /// returning true stops ZedGraph's own double-click handling.
        /// </summary>
        private bool ZedGraph_DoubleClickEvent(ZedGraphControl sender, MouseEventArgs e)
        {
            try
            {
                CurveItem curve = GetCurveAtPoint(e.Location);

                if (curve != null)
                {
                    EditCurve(curve);
                }
                else
                {
                    EditPlot();
                }
            }
            catch (Exception ee)
            {
                ExceptionTools.Show(this, ee);
            }

            return true;
        }

        private void Child_MouseEnter(object sender, EventArgs e)
        {
            UpdateCloseButtonVisibility();
        }

        private void Child_MouseLeave(object sender, EventArgs e)
        {
            UpdateCloseButtonVisibility();
        }

        /// <summary>
        /// Swaps to the white icon while the button shows its red hover background.
        /// </summary>
        private void btnClose_MouseEnter(object sender, EventArgs e)
        {
            try
            {
                btnClose.Image = Properties.Resources.Close_White;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cursor may leave the whole control by way of the button, so visibility is recomputed
        /// here too.
        /// </summary>
        private void btnClose_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                btnClose.Image = Properties.Resources.Close;
                UpdateCloseButtonVisibility();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs each time the context menu opens: strips the hidden items, then appends a separator
        /// and four items after ZedGraph's own entries.
        /// </summary>
        private void ZedGraph_ContextMenuBuilder(
            ZedGraphControl sender,
            ContextMenuStrip menuStrip,
            Point mousePt,
            ZedGraphControl.ContextMenuObjectState objState)
        {
            try
            {
                SelectedEvent?.Invoke(this);

                RemoveHiddenMenuItems(menuStrip);

                int index = menuStrip.Items.Count;
                menuStrip.Items.Insert(index++, new ToolStripSeparator());

                // The curve is found at the right-click point and stored in the item's Tag, so
                // Delete Curve removes that curve even if the mouse moves before the click.
                CurveItem nearestCurve = GetCurveAtPoint(mousePt);

                ToolStripMenuItem menuItem = new ToolStripMenuItem("Delete Curve");
                menuItem.Tag = nearestCurve;
                menuItem.Enabled = nearestCurve != null;
                menuItem.Click += DeleteCurve_Click;
                menuStrip.Items.Insert(index++, menuItem);

                ToolStripMenuItem deleteAllItem = new ToolStripMenuItem("Delete All Curves");
                deleteAllItem.Enabled = zedGraph.GraphPane.CurveList.Count > 0;
                deleteAllItem.Click += DeleteAllCurves_Click;
                menuStrip.Items.Insert(index++, deleteAllItem);

                ToolStripMenuItem resetItem = new ToolStripMenuItem("Reset Settings");
                resetItem.Click += ResetSettings_Click;
                menuStrip.Items.Insert(index++, resetItem);

                ToolStripMenuItem resetAllItem = new ToolStripMenuItem("Reset All");
                resetAllItem.Click += ResetAll_Click;
                menuStrip.Items.Insert(index++, resetAllItem);
            }
            catch
            {
                // MUST NOT allow an exception to propagate back into ZedGraph.
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt never shifts an item that has not been checked yet.
        /// </summary>
        private void RemoveHiddenMenuItems(ContextMenuStrip menuStrip)
        {
            for (int i = menuStrip.Items.Count - 1; i >= 0; i--)
            {
                string tag = menuStrip.Items[i].Tag as string;

                if (tag != null && Array.IndexOf(_hiddenMenuItemTags, tag) >= 0)
                {
                    menuStrip.Items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// A null Tag reaches RemoveCurve, which returns without doing anything.
        /// </summary>
        private void DeleteCurve_Click(object sender, EventArgs e)
        {
            try
            {
                RemoveCurve(((ToolStripMenuItem)sender).Tag as CurveItem);
            }
            catch
            {
                // MUST NOT allow an exception to propagate back into ZedGraph.
            }
        }

        private void DeleteAllCurves_Click(object sender, EventArgs e)
        {
            try
            {
                RemoveAllCurves();
            }
            catch
            {
                // MUST NOT allow an exception to propagate back into ZedGraph.
            }
        }

        /// <summary>
        /// Unlike the delete handlers, reset errors are shown to the user instead of being dropped.
        /// </summary>
        private void ResetSettings_Click(object sender, EventArgs e)
        {
            try
            {
                ResetSettings();
            }
            catch (Exception ee)
            {
                ExceptionTools.Show(this, ee);
            }
        }

        private void ResetAll_Click(object sender, EventArgs e)
        {
            try
            {
                ResetAll();
            }
            catch (Exception ee)
            {
                ExceptionTools.Show(this, ee);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            try
            {
                CloseButtonPressedEvent?.Invoke(this);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the button only when it is enabled and the cursor is inside the client rectangle;
        /// it does nothing until the control's handle exists.
        /// </summary>
        private void UpdateCloseButtonVisibility()
        {
            if (!IsHandleCreated)
            {
                return;
            }

            bool visible = _closeButtonEnabled && ClientRectangle.Contains(PointToClient(MousePosition));

            // Leaving early when nothing changes avoids touching the image on every enter and
            // leave.
            if (visible == btnClose.Visible)
            {
                return;
            }

            // Resets the icon while hiding so the button shows the normal image, not the hover
            // image, when it next appears.
            if (!visible)
            {
                btnClose.Image = Properties.Resources.Close;
            }

            btnClose.Visible = visible;
        }

        #endregion

        #region Graph pane initialization

        /// <summary>
        /// Turning off font and pen scaling keeps text and line widths at fixed sizes whatever the
        /// control size.
        /// </summary>
        private void InitializeGraphPane()
        {
            GraphPane pane = zedGraph.GraphPane;

            pane.IsFontsScaled = false;
            pane.IsPenWidthScaled = false;
            pane.Title.IsVisible = false;
            pane.Border.IsVisible = false;
            pane.Fill = new Fill(Color.White);
            pane.Chart.Fill = new Fill(Color.White);
            zedGraph.MasterPane.Fill = new Fill(Color.White);
            pane.XAxis.Title.Text = "X axis";
            pane.YAxis.Title.Text = "Y axis";
            pane.Legend.Position = LegendPos.BottomRight;
            pane.Legend.Border.IsVisible = false;
            pane.Legend.Fill = new Fill(Color.White);
            // Uses the font family and size the constructor has already stored.
            UpdateFonts();
            pane.XAxis.MajorGrid.IsVisible = true;
            pane.XAxis.MajorGrid.Color = Color.Gainsboro;
            pane.YAxis.MajorGrid.IsVisible = true;
            pane.YAxis.MajorGrid.Color = Color.Gainsboro;
            pane.XAxis.MinorGrid.IsVisible = false;
            pane.YAxis.MinorGrid.IsVisible = false;
        }

        #endregion

        #region Plot management

        /// <summary>
        /// Returns false and adds nothing once the cap is reached. The color index is the current
        /// count, so with three curves the new one gets _curveColors[3], and with eight it wraps to
        /// _curveColors[0]. The legend label is made single-line while the settings keep the full
        /// name.
        /// </summary>
        public bool AddCurve(string curveName, double[] xValues, double[] yValues)
        {
            GraphPane pane = zedGraph.GraphPane;

            if (pane.CurveList.Count >= _maxCurveCount)
            {
                return false;
            }

            Color color = _curveColors[pane.CurveList.Count % _curveColors.Length];

            // Created without symbols; UpdateCurveStyles then sets the real symbol from
            // _showPointSymbols.
            CurveItem curve = pane.AddCurve(curveName, xValues, yValues, color, SymbolType.None);

            XYPlotCurveSettings settings = new XYPlotCurveSettings();
            settings.Name = curveName;
            curve.Label.Text = GetSingleLineName(curveName);
            settings.Color = color;
            settings.LineWidth = _curveWidth;
            curve.Tag = settings;

            UpdateCurveStyles();
            // The legend is shown again on every add, even if the user had turned it off.
            pane.Legend.IsVisible = true;
            // Recomputes the axis ranges so they take in the new data.
            pane.AxisChange();
            zedGraph.Invalidate();
            PlotChangedEvent?.Invoke(this);

            return true;
        }

        /// <summary>
        /// Copies every point into fresh X and Y arrays, so later changes to the live curves do not
        /// reach the captured arrays; SelectedCurveIndex is -1 when nothing is selected.
        /// </summary>
        public XYPlotState CaptureState()
        {
            XYPlotState state = new XYPlotState();
            state.Settings = GetPlotSettings();

            GraphPane pane = zedGraph.GraphPane;
            foreach (CurveItem curve in pane.CurveList)
            {
                XYPlotCurveState curveState = new XYPlotCurveState();
                // A curve with no point list is stored with empty arrays.
                int pointCount = curve.Points == null ? 0 : curve.Points.Count;
                double[] xValues = new double[pointCount];
                double[] yValues = new double[pointCount];

                for (int i = 0; i < pointCount; i++)
                {
                    xValues[i] = curve.Points[i].X;
                    yValues[i] = curve.Points[i].Y;
                }

                curveState.XValues = xValues;
                curveState.YValues = yValues;
                curveState.Settings = new XYPlotCurveSettings(GetCurveSettings(curve));

                state.Curves.Add(curveState);
            }

            state.SelectedCurveIndex = _selectedCurve == null ? -1 : pane.CurveList.IndexOf(_selectedCurve);

            return state;
        }

        /// <summary>
        /// A null state counts as success and leaves the plot as it is. Otherwise the plot is
        /// cleared, null curve entries are skipped and each curve keeps only as many points as its
        /// shorter array, so 5 X values and 4 Y values give 4 points. The first curve over the cap
        /// stops the loop and makes the result false, but plot settings and selection are still
        /// applied.
        /// </summary>
        public bool RestoreState(XYPlotState state)
        {
            if (state == null)
            {
                return true;
            }

            bool ok = true;
            Clear();

            foreach (XYPlotCurveState curveState in state.Curves)
            {
                if (curveState == null)
                {
                    continue;
                }

                int pointCount = Math.Min(curveState.XValues.Length, curveState.YValues.Length);
                double[] xValues = new double[pointCount];
                double[] yValues = new double[pointCount];
                Array.Copy(curveState.XValues, xValues, pointCount);
                Array.Copy(curveState.YValues, yValues, pointCount);

                if (!AddCurve(curveState.Settings.Name, xValues, yValues))
                {
                    ok = false;
                    break;
                }

                // AddCurve appends, so the curve just added is the last one in the list.
                CurveItem curve = zedGraph.GraphPane.CurveList[zedGraph.GraphPane.CurveList.Count - 1];
                ApplyCurveSettings(curve, curveState.Settings);
            }

            // Applied after the curves exist so the font and symbol settings restyle them too.
            ApplyPlotSettings(state.Settings);

            // An index outside the restored list, including -1, clears the selection.
            if (state.SelectedCurveIndex >= 0 && state.SelectedCurveIndex < zedGraph.GraphPane.CurveList.Count)
            {
                SelectCurve(zedGraph.GraphPane.CurveList[state.SelectedCurveIndex]);
            }
            else
            {
                SelectCurve(null);
            }

            return ok;
        }

        /// <summary>
        /// Ignores a curve that is not in this pane, and does nothing when the selection is
        /// unchanged, so CurveSelectedEvent fires only on a real change.
        /// </summary>
        private void SelectCurve(CurveItem curve)
        {
            GraphPane pane = zedGraph.GraphPane;

            if (curve != null && !pane.CurveList.Contains(curve))
            {
                return;
            }

            if (curve == _selectedCurve)
            {
                return;
            }

            _selectedCurve = curve;

            UpdateCurveStyles();
            zedGraph.Invalidate();

            CurveSelectedEvent?.Invoke(this);
        }

        /// <summary>
        /// Rebuilds each line's look from its Tag settings, so changes made directly to a curve's
        /// line are overwritten on the next call; items that are not LineItem are skipped. With
        /// width 2, a selected curve is drawn 4 wide and fully opaque, while the others get alpha
        /// 60.
        /// </summary>
        private void UpdateCurveStyles()
        {
            GraphPane pane = zedGraph.GraphPane;

            foreach (CurveItem curveItem in pane.CurveList)
            {
                if (!(curveItem is LineItem curve))
                {
                    continue;
                }

                XYPlotCurveSettings curveSettings = GetCurveSettings(curveItem);
                bool selected = curveItem == _selectedCurve;
                int alpha = _selectedCurve == null || selected ? 255 : _dimmedCurveAlpha;
                curve.IsVisible = curveSettings.Visible;
                curve.Line.Width = selected ? curveSettings.LineWidth + _selectedCurveWidthIncrement : curveSettings.LineWidth;
                curve.Line.Style = curveSettings.GetDashStyle();
                curve.Line.Color = Color.FromArgb(alpha, curveSettings.Color);
                curve.Symbol.Type = _showPointSymbols ? SymbolType.Circle : SymbolType.None;
                curve.Symbol.Size = _pointSymbolSize;
                // Symbols copy the line color, alpha included, so dimmed curves have dimmed
                // markers.
                curve.Symbol.Border.Color = curve.Line.Color;
                curve.Symbol.Fill = new Fill(curve.Line.Color);

                // Each legend entry gets its own FontSpec copy, so bolding the selected entry does
                // not bold every entry.
                if (curve.Label.FontSpec == null)
                {
                    curve.Label.FontSpec = new FontSpec(pane.Legend.FontSpec);
                }

                UpdateFont(curve.Label.FontSpec);
                curve.Label.FontSpec.IsBold = selected;
            }
        }

        /// <summary>
        /// Applies the current font to the legend, axis titles and tick labels; curve labels get
        /// theirs in UpdateCurveStyles.
        /// </summary>
        private void UpdateFonts()
        {
            GraphPane pane = zedGraph.GraphPane;

            UpdateFont(pane.Legend.FontSpec);
            UpdateFont(pane.XAxis.Title.FontSpec);
            UpdateFont(pane.XAxis.Scale.FontSpec);
            UpdateFont(pane.YAxis.Title.FontSpec);
            UpdateFont(pane.YAxis.Scale.FontSpec);
        }

        private void UpdateFont(FontSpec fontSpec)
        {
            fontSpec.Family = _fontFamily;
            fontSpec.Size = _fontSize;
        }

        /// <summary>
        /// CRLF is replaced first so it becomes one space rather than two: "a\r\nb" gives "a b",
        /// and null gives an empty string.
        /// </summary>
        private string GetSingleLineName(string name)
        {
            if (name == null)
            {
                return "";
            }

            return name.Replace(Environment.NewLine, " ").Replace("\n", " ").Replace("\r", " ");
        }

        /// <summary>
        /// For a curve added to the pane directly rather than through AddCurve, builds settings
        /// from its current look and stores them in Tag, replacing any other Tag, so later calls
        /// return that same object.
        /// </summary>
        private XYPlotCurveSettings GetCurveSettings(CurveItem curve)
        {
            XYPlotCurveSettings settings = curve.Tag as XYPlotCurveSettings;

            if (settings == null)
            {
                settings = new XYPlotCurveSettings();
                settings.Name = curve.Label == null ? "" : curve.Label.Text;

                if (curve is LineItem line)
                {
                    settings.Color = line.Line.Color;
                    settings.LineWidth = line.Line.Width;
                    settings.SetDashStyle(line.Line.Style);
                }

                settings.Visible = curve.IsVisible;
                curve.Tag = settings;
            }

            return settings;
        }

        /// <summary>
        /// Ignores null and foreign curves. The edited copy is applied through the callback the
        /// dialog is given, which previews changes on the plot; any result other than OK applies
        /// the untouched original copy again.
        /// </summary>
        public void EditCurve(CurveItem curve)
        {
            if (curve == null || !zedGraph.GraphPane.CurveList.Contains(curve))
            {
                return;
            }

            XYPlotCurveSettings originalSettings = new XYPlotCurveSettings(GetCurveSettings(curve));
            XYPlotCurveSettings editedSettings = new XYPlotCurveSettings(originalSettings);

            using (FrmXYPlotSettings frm = new FrmXYPlotSettings())
            {
                DialogResult result = frm.ShowSettings(
                    this,
                    editedSettings,
                    "Curve Settings",
                    delegate ()
                    {
                        ApplyCurveSettings(curve, editedSettings);
                    });

                if (result != DialogResult.OK)
                {
                    ApplyCurveSettings(curve, originalSettings);
                }
            }
        }

        /// <summary>
        /// Copies the values into the object already held in Tag instead of storing the argument,
        /// so the caller's object stays separate from the curve.
        /// </summary>
        private void ApplyCurveSettings(CurveItem curve, XYPlotCurveSettings settings)
        {
            XYPlotCurveSettings curveSettings = GetCurveSettings(curve);
            curveSettings.CopyFrom(settings);
            curve.Label.Text = GetSingleLineName(curveSettings.Name);
            UpdateCurveStyles();
            zedGraph.GraphPane.AxisChange();
            zedGraph.Invalidate();
            PlotChangedEvent?.Invoke(this);
        }

        /// <summary>
        /// Works like EditCurve: live preview through the callback, and the original settings are
        /// applied again unless the dialog returns OK.
        /// </summary>
        public void EditPlot()
        {
            XYPlotSettings originalSettings = GetPlotSettings();
            XYPlotSettings editedSettings = new XYPlotSettings(originalSettings);

            using (FrmXYPlotSettings frm = new FrmXYPlotSettings())
            {
                DialogResult result = frm.ShowSettings(
                    this,
                    editedSettings,
                    "Plot Settings",
                    delegate ()
                    {
                        ApplyPlotSettings(editedSettings);
                    });

                if (result != DialogResult.OK)
                {
                    ApplyPlotSettings(originalSettings);
                }
            }
        }

        /// <summary>
        /// Auto-scale is reported only when both ends of an axis are automatic; Min and Max are
        /// read from the current scale either way.
        /// </summary>
        private XYPlotSettings GetPlotSettings()
        {
            GraphPane pane = zedGraph.GraphPane;

            XYPlotSettings settings = new XYPlotSettings();
            settings.XAxisTitle = pane.XAxis.Title.Text;
            settings.XAxisAutoScale = pane.XAxis.Scale.MinAuto && pane.XAxis.Scale.MaxAuto;
            settings.XAxisMin = pane.XAxis.Scale.Min;
            settings.XAxisMax = pane.XAxis.Scale.Max;
            settings.YAxisTitle = pane.YAxis.Title.Text;
            settings.YAxisAutoScale = pane.YAxis.Scale.MinAuto && pane.YAxis.Scale.MaxAuto;
            settings.YAxisMin = pane.YAxis.Scale.Min;
            settings.YAxisMax = pane.YAxis.Scale.Max;

            settings.ShowLegend = pane.Legend.IsVisible;
            settings.SetLegendPos(pane.Legend.Position);
            settings.ShowPointSymbols = _showPointSymbols;
            settings.SetFontFamilyName(_fontFamily);
            settings.FontSize = _fontSize;

            return settings;
        }

        /// <summary>
        /// Only point symbols and font size are set here; every other field keeps the default of a
        /// new XYPlotSettings.
        /// </summary>
        private XYPlotSettings GetDefaultPlotSettings()
        {
            return new XYPlotSettings
            {
                ShowPointSymbols = _defaultShowPointSymbols,
                FontSize = _defaultFontSize,
            };
        }

        /// <summary>
        /// Clears the zoom history and the selection, then resets every curve's settings while
        /// keeping its name. Colors are given again by position, so the third curve gets
        /// _curveColors[2] and width 2 whatever it had before. The selection is cleared directly
        /// rather than through SelectCurve, so CurveSelectedEvent is raised once at the end.
        /// </summary>
        public void ResetSettings()
        {
            GraphPane pane = zedGraph.GraphPane;

            pane.ZoomStack.Clear();

            // Captured before clearing, since the flag decides whether the event fires.
            bool selectionChanged = _selectedCurve != null;
            _selectedCurve = null;

            for (int i = 0; i < pane.CurveList.Count; i++)
            {
                CurveItem curve = pane.CurveList[i];
                XYPlotCurveSettings curveSettings = GetCurveSettings(curve);
                string name = curveSettings.Name;
                curveSettings.CopyFrom(new XYPlotCurveSettings());
                curveSettings.Name = name;
                curveSettings.Color = _curveColors[i % _curveColors.Length];
                curveSettings.LineWidth = _curveWidth;
                curve.Label.Text = GetSingleLineName(curveSettings.Name);
            }

            ApplyPlotSettings(GetDefaultPlotSettings());

            if (selectionChanged)
            {
                CurveSelectedEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Removes curves and graph objects, then resets settings. ResetSettings then sees no
        /// selection and stays silent, so this method raises CurveSelectedEvent itself.
        /// </summary>
        public void ResetAll()
        {
            GraphPane pane = zedGraph.GraphPane;
            bool selectionChanged = _selectedCurve != null;

            pane.CurveList.Clear();
            pane.GraphObjList.Clear();
            _selectedCurve = null;

            ResetSettings();

            if (selectionChanged)
            {
                CurveSelectedEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Fonts and curve styles are applied before the first AxisChange; manual axis ranges are
        /// set after it, and a second AxisChange recomputes the scales for the final ranges.
        /// </summary>
        private void ApplyPlotSettings(XYPlotSettings settings)
        {
            GraphPane pane = zedGraph.GraphPane;

            pane.XAxis.Title.Text = settings.XAxisTitle;
            pane.YAxis.Title.Text = settings.YAxisTitle;
            pane.Legend.IsVisible = settings.ShowLegend;
            pane.Legend.Position = settings.GetLegendPos();
            _showPointSymbols = settings.ShowPointSymbols;
            _fontFamily = settings.GetFontFamilyName();
            _fontSize = settings.FontSize;
            UpdateFonts();
            UpdateCurveStyles();
            pane.AxisChange();

            if (settings.XAxisAutoScale)
            {
                pane.XAxis.Scale.MinAuto = true;
                pane.XAxis.Scale.MaxAuto = true;
            }
            else
            {
                pane.XAxis.Scale.Min = settings.XAxisMin;
                pane.XAxis.Scale.Max = settings.XAxisMax;
            }

            if (settings.YAxisAutoScale)
            {
                pane.YAxis.Scale.MinAuto = true;
                pane.YAxis.Scale.MaxAuto = true;
            }
            else
            {
                pane.YAxis.Scale.Min = settings.YAxisMin;
                pane.YAxis.Scale.Max = settings.YAxisMax;
            }

            pane.AxisChange();
            zedGraph.Invalidate();
            PlotChangedEvent?.Invoke(this);
        }

        /// <summary>
        /// ZedGraph's hit test runs first: a curve hit is returned directly, and a legend hit maps
        /// its entry index to a curve. Any other object or no hit falls back to the pixel-distance
        /// search.
        /// </summary>
        private CurveItem GetCurveAtPoint(Point mousePt)
        {
            GraphPane pane = zedGraph.GraphPane;

            using (Graphics g = zedGraph.CreateGraphics())
            {
                if (pane.FindNearestObject(mousePt, g, out object nearestObject, out int index))
                {
                    if (nearestObject is CurveItem nearestCurve)
                    {
                        return nearestCurve;
                    }

                    if (nearestObject is Legend && index >= 0 && index < pane.CurveList.Count)
                    {
                        return pane.CurveList[index];
                    }
                }
            }

            return GetNearestCurveToPoint(pane, mousePt);
        }

        /// <summary>
        /// Starts with the hit radius as the best distance and keeps the curve with the smaller
        /// distance; with the strict comparison, a tie keeps the earlier curve. Points are turned
        /// into pixels with the X axis and either the Y or Y2 axis. Returns null when nothing lies
        /// within the radius or anything throws.
        /// </summary>
        private CurveItem GetNearestCurveToPoint(GraphPane pane, Point mousePt)
        {
            CurveItem nearestCurve = null;
            double minimumDistance = _curveHitTolerance;

            try
            {
                foreach (CurveItem curve in pane.CurveList)
                {
                    if (curve.IsVisible && curve.Points != null)
                    {
                        Axis curveYAxis = curve.IsY2Axis ? pane.Y2Axis : pane.YAxis;
                        PointF previousPoint = PointF.Empty;
                        bool hasPreviousPoint = false;

                        for (int k = 0; k < curve.Points.Count; k++)
                        {
                            PointPair point = curve.Points[k];
                            // An invalid point breaks the line, so no segment is measured across
                            // the gap.
                            if (point.IsInvalid)
                            {
                                hasPreviousPoint = false;
                                continue;
                            }

                            PointF currentPoint = new PointF(
                                pane.XAxis.Scale.Transform(point.X),
                                curveYAxis.Scale.Transform(point.Y));

                            // The first point of a line, or the first after a gap, is measured as
                            // a single point.
                            double distance = hasPreviousPoint
                                ? GetDistanceToSegment(mousePt, previousPoint, currentPoint)
                                : GetDistanceToPoint(mousePt, currentPoint);

                            if (distance < minimumDistance)
                            {
                                minimumDistance = distance;
                                nearestCurve = curve;
                            }

                            previousPoint = currentPoint;
                            hasPreviousPoint = true;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return nearestCurve;
        }

        private double GetDistanceToPoint(PointF point1, PointF point2)
        {
            double dx = point1.X - point2.X;
            double dy = point1.Y - point2.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Projects the point onto the segment and clamps t to between 0 and 1. For segment (0,0)
        /// to (10,0) and point (15,3), t is 1.5 and becomes 1, so the distance is to (10,0), about
        /// 5.83. A zero-length segment falls back to point distance.
        /// </summary>
        private double GetDistanceToSegment(PointF point, PointF start, PointF end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length2 = dx * dx + dy * dy;

            if (length2 <= 0.0)
            {
                return GetDistanceToPoint(point, start);
            }

            double t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / length2;

            if (t < 0.0)
            {
                t = 0.0;
            }
            else if (t > 1.0)
            {
                t = 1.0;
            }

            return GetDistanceToPoint(
                point,
                new PointF((float)(start.X + t * dx), (float)(start.Y + t * dy)));
        }

        /// <summary>
        /// Ignores null and curves that are not in this pane.
        /// </summary>
        public void RemoveCurve(CurveItem curve)
        {
            if (curve == null)
            {
                return;
            }

            GraphPane pane = zedGraph.GraphPane;

            if (!pane.CurveList.Contains(curve))
            {
                return;
            }

            _ = pane.CurveList.Remove(curve);
            UpdateAfterCurvesChanged();
        }

        /// <summary>
        /// Does nothing when there are no curves, so no event fires; unlike Clear it leaves the
        /// graph objects in place.
        /// </summary>
        public void RemoveAllCurves()
        {
            GraphPane pane = zedGraph.GraphPane;

            if (pane.CurveList.Count == 0)
            {
                return;
            }

            pane.CurveList.Clear();
            UpdateAfterCurvesChanged();
        }

        /// <summary>
        /// Drops a selection whose curve is gone without raising CurveSelectedEvent. An empty plot
        /// hides its legend and gets the placeholder axis titles back.
        /// </summary>
        private void UpdateAfterCurvesChanged()
        {
            GraphPane pane = zedGraph.GraphPane;

            if (_selectedCurve != null && !pane.CurveList.Contains(_selectedCurve))
            {
                _selectedCurve = null;
            }

            UpdateCurveStyles();

            if (pane.CurveList.Count == 0)
            {
                pane.Legend.IsVisible = false;
                pane.XAxis.Title.Text = "X axis";
                pane.YAxis.Title.Text = "Y axis";
            }

            pane.AxisChange();
            zedGraph.Invalidate();
            PlotChangedEvent?.Invoke(this);
        }

        /// <summary>
        /// Opens ZedGraph's own save dialog, which stays reachable here even though the save entry
        /// is removed from the context menu.
        /// </summary>
        public void SaveAsImage()
        {
            zedGraph.SaveAs();
        }

        /// <summary>
        /// Also removes graph objects and always raises PlotChangedEvent, even on an already empty
        /// plot.
        /// </summary>
        public void Clear()
        {
            GraphPane pane = zedGraph.GraphPane;

            pane.CurveList.Clear();
            pane.GraphObjList.Clear();
            UpdateAfterCurvesChanged();
        }

        /// <summary>
        /// Delete removes the selected curve and consumes the key; other keys, or Delete with no
        /// selection, pass on.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Delete && _selectedCurve != null)
            {
                RemoveCurve(_selectedCurve);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The rectangle is inset by one pixel and shrunk by two so the 2-pixel pen, centered on
        /// that line, stays inside the client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            using (Pen borderPen = new Pen(_highlighted ? _highlightColor : _borderColor, _curveWidth))
            {
                e.Graphics.DrawRectangle(borderPen, 1, 1, ClientSize.Width - 2, ClientSize.Height - 2);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// These give direct access to the ZedGraph objects; changes made through them skip the Tag
        /// settings and PlotChangedEvent.
        /// </summary>
        public ZedGraphControl Graph { get { return zedGraph; } }
        public GraphPane Pane { get { return zedGraph.GraphPane; } }
        public int CurveCount { get { return zedGraph.GraphPane.CurveList.Count; } }

        /// <summary>
        /// Values below 1 become 1; lowering the cap removes no existing curves.
        /// </summary>
        public int MaxCurveCount
        {
            get
            {
                return _maxCurveCount;
            }
            set
            {
                _maxCurveCount = value < 1 ? 1 : value;
            }
        }

        /// <summary>
        /// The setter goes through SelectCurve, so curves from another pane are ignored.
        /// </summary>
        public CurveItem SelectedCurve
        {
            get
            {
                return _selectedCurve;
            }
            set
            {
                SelectCurve(value);
            }
        }

        /// <summary>
        /// Restyles and repaints when the value changes, but raises no PlotChangedEvent.
        /// </summary>
        public bool ShowPointSymbols
        {
            get
            {
                return _showPointSymbols;
            }
            set
            {
                if (value == _showPointSymbols)
                {
                    return;
                }

                _showPointSymbols = value;
                UpdateCurveStyles();
                zedGraph.Invalidate();
            }
        }

        /// <summary>
        /// Sets the title text only; it neither repaints nor raises an event.
        /// </summary>
        public string XAxisTitle
        {
            get
            {
                return zedGraph.GraphPane.XAxis.Title.Text;
            }
            set
            {
                zedGraph.GraphPane.XAxis.Title.Text = value;
            }
        }

        public string YAxisTitle
        {
            get
            {
                return zedGraph.GraphPane.YAxis.Title.Text;
            }
            set
            {
                zedGraph.GraphPane.YAxis.Title.Text = value;
            }
        }

        /// <summary>
        /// Repaints only when the value changes, while the two color setters always repaint.
        /// </summary>
        public bool Highlighted
        {
            get
            {
                return _highlighted;
            }
            set
            {
                if (value == _highlighted) return;

                _highlighted = value;
                Invalidate();
            }
        }

        public Color BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                _borderColor = value;
                Invalidate();
            }
        }

        public Color HighlightColor
        {
            get
            {
                return _highlightColor;
            }
            set
            {
                _highlightColor = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Visibility is recomputed at once from the current cursor position.
        /// </summary>
        public bool CloseButtonEnabled
        {
            get
            {
                return _closeButtonEnabled;
            }
            set
            {
                _closeButtonEnabled = value;
                UpdateCloseButtonVisibility();
            }
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region UI build

        /// <summary>
        /// The close button is added to the panel before the graph, which puts it in front of the
        /// graph in the z-order; it starts hidden and is shown only on mouse-over.
        /// </summary>
        private void InitializeComponent()
        {
            panPlot = new Panel();
            btnClose = new Button();
            zedGraph = new ZedGraphControl();
            panPlot.SuspendLayout();
            SuspendLayout();

            panPlot.BackColor = Color.White;
            panPlot.Controls.Add(btnClose);
            panPlot.Controls.Add(zedGraph);
            panPlot.Dock = DockStyle.Fill;
            panPlot.Location = new Point(2, 2);
            panPlot.Name = "panPlot";
            panPlot.Size = new Size(396, 246);
            panPlot.TabIndex = 0;

            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.BackColor = Color.White;
            btnClose.FlatAppearance.BorderColor = Color.White;
            btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(241, 112, 122);
            btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 17, 35);
            btnClose.FlatStyle = FlatStyle.Flat;
            btnClose.Image = Properties.Resources.Close;
            btnClose.Location = new Point(372, 2);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(22, 22);
            btnClose.TabIndex = 1;
            btnClose.TabStop = false;
            btnClose.UseVisualStyleBackColor = false;
            btnClose.Visible = false;
            btnClose.Click += btnClose_Click;
            btnClose.MouseEnter += btnClose_MouseEnter;
            btnClose.MouseLeave += btnClose_MouseLeave;

            zedGraph.Dock = DockStyle.Fill;
            zedGraph.IsShowPointValues = true;
            zedGraph.Location = new Point(0, 0);
            zedGraph.Name = "zedGraph";
            zedGraph.ScrollGrace = 0D;
            zedGraph.ScrollMaxX = 0D;
            zedGraph.ScrollMaxY = 0D;
            zedGraph.ScrollMaxY2 = 0D;
            zedGraph.ScrollMinX = 0D;
            zedGraph.ScrollMinY = 0D;
            zedGraph.ScrollMinY2 = 0D;
            zedGraph.Size = new Size(396, 246);
            zedGraph.TabIndex = 0;
            zedGraph.UseExtendedPrintDialog = true;

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            Controls.Add(panPlot);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Margin = new Padding(2);
            Name = "XYPlot";
            Padding = new Padding(2);
            Size = new Size(400, 250);
            panPlot.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

    }

}
