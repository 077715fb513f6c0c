/*
 * Passes each job request from the scripting side straight to the one Controller given at
 * construction and returns its answer unchanged. It adds no checks, conversions or exception
 * handling of its own. Reads, run, kill and open-results calls go to plain Controller methods.
 * Adding, replacing, duplicating, removing and renaming go to the Controller's command methods.
 */
using APIs.Python;
using CaeGlobals;
using CaeJob;

namespace PrePoMax.Python
{
    // Connects the pmx.jobs scripting facade to the analyses of the Controller
    internal class ControllerPythonJobGateway : IPythonJobGateway
    {
        /// <summary>
        /// Set once by the constructor and shared by every method. A null controller is not checked
        /// and fails at the first call with a NullReferenceException.
        /// </summary>
        private readonly Controller _controller;

        public ControllerPythonJobGateway(Controller controller)
        {
            _controller = controller;
        }

        // Jobs
        public AnalysisJob[] GetAllJobs()
        {
            return _controller.GetAllJobs();
        }
        public AnalysisJob GetJob(string jobName)
        {
            return _controller.GetJob(jobName);
        }
        public string GetSolverExecutable(FEMSolverEnum femSolver)
        {
            return _controller.GetSolverExecutable(femSolver);
        }
        public string GetWorkDirectory()
        {
            // The work directory comes from the Controller's Settings rather than from a
            // Controller method.
            return _controller.Settings.GetWorkDirectory();
        }
        public void AddJob(AnalysisJob job)
        {
            _controller.AddJobCommand(job);
        }
        public void ReplaceJob(string oldJobName, AnalysisJob job)
        {
            _controller.ReplaceJobCommand(oldJobName, job);
        }
        public void DuplicateJobs(string[] jobNames)
        {
            _controller.DuplicateJobsCommand(jobNames);
        }
        public void RemoveJobs(string[] jobNames)
        {
            _controller.RemoveJobsCommand(jobNames);
        }
        public void RenameJob(NamedClass job, string newName)
        {
            _controller.RenameJobCommand(job, newName);
        }
        public bool PrepareAndRunJob(string jobName, bool onlyCheckModel, bool runSynchronous, int timeoutMilliseconds = 0)
        {
            // The timeout, 0 when omitted, is passed through as given, and the Controller's
            // boolean comes back unchanged.
            return _controller.PrepareAndRunJob(jobName, onlyCheckModel, runSynchronous, timeoutMilliseconds);
        }
        public void KillJob(string jobName, string message)
        {
            _controller.KillJob(jobName, message);
        }
        public void OpenResults(string jobName)
        {
            _controller.OpenResults(jobName);
        }
    }
}
