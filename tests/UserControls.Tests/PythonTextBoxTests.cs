/*
 * Drives the Python panel, console, editor and output text boxes inside a shown form, the way a
 * user would, and checks their text, styles, focus and the events they raise. Keys are pushed by
 * calling the protected Control.OnKeyDown through reflection on the inner FastColoredTextBox. Find
 * walks the control tree to reach those inner boxes and the completion menu. Handlers attached to
 * ExecuteCommand and AutocompleteRequested supply the command output and the completion lists. One
 * test answers modal dialogs from a timer, because ShowDialog blocks the test thread.
 */
using FastColoredTextBoxNS;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using UserControls;
using Xunit;

// The controls measure their text with libgdiplus, whose pango is not safe on two threads at once
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserControls.Tests
{
    public class PythonTextBoxTests
    {
        [Fact]
        public void OutputTextBoxExtendsItsTextAndLooksForLinksInNewLinesOnly()
        {
            using (Form form = new Form())
            using (OutputTextBox output = new OutputTextBox())
            {
                form.Controls.Add(output);
                // The form is shown so the controls get window handles and can take focus before
                // keys are sent.
                form.Show();
                List<int> searchedLines = new List<int>();
                // The finder receives a line index and that line's text, and returns [start,
                // length] pairs or null. Here "Bar.inp" in "Reading Bar.inp" gives start 8, length
                // 7.
                output.LinkFinder = (line, text) =>
                {
                    searchedLines.Add(line);
                    int index = text.IndexOf("Bar.inp");
                    return index < 0 ? null : new[] { new[] { index, 7 } };
                };
                //
                output.SetOutputText("Importing\r\nReading Bar.inp");
                // The CR LF in the input is stored as a single LF.
                Assert.Equal("Importing\nReading Bar.inp", output.Text);
                // On the first text, every line (0 and 1) is searched.
                Assert.Equal(new[] { 0, 1 }, searchedLines);
                Assert.Empty(output.GetStylesOfChar(new Place(3, 1)));
                Assert.Single(output.GetStylesOfChar(new Place(8, 1)));
                //
                searchedLines.Clear();
                output.SetOutputText("Importing\nReading Bar.inp\nDone");
                Assert.Equal("Importing\nReading Bar.inp\nDone", output.Text);
                Assert.Equal(new[] { 1, 2 }, searchedLines);
                Assert.Single(output.GetStylesOfChar(new Place(8, 1)));
                Assert.Empty(output.GetStylesOfChar(new Place(0, 2)));
            }
        }

        [Fact]
        public void PythonPanelPassesAConsoleLineOnAndShowsItsOutput()
        {
            using (Form form = new Form())
            using (PythonPanel panel = new PythonPanel())
            {
                form.Controls.Add(panel);
                form.Show();
                List<string> commands = new List<string>();
                panel.ExecuteCommand += (sender, e) =>
                {
                    // The handler records the command and sets the output that the console prints
                    // after it.
                    commands.Add(e.Command);
                    e.Output = "2" + Environment.NewLine;
                };
                PythonConsoleTextBox console = Find<PythonConsoleTextBox>(panel);
                FastColoredTextBox textBox = Find<FastColoredTextBox>(console);
                //
                textBox.InsertText("1+1");
                Assert.Equal("1+1", console.CurrentInput);
                PressKey(textBox, Keys.Return);
                //
                Assert.Equal(new[] { "1+1" }, commands);
                // The console echoes the prompt and the command, prints the output, and opens a
                // new prompt.
                Assert.EndsWith(">>> 1+1\n2\n>>> ", console.Text);
                Assert.Equal("", console.CurrentInput);
            }
        }

        [Fact]
        public void PythonConsoleCompletionListTakesEscapeArrowsReturnAndParenthesisFromTheConsole()
        {
            using (Form form = new Form())
            using (PythonPanel panel = new PythonPanel())
            {
                form.Controls.Add(panel);
                form.Show();
                panel.AutocompleteRequested += (sender, e) =>
                {
                    // For "pmx.model.mat" the request carries the part before the last dot as
                    // Expression, and the prefix "mat" matches both names.
                    if (e.Expression == "pmx.model")
                        e.Completions.AddRange(new[] { "materials", "material_orientations" }.Where(name => name.StartsWith(e.Prefix)));
                };
                PythonConsoleTextBox console = Find<PythonConsoleTextBox>(panel);
                FastColoredTextBox textBox = Find<FastColoredTextBox>(console);
                textBox.InsertText("pmx.model.mat");
                PressKey(textBox, Keys.Control | Keys.Space);
                // The completion menu is searched from the form, not from the panel.
                AutocompleteMenu menu = Find<AutocompleteMenu>(form);
                Assert.True(menu.Visible);
                PressKey(textBox, Keys.Escape);
                Assert.False(menu.Visible);
                //
                PressKey(textBox, Keys.Control | Keys.Space);
                // Down moves the selection from "materials" to "material_orientations", and Return
                // puts that item in place of the typed prefix.
                PressKey(textBox, Keys.Down);
                PressKey(textBox, Keys.Return);
                Assert.False(menu.Visible);
                Assert.Equal("pmx.model.material_orientations", console.CurrentInput);
                // '(' inserts the item and goes on typing
                PressKey(textBox, Keys.Control | Keys.Space);
                // After the previous completion the prefix is "material_orientations", so that is
                // the only item listed and the one inserted before the parenthesis.
                PressKey(textBox, Keys.Shift | Keys.D9);
                Assert.Equal("pmx.model.material_orientations(", console.CurrentInput);
            }
        }

        [Fact]
        public void PythonPanelGivesTheConsoleItsKeyboardBackAfterItsDialogs()
        {
            // A unique file name in the temporary directory is used for Save As; it is deleted
            // after the form is disposed.
            string fileName = Path.Combine(Path.GetTempPath(), "PythonTextBoxTests" + Guid.NewGuid().ToString("N") + ".py");
            using (Form form = new Form())
            using (PythonPanel panel = new PythonPanel())
            using (Timer timer = new Timer() { Interval = 200 })
            {
                form.Controls.Add(panel);
                form.Show();
                FastColoredTextBox console = Find<FastColoredTextBox>(Find<PythonConsoleTextBox>(panel));
                FastColoredTextBox editor = Find<FastColoredTextBox>(Find<PythonEditorTextBox>(panel));
                // A timer answers the dialogs: Save As with the file name, Cancel on the others
                timer.Tick += (sender, e) =>
                {
                    // The open forms are copied to an array first, because clicking a button
                    // closes the dialog and changes Application.OpenForms during the loop.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                    {
                        Button save = Find<Button>(dialog, button => button.Text == "Save");
                        // A Save button marks the save dialog, whose active control receives the
                        // file name.
                        if (save != null) dialog.ActiveControl.Text = fileName;
                        (save ?? Find<Button>(dialog, button => button.Text == "Cancel")).PerformClick();
                    }
                };
                timer.Start();
                //
                console.Focus();
                // Ctrl+Shift+S goes through the panel's shortcut handling. A file under the
                // timer's name shows that Save As ran, and the console must have its focus back
                // afterwards.
                panel.ProcessShortcutKey(Keys.Control | Keys.Shift | Keys.S);
                Assert.True(File.Exists(fileName));
                Assert.True(console.Focused);
                //
                panel.ProcessShortcutKey(Keys.Control | Keys.O);
                Assert.True(console.Focused);
                //
                editor.InsertText("x = 5");
                console.Focus();
                // Ctrl+N with text in the editor shows a dialog that the timer cancels, and the
                // script stays in the editor.
                panel.ProcessShortcutKey(Keys.Control | Keys.N);
                Assert.Contains("x = 5", editor.Text);
                Assert.True(console.Focused);
            }
            File.Delete(fileName);
        }

        [Fact]
        public void PythonConsoleDotKeepsTheWordAsTypedWhileTheCompletionListShowsALongerItem()
        {
            using (Form form = new Form())
            using (PythonPanel panel = new PythonPanel())
            {
                form.Controls.Add(panel);
                form.Show();
                panel.AutocompleteRequested += (sender, e) =>
                {
                    // Only top-level names, those with an empty Expression, are offered; after ";
                    // v" the prefix "v" matches "vars".
                    if (e.Expression == "") e.Completions.AddRange(new[] { "vars", "pmx" }.Where(name => name.StartsWith(e.Prefix)));
                };
                PythonConsoleTextBox console = Find<PythonConsoleTextBox>(panel);
                FastColoredTextBox textBox = Find<FastColoredTextBox>(console);
                textBox.InsertText("v = pmx.view; v");
                PressKey(textBox, Keys.Control | Keys.Space);
                Assert.True(Find<AutocompleteMenu>(form).Visible);
                //
                PressKey(textBox, Keys.OemPeriod);
                // Pending messages are processed before the input is read, so any work the key
                // press posted has already run.
                Application.DoEvents();
                Assert.Equal("v = pmx.view; v.", console.CurrentInput);
            }
        }

        [Fact]
        public void PythonEditorCompletesNamesOfTheScriptAndResolvesAliases()
        {
            using (Form form = new Form())
            using (PythonEditorTextBox editor = new PythonEditorTextBox())
            {
                form.Controls.Add(editor);
                form.Show();
                List<string> expressions = new List<string>();
                editor.AutocompleteRequested += (sender, e) =>
                {
                    expressions.Add(e.Expression);
                    // Only the expression "pmx.Model" gets completions from the handler, so names
                    // from the script itself must come from the editor.
                    if (e.Expression == "pmx.Model") e.Completions.Add("Parts");
                };
                FastColoredTextBox textBox = Find<FastColoredTextBox>(editor);
                // A name assigned in the script
                editor.ScriptText = "import math as m" + Environment.NewLine + "value = 1" + Environment.NewLine + "va";
                // The caret is put at the end of the text so completion works on the last word.
                textBox.SelectionStart = textBox.TextLength;
                PressKey(textBox, Keys.Tab);
                Assert.EndsWith("\nvalue", editor.ScriptText);
                // An alias of an expression
                editor.ScriptText = "model = pmx.Model" + Environment.NewLine + "model.Pa";
                textBox.SelectionStart = textBox.TextLength;
                PressKey(textBox, Keys.Tab);
                // The alias "model" is replaced by the expression assigned to it, so the request
                // is for "pmx.Model" and "Parts" completes "Pa".
                Assert.Equal("pmx.Model", expressions[expressions.Count - 1]);
                Assert.EndsWith("\nmodel.Parts", editor.ScriptText);
            }
        }

        /// <summary>
        /// Calls Control's protected OnKeyDown through reflection, which reaches the control's own
        /// override and its KeyDown handlers without a keyboard message; no KeyPress follows.
        /// </summary>
        private static void PressKey(Control control, Keys key)
        {
            MethodInfo onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            onKeyDown.Invoke(control, new object[] { new KeyEventArgs(key) });
        }

        /// <summary>
        /// Returns the first descendant of type T that passes match, searching depth-first with
        /// each control before its children. Returns null when none is found or when parent has no
        /// children.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            foreach (Control control in parent.Controls)
            {
                if (control is T found && (match == null || match(found))) return found;
                T child = Find<T>(control, match);
                if (child != null) return child;
            }
            return null;
        }
    }
}
