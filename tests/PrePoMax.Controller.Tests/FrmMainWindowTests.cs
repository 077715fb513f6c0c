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

        // A control of the window by the name its host gives it
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }
    }
}
