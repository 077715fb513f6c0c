/*
 * Runs a solver executable as a child process and follows it to a final status. Submit checks the
 * executable and the work directory and builds the start info with OMP_NUM_THREADS and the active
 * job variables. It then starts the process with standard output and error read asynchronously
 * into shared buffers, and hands the waiting to a background thread. That thread applies the
 * optional timeout and waits for exit. It picks the status from the timeout, kill and data-check
 * flags, the exit code and the results file, then calls Finish. Finish stamps the end time,
 * releases WaitForExit and raises JobStatusChangedEvent, which Run and CheckModel block on.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;

namespace CaeJob
{
    /// <summary>
    /// An analysis of the model: the solver executable run with its argument in the work directory. The solver runs
    /// as a child process with the environment of the job; its output is captured and its exit code gives the status.
    /// </summary>
    [Serializable]
    public class AnalysisJob : NamedClass
    {
        #region Fields

        private FEMSolverEnum _femSolver;
        private string _executable;
        private string _argument;
        private string _workDirectory;
        private bool _compatibilityMode;
        private int _numCPUs;
        private List<EnvironmentVariable> _environmentVariables;
        private bool _executableOverridden;
        private bool _workDirectoryOverridden;
        private bool _numCPUsOverridden;
        private bool _environmentVariablesOverridden;
        private JobStatus _jobStatus;
        /// <summary>
        /// The start time is compared with the results file's write time to recognise results
        /// written by this run; the end time stays default while a run is going and is what
        /// IsUpToDate checks.
        /// </summary>
        private DateTime _startTimeUtc;
        private DateTime _endTimeUtc;
        //
        [NonSerialized] private Process _process;
        /// <summary>
        /// This is the state of one run, reset by each Submit; being NonSerialized, it comes back
        /// null or false after DeepClone or deserialization.
        /// </summary>
        [NonSerialized] private ManualResetEvent _finished;
        /// <summary>
        /// The output buffer gets every line, stdout and stderr interleaved in arrival order, while
        /// the error buffer gets the stderr lines and refusal messages again, so ErrorData is
        /// always a subset of the full output.
        /// </summary>
        [NonSerialized] private StringBuilder _outputData;
        [NonSerialized] private StringBuilder _errorData;
        [NonSerialized] private bool _killed;
        [NonSerialized] private bool _timedOut;
        /// <summary>
        /// When set, WaitForProcess judges the run by *ERROR lines in the output rather than by the
        /// exit code.
        /// </summary>
        [NonSerialized] private bool _dataCheck;

        #endregion

        #region Properties

        public FEMSolverEnum FEMSolver { get { return _femSolver; } set { _femSolver = value; } }
        public string Executable { get { return _executable; } set { _executable = value; } }
        public string Argument { get { return _argument; } set { _argument = value; } }
        public string WorkDirectory { get { return _workDirectory; } set { _workDirectory = value; } }
        /// <summary>
        /// The solver is started through the system shell.
        /// </summary>
        public bool CompatibilityMode { get { return _compatibilityMode; } set { _compatibilityMode = value; } }
        /// <summary>
        /// The number of CPUs the solver is given (OMP_NUM_THREADS).
        /// </summary>
        public int NumCPUs { get { return _numCPUs; } set { _numCPUs = value; } }
        public List<EnvironmentVariable> EnvironmentVariables
        {
            get { return _environmentVariables; }
            set { _environmentVariables = value; }
        }
        public bool ExecutableOverridden { get { return _executableOverridden; } set { _executableOverridden = value; } }
        public bool WorkDirectoryOverridden
        {
            get { return _workDirectoryOverridden; }
            set { _workDirectoryOverridden = value; }
        }
        public bool NumCPUsOverridden { get { return _numCPUsOverridden; } set { _numCPUsOverridden = value; } }
        public bool EnvironmentVariablesOverridden
        {
            get { return _environmentVariablesOverridden; }
            set { _environmentVariablesOverridden = value; }
        }
        public JobStatus JobStatus { get { return _jobStatus; } }
        /// <summary>
        /// The results file sits in the work directory as the job name plus .frd; for example, job
        /// Beam in /run gives /run/Beam.frd. A null work directory makes Path.Combine throw.
        /// </summary>
        public string ResultsFileName { get { return Path.Combine(_workDirectory, Name + ".frd"); } }
        /// <summary>
        /// True when the results file was not modified after the job last finished.
        /// </summary>
        public bool IsUpToDate
        {
            get
            {
                string resultsFileName = ResultsFileName;
                // This is false before any run has finished, and also while a new run is going,
                // since Submit resets the end time. It is also false when the file is missing, or
                // when the file was written after the job ended.
                return _endTimeUtc != default(DateTime) && File.Exists(resultsFileName) &&
                       File.GetLastWriteTimeUtc(resultsFileName) <= _endTimeUtc;
            }
        }
        /// <summary>
        /// What the solver wrote to its standard error.
        /// </summary>
        public string ErrorData { get { return GetText(_errorData); } }

        #endregion

        #region Events

        /// <summary>
        /// A line of the solver output; raised on the thread reading the output.
        /// </summary>
        [field: NonSerialized] public event Action<string> DataOutputEvent;
        /// <summary>
        /// Raised for Running on the submitting thread and for the final status on the wait thread,
        /// or synchronously inside Submit when the run is refused or cannot start.
        /// </summary>
        [field: NonSerialized] public event Action<AnalysisJob> JobStatusChangedEvent;

        #endregion

        #region Constructors

        public AnalysisJob(string name, string executable, string argument, string workDirectory)
            : base(name)
        {
            _femSolver = FEMSolverEnum.Calculix;
            _executable = executable;
            _argument = argument;
            _workDirectory = workDirectory;
            _compatibilityMode = false;
            _numCPUs = 1;
            _environmentVariables = new List<EnvironmentVariable>();
            // The status stays None until the first Submit and afterwards changes only through
            // SetStatus and Finish.
            _jobStatus = JobStatus.None;
        }

        #endregion

        #region Methods

        public static string GetDefaultArgument(FEMSolverEnum femSolver, string jobName)
        {
            // For example, Abaqus with job Beam gives "job=Beam interactive", while any other
            // solver gets the bare name Beam.
            if (femSolver == FEMSolverEnum.Abaqus) return "job=" + jobName + " interactive";
            else return jobName;
        }

        /// <summary>
        /// The job name is the name of the solver files: no characters beside those every name may hold.
        /// </summary>
        public static HashSet<char> GetAdditionalNameCharacters()
        {
            return null;
        }

        public AnalysisJob DeepClone()
        {
            // A serialize-deserialize round trip copies the settings and the environment list
            // deeply; the process, buffers, wait handle, flags and event handlers are
            // NonSerialized and come back null or false.
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                stream.Position = 0;
                return (AnalysisJob)formatter.Deserialize(stream);
            }
        }

        /// <summary>
        /// Starts the solver and returns; a timeout in milliseconds above 0 kills the solver when it runs longer.
        /// An executable or a work directory that does not exist is refused with the status Failed.
        /// </summary>
        public void Submit(int timeoutMilliseconds = 0)
        {
            // Uses the stored argument with no data check and returns right after the start; the
            // outcome arrives through JobStatusChangedEvent or WaitForExit.
            Submit(_argument, false, timeoutMilliseconds);
        }

        /// <summary>
        /// Runs the solver's data check on the input file of the job and returns when it has finished: CalculiX reads a
        /// copy of the input whose steps do no analysis. The status is Failed when the solver reports an error, else OK.
        /// </summary>
        public JobStatus CheckModel(int timeoutMilliseconds = 0)
        {
            string argument;
            if (_femSolver == FEMSolverEnum.Abaqus) argument = "job=" + Name + " datacheck interactive";
            else
            {
                // For other solvers, Name.inp is copied to Name_DataCheck.inp with its analysis
                // steps replaced, and the argument names that copy; for example, job Beam runs on
                // Beam_DataCheck.inp. A missing input file throws here, before any process exists.
                argument = Name + "_DataCheck";
                string[] lines = File.ReadAllLines(Path.Combine(_workDirectory, Name + ".inp"));
                File.WriteAllLines(Path.Combine(_workDirectory, argument + ".inp"), GetDataCheckLines(lines));
            }
            //
            Submit(argument, true, timeoutMilliseconds);
            // Blocks until Finish sets the event, including when Submit refused the run and has
            // already finished it.
            WaitForExit();
            return _jobStatus;
        }

        /// <summary>
        /// The errors the solver reported, each with the lines that follow it up to an empty line.
        /// </summary>
        public string GetSolverErrors()
        {
            List<string> errors = new List<string>();
            // The full output, stdout and stderr together, is split on newlines and each line
            // trimmed, which also drops a trailing carriage return so that blank lines become
            // truly empty.
            string[] lines = GetAllOutputData().Split(new[] { '\n' }).Select(line => line.Trim()).ToArray();
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("*ERROR")) continue;
                List<string> error = new List<string>();
                // Gathers the *ERROR line and the lines after it up to an empty one, and the outer
                // i++ then steps past that empty line; for example, "*ERROR in x", "bad card", ""
                // joins to "*ERROR in x bad card".
                for (; i < lines.Length && lines[i].Length > 0; i++) error.Add(lines[i]);
                errors.Add(string.Join(" ", error));
            }
            return string.Join(Environment.NewLine, errors);
        }

        private void Submit(string argument, bool dataCheck, int timeoutMilliseconds)
        {
            // Only a running job is refused; a finished job can be submitted again, and every
            // buffer, flag and time is reset so nothing carries over from the last run.
            if (_jobStatus == JobStatus.Running) throw new CaeException("The job '" + Name + "' is already running.");
            //
            _outputData = new StringBuilder();
            _errorData = new StringBuilder();
            // A fresh, unset event for each run; WaitForExit blocks on it until Finish sets it.
            _finished = new ManualResetEvent(false);
            _killed = false;
            _timedOut = false;
            _dataCheck = dataCheck;
            _startTimeUtc = DateTime.UtcNow;
            _endTimeUtc = default(DateTime);
            //
            string refusal = null;
            // A refusal goes to both buffers and ends the run as Failed before any process exists,
            // so the status never passes through Running.
            if (_executable == null || !File.Exists(_executable))
                refusal = "The executable file '" + _executable + "' does not exist.";
            else if (_workDirectory == null || !Directory.Exists(_workDirectory))
                refusal = "The work directory '" + _workDirectory + "' does not exist.";
            if (refusal != null)
            {
                AppendLine(refusal, true);
                Finish(JobStatus.Failed);
                return;
            }
            //
            _process = new Process();
            _process.StartInfo = GetStartInfo(argument);
            // Null data marks the end of a stream and is skipped.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) AppendLine(e.Data, false); };
            _process.ErrorDataReceived += (sender, e) => { if (e.Data != null) AppendLine(e.Data, true); };
            try
            {
                _process.Start();
            }
            catch (Exception ex)
            {
                AppendLine("The solver could not be started: " + ex.Message, true);
                Finish(JobStatus.Failed);
                return;
            }
            // Reading begins only after a successful start; the handlers run on other threads,
            // which is why AppendLine and GetText lock the buffers.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            SetStatus(JobStatus.Running);
            //
            Process process = _process;
            // The wait thread gets the process through a local copy, so it keeps its own instance
            // even after the field is cleared; as a background thread it does not keep the
            // application alive.
            Thread thread = new Thread(() => WaitForProcess(process, timeoutMilliseconds));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Runs the solver and returns when it has finished.
        /// </summary>
        public JobStatus Run(int timeoutMilliseconds = 0)
        {
            Submit(timeoutMilliseconds);
            WaitForExit();
            return _jobStatus;
        }

        public void WaitForExit()
        {
            // Returns at once if nothing was ever submitted, because the event is then null.
            _finished?.WaitOne();
        }

        /// <summary>
        /// Kills the running solver; the message is added to the output and the status becomes Killed.
        /// </summary>
        public void Kill(string message)
        {
            Process process = _process;
            // Does nothing unless the job is running; the killed flag is set before the kill so
            // that WaitForProcess reports Killed rather than judging the exit code.
            if (_jobStatus != JobStatus.Running || process == null) return;
            //
            _killed = true;
            if (message != null) AppendLine(message, false);
            KillProcess(process);
        }

        public string GetAllOutputData()
        {
            return GetText(_outputData);
        }

        public CalculixStatusData GetStatusData()
        {
            // The status and convergence data are read from the .sta and .cvg files named after
            // the job in the work directory, and the energy data from the captured output.
            return CalculixStatusData.ReadFromFile(Path.Combine(_workDirectory, Name + ".sta"));
        }

        public CalculixConvergenceData GetConvergenceData()
        {
            return CalculixConvergenceData.ReadFromFile(Path.Combine(_workDirectory, Name + ".cvg"));
        }

        public CalculixEnergyData GetEnergyData()
        {
            return CalculixEnergyData.ReadFromOutput(GetAllOutputData());
        }

        // The steps of the input read by CalculiX's data check: each analysis procedure and its data lines become
        // *NO ANALYSIS
        private static IEnumerable<string> GetDataCheckLines(string[] lines)
        {
            string[] procedures = { "*STATIC", "*FREQUENCY", "*BUCKLE", "*DYNAMIC", "*MODAL DYNAMIC",
                                    "*STEADY STATE DYNAMICS", "*HEAT TRANSFER", "*COUPLED TEMPERATURE-DISPLACEMENT",
                                    "*UNCOUPLED TEMPERATURE-DISPLACEMENT", "*VISCO", "*COMPLEX FREQUENCY",
                                    "*ELECTROMAGNETICS", "*GREEN", "*SENSITIVITY", "*CFD" };
            bool procedureData = false;
            foreach (string line in lines)
            {
                // The keyword is the text before the first comma, trimmed and upper-cased, so
                // "*Static, solver=x" gives *STATIC; lines starting with ** are comments and never
                // change the mode.
                string keyword = line.Split(',')[0].Trim().ToUpperInvariant();
                if (keyword.StartsWith("*") && !keyword.StartsWith("**"))
                {
                    // A procedure keyword yields *NO ANALYSIS and skips the following lines until
                    // the next keyword. Any other keyword, such as *STEP, is kept and ends the
                    // skipping. Data and comment lines, blank ones included, pass through only
                    // outside a procedure.
                    procedureData = procedures.Contains(keyword);
                    if (procedureData) yield return "*NO ANALYSIS";
                    else yield return line;
                }
                else if (!procedureData) yield return line;
            }
        }

        private ProcessStartInfo GetStartInfo(string argument)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            if (_compatibilityMode)
            {
                // Compatibility mode wraps the call in the system shell: cmd.exe /c with the
                // executable quoted, or /bin/sh -c with exec so the solver replaces the shell. In
                // both cases the argument is appended as it is.
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                startInfo.FileName = windows ? "cmd.exe" : "/bin/sh";
                startInfo.Arguments = windows ? "/c \"\"" + _executable + "\" " + argument + "\"" :
                                                "-c \"exec '" + _executable + "' " + argument + "\"";
            }
            else
            {
                startInfo.FileName = _executable;
                startInfo.Arguments = argument;
            }
            startInfo.WorkingDirectory = _workDirectory;
            // Redirecting the streams and setting environment variables both require
            // UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // The environment of the job
            startInfo.EnvironmentVariables["OMP_NUM_THREADS"] = Math.Max(1, _numCPUs).ToString();
            // A NumCPUs of 0 or less still gives 1. Active job variables are written after
            // OMP_NUM_THREADS, so a variable with that name overrides the CPU count; inactive
            // variables are skipped.
            if (_environmentVariables != null)
            {
                foreach (EnvironmentVariable variable in _environmentVariables.Where(v => v.Active))
                    startInfo.EnvironmentVariables[variable.Name] = variable.Value;
            }
            return startInfo;
        }

        private void WaitForProcess(Process process, int timeoutMilliseconds)
        {
            // A timeout of 0 or less waits without limit; when a timed wait runs out, the flag is
            // set before the kill so the status becomes TimedOut.
            if (timeoutMilliseconds > 0 && !process.WaitForExit(timeoutMilliseconds))
            {
                _timedOut = true;
                AppendLine("The job '" + Name + "' timed out after " + timeoutMilliseconds + " ms.", false);
                KillProcess(process);
            }
            // Also waits for the end of the redirected output
            process.WaitForExit();
            //
            JobStatus status;
            // The order matters: a timeout beats a kill, and a data check is judged only by *ERROR
            // lines. After that, exit code 0 is OK. A nonzero exit is FailedWithResults when the
            // results file was written since the start, for example exit code 1 with a .frd newer
            // than the start time.
            if (_timedOut) status = JobStatus.TimedOut;
            else if (_killed) status = JobStatus.Killed;
            else if (_dataCheck) status = GetSolverErrors().Length > 0 ? JobStatus.Failed : JobStatus.OK;
            else if (process.ExitCode == 0) status = JobStatus.OK;
            else if (File.Exists(ResultsFileName) && File.GetLastWriteTimeUtc(ResultsFileName) >= _startTimeUtc)
                status = JobStatus.FailedWithResults;
            else status = JobStatus.Failed;
            //
            process.Dispose();
            // The field is cleared before Finish, so a Kill after the status is final finds no
            // process.
            _process = null;
            Finish(status);
        }

        private static void KillProcess(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (InvalidOperationException)
            {
                // The process has already exited
            }
        }

        private void Finish(JobStatus status)
        {
            // The end time is stamped before the status is set and the waiters are released, so
            // once released they see the finished run's time with IsUpToDate.
            _endTimeUtc = DateTime.UtcNow;
            _jobStatus = status;
            _finished.Set();
            JobStatusChangedEvent?.Invoke(this);
        }

        private void SetStatus(JobStatus status)
        {
            _jobStatus = status;
            JobStatusChangedEvent?.Invoke(this);
        }

        private void AppendLine(string line, bool error)
        {
            // The buffer is taken through a local so the lock and the append use the same
            // instance; the error buffer is locked inside it, always in this order, and the event
            // is raised outside both locks.
            StringBuilder outputData = _outputData;
            lock (outputData)
            {
                outputData.AppendLine(line);
                if (error) lock (_errorData) _errorData.AppendLine(line);
            }
            DataOutputEvent?.Invoke(line);
        }

        private static string GetText(StringBuilder data)
        {
            // Returns empty text before the first run; the lock keeps ToString from racing the
            // reader threads that append.
            if (data == null) return "";
            lock (data) return data.ToString();
        }

        #endregion
    }
}
