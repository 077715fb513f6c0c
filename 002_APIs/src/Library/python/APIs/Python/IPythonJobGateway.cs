/*
 * Declares job management by job name: listing, adding, replacing, duplicating, removing and
 * renaming analysis jobs, running or killing them, and opening their results.
 */
using CaeGlobals;
using CaeJob;

namespace APIs.Python
{
    public interface IPythonJobGateway
    {
        #region Jobs

        AnalysisJob[] GetAllJobs();

        AnalysisJob GetJob(string jobName);

        string GetSolverExecutable(FEMSolverEnum femSolver);

        string GetWorkDirectory();

        void AddJob(AnalysisJob job);

        void ReplaceJob(string oldJobName, AnalysisJob job);

        void DuplicateJobs(string[] jobNames);

        void RemoveJobs(string[] jobNames);

        void RenameJob(NamedClass job, string newName);

        /// <summary>
        /// The timeout defaults to 0 when omitted; onlyCheckModel and runSynchronous are
        /// independent flags.
        /// </summary>
        bool PrepareAndRunJob(string jobName, bool onlyCheckModel, bool runSynchronous,
            int timeoutMilliseconds = 0);

        void KillJob(string jobName, string message);

        void OpenResults(string jobName);

        #endregion
    }
}
