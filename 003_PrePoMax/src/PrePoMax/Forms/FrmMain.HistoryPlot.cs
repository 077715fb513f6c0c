using System.Linq;
using System.Windows.Forms;
using CaeResults;

namespace PrePoMax
{
    // The history output selected in the tree is plotted over the viewport: its components against time
    public partial class FrmMain
    {
        #region History plot  ######################################################################################################

        private void ModelTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is HistoryResultField field) ShowHistoryPlot(field);
            else _xyPlot.Visible = false;
        }
        // A component of several entries gives a curve for each entry
        private void ShowHistoryPlot(HistoryResultField field)
        {
            _xyPlot.RemoveAllCurves();
            _xyPlot.XAxisTitle = "Time";
            _xyPlot.YAxisTitle = field.Name;
            foreach (HistoryResultComponent component in field.Components.Values)
            {
                foreach (HistoryResultEntries entries in component.Entries.Values)
                {
                    string curveName = component.Entries.Count == 1 ? component.Name : component.Name + " " + entries.Name;
                    _xyPlot.AddCurve(curveName, entries.Time.ToArray(), entries.Values.ToArray());
                }
            }
            _xyPlot.Visible = true;
            _xyPlot.BringToFront();
        }

        #endregion  ################################################################################################################
    }
}
