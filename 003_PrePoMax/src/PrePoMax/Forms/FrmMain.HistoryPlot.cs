using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CaeResults;

namespace PrePoMax
{
    // The history output selected in the tree is plotted over the viewport: its components against time; a node selected
    // under a root of the tree shows the view the root stands for
    public partial class FrmMain
    {
        #region History plot  ######################################################################################################

        private void ModelTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.Tag is HistoryResultField field) ShowHistoryPlot(field);
            else _xyPlot.Visible = false;
            // The roots of the tree stand for the views: a node selected under one shows its view and stays selected in the
            // tree made again
            List<int> indices = new List<int>();
            for (TreeNode node = e.Node; node != null; node = node.Parent) indices.Insert(0, node.Index);
            if (_treeRegenerating || _controller.CurrentView == (ViewGeometryModelResults)indices[0]) return;
            _controller.CurrentView = (ViewGeometryModelResults)indices[0];
            TreeNode selected = null;
            foreach (int index in indices) selected = (selected == null ? _modelTree.Nodes : selected.Nodes)[index];
            _modelTree.SelectedNode = selected;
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
