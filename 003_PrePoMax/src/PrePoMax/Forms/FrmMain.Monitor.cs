using System.Linq;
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
                // Mono's form takes the keyboard when it shows
                GiveKeyboardBack();
            };
            if (InvokeRequired) BeginInvoke(show);
            else show();
        }
        // A job waited for on the window's thread runs while the window, and the monitor with it, goes on drawing; false
        // when the window is not shown or the call comes from another thread, which may simply wait
        public bool RunJobWhileShown(AnalysisJob job, int timeoutMilliseconds)
        {
            if (!Visible || InvokeRequired) return false;
            lock (_outputText) _outputTakenByJobRun = true;
            job.Submit(timeoutMilliseconds);
            while (job.JobStatus == JobStatus.Running)
            {
                // Under Mono an idle DoEvents fires no timer: the monitor and the output are updated here
                Application.DoEvents();
                foreach (FrmAnalysisMonitor monitor in OwnedForms.OfType<FrmAnalysisMonitor>()) monitor.UpdateProgress();
                AppendOutputText("");
                System.Threading.Thread.Sleep(100);
            }
            job.WaitForExit();
            lock (_outputText) _outputTakenByJobRun = false;
            // The output shows the job's last lines when the call returns
            AppendOutputText("");
            return true;
        }

        #endregion  ################################################################################################################
    }
}
