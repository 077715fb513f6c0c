using System.Collections.Generic;
using System.ComponentModel;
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
                PythonPanel panel = Find<PythonPanel>(form, "pythonPanel");
                Find<PythonEditorTextBox>(panel, "petbPythonEditor").ScriptText = "a = 1\nb = undefined_name\nc = 3\n";
                panel.ProcessShortcutKey(Keys.F5);
                //
                Assert.Equal(new[] { 1 }, Find<FastColoredTextBox>(panel, "fctbPythonEditor").Bookmarks);
            }
        }

        [Fact]
        public void CaptureDialogHidesTheFileSettingsWithSaveToFileAndWarnsWhenNothingIsToBeDone()
        {
            using (FrmMain form = new FrmMain())
            {
                form.Show();
                ((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems[0].PerformClick();
                FrmProperties dialog = form.OwnedForms.OfType<FrmProperties>().Single();
                PropertyGrid grid = dialog.Controls.OfType<GroupBox>().Single().Controls.OfType<PropertyGrid>().Single();
                TypeDescriptor.GetProperties(grid.SelectedObject)["SaveToFile"].SetValue(grid.SelectedObject, false);
                typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                                    .Invoke(grid, new object[] { new PropertyValueChangedEventArgs(grid.SelectedGridItem, true) });
                GridItem root = grid.SelectedGridItem;
                while (root.Parent != null) root = root.Parent;
                Assert.DoesNotContain(root.GridItems.Cast<GridItem>().SelectMany(item => item.GridItems.Cast<GridItem>()),
                                      item => item.Label.Contains("Folder"));
                // The warning is a dialog of the window: a timer reads and closes it
                List<string> messages = new List<string>();
                Timer timer = new Timer() { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f != dialog).ToArray())
                    {
                        messages.Add(string.Join(" ", box.Controls.Cast<Control>().Select(control => control.Text)) + box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                dialog.Controls.OfType<Button>().First(button => button.Text == "OK").PerformClick();
                timer.Dispose();
                Assert.Single(messages);
                Assert.Contains("Warning", messages[0]);
            }
        }

        // A control of the window by the name its host gives it
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
