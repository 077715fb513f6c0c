using System.ComponentModel;
using System.Windows.Forms;

namespace UserControls
{
    partial class AnalysisProgressView
    {
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new Container();
            _tableLayoutPanel = new TableLayoutPanel();
            _statusTabControl = new TabControl();
            _statusTabPage = new TabPage();
            _statusGraph = new ZedGraph.ZedGraphControl();
            _detailTabControl = new TabControl();
            _convergenceTabPage = new TabPage();
            _convergenceGraph = new ZedGraph.ZedGraphControl();
            _energyTabPage = new TabPage();
            _energyGraph = new ZedGraph.ZedGraphControl();
            _tableLayoutPanel.SuspendLayout();
            _statusTabControl.SuspendLayout();
            _statusTabPage.SuspendLayout();
            _detailTabControl.SuspendLayout();
            _convergenceTabPage.SuspendLayout();
            _energyTabPage.SuspendLayout();
            SuspendLayout();
            // 
            // _tableLayoutPanel
            // 
            _tableLayoutPanel.ColumnCount = 1;
            _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _tableLayoutPanel.Controls.Add(_statusTabControl, 0, 0);
            _tableLayoutPanel.Controls.Add(_detailTabControl, 0, 1);
            _tableLayoutPanel.Dock = DockStyle.Fill;
            _tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            _tableLayoutPanel.Name = "_tableLayoutPanel";
            _tableLayoutPanel.RowCount = 2;
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
            _tableLayoutPanel.Size = new System.Drawing.Size(600, 300);
            _tableLayoutPanel.TabIndex = 0;
            // 
            // _statusTabControl
            // 
            _statusTabControl.Controls.Add(_statusTabPage);
            _statusTabControl.Dock = DockStyle.Fill;
            _statusTabControl.Location = new System.Drawing.Point(3, 3);
            _statusTabControl.Margin = new Padding(3, 3, 3, 2);
            _statusTabControl.Name = "_statusTabControl";
            _statusTabControl.SelectedIndex = 0;
            _statusTabControl.Size = new System.Drawing.Size(594, 145);
            _statusTabControl.TabIndex = 0;
            // 
            // _statusTabPage
            // 
            _statusTabPage.Controls.Add(_statusGraph);
            _statusTabPage.Location = new System.Drawing.Point(4, 22);
            _statusTabPage.Name = "_statusTabPage";
            _statusTabPage.Padding = new Padding(3);
            _statusTabPage.Size = new System.Drawing.Size(586, 119);
            _statusTabPage.TabIndex = 0;
            _statusTabPage.Text = "Status";
            _statusTabPage.UseVisualStyleBackColor = true;
            // 
            // _statusGraph
            // 
            _statusGraph.Dock = DockStyle.Fill;
            _statusGraph.IsShowPointValues = true;
            _statusGraph.Location = new System.Drawing.Point(3, 3);
            _statusGraph.Margin = new Padding(0);
            _statusGraph.Name = "_statusGraph";
            _statusGraph.ScrollGrace = 0;
            _statusGraph.ScrollMaxX = 0;
            _statusGraph.ScrollMaxY = 0;
            _statusGraph.ScrollMaxY2 = 0;
            _statusGraph.ScrollMinX = 0;
            _statusGraph.ScrollMinY = 0;
            _statusGraph.ScrollMinY2 = 0;
            _statusGraph.Size = new System.Drawing.Size(580, 113);
            _statusGraph.TabIndex = 0;
            _statusGraph.UseExtendedPrintDialog = true;
            // 
            // _detailTabControl
            // 
            _detailTabControl.Controls.Add(_convergenceTabPage);
            _detailTabControl.Controls.Add(_energyTabPage);
            _detailTabControl.Dock = DockStyle.Fill;
            _detailTabControl.Location = new System.Drawing.Point(3, 152);
            _detailTabControl.Margin = new Padding(3, 2, 3, 3);
            _detailTabControl.Name = "_detailTabControl";
            _detailTabControl.SelectedIndex = 0;
            _detailTabControl.Size = new System.Drawing.Size(594, 145);
            _detailTabControl.TabIndex = 1;
            // 
            // _convergenceTabPage
            // 
            _convergenceTabPage.Controls.Add(_convergenceGraph);
            _convergenceTabPage.Location = new System.Drawing.Point(4, 22);
            _convergenceTabPage.Name = "_convergenceTabPage";
            _convergenceTabPage.Padding = new Padding(3);
            _convergenceTabPage.Size = new System.Drawing.Size(586, 119);
            _convergenceTabPage.TabIndex = 0;
            _convergenceTabPage.Text = "Convergence";
            _convergenceTabPage.UseVisualStyleBackColor = true;
            // 
            // _convergenceGraph
            // 
            _convergenceGraph.Dock = DockStyle.Fill;
            _convergenceGraph.IsShowPointValues = true;
            _convergenceGraph.Location = new System.Drawing.Point(3, 3);
            _convergenceGraph.Margin = new Padding(0);
            _convergenceGraph.Name = "_convergenceGraph";
            _convergenceGraph.ScrollGrace = 0;
            _convergenceGraph.ScrollMaxX = 0;
            _convergenceGraph.ScrollMaxY = 0;
            _convergenceGraph.ScrollMaxY2 = 0;
            _convergenceGraph.ScrollMinX = 0;
            _convergenceGraph.ScrollMinY = 0;
            _convergenceGraph.ScrollMinY2 = 0;
            _convergenceGraph.Size = new System.Drawing.Size(580, 113);
            _convergenceGraph.TabIndex = 0;
            _convergenceGraph.UseExtendedPrintDialog = true;
            // 
            // _energyTabPage
            // 
            _energyTabPage.Controls.Add(_energyGraph);
            _energyTabPage.Location = new System.Drawing.Point(4, 22);
            _energyTabPage.Name = "_energyTabPage";
            _energyTabPage.Padding = new Padding(3);
            _energyTabPage.Size = new System.Drawing.Size(586, 119);
            _energyTabPage.TabIndex = 1;
            _energyTabPage.Text = "Energy";
            _energyTabPage.UseVisualStyleBackColor = true;
            // 
            // _energyGraph
            // 
            _energyGraph.Dock = DockStyle.Fill;
            _energyGraph.IsShowPointValues = true;
            _energyGraph.Location = new System.Drawing.Point(3, 3);
            _energyGraph.Margin = new Padding(0);
            _energyGraph.Name = "_energyGraph";
            _energyGraph.ScrollGrace = 0;
            _energyGraph.ScrollMaxX = 0;
            _energyGraph.ScrollMaxY = 0;
            _energyGraph.ScrollMaxY2 = 0;
            _energyGraph.ScrollMinX = 0;
            _energyGraph.ScrollMinY = 0;
            _energyGraph.ScrollMinY2 = 0;
            _energyGraph.Size = new System.Drawing.Size(580, 113);
            _energyGraph.TabIndex = 0;
            _energyGraph.UseExtendedPrintDialog = true;
            // 
            // AnalysisProgressView
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(_tableLayoutPanel);
            Name = "AnalysisProgressView";
            Size = new System.Drawing.Size(600, 300);
            _tableLayoutPanel.ResumeLayout(false);
            _statusTabControl.ResumeLayout(false);
            _statusTabPage.ResumeLayout(false);
            _detailTabControl.ResumeLayout(false);
            _convergenceTabPage.ResumeLayout(false);
            _energyTabPage.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion

        private TableLayoutPanel _tableLayoutPanel;
        private TabControl _statusTabControl;
        private TabPage _statusTabPage;
        private ZedGraph.ZedGraphControl _statusGraph;
        private TabControl _detailTabControl;
        private TabPage _convergenceTabPage;
        private TabPage _energyTabPage;
        private ZedGraph.ZedGraphControl _convergenceGraph;
        private ZedGraph.ZedGraphControl _energyGraph;
    }
}
