using System;

namespace CaeJob
{
    /// <summary>
    /// Runs a helper program (a mesher, a geometry tool) in a work directory and waits for it, one at a time;
    /// the last run tells whether it was killed or timed out and what it wrote to its standard error.
    /// </summary>
    public class JobRunner
    {
        #region Fields

        private AnalysisJob _lastJob;
        private int _timeoutMilliseconds;

        #endregion

        #region Properties

        /// <summary>
        /// A run that takes longer is killed with the status TimedOut; 0 for no limit.
        /// </summary>
        public int TimeoutMilliseconds { get { return _timeoutMilliseconds; } set { _timeoutMilliseconds = value; } }
        public string ErrorData { get { return _lastJob?.ErrorData; } }
        public bool WasKilled { get { return _lastJob != null && _lastJob.JobStatus == JobStatus.Killed; } }
        public bool WasTimedOut { get { return _lastJob != null && _lastJob.JobStatus == JobStatus.TimedOut; } }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the executable and returns its status; each line it writes goes to dataOutput.
        /// </summary>
        public JobStatus Run(string name, string executable, string argument, string workDirectory,
                             Action<string> dataOutput)
        {
            AnalysisJob job = new AnalysisJob(name, executable, argument, workDirectory);
            job.NumCPUs = Environment.ProcessorCount;
            if (dataOutput != null) job.DataOutputEvent += dataOutput;
            _lastJob = job;
            //
            return job.Run(_timeoutMilliseconds);
        }

        public void Kill(string message)
        {
            _lastJob?.Kill(message);
        }

        public void ClearLastJob()
        {
            _lastJob = null;
        }

        #endregion
    }
}
