using System;
using System.Drawing;
using System.Windows.Forms;
using CaeJob;
using UserControls;

namespace PrePoMax.Forms
{
    // The monitor of a running analysis: the status, convergence and energy data of the job and the solver output,
    // read again as they grow; it closes when the job has ended, and the window's output keeps the solver output
    class FrmAnalysisMonitor : Form
    {
        // Variables                                                                                                                
        private readonly AnalysisJob _job;
        private readonly AnalysisProgressView _progressView;
        private readonly OutputTextBox _outputTextBox;
        private readonly Timer _timer;


        // Properties                                                                                                               
        public AnalysisJob Job { get { return _job; } }
        // The window keeps the keyboard while the monitor shows
        protected override bool ShowWithoutActivation { get { return true; } }


        // Constructors                                                                                                             
        public FrmAnalysisMonitor(AnalysisJob job)
        {
            _job = job;
            Size = new Size(700, 640);
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            //
            _outputTextBox = new OutputTextBox();
            _outputTextBox.Name = "outputTextBox";
            _outputTextBox.Dock = DockStyle.Bottom;
            _outputTextBox.Height = 200;
            Controls.Add(_outputTextBox);
            //
            _progressView = new AnalysisProgressView();
            _progressView.Name = "progressView";
            _progressView.Dock = DockStyle.Fill;
            Controls.Add(_progressView);
            _progressView.BringToFront();
            //
            _timer = new Timer();
            _timer.Interval = 500;
            // A job that ended before the monitor was shown closes it at the next update; the next tick comes an interval after
            // the update, which a long output can make longer than the interval: ticks one after another would hold the window,
            // so the interval is at least four times the update
            _timer.Tick += (sender, e) =>
            {
                _timer.Stop();
                DateTime start = DateTime.UtcNow;
                UpdateProgress();
                _timer.Interval = Math.Max(500, 4 * (int)(DateTime.UtcNow - start).TotalMilliseconds);
                if (_job.JobStatus > JobStatus.Running) Close();
                else _timer.Start();
            };
            _timer.Start();
            _job.JobStatusChangedEvent += Job_JobStatusChanged;
            UpdateProgress();
        }


        // Methods                                                                                                                  
        // Mono's tab control takes the keyboard when its tab is selected again: the window's focused control gets it back
        public void UpdateProgress()
        {
            bool focused = ContainsFocus;
            Text = "Monitor - " + _job.Name + " - " + _job.JobStatus;
            _progressView.SetStatusData(_job.GetStatusData());
            _progressView.SetConvergenceData(_job.GetConvergenceData());
            _progressView.SetEnergyData(_job.GetEnergyData());
            _outputTextBox.SetOutputText(_job.GetAllOutputData());
            if (!focused && ContainsFocus) (Owner as FrmMain)?.GiveKeyboardBack();
        }
        private void Job_JobStatusChanged(AnalysisJob job)
        {
            if (job.JobStatus == JobStatus.Running || job.JobStatus == JobStatus.InQueue || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                UpdateProgress();
                Close();
            }));
        }
        // Without a window manager nothing gives the window's focused control its keyboard back
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            (Owner as FrmMain)?.GiveKeyboardBack();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _job.JobStatusChangedEvent -= Job_JobStatusChanged;
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
