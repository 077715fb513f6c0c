/*
 * Drives the main window through its real controls. Each test shows a new FrmMain, puts a Python
 * script in the editor and presses F5, then inspects the tree, output pane, viewport, plot or
 * dialogs that the script changed. The bar tests share a small mesh that WriteBar writes to a
 * temporary directory and a model script that BarModelScript builds around it. User input is
 * imitated by pumping messages with Application.DoEvents, by timers, or by calling protected event
 * methods through reflection. Each window is disposed, and most temporary files are deleted once
 * the test ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FastColoredTextBoxNS;
using PrePoMax;
using UserControls;
using Xunit;

namespace PrePoMax.ControllerTests
{
    // The controls of the main window as FrmMain hosts them; run under xvfb-run
    public class FrmMainWindowTests
    {
        [Fact]
        public void FailingEditorScriptMarksItsErrorLine()
        {
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                // Only the second line names an undefined variable, so the expected bookmark is 1,
                // its line index counting from zero.
                RunEditorScript(form, "a = 1\nb = undefined_name\nc = 3\n");
                //
                Assert.Equal(new[] { 1 }, Find<FastColoredTextBox>(form, "fctbPythonEditor").Bookmarks);
            }
        }

        [Fact]
        public void CaptureDialogHidesTheFileSettingsWithSaveToFileAndWarnsWhenNothingIsToBeDone()
        {
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                ((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems[0].PerformClick();
                // Single fails if clicking the first item of the first menu leaves no properties
                // dialog owned by the window, or more than one.
                FrmProperties dialog = form.OwnedForms.OfType<FrmProperties>().Single();
                PropertyGrid grid = dialog.Controls.OfType<GroupBox>().Single().Controls.OfType<PropertyGrid>().Single();
                // Setting the value through the type descriptor goes through the object's property
                // descriptors, as the grid itself would.
                TypeDescriptor.GetProperties(grid.SelectedObject)["SaveToFile"].SetValue(grid.SelectedObject, false);
                // OnPropertyValueChanged is protected, so reflection raises the grid's
                // PropertyValueChanged event as if the user had edited the value, letting the
                // dialog react by changing the visible properties.
                typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(grid, new object[] { new PropertyValueChangedEventArgs(grid.SelectedGridItem, true) });
                // The search starts from the root and goes two levels down, to the categories and
                // then to their properties, for any label containing "Folder".
                GridItem root = grid.SelectedGridItem;
                while (root.Parent != null) root = root.Parent;
                Assert.DoesNotContain(root.GridItems.Cast<GridItem>().SelectMany(item => item.GridItems.Cast<GridItem>()),
                                      item => item.Label.Contains("Folder"));
                // The warning is a dialog of the window: a timer reads and closes it
                List<string> messages = new List<string>();
                // This is the Windows Forms timer, so Tick runs on the window's thread whenever
                // the modal loop of the open dialog pumps messages.
                Timer timer = new Timer() { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    // The open forms are copied with ToArray first, because closing a form inside
                    // the loop changes Application.OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f != dialog).ToArray())
                    {
                        // The texts of the box's controls are joined and its caption is added, so
                        // "Warning" may come from either.
                        messages.Add(string.Join(" ", box.Controls.Cast<Control>().Select(control => control.Text)) + box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                // PerformClick does not return while a modal warning is open; the timer's Tick is
                // what closes it.
                dialog.Controls.OfType<Button>().First(button => button.Text == "OK").PerformClick();
                // Disposing the timer before the asserts stops any further Tick from adding
                // messages.
                timer.Dispose();
                Assert.Single(messages);
                Assert.Contains("Warning", messages[0]);
            }
        }

        [Fact]
        public void OutputMarksTheFilesItNamesAndOpensAClickedModel()
        {
            // The "N" format gives 32 hex digits without hyphens, so every run gets its own file
            // name.
            string fileName = Path.Combine(Path.GetTempPath(), "FrmMainWindowTests" + Guid.NewGuid().ToString("N") + ".pmx");
            using (FrmMain form = new FrmMain())
            {
                // A line written before the window is shown is drawn with its links too
                form.Controller.SaveToPmx(fileName);
                form.Show();
                // Pending messages are handled here so the line written before Show is drawn and
                // styled.
                Application.DoEvents();
                OutputTextBox output = Find<OutputTextBox>(form, "outputTextBox");
                Place link = new Place(output.GetLineText(0).IndexOf(fileName) + 1, 0);
                Assert.Single(output.GetStylesOfChar(link));
                // One character is selected only so that its colour can be read through
                // SelectionColor.
                output.Select(output.PlaceToPosition(link), 1);
                Assert.Equal(Color.Blue.ToArgb(), ((RichTextBox)output).SelectionColor.ToArgb());
                output.Select(0, 0);
                //
                Point point = output.PlaceToPoint(link);
                // OnMouseUp is protected, so it is reached by reflection; the 2-pixel offset puts
                // the click inside the character's cell rather than on its corner.
                typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic)
                               .Invoke(output, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X + 2, point.Y + 2, 0) });
                Assert.Equal("The file " + fileName + " was opened.", output.GetLineText(1));
            }
            File.Delete(fileName);
        }

        [Fact]
        public void TreeShowsTheModelItemsByKindInTheGroupsOfTheirLayout()
        {
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                // The console keeps its keyboard through the monitor
                Control console = Find<Control>(form, "fctbConsole");
                // The console takes the focus before the script runs, so the test can see it keep
                // its keyboard.
                console.Focus();
                // Steel is moved into the group Metals and Aluminium stays outside it, so
                // Materials should show Aluminium and Metals side by side.
                RunEditorScript(form, "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)\n" +
                                      "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])\n" +
                                      "pmx.model.materials.add('Aluminium', [pmx.create.elastic(70000, 0.3)])\n" +
                                      "pmx.model.tree.add_group('femodel', 'materials', 'Metals', item_names=['Steel'])\n" +
                                      "pmx.model.steps.add_static('Step-1')\n");
                // The second root of the tree holds the FE model, as the path FE
                // Model\Parts\Part-1 checked elsewhere in this class shows.
                TreeNode model = Find<TreeView>(form, "modelTree").Nodes[1];
                TreeNode materials = model.Nodes.Cast<TreeNode>().Single(node => node.Text == "Materials");
                // Sorting the names makes the check independent of the order of the siblings.
                Assert.Equal(new[] { "Aluminium", "Metals" }, materials.Nodes.Cast<TreeNode>().Select(node => node.Text).OrderBy(name => name));
                Assert.Equal("Steel", materials.Nodes.Cast<TreeNode>().Single(node => node.Text == "Metals").Nodes[0].Text);
                TreeNode step = model.Nodes.Cast<TreeNode>().Single(node => node.Text == "Steps").Nodes[0];
                Assert.Equal("Step-1", step.Text);
                // The step gets a BCs node although the script adds no boundary condition to it.
                Assert.Contains("BCs", step.Nodes.Cast<TreeNode>().Select(node => node.Text));
            }
        }

        [Fact]
        public void BarRunFromTheEditorShowsItsMonitorAndItsHistoryOutputIsPlotted()
        {
            string directory = WriteBar();
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                // The job is waited for on the window's thread, which goes on showing the solver output: the monitor is fed
                // with it and closes when the job has ended
                string shownOutput = null;
                // The console keeps its keyboard through the monitor
                Control console = Find<Control>(form, "fctbConsole");
                console.Focus();
                RunEditorScript(form, BarModelScript(directory, "") +
                    "step.field_outputs.add_nodal('NF-Output-1', ['U'])\n" +
                    "step.history_outputs.add_nodal('H-Tip', pmx.create.region('NodeSetName', 'Tip'), ['U'])\n" +
                    "pmx.jobs.add('Bar', work_directory=r'" + directory + "')\n");
                // The monitor is there when the job starts
                form.Controller.GetJob("Bar").JobStatusChangedEvent += job =>
                {
                    // The handlers are attached only when the status changes to Running. Each form
                    // the window owns at that moment gets a FormClosing handler, which copies its
                    // output text before the form closes.
                    if (job.JobStatus != CaeJob.JobStatus.Running) return;
                    foreach (Form monitor in form.OwnedForms)
                        monitor.FormClosing += (s, a) => shownOutput = Find<OutputTextBox>(monitor, "outputTextBox").Text;
                };
                RunEditorScript(form, "pmx.jobs['Bar'].run()\n");
                // This polls for at most 600 times 100 ms, that is 60 seconds. DoEvents lets the
                // monitor receive its output and close.
                for (int i = 0; i < 600 && shownOutput == null; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Contains("Job finished", shownOutput);
                Application.DoEvents();
                // After the monitor has closed, the focus is expected back on the console.
                Assert.True(console.Focused);
                // The results list their field outputs, and the history output of the .dat beside them selected in the tree
                // is plotted
                form.Controller.OpenFile(Path.Combine(directory, "Bar.frd"));
                TreeView tree = Find<TreeView>(form, "modelTree");
                // Only U was asked for as field output, and CalculiX writes displacements to the
                // .frd as DISP, so that is the only field output listed.
                Assert.Equal(new[] { "DISP" }, tree.Nodes[2].Nodes.Cast<TreeNode>().Single(node => node.Text == "Field Outputs")
                                                   .Nodes.Cast<TreeNode>().Select(node => node.Text));
                // Selecting the first item of the first history output is what makes the window
                // show the plot.
                tree.SelectedNode = tree.Nodes[2].Nodes.Cast<TreeNode>().Single(node => node.Text == "History Outputs").Nodes[0].Nodes[0];
                XYPlot plot = Find<XYPlot>(form, "xyPlot");
                Assert.True(plot.Visible);
                Assert.Equal("Time", plot.XAxisTitle);
                // "U1 9" is the first displacement component at node 9, the first node of the Tip
                // set 9 to 12.
                Assert.Equal("U1 9", plot.Pane.CurveList[0].Label.Text);
            }
            Directory.Delete(directory, true);
        }

        [Fact]
        public void BarOfAThousandIncrementsRunFromTheEditorLeavesTheWindowAnswering()
        {
            string directory = WriteBar();
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                // Another thread asks the window's thread each 100 ms during the run, whose solver writes 42,000 lines
                double longestWait = 0;
                bool running = true;
                // Every 100 ms this thread posts a closure that records how long the post waited,
                // so longestWait ends as the longest delay of the window's message queue.
                System.Threading.Thread asker = new System.Threading.Thread(() =>
                {
                    for (; running; System.Threading.Thread.Sleep(100))
                    {
                        Stopwatch wait = Stopwatch.StartNew();
                        // The closure runs on the window's thread, so only that thread writes
                        // longestWait.
                        form.BeginInvoke(new Action(() => longestWait = Math.Max(longestWait, wait.Elapsed.TotalSeconds)));
                    }
                });
                asker.Start();
                // 1.0 divided by 0.001 gives 1000 fixed increments under Direct incrementation,
                // within max_increments of 2000.
                RunEditorScript(form, BarModelScript(directory, ", time_period=1.0, initial_time_increment=0.001, " +
                    "max_increments=2000, incrementation_type='Direct', nlgeom=True, output_frequency=1000") +
                    "pmx.jobs.add('Bar', work_directory=r'" + directory + "').run()\n");
                // The script has run to its end by the time RunEditorScript returns, which the
                // asker's loop condition relies on.
                running = false;
                asker.Join();
                // DoEvents runs any closures still queued, so their waits also reach longestWait.
                Application.DoEvents();
                Assert.InRange(longestWait, 0, 5);
                // The pane shows the last lines of the output
                OutputTextBox output = Find<OutputTextBox>(form, "outputTextBox");
                Assert.Contains("Job finished", output.Text);
                // The 42,000 solver lines must have been cut to between 500 and 1001 lines in the
                // pane.
                Assert.InRange(output.LinesCount, 500, 1001);
                // The last line must be visible, so the pane is scrolled to the end.
                Assert.True(output.VisibleRange.End.iLine >= output.LinesCount - 1);
            }
            Directory.Delete(directory, true);
        }

        [Fact]
        public void BarOfTwoThousandIncrementsRunWithoutWaitingLeavesTheWindowPaintingAndTheConsoleItsKeyboard()
        {
            string directory = WriteBar();
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                Control console = Find<Control>(form, "fctbConsole");
                console.Focus();
                // 1.0 divided by 0.0005 gives 2000 increments. run(wait=False) returns while the
                // job goes on in the background.
                RunEditorScript(form, BarModelScript(directory, ", time_period=1.0, initial_time_increment=0.0005, " +
                    "max_increments=4000, incrementation_type='Direct', nlgeom=True, output_frequency=1000") +
                    "pmx.jobs.add('Bar', work_directory=r'" + directory + "').run(wait=False)\n");
                // The solver output posted from the job's thread leaves the window time to paint while the job runs, and the
                // monitor leaves the console its keyboard
                CaeJob.AnalysisJob job = form.Controller.GetJob("Bar");
                Panel viewport = Find<Panel>(form, "viewport");
                int paints = 0;
                bool keyboardLost = false;
                // Only paints made while the job is Running are counted.
                viewport.Paint += (sender, e) => paints += job.JobStatus == CaeJob.JobStatus.Running ? 1 : 0;
                // The counter advances only when the job is not running. The loop spins for as
                // long as the job runs, then for 40 more rounds of about 50 ms each, about 2
                // seconds.
                for (int i = 0; i < 40; i += job.JobStatus == CaeJob.JobStatus.Running ? 0 : 1)
                {
                    viewport.Invalidate();
                    Application.DoEvents();
                    // A single moment without focus is enough to set the flag.
                    keyboardLost |= !console.Focused;
                    System.Threading.Thread.Sleep(50);
                }
                Assert.InRange(paints, 2, int.MaxValue);
                Assert.False(keyboardLost);
                // The pane ends with the run's last lines after it
                Assert.Contains("Total CalculiX Time", Find<OutputTextBox>(form, "outputTextBox").Text);
            }
            Directory.Delete(directory, true);
        }

        [Fact]
        public void ImportedMeshIsDrawnInTheFEModelViewAndATreeNodeShowsTheViewOfItsRoot()
        {
            string directory = WriteBar();
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                RunEditorScript(form, "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)\n" +
                                      "pmx.import_file(r'" + directory + "/bar.inp')\n");
                Assert.Equal(ViewGeometryModelResults.Model, form.Controller.CurrentView);
                Panel viewport = Find<Panel>(form, "viewport");
                // The imported mesh must leave some pixels differing from the background.
                Assert.NotEqual(0, CountDrawnPixels(viewport));
                // The selected node stays selected in the tree made again for its view
                TreeView tree = Find<TreeView>(form, "modelTree");
                // Geometry\Parts switches to the Geometry view, where the imported mesh is not
                // drawn, so no pixel may differ.
                tree.SelectedNode = tree.Nodes[0].Nodes[0];
                Assert.Equal(ViewGeometryModelResults.Geometry, form.Controller.CurrentView);
                Assert.Equal(@"Geometry\Parts", tree.SelectedNode.FullPath);
                Assert.Equal(0, CountDrawnPixels(viewport));
                // Each root selects its own view; the third root gives Results.
                tree.SelectedNode = tree.Nodes[2];
                Assert.Equal(ViewGeometryModelResults.Results, form.Controller.CurrentView);
                tree.SelectedNode = tree.Nodes[1].Nodes[0].Nodes[0];
                Assert.Equal(ViewGeometryModelResults.Model, form.Controller.CurrentView);
                Assert.Equal(@"FE Model\Parts\Part-1", tree.SelectedNode.FullPath);
            }
            Directory.Delete(directory, true);
        }

        // A bar of two hexahedra along z in a new directory, with its fixed end and its tip as node sets
        private static string WriteBar()
        {
            // Each test gets a fresh directory named with a new Guid.
            string directory = Path.Combine(Path.GetTempPath(), "FrmMainWindowTests" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Node i+1 sits at x 1 when i % 4 is 1 or 2, y 1 when i % 4 is 2 or 3, and z i / 4.
            // For i = 6, node 7 is at (1, 1, 1). Each layer of four nodes makes a unit square;
            // Fixed holds the layer at z 0 and Tip the layer at z 2.
            File.WriteAllText(Path.Combine(directory, "bar.inp"), "*NODE\n" + string.Concat(Enumerable.Range(0, 12).Select(i =>
                (i + 1) + ", " + (i % 4 == 1 || i % 4 == 2 ? 1 : 0) + ", " + (i % 4 >= 2 ? 1 : 0) + ", " + i / 4 + "\n")) +
                "*ELEMENT, TYPE=C3D8, ELSET=Bar\n1, 1, 2, 3, 4, 5, 6, 7, 8\n2, 5, 6, 7, 8, 9, 10, 11, 12\n" +
                "*NSET, NSET=Fixed\n1, 2, 3, 4\n*NSET, NSET=Tip\n9, 10, 11, 12\n");
            return directory;
        }
        // A model of the bar, fixed at one end and loaded at its tip in a static step of the given arguments
        private static string BarModelScript(string directory, string stepArguments)
        {
            // stepArguments is pasted after 'Step-1' inside the call, so it must be empty or start
            // with a comma.
            return "pmx.new_model('ThreeD', 'MM_TON_S_C', discard_changes=True)\n" +
                   "pmx.import_file(r'" + directory + "/bar.inp')\n" +
                   "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3)])\n" +
                   "pmx.model.sections.add_solid('Sec-1', 'Steel', pmx.create.region('ElementSetName', 'Bar'))\n" +
                   "step = pmx.model.steps.add_static('Step-1'" + stepArguments + ")\n" +
                   "step.bcs.add_fixed('Fix-1', pmx.create.region('NodeSetName', 'Fixed'))\n" +
                   "step.loads.add_concentrated_force('Force-1', pmx.create.region('NodeSetName', 'Tip'), f3=-1000)\n";
        }
        // The pixels of the viewport drawn in another colour than its background
        private static int CountDrawnPixels(Panel viewport)
        {
            using (Bitmap image = new Bitmap(viewport.Width, viewport.Height))
            {
                viewport.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                // Index i walks the image row by row: x is i % width and y is i / width. With a
                // width of 100, i = 250 is pixel (50, 2).
                return Enumerable.Range(0, image.Width * image.Height).Count(i =>
                    image.GetPixel(i % image.Width, i / image.Width).ToArgb() != viewport.BackColor.ToArgb());
            }
        }
        private static void RunEditorScript(FrmMain form, string script)
        {
            PythonPanel panel = Find<PythonPanel>(form, "pythonPanel");
            Find<PythonEditorTextBox>(panel, "petbPythonEditor").ScriptText = script;
            // Callers read results as soon as this returns, so they rely on F5 running the script
            // before ProcessShortcutKey returns.
            panel.ProcessShortcutKey(Keys.F5);
        }
        // A control of the window by the name its host gives it
        private static T Find<T>(Control parent, string name) where T : Control
        {
            // Controls.Find searches all nested children. The first match is used; indexing throws
            // if none exists, and the cast throws if the match is of another type.
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
