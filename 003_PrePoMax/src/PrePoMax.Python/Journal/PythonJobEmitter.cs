/*
 * Turns analysis jobs into journal calls on pmx.jobs: adding a job, replacing one by its old name,
 * and running or checking a job by name. Add writes only the settings that differ from their
 * defaults. Replace always writes the solver, the argument and the compatibility mode. For each
 * setting that is not overridden, Replace also adds an inherit_* flag. Run converts the
 * millisecond timeout to seconds with ToTimeoutSeconds. Every public method finishes by advancing
 * the writer's command count.
 */
using System;
using System.Collections.Generic;
using CaeJob;

namespace PrePoMax.Python.Journal
{
    public static class PythonJobEmitter
    {
        public static void Add(PythonJournalWriter writer, AnalysisJob job)
        {
            List<string> arguments = new List<string>();
            arguments.Add(PythonValueFormatter.Text(job.Name));

            // CalculiX is the solver assumed when fem_solver is absent, so it is written only for
            // other solvers.
            if (job.FEMSolver != FEMSolverEnum.Calculix)
            {
                arguments.Add("fem_solver=" + PythonValueFormatter.Text(job.FEMSolver.ToString()));
            }

            if (job.ExecutableOverridden)
            {
                arguments.Add("executable=" + PythonValueFormatter.Path(job.Executable));
            }
            // The argument is compared with the default for this solver and job name, so a job
            // renamed later can differ from its default even if its argument was never edited.
            if (job.Argument != AnalysisJob.GetDefaultArgument(job.FEMSolver, job.Name))
            {
                arguments.Add("argument=" + PythonValueFormatter.Text(job.Argument));
            }
            if (job.WorkDirectoryOverridden)
            {
                arguments.Add("work_directory=" + PythonValueFormatter.Path(job.WorkDirectory));
            }
            if (job.CompatibilityMode)
            {
                arguments.Add("compatibility_mode=True");
            }
            if (job.NumCPUsOverridden)
            {
                // NumCPUs is joined as a plain integer, without the formatter.
                arguments.Add("number_of_cpus=" + job.NumCPUs);
            }
            if (job.EnvironmentVariablesOverridden)
            {
                // Environment variables are written as a whole list, and only when the job
                // overrides them.
                arguments.Add(GetEnvironmentVariables(job));
            }

            writer.Statement(writer.Call("pmx.jobs", "add", arguments.ToArray()));
            writer.CountEmittedCommand();
        }

        public static void Replace(PythonJournalWriter writer, string oldName, AnalysisJob job)
        {
            List<string> arguments = new List<string>();
            arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(job.Name));

            // On replace, the solver and argument are written even when they are the defaults, so
            // the replaced job does not keep values from the old job.
            arguments.Add("fem_solver=" + PythonValueFormatter.Text(job.FEMSolver.ToString()));
            if (job.ExecutableOverridden)
            {
                arguments.Add("executable=" + PythonValueFormatter.Path(job.Executable));
            }
            arguments.Add("argument=" + PythonValueFormatter.Text(job.Argument));
            if (job.WorkDirectoryOverridden)
            {
                arguments.Add("work_directory=" + PythonValueFormatter.Path(job.WorkDirectory));
            }
            arguments.Add("compatibility_mode=" + PythonValueFormatter.Format(job.CompatibilityMode));
            if (job.NumCPUsOverridden)
            {
                arguments.Add("number_of_cpus=" + job.NumCPUs);
            }
            if (job.EnvironmentVariablesOverridden)
            {
                arguments.Add(GetEnvironmentVariables(job));
            }

            // Each non-overridden setting is marked for inheritance instead. Any setting therefore
            // appears either as a value or as an inherit flag, never as both.
            if (!job.ExecutableOverridden)
            {
                arguments.Add("inherit_executable=True");
            }
            if (!job.WorkDirectoryOverridden)
            {
                arguments.Add("inherit_work_directory=True");
            }
            if (!job.NumCPUsOverridden)
            {
                arguments.Add("inherit_number_of_cpus=True");
            }
            if (!job.EnvironmentVariablesOverridden)
            {
                arguments.Add("inherit_environment_variables=True");
            }

            writer.Statement(writer.Call("pmx.jobs", "replace", arguments.ToArray()));
            writer.CountEmittedCommand();
        }

        public static void Run(PythonJournalWriter writer, string jobName, bool onlyCheckModel,
                               int timeoutMilliseconds)
        {
            // The job is addressed by indexing the collection with its name, for example
            // pmx.jobs["Analysis-1"].
            string job = "pmx.jobs[" + PythonValueFormatter.Text(jobName) + "]";
            // A timeout of zero or less leaves the timeout entry null.
            string timeout = timeoutMilliseconds > 0
                           ? "timeout=" + PythonValueFormatter.Number(ToTimeoutSeconds(timeoutMilliseconds))
                           : null;

            // wait=True is always passed. onlyCheckModel only switches the method between
            // check_model and run.
            writer.Statement(writer.Call(job, onlyCheckModel ? "check_model" : "run",
                                         new string[] { "wait=True", timeout }));
            writer.CountEmittedCommand();
        }

        // The timeout is in milliseconds and the API takes seconds, so convert back.
        // The seconds are nudged until multiplying them by a thousand gives the milliseconds again.
        private static double ToTimeoutSeconds(int timeoutMilliseconds)
        {
            // For 1500 ms, seconds is 1.5 and 1.5 × 1000 is exactly 1500, so neither loop runs.
            double seconds = timeoutMilliseconds / 1000.0;
            while (Math.Ceiling(seconds * 1000) > timeoutMilliseconds)
            {
                // The timeout is positive here, so subtracting one from the raw bits of the double
                // gives the next smaller representable value. Adding one in the second loop gives
                // the next larger.
                seconds = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(seconds) - 1);
            }
            // The second loop corrects any undershoot left by the first, so the product ends no
            // lower than the milliseconds.
            while (Math.Ceiling(seconds * 1000) < timeoutMilliseconds)
            {
                seconds = BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(seconds) + 1);
            }
            return seconds;
        }

        // ------------------------------------------------------------------

        private static string GetEnvironmentVariables(AnalysisJob job)
        {
            List<string> entries = new List<string>();
            // A job with a null list still gets environment_variables=[] and never an omitted
            // argument.
            if (job.EnvironmentVariables != null)
            {
                foreach (EnvironmentVariable variable in job.EnvironmentVariables)
                {
                    // Each variable becomes a pmx.create.environment_variable call with its name
                    // and value. active=False is added only for inactive variables; active ones
                    // leave that entry null.
                    entries.Add(PythonJournalWriter.Join("pmx.create.environment_variable", new string[]
                    {
                        PythonValueFormatter.Text(variable.Name), PythonValueFormatter.Text(variable.Value),
                        variable.Active ? null : "active=False"
                    }));
                }
            }

            return "environment_variables=[" + string.Join(", ", entries) + "]";
        }
    }
}
