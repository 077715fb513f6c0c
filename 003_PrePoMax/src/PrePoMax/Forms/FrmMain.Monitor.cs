using System.Windows.Forms;
using CaeJob;
using PrePoMax.Forms;

namespace PrePoMax
{
    // The monitor of an analysis that runs from the window; a session without a window shows none
    public partial class FrmMain
    {
        #region Analysis monitor  ##################################################################################################

        public void ShowAnalysisMonitor(AnalysisJob job)
        {
            if (!Visible) return;
            // From another thread it is posted: that thread may hold the window's thread
            MethodInvoker show = () =>
            {
                FrmAnalysisMonitor monitor = new FrmAnalysisMonitor(job);
                monitor.Owner = this;
                monitor.Location = new System.Drawing.Point(Left + 100, Top + 80);
                monitor.Show();
            };
            if (InvokeRequired) BeginInvoke(show);
            else show();
        }

        #endregion  ################################################################################################################
    }
}
