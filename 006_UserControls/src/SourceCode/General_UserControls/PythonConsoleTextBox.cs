/*
 * Hosts a FastColoredTextBox as an interactive Python console whose text is split into read-only
 * history and an editable input region after the current prompt. Two offsets, _promptStart and
 * _inputStart, mark where the last prompt and the user's input begin, and the key, paste and
 * text-change handlers check the selection against them so that user edits stay at or after
 * _inputStart. Enter moves the input into history and raises ExecuteCommand; the handler's output,
 * error and NeedMoreInput decide what is written and which prompt follows. Tab cycling and the
 * popup menu both get candidates from AutocompleteRequested. Edits made by the class itself set
 * _internalTextChange so the change guards let them through.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FastColoredTextBoxNS;

namespace UserControls
{
    /// <summary>
    /// Public members either forward to the inner text box or write to the console; all of them
    /// rely on _textBox, which the constructor creates.
    /// </summary>
    public class PythonConsoleTextBox : UserControl
    {
        /// <summary>
        /// Commands run from the input line, oldest first; blank commands and a repeat of the
        /// newest entry are not added.
        /// </summary>
        private readonly List<string> _commandHistory = new List<string>();
        /// <summary>
        /// Position while browsing history with Up/Down; a value equal to the history count means
        /// past the newest entry, shown as an empty input, and both browsing methods reset
        /// out-of-range values to that count.
        /// </summary>
        private int _historyIndex = -1;

        /// <summary>
        /// Absolute character offset of the first editable character, just after the prompt; text
        /// before it is treated as read-only output.
        /// </summary>
        private int _inputStart;
        /// <summary>
        /// Absolute offset where the current prompt begins; WriteConsoleText inserts text here so
        /// it appears above the prompt and the pending input.
        /// </summary>
        private int _promptStart;
        /// <summary>
        /// Copied from the handler's NeedMoreInput; it selects the continuation prompt and lets a
        /// multi-line paste ending in a newline submit its last, empty line.
        /// </summary>
        private bool _needMoreInput;
        /// <summary>
        /// True while this class edits the text itself; TextChanging, TextChangedDelayed and
        /// ProcessKeyPress return early then, so programmatic writes before _inputStart are not
        /// cancelled. Every setter resets it in a finally block so an exception cannot leave the
        /// guards off.
        /// </summary>
        private bool _internalTextChange;
        private bool _consoleInitialized;
        private bool _mouseSelecting;
        /// <summary>
        /// True only while ExecuteCommand handlers run; output written from inside a handler is
        /// appended at the end, because the next prompt has not been written yet.
        /// </summary>
        private bool _executingCommand;
        /// <summary>
        /// Start of the word being Tab-completed, relative to _inputStart; -1 means no Tab cycle is
        /// active.
        /// </summary>
        private int _lastCompletionReplaceStartLocal = -1;
        /// <summary>
        /// Sorted candidates of the active Tab cycle, emptied by ResetAutocomplete.
        /// </summary>
        private List<string> _lastCompletions = new List<string>();
        /// <summary>
        /// Index in _lastCompletions of the candidate last inserted by Tab; it wraps back to 0
        /// after the last one.
        /// </summary>
        private int _lastCompletionIndex = -1;

        /// <summary>
        /// Both prompts are four characters, so after AppendPrompt _inputStart is always
        /// _promptStart plus 4.
        /// </summary>
        private const string MainPrompt = ">>> ";
        private const string MorePrompt = "... ";

        private PythonConsoleFastTextBox _textBox;
        private AutocompleteMenu _autocompleteMenu;

        private ToolStripMenuItem _cutMenuItem;
        private ToolStripMenuItem _copyMenuItem;
        private ToolStripMenuItem _pasteMenuItem;
        private ToolStripMenuItem _selectAllMenuItem;
        private ToolStripMenuItem _clearMenuItem;

        /// <summary>
        /// Styles are applied to ranges after text is written and are disposed in Dispose.
        /// </summary>
        private readonly TextStyle _promptStyle = new TextStyle(Brushes.DarkBlue, null, FontStyle.Bold);
        private readonly TextStyle _outputStyle = new TextStyle(Brushes.Black, null, FontStyle.Regular);
        private readonly TextStyle _errorStyle = new TextStyle(Brushes.DarkRed, null, FontStyle.Regular);
        private readonly TextStyle _introStyle = new TextStyle(Brushes.DarkGreen, null, FontStyle.Italic);

        private readonly PythonTextBoxSyntaxHighlighter _syntaxHighlighter = new PythonTextBoxSyntaxHighlighter();

        /// <summary>
        /// Recorded when a Tab cycle starts; the expression is compared by
        /// CanContinueCompletionCycle to decide whether the next Tab continues the cycle.
        /// </summary>
        private string _lastCompletionKey;
        private string _lastCompletionExpression;
        private string _lastCompletionOriginalPrefix;

        /// <summary>
        /// Raised once per submitted line with the input text; handlers report back through Output,
        /// Error and NeedMoreInput on the arguments, and an exception thrown by a handler is shown
        /// as error text instead.
        /// </summary>
        public event EventHandler<PythonTextBoxCommandEventArgs> ExecuteCommand;
        /// <summary>
        /// Raised with the expression and prefix before the caret; handlers put the candidates in
        /// Completions, and a null or empty list means nothing is offered.
        /// </summary>
        public event EventHandler<PythonTextBoxAutocompleteEventArgs> AutocompleteRequested;

        /// <summary>
        /// InitializeComponent must run first because InitializeConsoleControl configures the
        /// _textBox it creates; the intro text and prompt only appear once InitializeConsole or
        /// ClearConsole is called.
        /// </summary>
        public PythonConsoleTextBox()
        {
            InitializeComponent();
            InitializeConsoleControl();
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public string CurrentInput
        {
            get
            {
                // Guards Substring when the text is shorter than _inputStart, for example after
                // the Text setter replaced the contents.
                if (_textBox.TextLength < _inputStart)
                    return "";

                // Everything from _inputStart to the end is the input; if the prompt ends at
                // offset 40 and the text is 43 long, the last three characters are returned.
                return _textBox.Text.Substring(_inputStart);
            }
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int TextLength
        {
            get { return _textBox.TextLength; }
        }

        public override string Text
        {
            get { return _textBox.Text; }
            // The setter replaces the whole text without updating _promptStart or _inputStart, so
            // the input region is then whatever lies past the old offset.
            set { _textBox.Text = value; }
        }

        public override Font Font
        {
            get { return base.Font; }
            set
            {
                base.Font = value;

                // The null checks let the setter run before the inner controls have been created.
                if (_textBox != null)
                    _textBox.Font = value;

                if (_autocompleteMenu != null)
                    _autocompleteMenu.Font = value;
            }
        }

        /// <summary>
        /// The default matches the border InitializeConsoleControl sets, so the designer does not
        /// serialize it unchanged.
        /// </summary>
        [System.ComponentModel.DefaultValue(BorderStyle.FixedSingle)]
        public BorderStyle BorderStyle
        {
            get { return _textBox.BorderStyle; }
            set { _textBox.BorderStyle = value; }
        }

        [System.ComponentModel.DefaultValue(true)]
        public bool WordWrap
        {
            get { return _textBox.WordWrap; }
            set { _textBox.WordWrap = value; }
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool ReadOnly
        {
            get { return _textBox.ReadOnly; }
            set { _textBox.ReadOnly = value; }
        }

        /// <summary>
        /// Hides Control.Focused to report the inner box, since keyboard focus sits in the child
        /// control and not in this container.
        /// </summary>
        public new bool Focused
        {
            get { return _textBox.Focused; }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            _textBox = new PythonConsoleFastTextBox(this);

            _textBox.Dock = DockStyle.Fill;
            _textBox.Name = "fctbConsole";
            _textBox.TabIndex = 0;

            this.Name = "PythonConsoleTextBox";
            this.Size = new Size(400, 250);

            this.Controls.Add(_textBox);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Custom language leaves all colouring to _syntaxHighlighter, and AcceptsTab keeps Tab in
        /// the box so ProcessKeyDown can use it for completion.
        /// </summary>
        private void InitializeConsoleControl()
        {
            _textBox.Language = Language.Custom;
            _textBox.ShowLineNumbers = false;
            _textBox.WordWrap = true;
            _textBox.AcceptsTab = true;
            _textBox.AutoIndent = false;
            _textBox.Font = new Font("Consolas", 10F);
            _textBox.AllowDrop = false;
            _textBox.BorderStyle = BorderStyle.FixedSingle;
            _textBox.ContextMenuStrip = CreateContextMenu();
            // The menu is bound to the inner box and shares its font through the Font setter.
            _autocompleteMenu = PythonTextBoxAutocompleteMenuHelper.Create(_textBox);

            // TextChanging cancels user edits that reach before _inputStart; TextChangedDelayed
            // highlights changed text and refreshes an open menu.
            _textBox.TextChanging += PythonConsoleTextBox_TextChanging;
            _textBox.TextChangedDelayed += PythonConsoleTextBox_TextChangedDelayed;
        }

        /// <summary>
        /// One-shot: later calls do nothing, so ClearConsole is the way to reset the console
        /// afterwards.
        /// </summary>
        public void InitializeConsole()
        {
            if (_consoleInitialized)
                return;

            _consoleInitialized = true;
            ClearConsole();
            Focus();
        }

        /// <summary>
        /// Rebuilds the console from scratch: intro line, then a fresh main prompt; the command
        /// history is kept, but browsing restarts after its newest entry and any continuation state
        /// is dropped.
        /// </summary>
        public void ClearConsole()
        {
            // The guard must be on, or TextChanging could cancel the clear because the selection
            // may lie before _inputStart.
            _internalTextChange = true;
            try
            {
                _textBox.Clear();

                AppendConsoleText(
                    "#Python Interactive Console" + Environment.NewLine,
                    _introStyle);

                _needMoreInput = false;
                AppendPrompt(MainPrompt);
            }
            finally
            {
                _internalTextChange = false;
            }

            // Moves browsing past the newest entry so the next Up shows the most recent command.
            _historyIndex = _commandHistory.Count;
            HideAutocompleteList();
            ResetAutocomplete();

        }

        /// <summary>
        /// Builds the right-click menu; the four editing items show their usual shortcuts, Clear
        /// Console has none, and Opening enables each item from the current selection and
        /// clipboard.
        /// </summary>
        private ContextMenuStrip CreateContextMenu()
        {
            var menu = new ContextMenuStrip();

            _cutMenuItem = new ToolStripMenuItem("Cut");
            _copyMenuItem = new ToolStripMenuItem("Copy");
            _pasteMenuItem = new ToolStripMenuItem("Paste");
            _selectAllMenuItem = new ToolStripMenuItem("Select All");
            _clearMenuItem = new ToolStripMenuItem("Clear Console");

            _cutMenuItem.ShortcutKeys = Keys.Control | Keys.X;
            _copyMenuItem.ShortcutKeys = Keys.Control | Keys.C;
            _pasteMenuItem.ShortcutKeys = Keys.Control | Keys.V;
            _selectAllMenuItem.ShortcutKeys = Keys.Control | Keys.A;

            _cutMenuItem.Click += ContextMenuCut_Click;
            _copyMenuItem.Click += ContextMenuCopy_Click;
            _pasteMenuItem.Click += ContextMenuPaste_Click;
            _selectAllMenuItem.Click += ContextMenuSelectAll_Click;
            _clearMenuItem.Click += ContextMenuClear_Click;

            menu.Items.Add(_cutMenuItem);
            menu.Items.Add(_copyMenuItem);
            menu.Items.Add(_pasteMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_selectAllMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(_clearMenuItem);

            menu.Opening += ContextMenu_Opening;

            return menu;
        }

        /// <summary>
        /// Null or empty text is ignored; outside a command handler the text goes in before the
        /// current prompt, so the prompt and any half-typed input move down unchanged, and the
        /// caret then moves to the end.
        /// </summary>
        public void WriteOutput(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            _internalTextChange = true;

            try
            {
                WriteConsoleText(text, _outputStyle);
                MoveCaretToEnd();
            }
            finally
            {
                _internalTextChange = false;
            }
        }

        /// <summary>
        /// Same path as WriteOutput, with the error style.
        /// </summary>
        public void WriteError(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;

            _internalTextChange = true;

            try
            {
                WriteConsoleText(text, _errorStyle);
                MoveCaretToEnd();
            }
            finally
            {
                _internalTextChange = false;
            }
        }

        public void WriteLine(string text)
        {
            // A null text still writes a line break, because null concatenated with NewLine gives
            // just the NewLine.
            WriteOutput(text + Environment.NewLine);
        }

        /// <summary>
        /// Appends at the end a line break, the output, the error and a new main prompt; nothing is
        /// written when both strings are null or empty.
        /// </summary>
        public void WriteExecutionResult(string output, string error)
        {
            if (string.IsNullOrEmpty(output) && string.IsNullOrEmpty(error))
                return;

            _internalTextChange = true;

            try
            {
                // Riga vuota/prompt corrente separato dal risultato precedente.
                AppendConsoleText(Environment.NewLine, _outputStyle);

                if (!string.IsNullOrEmpty(output))
                    AppendConsoleText(output, _outputStyle);

                // Adds a line break only when both parts are present and neither already supplies
                // one, so the error starts on its own line; output "3" with error "Traceback"
                // gives "3", a break, then "Traceback".
                if (!string.IsNullOrEmpty(output) &&
                    !output.EndsWith(Environment.NewLine) &&
                    !string.IsNullOrEmpty(error) &&
                    !error.StartsWith(Environment.NewLine))
                {
                    AppendConsoleText(Environment.NewLine, _outputStyle);
                }

                if (!string.IsNullOrEmpty(error))
                    AppendConsoleText(error, _errorStyle);

                // A finished result always ends any continuation block, so the main prompt
                // follows.
                _needMoreInput = false;
                AppendPrompt(MainPrompt);
            }
            finally
            {
                _internalTextChange = false;
            }

            // The input line has moved, so an open menu and any Tab cycle no longer apply.
            HideAutocompleteList();
            ResetAutocomplete();
        }

        /// <summary>
        /// Hides Control.Focus to focus the inner box, which is where typing happens.
        /// </summary>
        public new bool Focus()
        {
            return _textBox.Focus();
        }

        /// <summary>
        /// Returns true when the console handled the key itself, usually with SuppressKeyPress set,
        /// and false to let the text box run its default handling. The order matters: open-menu
        /// checks come first, then console shortcuts, then the read-only guard, and any key
        /// reaching the end closes the menu. Alt combinations always pass through untouched.
        /// </summary>
        internal bool ProcessKeyDown(KeyEventArgs e)
        {
            if (e.Alt)
                return false;

            // I tasti freccia quando il menu autocomplete è aperto
            // devono andare al ToolStrip, non alla console.
            if (IsAutocompleteMenuVisible() &&
                IsAutocompleteMenuKey(e.KeyCode))
            {
                return false;
            }

            // With the menu open, '.' or '(' is handled by TryAutocompleteCommitAndInsert before
            // any other rule.
            if (IsAutocompleteMenuVisible() &&
                TryAutocompleteCommitAndInsert(e))
            {
                return true;
            }

            // Modifiers and shifted printable keys pass through without reaching the code at the
            // end that closes the menu, so typing capitals keeps the list open.
            if (IsAutocompleteMenuVisible() &&
                IsAutocompletePassThroughKey(e))
            {
                return false;
            }

            // Tab with the menu open already returned false above, so here it always drives the
            // completion cycle.
            if (e.KeyCode == Keys.Tab)
            {
                CompleteCurrentInput();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.Control && e.KeyCode == Keys.Space)
            {
                ShowAutocompleteList(forced: true);
                e.SuppressKeyPress = true;
                return true;
            }

            // Ctrl+C is always handled here, so the default handler never runs; with no selection
            // it does nothing.
            if (e.Control && e.KeyCode == Keys.C)
            {
                // Se c'è una selezione, Ctrl+C copia la selezione,
                // anche se almeno parte della selezione è output.
                // Non modifica la console.
                if (_textBox.SelectionLength > 0)
                    _textBox.Copy();

                e.SuppressKeyPress = true;
                return true;
            }

            // Selects only the input, while the context menu's Select All selects all text.
            if (e.Control && e.KeyCode == Keys.A)
            {
                SelectCurrentInput();
                e.SuppressKeyPress = true;
                return true;
            }

            // Returning false lets the text box cut normally; TextChanging still guards the
            // removal.
            if (e.Control && e.KeyCode == Keys.X)
            {
                ResetAutocomplete();

                if (!IsSelectionFullyInInput())
                {
                    // Ctrl+X su output viene ignorato.
                    e.SuppressKeyPress = true;
                    return true;
                }

                // Ctrl+X su input = comportamento normale.
                return false;
            }

            // Both paste shortcuts go through PasteIntoInputOnly, which can execute pasted lines
            // as commands.
            if (e.Control && e.KeyCode == Keys.V)
            {
                ResetAutocomplete();
                PasteIntoInputOnly();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.Shift && e.KeyCode == Keys.Insert)
            {
                ResetAutocomplete();
                PasteIntoInputOnly();
                e.SuppressKeyPress = true;
                return true;
            }

            // Enter never inserts a line break; it always submits the input, so the input line
            // holds no typed line breaks.
            if (e.KeyCode == Keys.Return)
            {
                ResetAutocomplete();
                ExecuteCurrentInput();
                e.SuppressKeyPress = true;
                return true;
            }

            // Stops Backspace from erasing the prompt, for example with the caret right at
            // _inputStart and nothing selected.
            if (e.KeyCode == Keys.Back && !CanBackspace())
            {
                ResetAutocomplete();
                e.SuppressKeyPress = true;
                return true;
            }

            // Stops Delete outside the input and at the very end of the text, where there is
            // nothing after the caret to remove.
            if (e.KeyCode == Keys.Delete && !CanDelete())
            {
                ResetAutocomplete();
                e.SuppressKeyPress = true;
                return true;
            }

            // Up and Down browse history only while the selection is in the input; otherwise they
            // fall through and move through the output.
            if (e.KeyCode == Keys.Up && IsSelectionFullyInInput())
            {
                ResetAutocomplete();
                ShowPreviousHistoryItem();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.KeyCode == Keys.Down && IsSelectionFullyInInput())
            {
                ResetAutocomplete();
                ShowNextHistoryItem();
                e.SuppressKeyPress = true;
                return true;
            }

            // Home goes to the start of the input rather than the line start, so the caret stops
            // after the prompt. Shift+Home selects from _inputStart to the old selection end: with
            // _inputStart 40 and the caret at 45, the selection becomes offset 40, length 5.
            if (e.KeyCode == Keys.Home &&
                !e.Control &&
                _textBox.SelectionStart >= _inputStart)
            {
                if (e.Shift)
                {
                    int oldEnd = _textBox.SelectionStart + _textBox.SelectionLength;

                    _textBox.SelectionStart = _inputStart;
                    _textBox.SelectionLength = Math.Max(0, oldEnd - _inputStart);
                    _textBox.DoSelectionVisible();
                    _textBox.Invalidate();
                }
                else
                {
                    MoveCaretToInputStart();
                }

                e.SuppressKeyPress = true;
                return true;
            }

            // While the selection touches read-only text, only navigation, Ctrl+C and the Shift
            // and Ctrl keys themselves get through; every other key is swallowed.
            if (!IsSelectionFullyInInput())
            {
                bool navigationKey =
                    e.KeyCode == Keys.Left ||
                    e.KeyCode == Keys.Right ||
                    e.KeyCode == Keys.Up ||
                    e.KeyCode == Keys.Down ||
                    e.KeyCode == Keys.Home ||
                    e.KeyCode == Keys.End ||
                    e.KeyCode == Keys.PageUp ||
                    e.KeyCode == Keys.PageDown;

                bool copyKey = e.Control && e.KeyCode == Keys.C;

                if (!navigationKey &&
                    !copyKey &&
                    e.KeyCode != Keys.ShiftKey &&
                    e.KeyCode != Keys.ControlKey)
                {
                    e.SuppressKeyPress = true;
                    return true;
                }
            }

            // Any other key ends the Tab cycle and closes the menu before the text box handles it.
            HideAutocompleteList();
            ResetAutocomplete();


            return false;
        }

        /// <summary>
        /// Runs per typed character: it blocks typing outside the input, lets '(' commit the
        /// focused menu item before the character lands, and schedules a menu refresh after trigger
        /// characters.
        /// </summary>
        internal void ProcessKeyPress(KeyPressEventArgs e)
        {
            if (_internalTextChange)
                return;

            if (!IsSelectionFullyInInput())
            {
                e.Handled = true;
                return;
            }

            // OnSelecting is called before the '(' is inserted, so the chosen item comes first and
            // the parenthesis follows it.
            if (IsAutocompleteMenuVisible() &&
                IsAutocompleteCommitAndContinueCharacter(e.KeyChar))
            {
                _autocompleteMenu.OnSelecting();
            }

            if (IsAutocompleteTriggerCharacter(e.KeyChar))
            {
                // BeginInvoke needs a window handle, and deferring the call lets the typed
                // character reach the text before CurrentInput is read.
                if (this.IsHandleCreated)
                {
                    this.BeginInvoke(
                        (MethodInvoker)ShowAutocompleteListAfterTextInput);
                }

                return;
            }

            // Any other printable character closes the menu after it has been inserted; control
            // characters leave it as it is.
            if (!char.IsControl(e.KeyChar) && this.IsHandleCreated)
                this.BeginInvoke((MethodInvoker)HideAutocompleteList);
        }

        internal void ProcessMouseDown(MouseEventArgs e)
        {
            _mouseSelecting = true;
        }

        internal void ProcessMouseUp(MouseEventArgs e)
        {
            _mouseSelecting = false;
        }

        internal void ProcessSelectionChanged()
        {
            if (_internalTextChange)
                return;
        }

        /// <summary>
        /// Cancels any user edit whose selection reaches before _inputStart, covering edits that
        /// get past the key handlers.
        /// </summary>
        private void PythonConsoleTextBox_TextChanging(object sender, TextChangingEventArgs e)
        {
            if (_internalTextChange)
                return;

            if (!IsSelectionFullyInInput())
                e.Cancel = true;
        }

        private void PythonConsoleTextBox_TextChangedDelayed(object sender, TextChangedEventArgs e)
        {
            if (_internalTextChange)
                return;

            // Only the changed range is re-highlighted, not the whole text.
            HighlightPythonSyntax(e.ChangedRange);

            // An open menu is rebuilt so its list follows what has just been typed; a closed menu
            // stays closed.
            if (IsAutocompleteMenuVisible())
                ShowAutocompleteList(false);
        }

        /// <summary>
        /// Cut is enabled only for a selection inside the input, Copy for any selection, and Paste
        /// when the clipboard has text and the selection is in the input or starts inside the
        /// current prompt.
        /// </summary>
        private void ContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            bool hasSelection = _textBox.SelectionLength > 0;

            _cutMenuItem.Enabled =
                hasSelection &&
                IsSelectionFullyInInput();

            _copyMenuItem.Enabled = hasSelection;

            _pasteMenuItem.Enabled =
                Clipboard.ContainsText() &&
                CanPasteIntoCurrentInputSelection();

            _selectAllMenuItem.Enabled = _textBox.TextLength > 0;
            _clearMenuItem.Enabled = _textBox.TextLength > 0;
        }

        /// <summary>
        /// Cuts only a non-empty selection lying in the input region.
        /// </summary>
        private void ContextMenuCut_Click(object sender, EventArgs e)
        {
            if (!IsSelectionFullyInInput())
                return;

            if (_textBox.SelectionLength == 0)
                return;

            _textBox.Cut();
        }

        private void ContextMenuCopy_Click(object sender, EventArgs e)
        {
            if (_textBox.SelectionLength == 0)
                return;

            _textBox.Copy();
        }

        private void ContextMenuPaste_Click(object sender, EventArgs e)
        {
            PasteIntoInputOnly();
        }

        private void ContextMenuSelectAll_Click(object sender, EventArgs e)
        {
            // Selects all text, output included, so until the caret returns to the input the
            // read-only guard blocks editing keys.
            _textBox.SelectAll();
        }

        private void ContextMenuClear_Click(object sender, EventArgs e)
        {
            ClearConsole();
        }

        private void HighlightPythonSyntax(Range range)
        {
            _syntaxHighlighter.Highlight(range);
        }

        /// <summary>
        /// Collapses the selection at the given absolute offset and scrolls so the caret is
        /// visible.
        /// </summary>
        private void MoveCaretToEndOfInsertedText(int caretPosition)
        {
            _textBox.SelectionStart = caretPosition;
            _textBox.SelectionLength = 0;
            _textBox.DoCaretVisible();
        }

        /// <summary>
        /// Submits the input: records it in history, ends the input line with a break, raises
        /// ExecuteCommand with _executingCommand set so handler writes append at the end, then
        /// writes the handler's output, error and the next prompt. If the selection is outside the
        /// input, Enter does nothing.
        /// </summary>
        private void ExecuteCurrentInput()
        {
            if (!IsSelectionFullyInInput())
                return;

            string command = CurrentInput;

            // The command is captured before the line break is appended, so the history holds the
            // text without it.
            AddCommandToHistory(command);

            _internalTextChange = true;
            try
            {
                // La riga dell'input resta nella console.
                // Se il comando produce output, inizierà nella riga successiva.
                AppendConsoleText(Environment.NewLine, _outputStyle);
            }
            finally
            {
                _internalTextChange = false;
            }

            PythonTextBoxCommandEventArgs ea = new PythonTextBoxCommandEventArgs(command);

            _executingCommand = true;
            try
            {
                EventHandler<PythonTextBoxCommandEventArgs> handler = ExecuteCommand;

                if (handler != null)
                    handler(this, ea);
            }
            catch (Exception ex)
            {
                // A throwing handler's partial results are discarded and replaced by the exception
                // text as an error.
                ea.Output = "";
                ea.Error = ex.ToString() + Environment.NewLine;
                ea.NeedMoreInput = false;
            }
            finally
            {
                _executingCommand = false;
            }

            _internalTextChange = true;
            try
            {
                if (!string.IsNullOrEmpty(ea.Output))
                    AppendConsoleText(ea.Output, _outputStyle);

                if (!string.IsNullOrEmpty(ea.Error))
                    AppendConsoleText(ea.Error, _errorStyle);

                _needMoreInput = ea.NeedMoreInput;
                // NeedMoreInput from the handler selects the continuation prompt for the next
                // line.
                AppendPrompt(_needMoreInput ? MorePrompt : MainPrompt);
            }
            finally
            {
                _internalTextChange = false;
            }
        }

        /// <summary>
        /// Inserts text just before the current prompt and shifts both offsets by what was added.
        /// With _promptStart 50 and _inputStart 54, text adding 3 characters is styled over 50 to
        /// 53, the prompt moves to 53 and the input to 57. The shift is measured from TextLength
        /// rather than text.Length, so the offsets follow however many characters the box actually
        /// added.
        /// </summary>
        private void WriteConsoleText(string text, Style style)
        {
            // During a command the new prompt does not exist yet, so the text simply goes at the
            // end.
            if (_executingCommand)
            {
                AppendConsoleText(text, style);
                return;
            }

            int oldLength = _textBox.TextLength;

            _textBox.SelectionStart = _promptStart;
            _textBox.SelectionLength = 0;
            _textBox.InsertText(text);

            int delta = _textBox.TextLength - oldLength;

            _textBox.SelectionStart = _promptStart;
            _textBox.SelectionLength = delta;
            _textBox.Selection.SetStyle(style);

            _promptStart += delta;
            _inputStart += delta;
        }

        private void AppendPrompt(string prompt)
        {
            // The prompt starts at the current end: with the text 100 long, _promptStart is 100
            // and _inputStart becomes 104.
            _promptStart = _textBox.TextLength;

            AppendConsoleText(prompt, _promptStyle);

            _inputStart = _textBox.TextLength;

            MoveCaretToEnd();
        }

        /// <summary>
        /// Styles exactly the appended range by comparing the length before and after, then leaves
        /// the caret collapsed at the end; empty text changes nothing.
        /// </summary>
        private void AppendConsoleText(string text, Style style)
        {
            if (string.IsNullOrEmpty(text))
                return;

            int oldLength = _textBox.TextLength;

            _textBox.AppendText(text);

            int newLength = _textBox.TextLength;

            _textBox.SelectionStart = oldLength;
            _textBox.SelectionLength = newLength - oldLength;
            _textBox.Selection.SetStyle(style);

            _textBox.SelectionStart = newLength;
            _textBox.SelectionLength = 0;
        }

        /// <summary>
        /// Pastes clipboard text into the input, first turning CRLF and lone CR into LF. A single
        /// line is inserted at the selection. With several lines, each but the last is inserted and
        /// executed in turn; the last is left as pending input unless the text ended with a break
        /// while the console waits for more input, in which case that empty last line is submitted
        /// to end the block.
        /// </summary>
        private void PasteIntoInputOnly()
        {
            if (!Clipboard.ContainsText())
                return;

            // A selection starting in output or before the current prompt cancels the paste; one
            // touching the prompt is trimmed to the input.
            if (!PrepareSelectionForInputPaste())
                return;

            string text = Clipboard.GetText();
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");

            if (!text.Contains("\n"))
            {
                _textBox.InsertText(text);
                return;
            }

            bool endsWithNewLine = text.EndsWith("\n");
            string[] lines = text.Split(new[] { '\n' });

            // Each ExecuteCurrentInput leaves the caret after a new prompt, so the next line is
            // inserted into the fresh input. Pasting "a = 1\nb = 2" runs "a = 1" and leaves "b =
            // 2" typed.
            for (int i = 0; i < lines.Length; i++)
            {
                _textBox.InsertText(lines[i]);

                if (i < lines.Length - 1)
                {
                    ExecuteCurrentInput();
                    continue;
                }

                // For a block ending in a break, such as "for i in x:\n    f(i)\n", the split
                // leaves a final empty line, which is submitted only if the handler asked for more
                // input.
                if (endsWithNewLine && _needMoreInput)
                {
                    ExecuteCurrentInput();
                }
            }
        }

        /// <summary>
        /// A selection inside the input may always be deleted; otherwise the caret must be past
        /// _inputStart so the prompt's last character is kept.
        /// </summary>
        private bool CanBackspace()
        {
            if (!IsSelectionFullyInInput())
                return false;

            if (_textBox.SelectionLength > 0)
                return true;

            return _textBox.SelectionStart > _inputStart;
        }

        /// <summary>
        /// A selection inside the input may always be deleted; otherwise there must be a character
        /// after the caret within the input.
        /// </summary>
        private bool CanDelete()
        {
            if (!IsSelectionFullyInInput())
                return false;

            if (_textBox.SelectionLength > 0)
                return true;

            return _textBox.SelectionStart >= _inputStart &&
                   _textBox.SelectionStart < _textBox.TextLength;
        }

        /// <summary>
        /// A caret exactly at _inputStart counts as inside, so typing right after the prompt is
        /// allowed.
        /// </summary>
        private bool IsSelectionFullyInInput()
        {
            int start = _textBox.SelectionStart;
            int end = start + _textBox.SelectionLength;

            return start >= _inputStart && end >= _inputStart;
        }

        /// <summary>
        /// Also accepts a selection that starts within the current prompt's four characters: with
        /// the prompt at 50 and input at 54, a selection starting at 52 qualifies and one starting
        /// at 48 does not.
        /// </summary>
        private bool CanPasteIntoCurrentInputSelection()
        {
            if (IsSelectionFullyInInput())
                return true;

            int selectionStart = _textBox.SelectionStart;
            int selectionEnd = selectionStart + _textBox.SelectionLength;

            return selectionStart >= _promptStart &&
                   selectionStart < _inputStart &&
                   selectionEnd >= _promptStart;
        }

        /// <summary>
        /// Trims a selection that starts in the prompt so it starts at _inputStart and keeps its
        /// end: offset 52 with length 5 becomes 54 with length 3, and an end before _inputStart
        /// leaves a caret there.
        /// </summary>
        private bool PrepareSelectionForInputPaste()
        {
            if (IsSelectionFullyInInput())
                return true;

            if (!CanPasteIntoCurrentInputSelection())
                return false;

            // Incolla l'intera clipboard nella riga di input solo quando parte
            // della selezione tocca il prompt corrente.
            int oldEnd = _textBox.SelectionStart + _textBox.SelectionLength;

            _textBox.SelectionStart = _inputStart;
            _textBox.SelectionLength = Math.Max(0, oldEnd - _inputStart);
            _textBox.DoSelectionVisible();
            _textBox.Invalidate();

            return true;
        }

        /// <summary>
        /// Blank or whitespace-only commands are not stored, a command equal to the newest entry is
        /// not added again, and in every case browsing restarts after the newest entry.
        /// </summary>
        private void AddCommandToHistory(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                _historyIndex = _commandHistory.Count;
                return;
            }

            if (_commandHistory.Count == 0 ||
                _commandHistory[_commandHistory.Count - 1] != command)
            {
                _commandHistory.Add(command);
            }

            _historyIndex = _commandHistory.Count;
        }

        /// <summary>
        /// Steps back one entry and stops at the oldest: with history [a, b] and index 2, Up shows
        /// b, then a, then a again.
        /// </summary>
        private void ShowPreviousHistoryItem()
        {
            if (_commandHistory.Count == 0)
                return;

            if (_historyIndex < 0 || _historyIndex > _commandHistory.Count)
                _historyIndex = _commandHistory.Count;

            if (_historyIndex > 0)
                _historyIndex--;

            ReplaceCurrentInput(_commandHistory[_historyIndex]);
        }

        /// <summary>
        /// Steps forward and clears the input past the newest entry: with history [a, b] and index
        /// 0, Down shows b, then an empty input, which further Downs keep.
        /// </summary>
        private void ShowNextHistoryItem()
        {
            if (_commandHistory.Count == 0)
                return;

            if (_historyIndex < 0 || _historyIndex >= _commandHistory.Count)
            {
                _historyIndex = _commandHistory.Count;
                ReplaceCurrentInput("");
                return;
            }

            _historyIndex++;

            if (_historyIndex < _commandHistory.Count)
                ReplaceCurrentInput(_commandHistory[_historyIndex]);
            else
                ReplaceCurrentInput("");
        }

        /// <summary>
        /// Replaces everything from _inputStart to the end, with the guard set so the change
        /// handlers let the edit through, and leaves the caret at the end.
        /// </summary>
        private void ReplaceCurrentInput(string text)
        {
            _internalTextChange = true;
            try
            {
                _textBox.SelectionStart = _inputStart;
                _textBox.SelectionLength = _textBox.TextLength - _inputStart;
                _textBox.InsertText(text);
                MoveCaretToEnd();
            }
            finally
            {
                _internalTextChange = false;
            }
        }

        /// <summary>
        /// Selection from _inputStart to the end of the text; an empty input gives a caret at
        /// _inputStart.
        /// </summary>
        private void SelectCurrentInput()
        {
            _textBox.SelectionStart = _inputStart;
            _textBox.SelectionLength = _textBox.TextLength - _inputStart;
        }

        private void MoveCaretToInputStart()
        {
            _textBox.SelectionStart = _inputStart;
            _textBox.SelectionLength = 0;
            _textBox.DoCaretVisible();
            _textBox.Invalidate();
        }

        private void MoveCaretToEnd()
        {
            _textBox.SelectionStart = _textBox.TextLength;
            _textBox.SelectionLength = 0;
            _textBox.DoCaretVisible();
        }

        /// <summary>
        /// Unhooks the text-change handlers before disposing the styles, highlighter, menu and
        /// inner box; the menu is null-checked before disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _textBox.TextChanging -= PythonConsoleTextBox_TextChanging;
                _textBox.TextChangedDelayed -= PythonConsoleTextBox_TextChangedDelayed;

                _promptStyle.Dispose();
                _outputStyle.Dispose();
                _errorStyle.Dispose();
                _introStyle.Dispose();
                _syntaxHighlighter.Dispose();

                _autocompleteMenu?.Dispose();
                _textBox.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Tab completion: the caret is clamped into the input and the helper splits the text
        /// before it into expression, prefix and replace start. A new cycle fetches candidates,
        /// sorts them case-insensitively and inserts the first; a continued cycle inserts the next,
        /// wrapping around. Text after the caret is kept. Example: start 3, caret 5, candidates
        /// [path, pardir] sort to [pardir, path]; the first Tab inserts "pardir", and if the helper
        /// again reports start 3 and the same expression, the next Tab inserts "path".
        /// </summary>
        private void CompleteCurrentInput()
        {
            string currentInput = CurrentInput;

            int localCaret = _textBox.SelectionStart - _inputStart;
            if (localCaret < 0)
                localCaret = 0;
            if (localCaret > currentInput.Length)
                localCaret = currentInput.Length;

            PythonTextBoxCompletionHelper.GetCompletionExpression(
                currentInput.Substring(0, localCaret),
                out string expression,
                out string originalPrefix,
                out int replaceStartLocal);

            // Nothing before the caret to complete, so Tab does nothing.
            if (string.IsNullOrEmpty(originalPrefix) && string.IsNullOrEmpty(expression))
                return;

            bool sameCompletionCycle = CanContinueCompletionCycle(
                currentInput,
                localCaret,
                expression,
                replaceStartLocal);

            if (!sameCompletionCycle)
            {
                List<string> completions = GetCompletions(expression, originalPrefix);

                // Without candidates the previous cycle state stays as it was and the input is
                // untouched.
                if (completions == null || completions.Count == 0)
                    return;

                completions.Sort(StringComparer.OrdinalIgnoreCase);

                _lastCompletionExpression = expression;
                _lastCompletionOriginalPrefix = originalPrefix;
                _lastCompletionReplaceStartLocal = replaceStartLocal;
                _lastCompletions = completions;
                _lastCompletionIndex = 0;
                _lastCompletionKey = expression + "|" + originalPrefix;
            }
            else
            {
                _lastCompletionIndex++;
                if (_lastCompletionIndex >= _lastCompletions.Count)
                    _lastCompletionIndex = 0;
            }

            string selectedCompletion = _lastCompletions[_lastCompletionIndex];

            // Replaces from the cycle's start up to the caret, which after an earlier Tab is
            // exactly the candidate inserted last time.
            int length = localCaret - _lastCompletionReplaceStartLocal;

            ReplaceInputRange(
                _lastCompletionReplaceStartLocal,
                length,
                selectedCompletion);
        }

        /// <summary>
        /// A Tab continues the cycle only when the expression and start match the stored ones and
        /// the text between start and caret equals one of the stored candidates exactly (ordinal
        /// compare); the index is moved to that match so the caller advances to the one after it.
        /// Typing anything else ends the cycle and the next Tab fetches a fresh list.
        /// </summary>
        private bool CanContinueCompletionCycle(
            string currentInput,
            int localCaret,
            string expression,
            int replaceStartLocal)
        {
            if (_lastCompletions == null || _lastCompletions.Count == 0)
                return false;

            if (_lastCompletionReplaceStartLocal < 0)
                return false;

            if (_lastCompletionIndex < 0)
                return false;

            if (_lastCompletionExpression != expression)
                return false;

            if (replaceStartLocal != _lastCompletionReplaceStartLocal)
                return false;

            if (localCaret < _lastCompletionReplaceStartLocal)
                return false;

            string typedSoFar = currentInput.Substring(
                _lastCompletionReplaceStartLocal,
                localCaret - _lastCompletionReplaceStartLocal);

            for (int i = 0; i < _lastCompletions.Count; i++)
            {
                if (string.Equals(
                        typedSoFar,
                        _lastCompletions[i],
                        StringComparison.Ordinal))
                {
                    _lastCompletionIndex = i;
                    return true;
                }
            }

            // L'utente ha digitato qualcos'altro: il ciclo Tab finisce.
            return false;
        }

        /// <summary>
        /// Calls the handlers synchronously and returns whatever list they left in Completions; the
        /// caller sorts that list in place.
        /// </summary>
        private List<string> GetCompletions(string expression, string prefix)
        {
            PythonTextBoxAutocompleteEventArgs ea =
                new PythonTextBoxAutocompleteEventArgs(expression, prefix);

            EventHandler<PythonTextBoxAutocompleteEventArgs> handler =
                AutocompleteRequested;

            if (handler != null)
                handler(this, ea);

            return ea.Completions;
        }

        /// <summary>
        /// Converts the local start to an absolute offset by adding _inputStart and leaves the
        /// caret after the new text: start 3 with _inputStart 54 replaces from 57 and puts the
        /// caret at 57 plus the new text's length.
        /// </summary>
        private void ReplaceInputRange(int startLocal, int length, string newText)
        {
            _internalTextChange = true;
            try
            {
                int startGlobal = _inputStart + startLocal;

                _textBox.SelectionStart = startGlobal;
                _textBox.SelectionLength = length;

                _textBox.InsertText(newText);

                MoveCaretToEndOfInsertedText(startGlobal + newText.Length);
            }
            finally
            {
                _internalTextChange = false;
            }
        }

        /// <summary>
        /// Clears every cycle field so the next Tab starts a new cycle with a fresh list.
        /// </summary>
        private void ResetAutocomplete()
        {
            _lastCompletionKey = null;
            _lastCompletionExpression = null;
            _lastCompletionOriginalPrefix = null;
            _lastCompletionReplaceStartLocal = -1;
            _lastCompletions.Clear();
            _lastCompletionIndex = -1;
        }

        /// <summary>
        /// Runs deferred, so it checks that the control still exists and still has focus before
        /// showing anything.
        /// </summary>
        private void ShowAutocompleteListAfterTextInput()
        {
            if (IsDisposed || _textBox == null || !_textBox.Focused)
                return;

            ShowAutocompleteList(false);
        }

        /// <summary>
        /// Shows the popup for the text before the caret; it only opens on its own when there is
        /// something to complete, while a forced request from Ctrl+Space asks for candidates even
        /// with empty expression and prefix. Any failure path closes the menu instead.
        /// </summary>
        private void ShowAutocompleteList(bool forced)
        {
            if (!IsSelectionFullyInInput())
            {
                HideAutocompleteList();
                return;
            }

            string currentInput = CurrentInput;

            int localCaret = _textBox.SelectionStart - _inputStart;
            if (localCaret < 0)
                localCaret = 0;
            if (localCaret > currentInput.Length)
                localCaret = currentInput.Length;

            // The replace start is discarded here; the menu is filled with candidates only.
            PythonTextBoxCompletionHelper.GetCompletionExpression(
                currentInput.Substring(0, localCaret),
                out string expression,
                out string originalPrefix,
                out int _);

            if (!forced &&
                string.IsNullOrEmpty(expression) &&
                string.IsNullOrEmpty(originalPrefix))
            {
                HideAutocompleteList();
                return;
            }

            List<string> completions = GetCompletions(expression, originalPrefix);

            if (completions == null || completions.Count == 0)
            {
                HideAutocompleteList();
                return;
            }

            completions.Sort(StringComparer.OrdinalIgnoreCase);

            PythonTextBoxAutocompleteMenuHelper.ShowPrepared(
                _autocompleteMenu,
                completions);

            // Focus goes back to the text box after the popup opens so typing continues in the
            // input.
            _textBox.Focus();
        }

        private void HideAutocompleteList()
        {
            if (_autocompleteMenu == null)
                return;

            // Closing and clearing the items means a later check of Visible is false and stale
            // candidates are gone.
            _autocompleteMenu.Close();
            PythonTextBoxAutocompleteMenuHelper.ClearAutocompleteItems(_autocompleteMenu);
        }

        private bool IsAutocompleteMenuVisible()
        {
            return _autocompleteMenu != null &&
                   _autocompleteMenu.Visible;
        }

        /// <summary>
        /// Keys the open popup uses to move, commit or close, so ProcessKeyDown leaves them to it.
        /// </summary>
        private bool IsAutocompleteMenuKey(Keys keyCode)
        {
            return keyCode == Keys.Enter ||
                   keyCode == Keys.Tab ||
                   keyCode == Keys.Escape ||
                   keyCode == Keys.Up ||
                   keyCode == Keys.Down ||
                   keyCode == Keys.PageUp ||
                   keyCode == Keys.PageDown;
        }

        private bool IsAutocompletePassThroughKey(KeyEventArgs e)
        {
            return IsModifierKey(e.KeyCode) ||
                   IsShiftPrintableKey(e);
        }

        private bool IsModifierKey(Keys keyCode)
        {
            return keyCode == Keys.Shift ||
                   keyCode == Keys.ShiftKey ||
                   keyCode == Keys.LShiftKey ||
                   keyCode == Keys.RShiftKey ||
                   keyCode == Keys.Control ||
                   keyCode == Keys.ControlKey ||
                   keyCode == Keys.LControlKey ||
                   keyCode == Keys.RControlKey ||
                   keyCode == Keys.Alt ||
                   keyCode == Keys.Menu ||
                   keyCode == Keys.LMenu ||
                   keyCode == Keys.RMenu;
        }

        /// <summary>
        /// True for Shift with a letter, digit or punctuation key and no Ctrl or Alt, so uppercase
        /// and shifted symbols pass through while the menu is open.
        /// </summary>
        private bool IsShiftPrintableKey(KeyEventArgs e)
        {
            if (!e.Shift || e.Control || e.Alt)
                return false;

            Keys keyCode = e.KeyCode;

            return (keyCode >= Keys.A && keyCode <= Keys.Z) ||
                   (keyCode >= Keys.D0 && keyCode <= Keys.D9) ||
                   keyCode == Keys.OemMinus ||
                   keyCode == Keys.Oemplus ||
                   keyCode == Keys.OemOpenBrackets ||
                   keyCode == Keys.OemCloseBrackets ||
                   keyCode == Keys.OemPipe ||
                   keyCode == Keys.OemSemicolon ||
                   keyCode == Keys.OemQuotes ||
                   keyCode == Keys.Oemcomma ||
                   keyCode == Keys.OemPeriod ||
                   keyCode == Keys.OemQuestion ||
                   keyCode == Keys.Oemtilde;
        }

        /// <summary>
        /// With the menu open, '.' closes the list without choosing an item, while '(' commits the
        /// focused item; the character is inserted in both cases and the key press suppressed.
        /// </summary>
        private bool TryAutocompleteCommitAndInsert(KeyEventArgs e)
        {
            string textToInsert;
            if (!TryGetAutocompleteCommitAndInsertText(e, out textToInsert))
                return false;

            // A '.' ends the word being typed as it is: the focused item may be a longer one, or one of an earlier text's list
            if (textToInsert == ".")
                HideAutocompleteList();
            else
                _autocompleteMenu.OnSelecting();

            _textBox.InsertText(textToInsert);

            // After a '.', a deferred refresh offers members of the expression just completed.
            if (textToInsert == "." && this.IsHandleCreated)
            {
                this.BeginInvoke(
                    (MethodInvoker)ShowAutocompleteListAfterTextInput);
            }

            e.SuppressKeyPress = true;
            return true;
        }

        /// <summary>
        /// '.' comes from the main or keypad period key without Shift; '(' is recognized by the
        /// character the helper maps the key to rather than by a key code. Any Ctrl or Alt
        /// combination is excluded.
        /// </summary>
        private bool TryGetAutocompleteCommitAndInsertText(KeyEventArgs e, out string text)
        {
            text = null;

            if (e.Control || e.Alt)
                return false;

            if (!e.Shift &&
                (e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal))
            {
                text = ".";
                return true;
            }

            char keyChar;
            if (PythonTextBoxAutocompleteMenuHelper.TryGetKeyChar(e, out keyChar) &&
                keyChar == '(')
            {
                text = "(";
                return true;
            }

            return false;
        }

        /// <summary>
        /// '(' commits the focused menu item and stays in the text.
        /// </summary>
        private bool IsAutocompleteCommitAndContinueCharacter(char c)
        {
            return c == '(';
        }

        /// <summary>
        /// Letters, digits, '_' and '.' open or refresh the menu once they have been inserted.
        /// </summary>
        private bool IsAutocompleteTriggerCharacter(char c)
        {
            return c == '.' ||
                   c == '_' ||
                   char.IsLetterOrDigit(c);
        }
    }
}
