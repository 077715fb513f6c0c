/*
 * A shared fixture writes a four-element bar mesh as a CalculiX input and imports it into one
 * long-lived session. It sets up a two-step static pull, runs the job and opens the results,
 * leaving the Python names job and r defined in that session. The tests then send more Python
 * through the fixture's Exec, so they share state: a field output added, a rerun, or a change of
 * view or current result stays visible to the tests that follow. Expected displacements are
 * checked as ratios to U, the Step-1 tip displacement. The killed-job test starts its own second
 * session in the fixture's folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace PrePoMax.Tests
{
    // A bar of 4 C3D8 (L 4, A 1, E 210000, nu 0) built through pmx in a session of the program and pulled at its tip
    // by F = 4 x 250 N in Step-1 and 2F in Step-2; solved by ccx, its results opened.
    public sealed class BarSessionFixture : IDisposable
    {
        // The tip displacement of Step-1, F L / (E A)
        public const double U = 1000.0 * 4 / 210000;
        private readonly Session _session;
        /// <summary>
        /// Request counter; it is pre-incremented, so the first Exec sends id 1 and every later
        /// request gets a new id.
        /// </summary>
        private int _id;
        public string Folder { get; }

        public BarSessionFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "pmx-bar-results-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            StringBuilder sb = new StringBuilder("*NODE\n");
            // The four corners of a unit square in y and z, listed around the square so the C3D8
            // node order below follows.
            double[][] corners = { new[] { 0.0, 0 }, new[] { 1.0, 0 }, new[] { 1.0, 1 }, new[] { 0.0, 1 } };
            for (int i = 0; i <= 4; i++)
                for (int j = 0; j < 4; j++) sb.AppendLine((4 * i + j + 1) + ", " + i + ", " + corners[j][0] + ", " + corners[j][1]);
            sb.AppendLine("*ELEMENT, TYPE=C3D8, ELSET=Bar");
            // Element i + 1 joins the four nodes at x = i to the four at x = i + 1; element 1 uses
            // nodes 1 to 8 and element 4 uses nodes 13 to 20.
            for (int i = 0; i < 4; i++) sb.AppendLine(string.Join(", ", i + 1, 4 * i + 1, 4 * i + 2, 4 * i + 3, 4 * i + 4,
                                                                  4 * i + 5, 4 * i + 6, 4 * i + 7, 4 * i + 8));
            sb.AppendLine("*NSET, NSET=Fixed\n1, 2, 3, 4\n*NSET, NSET=Tip\n17, 18, 19, 20");
            File.WriteAllText(Path.Combine(Folder, "bar.inp"), sb.ToString());
            _session = new Session(Folder);
            // "OK\\n" matches print(job.run()) as it appears escaped inside the JSON reply. Step i
            // loads each tip node with 250 i, so Step-1 pulls with 1000 in total and Step-2 with
            // 2000. The script must leave job and r defined, because later Exec calls use both
            // names.
            Assert.Contains("OK\\n", Exec(
                "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                "pmx.import_file(r'" + Path.Combine(Folder, "bar.inp") + "')",
                "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0)])",
                "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                "tip = pmx.create.region('NodeSetName', 'Tip')",
                "for i in [1, 2]:",
                "    pmx.model.steps.add_static('Step-%d' % i)",
                "    step = pmx.model.steps['Step-%d' % i]",
                "    step.bcs.add_fixed('Fix-%d' % i, pmx.create.region('NodeSetName', 'Fixed'))",
                "    step.loads.add_concentrated_force('F-%d' % i, tip, f1=250 * i)",
                "    step.field_outputs.add_nodal('NF-%d' % i, ['U'])",
                "    step.history_outputs.add_nodal('TIP-%d' % i, tip, ['U'])",
                "job = pmx.jobs.add('Bar')",
                "print(job.run())",
                "pmx.jobs.open_results('Bar')",
                "r = pmx.results.current"));
        }
        public string Exec(params string[] lines)
        {
            // The lines are joined into one multi-line script and sent as a single exec request.
            return _session.Send(Session.Exec(++_id, string.Join("\n", lines)));
        }
        public void Dispose()
        {
            // The session is disposed first; then the folder, holding the mesh, the job files and
            // any saved images, is deleted.
            _session.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// As an IClassFixture, one BarSessionFixture is built for all tests of this class and disposed
    /// after the last of them.
    /// </summary>
    public class BarResultsSessionTests : IClassFixture<BarSessionFixture>
    {
        private readonly BarSessionFixture _bar;

        public BarResultsSessionTests(BarSessionFixture bar)
        {
            _bar = bar;
        }

        [Fact]
        public void TheModelIsCheckedAndAFinishedJobIsNotKilled()
        {
            Assert.Contains("\"output\":\"OK\\n\"", _bar.Exec("print(job.check_model())"));
            // The fixture's job has already finished, so kill answers with a message rather than
            // stopping anything.
            Assert.Contains("The analysis 'Bar' is not running.", _bar.Exec("job.kill()"));
        }

        [Fact]
        public void OpenedResultsHoldTheTipHistoryAndTheSecondStep()
        {
            // Step-2 pulls with 2F, so U1 at tip node 17 is 2U and the ratio prints 2.0; the
            // results list a single history output name, TIP.
            Assert.Contains("['TIP'] 2.0", _bar.Exec(
                "u1 = r.steps[2].increments[1].fields['DISP'].components['U1'].get_value(17)",
                "print(list(r.history_outputs.get_names()), round(u1 / " + BarSessionFixture.U + ", 3))"));
        }

        [Fact]
        public void StepsAndIncrementsTakeLenAndFor()
        {
            // Each of the two steps holds exactly one increment, numbered 1.
            Assert.Contains("\"output\":\"2 [1, 2] 1 [1]\\n\"", _bar.Exec(
                "print(len(r.steps), [step.id for step in r.steps], len(r.steps[2].increments), " +
                "[increment.id for increment in r.steps[2].increments])"));
        }

        [Fact]
        public void EnvelopeAverageOfFAnd2FIsOneAndAHalfTimesTheDisplacementOfF()
        {
            // The AVERAGE of U1 over both steps at tip node 19 is (U + 2U) / 2 = 1.5U. It is read
            // from step 1, which shows that the envelope holds the same value in every step.
            Assert.Contains("\"output\":\"1.5\\n\"", _bar.Exec(
                "r.field_outputs.add_envelope('ENV', 'DISP', 'U1')",
                "average = r.steps[1].increments[1].fields['ENV'].components['AVERAGE'].get_value(19)",
                "print(round(average / " + BarSessionFixture.U + ", 3))"));
        }

        [Fact]
        public void EquationOutputIsMadeAgainOnTheResultsOfARerun()
        {
            // EQ is defined on the old results, yet after the rerun and reopening it exists on the
            // new ones: at Step-2, 2 × U1 = 2 × 2U = 4U. r is rebound because open_results
            // replaces the current results.
            Assert.Contains("['EQ'] 4.0", _bar.Exec(
                "pmx.results.current.field_outputs.add_equation('EQ', 'DISP.U1 * 2')",
                "job.run()",
                "pmx.jobs.open_results('Bar')",
                "r = pmx.results.current",
                "eq = r.steps[2].increments[1].fields['EQ'].components['VALUE'].get_value(17)",
                "print(list(r.field_outputs.get_names()), round(eq / " + BarSessionFixture.U + ", 3))"));
        }

        [Fact]
        public void ReferencePointsAndCoordinateSystemsMadeFromNodesAreOnTheResultMesh()
        {
            // Node 17 is (4, 0, 0) and node 19 is (4, 1, 1), so RP-1 midway is (4, 0.5, 0.5). RP-2
            // sits on node 18 at (4, 1, 0), and the origin of CS-1 on node 20 at (4, 0, 1).
            Assert.Contains("[4.0, 0.5, 0.5] [4.0, 1.0, 0.0] [4.0, 0.0, 1.0]", _bar.Exec(
                "points = r.mesh.reference_points",
                "nodes = lambda ids: pmx.create.selection_by_ids('results', 'nodes', 'nodes', ids)",
                "points.add_from_selection('RP-1', 'BetweenTwoPoints', nodes([17, 19]))",
                "points.add_from_selection('RP-2', 'OnPoint', nodes([18]))",
                "cs = r.mesh.coordinate_systems.add_from_selections('CS-1', origin_created_from='OnPoint', " +
                "origin_selection=nodes([20]), point_on_x=[5, 0, 1], point_in_xy=[4, 1, 1])",
                "print(points['RP-1'].get_coordinates(), points['RP-2'].get_coordinates(), cs.get_origin())"));
        }

        [Fact]
        public void SavedPictureFollowsTheDeformationAndColorsTheEndsByU1()
        {
            string[] images = { Path.Combine(_bar.Folder, "factor1.png"), Path.Combine(_bar.Folder, "factor50.png") };
            Assert.Contains("\"failed\":false", _bar.Exec(
                "pmx.view.set_result_field('DISP', 'U1')",
                "pmx.view.deformation_factor = 1",
                "pmx.view.zoom_to_fit()",
                "pmx.view.save_image(r'" + images[0] + "')",
                "pmx.view.deformation_factor = 50",
                "pmx.view.save_image(r'" + images[1] + "')"));
            // At factor 50 the deformed bar differs visibly from factor 1, so the two files must
            // differ byte for byte.
            Assert.NotEqual(File.ReadAllBytes(images[0]), File.ReadAllBytes(images[1]));
            // Along the middle row: the colors a little inside the left and the right end of the bar
            using (Bitmap image = new Bitmap(images[0]))
            {
                int y = image.Height / 2;
                Color background = image.GetPixel(0, y);
                int left = 0;
                int right = image.Width - 1;
                while (image.GetPixel(left, y) == background) left++;
                while (image.GetPixel(right, y) == background) right--;
                // Sampling 5 pixels inside each end avoids edge pixels. The fixed end has U1 = 0
                // and the tip has the largest U1, so their colors must differ.
                Assert.NotEqual(image.GetPixel(left + 5, y), image.GetPixel(right - 5, y));
            }
        }

        [Fact]
        public void OpenedResultsFileIsZoomedToFit()
        {
            // The copy is opened as a second result, separate from the job's own Bar.frd.
            File.Copy(Path.Combine(_bar.Folder, "Bar.frd"), Path.Combine(_bar.Folder, "Copy.frd"));
            // Indices 3 to 5 of the view parameters must equal the bar's centre (2, 0.5, 0.5) in
            // the undeformed view. The last line makes Bar current again, so later tests in the
            // shared session still read the job's results.
            Assert.Contains("[2.0, 0.5, 0.5]", _bar.Exec(
                "pmx.view.deformation_type = 'Undeformed'",
                "pmx.results.open(r'" + Path.Combine(_bar.Folder, "Copy.frd") + "')",
                "print([round(value, 3) for value in pmx.view.get_parameters()[3:6]])",
                "pmx.results.current = 'Bar'"));
        }

        // A killed job of 50000 increments ends at once though its output lines come faster than the window shows them
        [Fact]
        public void KilledLongJobEndsWithinSecondsAndTheSessionExits()
        {
            using (Session session = new Session(_bar.Folder))
            {
                // The step allows 50000 direct increments of 2e-5. run(wait=False) returns while
                // the job is still Running, and the job is killed after 3 s.
                Assert.Contains("Running", session.Send(Session.Exec(1, string.Join("\n",
                    "import time",
                    "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)",
                    "pmx.import_file(r'" + Path.Combine(_bar.Folder, "bar.inp") + "')",
                    "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0)])",
                    "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))",
                    "step = pmx.model.steps.add_static('Step-1', initial_time_increment=2e-5, max_increments=50000, " +
                    "incrementation_type='Direct', nlgeom=True)",
                    "step.bcs.add_fixed('Fix', pmx.create.region('NodeSetName', 'Fixed'))",
                    "step.loads.add_concentrated_force('F', pmx.create.region('NodeSetName', 'Tip'), f1=250)",
                    "job = pmx.jobs.add('Long')",
                    "print(job.run(wait=False))",
                    "time.sleep(3)",
                    "job.kill()"))));
                // Timing starts once the kill request has returned and stops when the status
                // leaves Running.
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Contains("Killed", session.Send(Session.Exec(2, "import time\nwhile pmx.jobs['Long'].status == 'Running': time.sleep(0.1)\n" +
                                                                       "print(pmx.jobs['Long'].status)")));
                Assert.True(watch.ElapsedMilliseconds < 10000, "The killed job ended after " + watch.ElapsedMilliseconds + " ms.");
                // Exit gets request id 3, the next id after the two exec calls.
                session.Exit(3);
            }
        }
    }
}
