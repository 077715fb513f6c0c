/*
 * Runs an external CalculiX executable through AnalysisJob on small bar models and checks the job
 * status, the captured output and the status, convergence and energy data read from the solver's
 * files. A fourth test covers a missing executable, and a fifth kills and times out a plain sleep
 * process. FindOnPath locates each executable on PATH, so these tests need ccx and sleep installed
 * there. WriteBar writes each model into a fresh temporary directory, so no two runs share input
 * or result files.
 */
using CaeJob;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CaeJob.Tests
{
    public class AnalysisJobTests
    {
        [Fact]
        public void CalculixBarRunsWithStatusOkAndItsStatusFileIsRead()
        {
            // The third argument is the solver's command line and the fourth its working
            // directory, so ccx is started as "ccx Bar" next to the Bar.inp that WriteBar wrote.
            AnalysisJob job = new AnalysisJob("Bar", FindOnPath("ccx"), "Bar", WriteBar("Bar", false));
            job.NumCPUs = 2;
            //
            Assert.Equal(JobStatus.OK, job.Run());
            // The output echoing 2 cpus shows that NumCPUs reaches the solver process.
            Assert.Contains("Using up to 2 cpu(s)", job.GetAllOutputData());
            Assert.Contains("Job finished", job.GetAllOutputData());
            Assert.True(job.IsUpToDate);
            //
            CalculixStatusData status = job.GetStatusData();
            // The static step starts with an increment of 0.25 in a period of 1, so there are at
            // least two increments, all of them in step 1.
            Assert.True(status.Count > 1);
            Assert.All(status.Steps, step => Assert.Equal(1, step));
            Assert.Equal(1.0, status.TotalTimes.Last(), 6);
            // The increment times add up to the step period of 1, and the last total time reaches
            // it.
            Assert.Equal(1.0, status.IncrementTimes.Sum(), 6);
            // The convergence data holds one record per iteration over all increments.
            Assert.Equal(status.IterationCounts.Sum(), job.GetConvergenceData().Count);
        }

        [Fact]
        public void CalculixEnergyBalanceIsReadFromTheOutputOfADynamicStep()
        {
            // Passing true writes a *DYNAMIC step in place of *STATIC, with the same load and the
            // energy output.
            AnalysisJob job = new AnalysisJob("Dynamic", FindOnPath("ccx"), "Dynamic", WriteBar("Dynamic", true));
            //
            Assert.Equal(JobStatus.OK, job.Run());
            CalculixEnergyData energy = job.GetEnergyData();
            Assert.Equal(job.GetStatusData().Count, energy.Count);
            // Energy records line up one to one with the increments of the status data.
            Assert.Equal(job.GetStatusData().TotalTimes, energy.TotalTimes);
            for (int i = 0; i < energy.Count; i++)
                Assert.Equal(energy.InternalEnergies[i] + energy.KineticEnergies[i], energy.TotalEnergies[i], 3);
        }

        [Fact]
        public void DataCheckIsOkForTheBarAndFailsWithTheSolverErrorForAMaterialWithADensityOnly()
        {
            string directory = WriteBar("Check", false);
            AnalysisJob job = new AnalysisJob("Check", FindOnPath("ccx"), "Check", directory);
            Assert.Equal(JobStatus.OK, job.CheckModel());
            //
            string inputFileName = Path.Combine(directory, "Check.inp");
            // The *ELASTIC keyword and its constants line become "**" comment lines, which leaves
            // the material with a density only.
            File.WriteAllText(inputFileName, File.ReadAllText(inputFileName).Replace("*ELASTIC", "**").Replace("210000, 0.3", "**"));
            Assert.Equal(JobStatus.Failed, job.CheckModel());
            Assert.Contains("*ERROR in calinput: no elastic constants", job.GetSolverErrors());
            // The failed data check leaves no .frd results file in the directory.
            Assert.False(File.Exists(Path.Combine(directory, "Check.frd")));
        }

        [Fact]
        public void JobWithAMissingExecutableIsRefused()
        {
            // The GUID directory is never created, so the executable cannot exist.
            string executable = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ccx");
            AnalysisJob job = new AnalysisJob("Missing", executable, "Missing", Path.GetTempPath());
            //
            Assert.Equal(JobStatus.Failed, job.Run());
            Assert.Contains("does not exist", job.GetAllOutputData());
        }

        [Fact]
        public void RunningJobIsKilledAndTimedOut()
        {
            // "30" is the argument to sleep, which keeps the process alive long enough to be
            // killed.
            AnalysisJob job = new AnalysisJob("Sleep", FindOnPath("sleep"), "30", Path.GetTempPath());
            job.Submit();
            // Submit returns while the process is still running, unlike Run.
            Assert.Equal(JobStatus.Running, job.JobStatus);
            job.Kill("Killed by the test.");
            // Waiting for the exit lets the status settle to Killed before it is checked.
            job.WaitForExit();
            //
            Assert.Equal(JobStatus.Killed, job.JobStatus);
            Assert.Contains("Killed by the test.", job.GetAllOutputData());
            // Run(200) starts the same 30 second sleep again under a limit that the sleep
            // outlasts.
            Assert.Equal(JobStatus.TimedOut, job.Run(200));
        }

        private static string FindOnPath(string name)
        {
            // First throws when no PATH directory holds the file, so a missing tool fails the test
            // at this point.
            return Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                              .Select(directory => Path.Combine(directory, name)).First(File.Exists);
        }

        /// <summary>
        /// A bar of four C3D8 hexahedra 4 x 1 x 1, fixed at x = 0 and pulled at x = 4.
        /// </summary>
        private static string WriteBar(string name, bool dynamic)
        {
            // A new GUID directory per call keeps the files of each test apart.
            string directory = Path.Combine(Path.GetTempPath(), "CaeJob.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            //
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("*NODE");
            // Five cross sections at x = 0..4 hold four nodes each; j maps to y = j / 2 and z = j
            // % 2, so, for example, i = 1 and j = 3 give node 8 at (1, 1, 1).
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j < 4; j++)
                    sb.AppendLine((4 * i + j + 1) + ", " + i + ", " + (j / 2) + ", " + (j % 2));
            sb.AppendLine("*ELEMENT, TYPE=C3D8, ELSET=EALL");
            for (int i = 0; i < 4; i++)
            {
                int n = 4 * i;
                // Element i takes the four nodes at x = i and the four at x = i + 1, listing the z
                // = 0 face (n+1, n+5, n+7, n+3) before the z = 1 face.
                sb.AppendLine((i + 1) + ", " + string.Join(", ", new int[] { n + 1, n + 5, n + 7, n + 3,
                                                                             n + 2, n + 6, n + 8, n + 4 }));
            }
            sb.AppendLine("*NSET, NSET=FIXED");
            // Nodes 1 to 4 form the section at x = 0; nodes 17 to 20 form the section at x = 4.
            sb.AppendLine("1, 2, 3, 4");
            sb.AppendLine("*NSET, NSET=LOADED");
            sb.AppendLine("17, 18, 19, 20");
            sb.AppendLine("*MATERIAL, NAME=STEEL");
            sb.AppendLine("*ELASTIC");
            sb.AppendLine("210000, 0.3");
            sb.AppendLine("*DENSITY");
            sb.AppendLine("7.85E-9");
            sb.AppendLine("*SOLID SECTION, ELSET=EALL, MATERIAL=STEEL");
            sb.AppendLine("*BOUNDARY");
            sb.AppendLine("FIXED, 1, 3");
            sb.AppendLine("*STEP, NLGEOM");
            sb.AppendLine(dynamic ? "*DYNAMIC" : "*STATIC");
            // These lines give the initial increment and the time period, which is why the static
            // status data ends at a total time of 1.
            sb.AppendLine(dynamic ? "1E-5, 1E-4" : "0.25, 1");
            sb.AppendLine("*CLOAD");
            sb.AppendLine("LOADED, 1, 250");
            sb.AppendLine("*NODE PRINT, NSET=LOADED");
            sb.AppendLine("U");
            // Element energy totals give the internal and kinetic energies that GetEnergyData
            // reads in the dynamic test.
            sb.AppendLine("*EL PRINT, ELSET=EALL, TOTALS=ONLY");
            sb.AppendLine("ELSE, ELKE");
            sb.AppendLine("*END STEP");
            // The file name matches the name that each test passes to the job as the solver
            // argument.
            File.WriteAllText(Path.Combine(directory, name + ".inp"), sb.ToString());
            return directory;
        }
    }
}
