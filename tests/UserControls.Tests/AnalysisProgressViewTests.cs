/*
 * Runs a small static solver job on a generated bar model and checks that AnalysisProgressView
 * turns its status, convergence and energy data into graphs and tabs. WriteBar writes the input
 * deck into a fresh temporary directory, the job runs there, and its data objects go to the view's
 * setters. FindAll then collects the view's nested ZedGraphControl and TabControl children in
 * traversal order, so the test picks graphs and tabs by index. ClearData is checked last, against
 * the same panes that were read before it.
 */
using CaeJob;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using UserControls;
using Xunit;
using ZedGraph;

namespace UserControls.Tests
{
    public class AnalysisProgressViewTests
    {
        [Fact]
        public void ViewShowsTheStatusAndConvergenceOfACalculixRun()
        {
            string directory = WriteBar("Bar");
            AnalysisJob job = new AnalysisJob("Bar", "/usr/bin/ccx", "Bar", directory);
            // Run must report OK, which needs the solver executable at the path given above; the
            // data getters below read the results of this run.
            Assert.Equal(JobStatus.OK, job.Run());
            CalculixStatusData status = job.GetStatusData();
            CalculixConvergenceData convergence = job.GetConvergenceData();
            // More than one status row is needed for the curve checks; the step starts with
            // increments of 0.25 in a step time of 1.
            Assert.True(status.Count > 1);
            //
            using (AnalysisProgressView view = new AnalysisProgressView())
            {
                view.SetTimeUnit("s");
                view.SetStatusData(status);
                view.SetConvergenceData(convergence);
                view.SetEnergyData(job.GetEnergyData());
                //
                List<ZedGraphControl> graphs = FindAll<ZedGraphControl>(view);
                GraphPane statusPane = graphs[0].GraphPane;
                Assert.Equal(new[] { "Increment size", "Iteration count" }, statusPane.CurveList.Select(c => c.Label.Text));
                // The iteration count curve has one point per status row and is drawn against the
                // second y axis.
                Assert.Equal(status.Count, statusPane.CurveList[1].Points.Count);
                Assert.True(statusPane.CurveList[1].IsY2Axis);
                Assert.Equal("Total analysis time [s]", statusPane.XAxis.Title.Text);
                // The y axis leaves 10 % headroom above the largest increment time; the values are
                // compared to 9 decimal places.
                Assert.Equal(1.1 * status.IncrementTimes.Max(), statusPane.YAxis.Scale.Max, 9);
                // A static run has no energies: only the convergence tab is left
                TabControl detailTabs = FindAll<TabControl>(view)[1];
                Assert.Equal(new[] { "Convergence" }, detailTabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                GraphPane convergencePane = graphs[1].GraphPane;
                Assert.Equal(AxisType.Log, convergencePane.YAxis.Type);
                Assert.Contains("Residual force", convergencePane.CurveList.Select(c => c.Label.Text));
                Assert.Equal(convergence.Count, convergencePane.CurveList[0].Points.Count);
                //
                view.ClearData();
                Assert.Empty(statusPane.CurveList);
                Assert.Empty(convergencePane.CurveList);
            }
        }

        /// <summary>
        /// Collects every descendant of type T depth-first, each control before its own children
        /// and siblings in Controls order. The parent itself is not included, and matches nested
        /// inside a match are still collected.
        /// </summary>
        private static List<T> FindAll<T>(Control parent) where T : Control
        {
            List<T> controls = new List<T>();
            foreach (Control control in parent.Controls)
            {
                if (control is T found) controls.Add(found);
                controls.AddRange(FindAll<T>(control));
            }
            return controls;
        }

        // A bar of four C3D8 hexahedra 4 x 1 x 1, fixed at x = 0 and pulled at x = 4 in a static NLGEOM step
        private static string WriteBar(string name)
        {
            // A new GUID in N format (32 hex digits) gives each run its own directory, so input
            // and result files of different runs do not mix.
            string directory = Path.Combine(Path.GetTempPath(), "UserControls.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            //
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("*NODE");
            // Node 4i+j+1 sits at x = i with (y, z) = (j / 2, j % 2). As j runs from 0 to 3 this
            // gives (0,0), (0,1), (1,0), (1,1), so nodes 1 to 4 lie at x = 0 and nodes 17 to 20 at
            // x = 4.
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j < 4; j++)
                    sb.AppendLine((4 * i + j + 1) + ", " + i + ", " + (j / 2) + ", " + (j % 2));
            sb.AppendLine("*ELEMENT, TYPE=C3D8, ELSET=EALL");
            for (int i = 0; i < 4; i++)
            {
                int n = 4 * i;
                // For i = 0 the element is 1, 5, 7, 3 on z = 0, then 2, 6, 8, 4 on z = 1. The
                // bottom face goes round counter-clockwise seen from +z, and the top face repeats
                // it one layer up.
                sb.AppendLine((i + 1) + ", " + string.Join(", ", new int[] { n + 1, n + 5, n + 7, n + 3, n + 2, n + 6, n + 8, n + 4 }));
            }
            sb.AppendLine("*NSET, NSET=FIXED");
            sb.AppendLine("1, 2, 3, 4");
            sb.AppendLine("*NSET, NSET=LOADED");
            sb.AppendLine("17, 18, 19, 20");
            sb.AppendLine("*MATERIAL, NAME=STEEL");
            sb.AppendLine("*ELASTIC");
            sb.AppendLine("210000, 0.3");
            sb.AppendLine("*SOLID SECTION, ELSET=EALL, MATERIAL=STEEL");
            sb.AppendLine("*BOUNDARY");
            // Degrees of freedom 1 to 3 of nodes 1 to 4 are held.
            sb.AppendLine("FIXED, 1, 3");
            sb.AppendLine("*STEP, NLGEOM");
            sb.AppendLine("*STATIC");
            // Initial increment 0.25 in a step time of 1.
            sb.AppendLine("0.25, 1");
            sb.AppendLine("*CLOAD");
            // Each of the four end nodes gets 250 in direction 1, along the bar.
            sb.AppendLine("LOADED, 1, 250");
            sb.AppendLine("*NODE PRINT, NSET=LOADED");
            sb.AppendLine("U");
            sb.AppendLine("*END STEP");
            File.WriteAllText(Path.Combine(directory, name + ".inp"), sb.ToString());
            return directory;
        }
    }
}
