/*
 * Hosts a Python script editor in the top half of a horizontal split and an interactive console in
 * the bottom half. The panel does not run Python itself. Console commands, editor runs and
 * autocomplete requests go out through its public events, and the subscriber fills in the event
 * args. The panel then writes the output and error to the console and marks the failing line in
 * the editor. New, open, save and save-as share an unsaved-changes prompt and a remembered folder,
 * and CaptureState/RestoreState snapshot the script, file name, modified flag and splitter ratio.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using FastColoredTextBoxNS;

namespace UserControls
{
    public class PythonPanel : SidePanel
    {
        #region Class Members
        /// <summary>
        /// Shown whenever the editor has no file name; InitializeComponent also uses it as the
        /// design-time title.
        /// </summary>
        private const string DefaultTitle = "Python Script Editor";
        private const string PythonFileFilter = "Python files (*.py)|*.py|All files (*.*)|*.*";
        /// <summary>
        /// Folder of the last file loaded or saved, used as the dialog start folder when the
        /// current script has none; it is only ever set to a folder that existed at that moment.
        /// </summary>
        private string _lastScriptDirectory;
        /// <summary>
        /// True only while RestoreState runs, so that OnStateChanged stays silent for the edits the
        /// restore makes.
        /// </summary>
        private bool _restoringState;

        private System.ComponentModel.IContainer components;
        private Button btnClose;
        private Label labTitle;
        private Panel panBackground;
        private PythonConsoleTextBox pctbPythonConsole;
        private SplitContainer splitContainer1;
        private PythonEditorTextBox petbPythonEditor;
        private MenuStyleButton btnNew;
        private MenuStyleButton btnOpen;
        private MenuStyleButton btnSave;
        private MenuStyleButton btnUndo;
        private MenuStyleButton btnRedo;
        private MenuStyleButton btnRunSelection;
        private MenuStyleButton btnRun;
        private ToolTip ttText;
        private MenuStyleButton btnSaveAs;
        private MenuStyleButton btnRecordAndRun;
        private MenuStyleButton btnHelp;

        public event Action<object, EventArgs> CloseButtonPressedEvent;
        /// <summary>
        /// Invoked without a null check by the console handler, so a subscriber must be attached
        /// before the console can raise a command.
        /// </summary>
        public event EventHandler<PythonTextBoxCommandEventArgs> ExecuteCommand;
        /// <summary>
        /// Raised with the editor as sender for a full run or a selection run; ExecuteEditorScript
        /// reads Output and Error back from the same args after the handler returns.
        /// </summary>
        public event EventHandler<PythonTextBoxCommandEventArgs> ExecuteScript;
        /// <summary>
        /// Same contract as ExecuteScript, but raised only by the record-and-run button.
        /// </summary>
        public event EventHandler<PythonTextBoxCommandEventArgs> RecordAndExecuteScript;
        /// <summary>
        /// Invoked without a null check for both the console and the editor, so a subscriber must
        /// be attached first.
        /// </summary>
        public event EventHandler<PythonTextBoxAutocompleteEventArgs> AutocompleteRequested;
        /// <summary>
        /// Raised after text edits, modified-flag changes and splitter moves, but never while
        /// RestoreState is running.
        /// </summary>
        public event Action StateChanged;
        #endregion
        #region Properties
        public override bool Focused
        {
            // ContainsFocus makes the panel count as focused when the caret is in the editor or
            // the console.
            get { return this.ContainsFocus; }
        }
        #endregion
        #region Constructor    
        public PythonPanel()
        {
            this.DoubleBuffered = true;
            // Must run before the subscriptions below, because it creates every control they
            // reference.
            this.InitializeComponent();

            this.pctbPythonConsole.ExecuteCommand += PythonConsole_ExecuteCommand;
            this.pctbPythonConsole.AutocompleteRequested += PythonConsole_AutocompleteRequested;
            this.petbPythonEditor.AutocompleteRequested += PythonEditor_AutocompleteRequested;
            this.petbPythonEditor.RunScriptRequested += PythonEditor_RunScriptRequested;
            this.petbPythonEditor.RunSelectionRequested += PythonEditor_RunSelectionRequested;
            this.petbPythonEditor.ModifiedChanged += PythonEditor_ModifiedChanged;
            this.petbPythonEditor.ScriptTextChanged += PythonEditor_ScriptTextChanged;
            this.splitContainer1.SplitterMoved += splitContainer1_SplitterMoved;
            this.InitializeToolTips();
            this.UpdateTitle();
            this.UpdateButtonState();
            // Loads the default header text and an empty file name, so the panel never starts with
            // a blank editor.
            this.NewScript();
            this.pctbPythonConsole.InitializeConsole();
        }
        #endregion

        #region Panel events

        private void PythonPanel_Resize(object sender, EventArgs e)
        {

        }

        #endregion
        #region Buttons events

        /// <summary>
        /// Swaps to the white icon while hovered, so it stays visible on the red MouseOverBackColor
        /// set in InitializeComponent.
        /// </summary>
        private void btnClose_MouseEnter(object sender, EventArgs e)
        {
            try
            {
                this.btnClose.Image = (Image)Properties.Resources.Close_White;
            }
            catch
            {
                // Ignore any exception - just for color change
            }
        }
        private void btnClose_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                this.btnClose.Image = (Image)Properties.Resources.Close;
            }
            catch
            {
                // Ignore any exception - just for color change
            }
        }
        private void btnClose_Click(object sender, EventArgs e)
        {
            try
            {
                // The panel does not hide itself; closing is left to whoever handles this event.
                this.CloseButtonPressedEvent?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnNew_Click(object sender, EventArgs e)
        {
            // Each toolbar handler catches exceptions and shows them through ExceptionTools, so a
            // file or script error is reported instead of escaping the click.
            try
            {
                this.NewScript();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnOpen_Click(object sender, EventArgs e)
        {
            try
            {
                this.OpenScript();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                this.SaveScript();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnSaveAs_Click(object sender, EventArgs e)
        {
            try
            {
                this.SaveScriptAs();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnUndo_Click(object sender, EventArgs e)
        {
            try
            {
                this.petbPythonEditor.Undo();
                // Refreshed here because undoing changes CanUndo and CanRedo.
                this.UpdateButtonState();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnRedo_Click(object sender, EventArgs e)
        {
            try
            {
                this.petbPythonEditor.Redo();
                this.UpdateButtonState();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnRun_Click(object sender, EventArgs e)
        {
            try
            {
                // Delegates to the editor; this panel only executes code when the editor raises
                // RunScriptRequested or RunSelectionRequested.
                this.petbPythonEditor.RunScript();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnRunSelection_Click(object sender, EventArgs e)
        {
            try
            {
                this.petbPythonEditor.RunSelection();
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnRecordAndRun_Click(object sender, EventArgs e)
        {
            try
            {
                // Bypasses the editor's run request, always sends the whole script with offset 0,
                // and raises RecordAndExecuteScript instead of ExecuteScript.
                this.ExecuteEditorScript(this.petbPythonEditor.ScriptText, 0, record: true);
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }
        private void btnHelp_Click(object sender, EventArgs e)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Application.StartupPath, "Help", "Python", "Python_API_Overview.html"));
            // Shell execution lets the operating system open the local HTML page with its
            // associated program.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        #endregion
        #region Textboxes events

        private void PythonConsole_AutocompleteRequested(object sender, PythonTextBoxAutocompleteEventArgs e)
        {
            // The original sender is kept, so the subscriber can tell whether the request came
            // from the console or the editor.
            this.AutocompleteRequested(sender, e);
        }
        private void PythonConsole_ExecuteCommand(object sender, PythonTextBoxCommandEventArgs e)
        {
            // Pass on to PrePoMax
            this.ExecuteCommand(sender, e);
        }
        private void PythonEditor_AutocompleteRequested(object sender, PythonTextBoxAutocompleteEventArgs e)
        {
            this.AutocompleteRequested(sender, e);
        }
        private void PythonEditor_RunScriptRequested(object sender, EventArgs e)
        {
            this.ExecuteEditorScript(this.petbPythonEditor.ScriptText, 0);
        }
        private void PythonEditor_RunSelectionRequested(object sender, EventArgs e)
        {
            // With nothing selected the request is dropped rather than running the whole script.
            if (!this.petbPythonEditor.HasSelection)
                return;

            this.ExecuteEditorScript(this.petbPythonEditor.SelectedScriptText,
                this.petbPythonEditor.SelectionStartLineNumber - 1);
        }
        private void PythonEditor_ModifiedChanged(object sender, EventArgs e)
        {
            // Only a modified-flag change needs the title, since the title carries the trailing
            // asterisk.
            this.UpdateTitle();
            this.UpdateButtonState();
            this.OnStateChanged();
        }
        private void PythonEditor_ScriptTextChanged(object sender, EventArgs e)
        {
            // A text change can enable or disable Run, which depends on the text not being blank.
            this.UpdateButtonState();
            this.OnStateChanged();
        }
        private void splitContainer1_SplitterMoved(object sender, SplitterEventArgs e)
        {
            // Splitter moves count as state because CaptureState stores the splitter ratio.
            this.OnStateChanged();
        }

        #endregion
        #region Keypress events

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Shortcuts apply only while focus is inside this panel; returning true consumes the
            // key before the focused child sees it.
            if (this.ContainsFocus && this.ProcessShortcutKey(keyData))
                return true;

            return base.ProcessCmdKey(ref msg, keyData);
        }
        public bool ProcessShortcutKey(Keys keyData)
        {
            // The key code and the modifiers are split so that modifiers can be compared exactly:
            // Ctrl+Shift+S gives Control|Shift and reaches Save As, never Ctrl+S's Save.
            Keys key = keyData & Keys.KeyCode;
            Keys modifiers = keyData & (Keys.Shift | Keys.Control | Keys.Alt);

            try
            {
                if (modifiers == Keys.Control)
                {
                    if (key == Keys.S)
                    {
                        this.SaveScript();
                        return true;
                    }
                    else if (key == Keys.O)
                    {
                        this.OpenScript();
                        return true;
                    }
                    else if (key == Keys.N)
                    {
                        this.NewScript();
                        return true;
                    }
                    else if (key == Keys.F)
                    {
                        this.ShowEditorFind();
                        return true;
                    }
                    else if (key == Keys.H)
                    {
                        this.ShowEditorReplace();
                        return true;
                    }
                    else if (key == Keys.G)
                    {
                        this.ShowEditorGoToLine();
                        return true;
                    }
                }
                else if (modifiers == (Keys.Shift | Keys.Control) && key == Keys.S)
                {
                    this.SaveScriptAs();
                    return true;
                }
                else if (modifiers == Keys.None)
                {
                    if (key == Keys.F5)
                    {
                        this.petbPythonEditor.RunScript();
                        return true;
                    }
                    else if (key == Keys.F9)
                    {
                        this.petbPythonEditor.RunSelection();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
                // A failed shortcut still consumes the key after the error is shown.
                return true;
            }

            // Unmatched keys return false, so ProcessCmdKey passes them on to the base handling.
            return false;
        }
        public void ShowFind()
        {
            this.ShowEditorFind();
        }

        #endregion
        #region Output text

        /// <summary>
        /// Echoes code run elsewhere: a blank line, a "# label" header, the source line by line,
        /// then the output and error. A null source skips the echo.
        /// </summary>
        public void WriteExternalExecution(string label, string source, string output, string error)
        {
            this.pctbPythonConsole.WriteLine("");
            this.pctbPythonConsole.WriteLine("# " + label);
            if (source != null)
            {
                // Removing carriage returns before splitting on newline handles CRLF and LF text
                // alike, without leaving stray "\r" at line ends.
                string[] lines = source.Replace("\r", "").Split('\n');
                foreach (string line in lines)
                    this.pctbPythonConsole.WriteLine(line);
            }
            this.pctbPythonConsole.WriteExecutionResult(output, error);
        }

        #endregion
        #region State

        /// <summary>
        /// The ratio is stored rather than a pixel distance, so the split can be reapplied at a
        /// different panel height.
        /// </summary>
        public PythonPanelState CaptureState()
        {
            return new PythonPanelState()
            {
                ScriptText = this.petbPythonEditor.ScriptText,
                FileName = this.petbPythonEditor.FileName,
                Modified = this.petbPythonEditor.IsModified,
                SplitterRatio = this.GetSplitterRatio()
            };
        }
        public void RestoreState(PythonPanelState state)
        {
            // A null state leaves the panel unchanged.
            if (state == null)
                return;

            this._restoringState = true;
            try
            {
                this.petbPythonEditor.ScriptText = state.ScriptText;
                this.petbPythonEditor.FileName = state.FileName;
                // Applied after the text, so the restored flag is what remains rather than
                // whatever the text assignment left behind.
                this.petbPythonEditor.SetModifiedFlag(state.Modified);
                this.petbPythonEditor.ClearErrorLine();

                // The console is cleared, not restored; its history is not part of the state.
                this.pctbPythonConsole.ClearConsole();

                this.SetSplitterRatio(state.SplitterRatio);
                this.UpdateTitle();
                this.UpdateButtonState();
            }
            finally
            {
                // Reset in finally, so a failed restore does not leave StateChanged permanently
                // muted.
                this._restoringState = false;
            }
        }
        private double GetSplitterRatio()
        {
            // A zero or negative height yields 0.75 instead of dividing by it. Otherwise, the
            // designer's 454 / 585 gives about 0.776.
            if (this.splitContainer1.Height <= 0)
                return 0.75;

            return (double)this.splitContainer1.SplitterDistance / this.splitContainer1.Height;
        }
        private void SetSplitterRatio(double ratio)
        {
            // Ratios outside the open range (0, 1) and a collapsed container are ignored.
            if (ratio <= 0 || ratio >= 1 || this.splitContainer1.Height <= 0)
                return;

            int distance = (int)Math.Round(this.splitContainer1.Height * ratio);
            // The largest distance that still leaves room for Panel2's minimum size and the
            // splitter. With the WinForms defaults of 25 and 4 at height 585, ratio 0.8 gives 468,
            // which lies within Panel1MinSize..556 and is kept.
            int maxDistance = this.splitContainer1.Height - this.splitContainer1.Panel2MinSize - this.splitContainer1.SplitterWidth;
            // If the minimums cannot both fit, the splitter is left where it is rather than being
            // set to an invalid distance.
            if (maxDistance < this.splitContainer1.Panel1MinSize)
                return;

            distance = Math.Max(this.splitContainer1.Panel1MinSize, Math.Min(maxDistance, distance));
            this.splitContainer1.SplitterDistance = distance;
        }
        private void OnStateChanged()
        {
            if (!this._restoringState)
                this.StateChanged?.Invoke();
        }

        #endregion
        #region Menu helpers

        private void ShowEditorFind()
        {
            // The editor is focused first, so find also works when the shortcut was pressed in the
            // console.
            this.petbPythonEditor.Focus();
            this.petbPythonEditor.ShowFind();
        }
        private void ShowEditorReplace()
        {
            this.petbPythonEditor.Focus();
            this.petbPythonEditor.ShowReplace();
        }
        private void ShowEditorGoToLine()
        {
            this.petbPythonEditor.Focus();
            this.petbPythonEditor.ShowGoToLine();
        }

        #endregion
        #region Private

        private void InitializeToolTips()
        {
            this.ttText.SetToolTip(this.btnNew, "New script");
            this.ttText.SetToolTip(this.btnOpen, "Open script");
            this.ttText.SetToolTip(this.btnSave, "Save script");
            this.ttText.SetToolTip(this.btnSaveAs, "Save script as");
            this.ttText.SetToolTip(this.btnUndo, "Undo");
            this.ttText.SetToolTip(this.btnRedo, "Redo");
            this.ttText.SetToolTip(this.btnRun, "Run script");
            this.ttText.SetToolTip(this.btnRunSelection, "Run selection");
            this.ttText.SetToolTip(this.btnRecordAndRun, "Record script into command history and run");
            this.ttText.SetToolTip(this.btnHelp, "Help");
            this.ttText.SetToolTip(this.btnClose, "Close Python panel");
        }
        private void NewScript()
        {
            // Stops if the user cancels the save prompt or the Save As dialog it may open.
            if (!this.SaveModifiedScriptIfNeeded())
                return;

            this.petbPythonEditor.ScriptText = this.GetDefaultScriptText();
            // Clearing the file name makes the next Save go through Save As.
            this.petbPythonEditor.FileName = "";
            this.petbPythonEditor.ClearModifiedFlag();
            this.petbPythonEditor.ClearErrorLine();
            this.UpdateTitle();
            this.UpdateButtonState();
            this.petbPythonEditor.Focus();
        }
        private void OpenScript()
        {
            if (!this.SaveModifiedScriptIfNeeded())
                return;

            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = PythonFileFilter;
                ofd.FileName = "";
                ofd.InitialDirectory = this.GetDialogInitialDirectory();
                DialogResult res = ofd.ShowDialog();
                // Runs before the result is checked, so focus comes back even when the dialog is
                // cancelled.
                this.GiveKeyboardBack();
                if (res != DialogResult.OK)
                    return;

                this.LoadScript(ofd.FileName);
            }
        }
        private void LoadScript(string fileName)
        {
            // Read as UTF-8; read errors propagate to the caller's catch, leaving the editor
            // unchanged.
            this.petbPythonEditor.ScriptText = File.ReadAllText(fileName, Encoding.UTF8);
            this.petbPythonEditor.FileName = fileName;
            this.petbPythonEditor.ClearModifiedFlag();
            this.petbPythonEditor.ClearErrorLine();
            this.UpdateLastScriptDirectory(fileName);
            this.UpdateTitle();
            this.UpdateButtonState();
            this.petbPythonEditor.Focus();
        }
        /// <summary>
        /// Returns false only when the Save As dialog is cancelled; with a known file name it
        /// writes straight to it.
        /// </summary>
        private bool SaveScript()
        {
            string fileName = this.petbPythonEditor.FileName;
            if (string.IsNullOrEmpty(fileName))
                return this.SaveScriptAs();

            this.SaveScript(fileName);
            return true;
        }
        private bool SaveScriptAs()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = PythonFileFilter;
                sfd.DefaultExt = "py";
                // Together with DefaultExt, appends ".py" when the user types a name without an
                // extension.
                sfd.AddExtension = true;
                sfd.FileName = this.GetSaveFileName();
                sfd.InitialDirectory = this.GetDialogInitialDirectory();
                DialogResult res = sfd.ShowDialog();
                this.GiveKeyboardBack();
                if (res != DialogResult.OK)
                    return false;

                this.SaveScript(sfd.FileName);
                return true;
            }
        }
        private void SaveScript(string fileName)
        {
            // The file name and modified flag are updated only after the write succeeds, so a
            // failed write leaves the script marked unsaved.
            File.WriteAllText(fileName, this.petbPythonEditor.ScriptText, Encoding.UTF8);
            this.petbPythonEditor.FileName = fileName;
            this.petbPythonEditor.ClearModifiedFlag();
            this.UpdateLastScriptDirectory(fileName);
            this.UpdateTitle();
            this.UpdateButtonState();
        }
        /// <summary>
        /// True means the caller may discard the current text: it is unmodified, the user chose No,
        /// or chose Yes and the save completed. False comes from Cancel, or from Yes followed by a
        /// cancelled Save As.
        /// </summary>
        private bool SaveModifiedScriptIfNeeded()
        {
            if (!this.petbPythonEditor.IsModified)
                return true;

            DialogResult res = CaeGlobals.MessageBoxes.ShowWarningQuestionYesNoCancel("Save changes to the current Python script?");
            this.GiveKeyboardBack();
            if (res == DialogResult.Cancel)
                return false;

            // Short-circuit: No returns true without saving; only Yes evaluates SaveScript.
            return res != DialogResult.Yes || this.SaveScript();
        }
        // Without a window manager nothing gives the panel's focused control its keyboard back when a dialog closes
        private void GiveKeyboardBack()
        {
            Control control = this;
            // Walks down the chain of active controls to the innermost focused one, for example
            // the editor inside splitContainer1 inside panBackground.
            while (control is ContainerControl container && container.ActiveControl != null)
                control = container.ActiveControl;
            control.Focus();
        }
        private string GetSaveFileName()
        {
            if (!string.IsNullOrEmpty(this.petbPythonEditor.FileName))
                return Path.GetFileName(this.petbPythonEditor.FileName);

            // Default suggestion when the script has never been saved.
            return "Script.py";
        }
        /// <summary>
        /// Tries the current file's folder, then the last used folder, and finally an empty string,
        /// which leaves the dialog at its own default.
        /// </summary>
        private string GetDialogInitialDirectory()
        {
            if (!string.IsNullOrEmpty(this.petbPythonEditor.FileName))
            {
                string directory = Path.GetDirectoryName(this.petbPythonEditor.FileName);
                if (Directory.Exists(directory))
                    return directory;
            }

            if (Directory.Exists(this._lastScriptDirectory))
                return this._lastScriptDirectory;

            return "";
        }
        private void UpdateLastScriptDirectory(string fileName)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (Directory.Exists(directory))
                this._lastScriptDirectory = directory;
        }
        private void UpdateTitle()
        {
            string fileName = this.petbPythonEditor.FileName;
            // An unsaved script shows the fixed title without an asterisk, even after edits.
            if (string.IsNullOrEmpty(fileName))
            {
                this.labTitle.Text = DefaultTitle;
                this.ttText.SetToolTip(this.labTitle, "Unsaved Python script");
            }
            else
            {
                // For example, "C:\s\mesh.py" with unsaved edits shows "mesh.py*", and the tooltip
                // holds the full path.
                string title = Path.GetFileName(fileName);
                if (this.petbPythonEditor.IsModified)
                    title += "*";
                this.labTitle.Text = title;
                this.ttText.SetToolTip(this.labTitle, fileName);
            }
        }
        private void UpdateButtonState()
        {
            this.btnUndo.Enabled = this.petbPythonEditor.CanUndo;
            this.btnRedo.Enabled = this.petbPythonEditor.CanRedo;
            // Whitespace-only text counts as empty and disables Run; Record and Run follows the
            // same rule.
            this.btnRun.Enabled = !string.IsNullOrWhiteSpace(this.petbPythonEditor.ScriptText);
            this.btnRecordAndRun.Enabled = this.btnRun.Enabled;
        }
        private string GetDefaultScriptText()
        {
            return "#PrePoMax Python Script" + Environment.NewLine +
                   "#The PrePoMax object is available as 'pmx'" + Environment.NewLine;
        }
        private void ExecuteEditorScript(string script, int errorLineOffset, bool record = false)
        {
            // Blank code is not sent to any handler, so neither the console nor the error marker
            // changes.
            if (string.IsNullOrWhiteSpace(script))
                return;

            // Removes the previous run's error marker before the new run, so a stale marker cannot
            // stay behind.
            this.petbPythonEditor.ClearErrorLine();
            PythonTextBoxCommandEventArgs args = new PythonTextBoxCommandEventArgs(script);
            try
            {
                if (record)
                    this.RecordAndExecuteScript?.Invoke(this.petbPythonEditor, args);
                else
                    this.ExecuteScript?.Invoke(this.petbPythonEditor, args);
            }
            catch (Exception ex)
            {
                // An exception thrown by the handler is turned into error text, so it reaches the
                // console the same way a Python error would.
                args.Output = "";
                args.Error = ex + Environment.NewLine;
                args.NeedMoreInput = false;
            }

            // The error line is only marked when a line number can be parsed from the error text;
            // other errors appear in the console alone.
            if (!string.IsNullOrEmpty(args.Error) && this.TryGetPythonErrorLine(args.Error, out int errorLine))
                this.petbPythonEditor.SetErrorLine(errorLine + errorLineOffset, args.Error);

            this.pctbPythonConsole.WriteExecutionResult(args.Output, args.Error);
        }
        /// <summary>
        /// Tries the traceback form 'File "&lt;string&gt;", line N' first, then the
        /// "&lt;string&gt;:N:" form at the start of a line.
        /// </summary>
        private bool TryGetPythonErrorLine(string error, out int lineNumber)
        {
            if (this.TryGetLastPythonErrorLine(error, "File \"<string>\", line (?<line>\\d+)", out lineNumber))
                return true;

            return this.TryGetLastPythonErrorLine(error, "(?m)^<string>:(?<line>\\d+):", out lineNumber);
        }
        private bool TryGetLastPythonErrorLine(string error, string pattern, out int lineNumber)
        {
            lineNumber = -1;
            MatchCollection matches = Regex.Matches(error, pattern);
            if (matches.Count == 0)
                return false;

            return int.TryParse(matches[matches.Count - 1].Groups["line"].Value, out lineNumber);
        }

        #endregion
        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            // Disposes the container that owns the tooltip.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places a row of 25-pixel buttons and the editor in the top panel and the console alone
        /// in the bottom panel. FixedPanel.Panel2 keeps the console height when the panel is
        /// resized, so the editor takes up the change.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labTitle = new Label();
            this.panBackground = new Panel();
            this.splitContainer1 = new SplitContainer();
            this.petbPythonEditor = new PythonEditorTextBox();
            this.pctbPythonConsole = new PythonConsoleTextBox();
            this.ttText = new ToolTip(this.components);
            this.btnHelp = new MenuStyleButton();
            this.btnRecordAndRun = new MenuStyleButton();
            this.btnSaveAs = new MenuStyleButton();
            this.btnRunSelection = new MenuStyleButton();
            this.btnRun = new MenuStyleButton();
            this.btnRedo = new MenuStyleButton();
            this.btnUndo = new MenuStyleButton();
            this.btnSave = new MenuStyleButton();
            this.btnOpen = new MenuStyleButton();
            this.btnNew = new MenuStyleButton();
            this.btnClose = new Button();
            this.panBackground.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labTitle
            // 
            this.labTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.labTitle.BackColor = SystemColors.Control;
            this.labTitle.Font = new Font("Segoe UI Semibold", 9F);
            this.labTitle.ForeColor = SystemColors.ControlText;
            this.labTitle.Location = new Point(256, 5);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new Size(503, 25);
            this.labTitle.TabIndex = 19;
            this.labTitle.Text = DefaultTitle;
            this.labTitle.TextAlign = ContentAlignment.MiddleCenter;
            this.labTitle.UseCompatibleTextRendering = true;
            // 
            // panBackground
            // 
            this.panBackground.Controls.Add(this.splitContainer1);
            this.panBackground.Dock = DockStyle.Fill;
            this.panBackground.Location = new Point(0, 0);
            this.panBackground.Name = "panBackground";
            this.panBackground.Size = new Size(789, 585);
            this.panBackground.TabIndex = 20;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.FixedPanel = FixedPanel.Panel2;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.btnHelp);
            this.splitContainer1.Panel1.Controls.Add(this.btnRecordAndRun);
            this.splitContainer1.Panel1.Controls.Add(this.btnSaveAs);
            this.splitContainer1.Panel1.Controls.Add(this.btnRunSelection);
            this.splitContainer1.Panel1.Controls.Add(this.btnRun);
            this.splitContainer1.Panel1.Controls.Add(this.btnRedo);
            this.splitContainer1.Panel1.Controls.Add(this.btnUndo);
            this.splitContainer1.Panel1.Controls.Add(this.btnSave);
            this.splitContainer1.Panel1.Controls.Add(this.btnOpen);
            this.splitContainer1.Panel1.Controls.Add(this.btnNew);
            this.splitContainer1.Panel1.Controls.Add(this.petbPythonEditor);
            this.splitContainer1.Panel1.Controls.Add(this.btnClose);
            this.splitContainer1.Panel1.Controls.Add(this.labTitle);
            this.splitContainer1.Panel2.Controls.Add(this.pctbPythonConsole);
            this.splitContainer1.Size = new Size(789, 585);
            this.splitContainer1.SplitterDistance = 454;
            this.splitContainer1.TabIndex = 21;
            // 
            // petbPythonEditor
            // 
            this.petbPythonEditor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.petbPythonEditor.Location = new Point(5, 33);
            this.petbPythonEditor.Name = "petbPythonEditor";
            this.petbPythonEditor.Size = new Size(779, 421);
            this.petbPythonEditor.TabIndex = 20;
            // 
            // pctbPythonConsole
            // 
            this.pctbPythonConsole.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.pctbPythonConsole.Location = new Point(5, 0);
            this.pctbPythonConsole.Name = "pctbPythonConsole";
            this.pctbPythonConsole.Size = new Size(779, 123);
            this.pctbPythonConsole.TabIndex = 20;
            // 
            // btnHelp
            // 
            this.btnHelp.BackColor = Color.White;
            this.btnHelp.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnHelp.FlatStyle = FlatStyle.Flat;
            this.btnHelp.Image = (Image)Properties.Resources.Help;
            this.btnHelp.Location = new Point(231, 5);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new Size(25, 25);
            this.btnHelp.TabIndex = 30;
            this.btnHelp.UseVisualStyleBackColor = false;
            this.btnHelp.Click += new EventHandler(this.btnHelp_Click);
            // 
            // btnRecordAndRun
            // 
            this.btnRecordAndRun.BackColor = Color.White;
            this.btnRecordAndRun.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnRecordAndRun.FlatStyle = FlatStyle.Flat;
            this.btnRecordAndRun.Image = (Image)Properties.Resources.RecordAndRun;
            this.btnRecordAndRun.Location = new Point(206, 5);
            this.btnRecordAndRun.Name = "btnRecordAndRun";
            this.btnRecordAndRun.Size = new Size(25, 25);
            this.btnRecordAndRun.TabIndex = 29;
            this.btnRecordAndRun.UseVisualStyleBackColor = false;
            this.btnRecordAndRun.Click += new EventHandler(this.btnRecordAndRun_Click);
            // 
            // btnSaveAs
            // 
            this.btnSaveAs.BackColor = Color.White;
            this.btnSaveAs.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnSaveAs.FlatStyle = FlatStyle.Flat;
            this.btnSaveAs.Image = (Image)Properties.Resources.Save_as;
            this.btnSaveAs.Location = new Point(81, 5);
            this.btnSaveAs.Name = "btnSaveAs";
            this.btnSaveAs.Size = new Size(25, 25);
            this.btnSaveAs.TabIndex = 28;
            this.btnSaveAs.UseVisualStyleBackColor = false;
            this.btnSaveAs.Click += new EventHandler(this.btnSaveAs_Click);
            // 
            // btnRunSelection
            // 
            this.btnRunSelection.BackColor = Color.White;
            this.btnRunSelection.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnRunSelection.FlatStyle = FlatStyle.Flat;
            this.btnRunSelection.Image = (Image)Properties.Resources.RunSelection;
            this.btnRunSelection.Location = new Point(181, 5);
            this.btnRunSelection.Name = "btnRunSelection";
            this.btnRunSelection.Size = new Size(25, 25);
            this.btnRunSelection.TabIndex = 27;
            this.btnRunSelection.UseVisualStyleBackColor = false;
            this.btnRunSelection.Click += new EventHandler(this.btnRunSelection_Click);
            // 
            // btnRun
            // 
            this.btnRun.BackColor = Color.White;
            this.btnRun.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnRun.FlatStyle = FlatStyle.Flat;
            this.btnRun.Image = (Image)Properties.Resources.Run;
            this.btnRun.Location = new Point(156, 5);
            this.btnRun.Name = "btnRun";
            this.btnRun.Size = new Size(25, 25);
            this.btnRun.TabIndex = 26;
            this.btnRun.UseVisualStyleBackColor = false;
            this.btnRun.Click += new EventHandler(this.btnRun_Click);
            // 
            // btnRedo
            // 
            this.btnRedo.BackColor = Color.White;
            this.btnRedo.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnRedo.FlatStyle = FlatStyle.Flat;
            this.btnRedo.Image = (Image)Properties.Resources.Redo;
            this.btnRedo.Location = new Point(131, 5);
            this.btnRedo.Name = "btnRedo";
            this.btnRedo.Size = new Size(25, 25);
            this.btnRedo.TabIndex = 25;
            this.btnRedo.UseVisualStyleBackColor = false;
            this.btnRedo.Click += new EventHandler(this.btnRedo_Click);
            // 
            // btnUndo
            // 
            this.btnUndo.BackColor = Color.White;
            this.btnUndo.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnUndo.FlatStyle = FlatStyle.Flat;
            this.btnUndo.Image = (Image)Properties.Resources.Undo;
            this.btnUndo.Location = new Point(106, 5);
            this.btnUndo.Name = "btnUndo";
            this.btnUndo.Size = new Size(25, 25);
            this.btnUndo.TabIndex = 24;
            this.btnUndo.UseVisualStyleBackColor = false;
            this.btnUndo.Click += new EventHandler(this.btnUndo_Click);
            // 
            // btnSave
            // 
            this.btnSave.BackColor = Color.White;
            this.btnSave.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnSave.FlatStyle = FlatStyle.Flat;
            this.btnSave.Image = (Image)Properties.Resources.Save;
            this.btnSave.Location = new Point(56, 5);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(25, 25);
            this.btnSave.TabIndex = 23;
            this.btnSave.UseVisualStyleBackColor = false;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // 
            // btnOpen
            // 
            this.btnOpen.BackColor = Color.White;
            this.btnOpen.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnOpen.FlatStyle = FlatStyle.Flat;
            this.btnOpen.Image = (Image)Properties.Resources.Open;
            this.btnOpen.Location = new Point(31, 5);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new Size(25, 25);
            this.btnOpen.TabIndex = 22;
            this.btnOpen.UseVisualStyleBackColor = false;
            this.btnOpen.Click += new EventHandler(this.btnOpen_Click);
            // 
            // btnNew
            // 
            this.btnNew.BackColor = Color.White;
            this.btnNew.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnNew.FlatStyle = FlatStyle.Flat;
            this.btnNew.Image = (Image)Properties.Resources.New;
            this.btnNew.Location = new Point(6, 5);
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new Size(25, 25);
            this.btnNew.TabIndex = 21;
            this.btnNew.UseVisualStyleBackColor = false;
            this.btnNew.Click += new EventHandler(this.btnNew_Click);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btnClose.BackColor = SystemColors.Control;
            this.btnClose.FlatAppearance.BorderColor = SystemColors.Control;
            this.btnClose.FlatAppearance.MouseDownBackColor = Color.FromArgb(241, 112, 122);
            this.btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 17, 35);
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.Image = (Image)Properties.Resources.Close;
            this.btnClose.Location = new Point(759, 5);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(25, 25);
            this.btnClose.TabIndex = 6;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            this.btnClose.MouseEnter += new EventHandler(this.btnClose_MouseEnter);
            this.btnClose.MouseLeave += new EventHandler(this.btnClose_MouseLeave);
            // 
            // PythonPanel
            // 
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(this.panBackground);
            this.Font = new Font("Segoe UI", 9F);
            this.Name = "PythonPanel";
            this.Size = new Size(789, 585);
            this.Resize += new EventHandler(this.PythonPanel_Resize);
            this.panBackground.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
