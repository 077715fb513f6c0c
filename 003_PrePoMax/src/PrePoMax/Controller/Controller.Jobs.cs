/*
 * Keeps the analysis jobs by name in _jobs, and runs and opens them. Each *Command method records
 * its edit through _commands, and the plain methods change _jobs and regenerate the tree when a
 * form is present. PrepareAndRunJob writes the model's solver input into the job's work directory
 * before it checks, runs or submits the job. OpenResults reads the job's results and its .dat
 * history, selects a default field to plot and, unless command recording is suppressed, executes
 * the recorded result commands again on the new results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeJob;
using CaeResults;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Jobs commands  #####################################################################################################

        public void AddJobCommand(AnalysisJob job)
        {
            _commands.AddAndExecute(new CAddJob(job));
        }
        public void ReplaceJobCommand(string oldJobName, AnalysisJob job)
        {
            _commands.AddAndExecute(new CReplaceJob(oldJobName, job));
        }
        public void DuplicateJobsCommand(string[] jobNames)
        {
            _commands.AddAndExecute(new CDuplicateJobs(jobNames));
        }
        public void RemoveJobsCommand(string[] jobNames)
        {
            _commands.AddAndExecute(new CRemoveJobs(jobNames));
        }
        public void RenameJobCommand(NamedClass job, string newName)
        {
            _commands.AddAndExecute(new CRenameJob(job.Name, newName));
        }

        #endregion  ################################################################################################################

        #region Jobs  ##############################################################################################################

        public AnalysisJob GetJob(string jobName)
        {
            AnalysisJob job;
            // A null name returns null instead of reaching the dictionary lookup.
            if (jobName != null && _jobs.TryGetValue(jobName, out job)) return job;
            return null;
        }
        public string GetSolverExecutable(FEMSolverEnum femSolver)
        {
            // Abaqus jobs use the Abaqus executable, and every other solver uses the CalculiX one.
            if (femSolver == FEMSolverEnum.Abaqus) return _settings.Calculix.AbaqusExe;
            return _settings.Calculix.CalculixExe;
        }
        public void AddJob(AnalysisJob job)
        {
            _jobs.Add(job.Name, job);
            // _form is null when no user interface is attached, and then the tree refresh is
            // skipped.
            _form?.RegenerateTree();
        }
        public void ReplaceJob(string oldJobName, AnalysisJob job)
        {
            _jobs.Replace(oldJobName, job.Name, job);
            _form?.RegenerateTree();
        }
        public void DuplicateJobs(string[] jobNames)
        {
            foreach (string jobName in jobNames)
            {
                // The deep clone keeps the copy from sharing settings with the original. Keys
                // already holds the copies added earlier in this loop, so each new name is checked
                // against them too.
                AnalysisJob copy = _jobs[jobName].DeepClone();
                copy.Name = GetCopyName(jobName, _jobs.Keys);
                _jobs.Add(copy.Name, copy);
            }
            _form?.RegenerateTree();
        }
        public void RemoveJobs(string[] jobNames)
        {
            foreach (string jobName in jobNames) _jobs.Remove(jobName);
            _form?.RegenerateTree();
        }
        public void RenameJob(string oldJobName, string newName)
        {
            AnalysisJob job = _jobs[oldJobName];
            // The job's name and its key are changed together so that they stay the same.
            job.Name = newName;
            _jobs.Replace(oldJobName, newName, job);
            _form?.RegenerateTree();
        }
        // Writes the input file of the model to the work directory of the job and runs the solver on it, or only the
        // solver's data check to check the model, which is waited for. False when the model cannot be written
        public bool PrepareAndRunJob(string jobName, bool onlyCheckModel, bool runSynchronous, int timeoutMilliseconds)
        {
            AnalysisJob job = _jobs[jobName];
            // An empty work directory falls back to the one in the settings, and that directory is
            // stored on the job.
            if (string.IsNullOrWhiteSpace(job.WorkDirectory)) job.WorkDirectory = _settings.GetWorkDirectory();
            // Without elements there is nothing to analyse, so nothing is written and false is
            // returned.
            if (_model.Mesh == null || _model.Mesh.Elements.Count == 0)
            {
                MessageBoxes.ShowError("The model has no mesh to analyse.");
                return false;
            }
            //
            string inputFileName = Path.Combine(job.WorkDirectory, job.Name + ".inp");
            try
            {
                // Abaqus jobs are written in Abaqus format, and all other solvers in CalculiX
                // format.
                FileInOut.Output.Calculix.CalculixFileWriter.Write(inputFileName, _model,
                    job.FEMSolver == FEMSolverEnum.Abaqus ? FileInOut.Output.ModelExportFormatEnum.Abaqus
                                                          : FileInOut.Output.ModelExportFormatEnum.Calculix);
            }
            catch (Exception ex)
            {
                // When writing fails for any reason, the user is shown the message and the job is
                // not started.
                MessageBoxes.ShowError("The input file of the model could not be written: " + ex.Message);
                return false;
            }
            WriteDataToOutput("The input file " + inputFileName + " was written.");
            //
            if (!job.NumCPUsOverridden) job.NumCPUs = _settings.Calculix.NumCPUs;
            // Removing the handler before adding it keeps repeated runs of the same job from
            // printing each line twice.
            job.DataOutputEvent -= WriteDataToOutput;
            job.DataOutputEvent += WriteDataToOutput;
            if (!onlyCheckModel) _form?.ShowAnalysisMonitor(job);
            // A model check takes priority over runSynchronous and opens no monitor.
            if (onlyCheckModel) job.CheckModel(timeoutMilliseconds);
            else if (runSynchronous)
            {
                // When a form shows the job and runs it, that is the run. Otherwise Run is called
                // directly, and a job that is not synchronous is submitted instead.
                if (_form == null || !_form.RunJobWhileShown(job, timeoutMilliseconds)) job.Run(timeoutMilliseconds);
            }
            else job.Submit(timeoutMilliseconds);
            // True only means the job was started, not that the solver succeeded.
            return true;
        }
        public void KillJob(string jobName, string message)
        {
            _jobs[jobName].Kill(message);
        }
        // Opens the results file of the job with the history outputs of its .dat file and the shell data of the model as
        // the current results and shows them; the result items of the history are made again on them, but not inside a recorded script, which makes
        // them itself
        public void OpenResults(string jobName)
        {
            AnalysisJob job = _jobs[jobName];
            FeResults results = FrdFileReader.Read(job.ResultsFileName);
            // The history is read from the .dat file with the same base name as the results file,
            // and it is skipped when that file is missing.
            string datFileName = Path.ChangeExtension(job.ResultsFileName, ".dat");
            if (File.Exists(datFileName)) results.SetHistory(DatFileReader.Read(datFileName));
            results.ShellElementData = GetShellElementData();
            // The results are stored under the job's name, which RunHistoryPostprocessing matches
            // against.
            _results.Add(job.Name, results);
            //
            SetDefaultFieldData(results);
            if (!_commands.IsRecordingSuppressed) RunHistoryPostprocessing(job.Name);
            CurrentView = ViewGeometryModelResults.Results;
            _form?.SetZoomToFit(false);
            WriteDataToOutput("The results " + job.ResultsFileName + " were opened.");
        }
        // The first component of the first field at the last increment is plotted
        private void SetDefaultFieldData(FeResults results)
        {
            // Clearing first means that results with no fields or increments leave nothing
            // plotted.
            _currentFieldData = null;
            string[] fieldNames = results.GetAllFieldNames();
            Dictionary<int, int[]> increments = results.GetAllExistingIncrementIds();
            if (fieldNames.Length > 0 && increments.Count > 0)
            {
                // The last step and its last increment are used: increments {1: [0, 1, 2], 2: [1,
                // 3]} give step 2, increment 3.
                int stepId = increments.Keys.Max();
                int incrementId = increments[stepId].Max();
                // The first field of that increment is used, or the first field of the whole file
                // when that increment has none.
                string fieldName = results.GetFieldNames(stepId, incrementId).FirstOrDefault() ?? fieldNames[0];
                string componentName = results.GetFieldComponentNames(fieldName).FirstOrDefault();
                if (componentName != null)
                    _currentFieldData = results.GetFieldData(fieldName, componentName, stepId, incrementId, true);
            }
        }
        // Executes again the commands of the result items, parts and their properties recorded while these results, or
        // results opened without a command, were current; exports are not repeated
        private void RunHistoryPostprocessing(string resultName)
        {
            // A null name means no results command has been met yet, so the commands that follow
            // apply to any results.
            string currentResultName = null;
            foreach (Command command in _commands.GetCommands())
            {
                // The type name is used to select result commands by name.
                string typeName = command.GetType().Name;
                // Commands that set or open results only track which results are current and are
                // not executed. An opened file "beam.frd" counts as results "beam".
                if (command is CSetCurrentResults setCurrentResults) currentResultName = setCurrentResults.ResultName;
                else if (command is COpenResultFile openResultFile)
                    currentResultName = Path.GetFileNameWithoutExtension(openResultFile.FileName);
                else if (command is CRemoveCurrentResults || command is CClearResults || command is CExportResults ||
                         !typeName.Contains("Result") || typeName.Contains("Export")) continue;
                else if (currentResultName == null ||
                         string.Equals(currentResultName, resultName, StringComparison.OrdinalIgnoreCase))
                {
                    // A command that fails gives a warning, and the remaining commands still run.
                    try
                    {
                        command.Execute(this);
                    }
                    catch (Exception ex)
                    {
                        WriteDataToOutput("Warning: " + command.Name + " was not made again on the results: " + ex.Message);
                    }
                }
            }
        }

        #endregion  ################################################################################################################
    }
}
