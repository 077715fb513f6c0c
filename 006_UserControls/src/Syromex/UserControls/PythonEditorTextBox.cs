/*
 * Hosts a Python script editor built on a FastColoredTextBox-derived control and adds
 * Python-specific editing on top of it: auto-indent, Tab and Shift+Tab indentation, comment
 * toggling, bracket matching, an error-line marker, a context menu and autocomplete. Key and
 * selection handling enter through the internal Process methods, and text changes arrive through
 * the inner editor's events. Both paths share a few pieces of state: the internalTextChange flag,
 * the last reported modified state, the error-line fields and the Tab-completion cycle fields.
 * Completion candidates come from AutocompleteRequested subscribers, merged with local names found
 * by analysing the script text before the caret. Running code is never done here; the control only
 * raises RunScriptRequested or RunSelectionRequested.
 */
using FastColoredTextBoxNS;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace UserControls
{
    public partial class PythonEditorTextBox : UserControl
    {
        /// <summary>
        /// IndentSize must stay equal to the length of IndentText. IndentSelectedLines inserts
        /// IndentText but shifts the restored selection by IndentSize, and GetUnindentCount removes
        /// at most IndentSize spaces.
        /// </summary>
        private const int IndentSize = 4;
        /// <summary>
        /// Indentation is always written as spaces. Tab key presses, pasted tabs and tabs copied
        /// from a line's leading whitespace are all turned into this string.
        /// </summary>
        private const string IndentText = "    ";

        /// <summary>
        /// Created in the constructor and disposed in Dispose. It colours the whole text when
        /// ScriptText is assigned, and only the changed range on delayed text changes.
        /// </summary>
        private readonly PythonTextBoxSyntaxHighlighter syntaxHighlighter;
        /// <summary>
        /// Light red background that ApplyErrorLineStyle puts on the error line.
        /// ClearErrorLineStyles removes it from every line.
        /// </summary>
        private readonly TextStyle errorLineStyle;
        /// <summary>
        /// Semi-transparent marker that HighlightMatchingBrackets places on a bracket and its
        /// partner. The marker is cleared from the whole text on every selection change.
        /// </summary>
        private readonly MarkerStyle matchingBracketStyle;
        /// <summary>
        /// Stays null until InitializeEditorControl runs, which is why the Font setter, Dispose and
        /// the visibility helpers check it for null.
        /// </summary>
        private AutocompleteMenu autocompleteMenu;
        /// <summary>
        /// True only while the ScriptText setter replaces the text. During that time the
        /// TextChanged handler does not clear the error line again, and ProcessKeyPress ignores
        /// input.
        /// </summary>
        private bool internalTextChange;
        /// <summary>
        /// The IsModified value last reported through ModifiedChanged. Comparing against it makes
        /// the event fire only on a change from false to true or back.
        /// </summary>
        private bool lastKnownModified;
        /// <summary>
        /// Null whenever no error is shown. SetErrorLine stores an empty string in place of a null
        /// message.
        /// </summary>
        private string errorMessage;
        private bool hasErrorDisplay;
        /// <summary>
        /// The single handler attached through SetPythonContext. It is kept so it can be
        /// unsubscribed when replaced, or when Dispose passes null.
        /// </summary>
        private EventHandler<PythonTextBoxAutocompleteEventArgs> autocompleteProvider;
        /// <summary>
        /// Tab-completion cycle state: the expression and the line and column where replacement
        /// starts, recorded when the cycle began. Together with lastCompletions and
        /// lastCompletionIndex, the values -1 and an empty list mean that no cycle is active.
        /// </summary>
        private string lastCompletionExpression;
        private int lastCompletionReplaceStartLine = -1;
        private int lastCompletionReplaceStartColumn = -1;
        /// <summary>
        /// Candidates of the active cycle, sorted case-insensitively. lastCompletionIndex points at
        /// the one currently inserted in the text.
        /// </summary>
        private List<string> lastCompletions = new List<string>();
        private int lastCompletionIndex = -1;
        /// <summary>
        /// The menu items are kept as fields so ContextMenu_Opening can enable or disable them each
        /// time the menu opens.
        /// </summary>
        private ToolStripMenuItem undoMenuItem;
        private ToolStripMenuItem redoMenuItem;
        private ToolStripMenuItem cutMenuItem;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem pasteMenuItem;
        private ToolStripMenuItem deleteMenuItem;
        private ToolStripMenuItem selectAllMenuItem;
        /// <summary>
        /// Unlike the other separators, this one is a field so that AllowRunCommands can hide it
        /// together with the two run items.
        /// </summary>
        private ToolStripSeparator runSeparator;
        private ToolStripMenuItem runMenuItem;
        private ToolStripMenuItem runSelectionMenuItem;
        /// <summary>
        /// Zero-based line index of the marked error, or -1 when there is none.
        /// </summary>
        private int errorLine = -1;
        /// <summary>
        /// Never null; the setter stores null as an empty string.
        /// </summary>
        private string fileName = "";

        /// <summary>
        /// Raised only when IsModified actually flips, as detected by UpdateModifiedState, and not
        /// on every edit.
        /// </summary>
        public event EventHandler ModifiedChanged;
        /// <summary>
        /// Raised on every TextChanged of the inner editor, whether the change came from typing or
        /// from code.
        /// </summary>
        public event EventHandler ScriptTextChanged;
        /// <summary>
        /// The control does not execute scripts itself. F5, the Run menu item and RunScript only
        /// raise this event, and nothing happens if it has no subscribers.
        /// </summary>
        public event EventHandler RunScriptRequested;
        public event EventHandler RunSelectionRequested;
        /// <summary>
        /// Subscribers fill the event args' Completions. GetCompletions hands that list back to
        /// both the Tab-cycle path and the popup path.
        /// </summary>
        public event EventHandler<PythonTextBoxAutocompleteEventArgs> AutocompleteRequested;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ScriptText
        {
            // Reads the inner editor's live text, so the value reflects unsaved edits.
            get { return fastColoredTextBox.Text; }
            // Loading text is treated as a fresh document. Any error marker is removed, null
            // becomes an empty string, and the whole range is highlighted at once rather than
            // waiting for the delayed event. The line-number margin is resized, the undo history
            // is dropped so the user cannot undo back to the previous document, and the changed
            // flag is reset.
            set
            {
                internalTextChange = true;
                try
                {
                    ClearErrorLine();
                    fastColoredTextBox.Text = value ?? "";
                    syntaxHighlighter.Highlight(fastColoredTextBox.Range);
                    UpdateLineNumberMargin();
                    fastColoredTextBox.ClearUndo();
                    fastColoredTextBox.IsChanged = false;
                }
                finally
                {
                    // Reset in finally so that an exception during loading cannot leave later
                    // edits treated as internal.
                    internalTextChange = false;
                }

                // Called after the flag is reset. If the editor was modified before the load,
                // ModifiedChanged fires once to report the clean state.
                UpdateModifiedState();
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsModified
        {
            get { return fastColoredTextBox.IsChanged; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool CanUndo
        {
            // Returns false while the inner editor does not exist, which turns Undo into a no-op.
            get { return fastColoredTextBox != null && fastColoredTextBox.UndoEnabled; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool CanRedo
        {
            // Returns false while the inner editor does not exist, which turns Redo into a no-op.
            get { return fastColoredTextBox != null && fastColoredTextBox.RedoEnabled; }
        }

        [DefaultValue("")]
        public string FileName
        {
            get { return fileName; }
            set { fileName = value ?? ""; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string SelectedScriptText
        {
            get { return fastColoredTextBox.SelectedText; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool HasSelection
        {
            // An empty selection, meaning a bare caret, counts as no selection.
            get { return fastColoredTextBox.SelectionLength > 0; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int SelectionStartLineNumber
        {
            // Selection.Start can lie after Selection.End when a selection is made backwards, so
            // the smaller line index is taken and made one-based. For example, dragging from line
            // index 6 up to index 2 returns 3.
            get { return Math.Min(fastColoredTextBox.Selection.Start.iLine, fastColoredTextBox.Selection.End.iLine) + 1; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        /// <summary>
        /// Routes the inherited Text property through ScriptText, so setting Text also clears undo
        /// history, error marks and the modified flag.
        /// </summary>
        public override string Text
        {
            get { return ScriptText; }
            set { ScriptText = value; }
        }

        public override Font Font
        {
            get { return base.Font; }
            // The font is forwarded to the inner editor and to the autocomplete menu. Both are
            // null-checked because the base setter can run before they exist.
            set
            {
                base.Font = value;
                if (fastColoredTextBox != null)
                {
                    fastColoredTextBox.Font = value;
                }

                if (autocompleteMenu != null)
                {
                    autocompleteMenu.Font = value;
                }
            }
        }

        /// <summary>
        /// The default here matches the FixedSingle value set in InitializeEditorControl.
        /// </summary>
        [DefaultValue(BorderStyle.FixedSingle)]
        public BorderStyle BorderStyle
        {
            get { return fastColoredTextBox.BorderStyle; }
            set { fastColoredTextBox.BorderStyle = value; }
        }

        /// <summary>
        /// The default here matches the value set in InitializeEditorControl.
        /// </summary>
        [DefaultValue(false)]
        public bool WordWrap
        {
            get { return fastColoredTextBox.WordWrap; }
            set { fastColoredTextBox.WordWrap = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ReadOnly
        {
            get { return fastColoredTextBox.ReadOnly; }
            set { fastColoredTextBox.ReadOnly = value; }
        }

        /// <summary>
        /// Reports and controls only the visibility of the Run group in the context menu. The
        /// getter reads the Run item alone.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AllowRunCommands
        {
            get { return runMenuItem.Available; }
            set
            {
                runSeparator.Available = value;
                runMenuItem.Available = value;
                runSelectionMenuItem.Available = value;
            }
        }

        /// <summary>
        /// Hides Control.Focused so callers see the inner editor's focus, which is where the
        /// keyboard focus actually sits.
        /// </summary>
        public new bool Focused
        {
            get { return fastColoredTextBox.Focused; }
        }

        /// <summary>
        /// The order matters. The styles and the highlighter are created before InitializeComponent
        /// builds the inner editor. InitializeEditorControl then configures that editor and wires
        /// its events. ClearModifiedFlag finally resets IsChanged and keeps lastKnownModified at
        /// false.
        /// </summary>
        public PythonEditorTextBox()
        {
            syntaxHighlighter = new PythonTextBoxSyntaxHighlighter();
            errorLineStyle = new TextStyle(null, new SolidBrush(Color.FromArgb(255, 235, 235)), FontStyle.Regular);
            matchingBracketStyle = new MarkerStyle(new SolidBrush(Color.FromArgb(80, Color.SteelBlue)));

            this.InitializeComponent();
            InitializeEditorControl();
            ClearModifiedFlag();
        }

        /// <summary>
        /// Language.Custom leaves all colouring to syntaxHighlighter. AutoIndent is off because
        /// Return is handled by InsertNewLineWithIndent, and TabLength 4 matches IndentSize.
        /// AutoCompleteBracketsList is given as opening and closing pairs, with each quote
        /// character listed as both its own opener and closer. The three reserved line-number
        /// characters are the minimum that UpdateLineNumberMargin keeps.
        /// </summary>
        private void InitializeEditorControl()
        {
            fastColoredTextBox.Language = Language.Custom;
            fastColoredTextBox.ShowLineNumbers = true;
            fastColoredTextBox.ReservedCountOfLineNumberChars = 3;
            fastColoredTextBox.LineNumberColor = Color.Gray;
            fastColoredTextBox.BookmarkColor = Color.DarkRed;
            fastColoredTextBox.WordWrap = false;
            fastColoredTextBox.AcceptsTab = true;
            fastColoredTextBox.TabLength = 4;
            fastColoredTextBox.AutoIndent = false;
            fastColoredTextBox.AutoCompleteBrackets = true;
            fastColoredTextBox.AutoCompleteBracketsList = new char[] { '(', ')', '{', '}', '[', ']', '"', '"', '\'', '\'' };
            fastColoredTextBox.Font = new Font("Consolas", 10F);
            fastColoredTextBox.BorderStyle = BorderStyle.FixedSingle;
            fastColoredTextBox.CurrentLineColor = Color.FromArgb(35, Color.LightSteelBlue);
            fastColoredTextBox.SelectionColor = Color.FromArgb(60, 0, 0, 255);
            fastColoredTextBox.CommentPrefix = "#";
            fastColoredTextBox.ContextMenuStrip = CreateContextMenu();

            // Created after the editor is configured, because the helper receives the configured
            // editor.
            autocompleteMenu = PythonTextBoxAutocompleteMenuHelper.Create(fastColoredTextBox);

            // The events are wired last, so setting the editor's properties above raises none of
            // these handlers.
            fastColoredTextBox.TextChanged += PythonEditorTextBox_TextChanged;
            fastColoredTextBox.TextChangedDelayed += PythonEditorTextBox_TextChangedDelayed;
            fastColoredTextBox.Leave += PythonEditorTextBox_Leave;
        }

        /// <summary>
        /// ShortcutKeys here mainly display the keys next to each item; F5, F9 and Ctrl+V are also
        /// handled directly in ProcessKeyDown. The Delete item has no shortcut. ContextMenu_Opening
        /// recomputes which items are enabled each time the menu opens.
        /// </summary>
        private ContextMenuStrip CreateContextMenu()
        {
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            undoMenuItem = new ToolStripMenuItem("Undo");
            redoMenuItem = new ToolStripMenuItem("Redo");
            cutMenuItem = new ToolStripMenuItem("Cut");
            copyMenuItem = new ToolStripMenuItem("Copy");
            pasteMenuItem = new ToolStripMenuItem("Paste");
            deleteMenuItem = new ToolStripMenuItem("Delete");
            selectAllMenuItem = new ToolStripMenuItem("Select All");
            runSeparator = new ToolStripSeparator();
            runMenuItem = new ToolStripMenuItem("Run");
            runSelectionMenuItem = new ToolStripMenuItem("Run Selection");

            undoMenuItem.ShortcutKeys = Keys.Control | Keys.Z;
            redoMenuItem.ShortcutKeys = Keys.Control | Keys.Y;
            cutMenuItem.ShortcutKeys = Keys.Control | Keys.X;
            copyMenuItem.ShortcutKeys = Keys.Control | Keys.C;
            pasteMenuItem.ShortcutKeys = Keys.Control | Keys.V;
            selectAllMenuItem.ShortcutKeys = Keys.Control | Keys.A;
            runMenuItem.ShortcutKeys = Keys.F5;
            runSelectionMenuItem.ShortcutKeys = Keys.F9;

            undoMenuItem.Click += ContextMenuUndo_Click;
            redoMenuItem.Click += ContextMenuRedo_Click;
            cutMenuItem.Click += ContextMenuCut_Click;
            copyMenuItem.Click += ContextMenuCopy_Click;
            pasteMenuItem.Click += ContextMenuPaste_Click;
            deleteMenuItem.Click += ContextMenuDelete_Click;
            selectAllMenuItem.Click += ContextMenuSelectAll_Click;
            runMenuItem.Click += ContextMenuRun_Click;
            runSelectionMenuItem.Click += ContextMenuRunSelection_Click;

            undoMenuItem.Image = UserControls.Properties.Resources.Undo;
            redoMenuItem.Image = UserControls.Properties.Resources.Redo;
            runMenuItem.Image = UserControls.Properties.Resources.Run;
            runSelectionMenuItem.Image = UserControls.Properties.Resources.RunSelection;

            contextMenu.Items.Add(undoMenuItem);
            contextMenu.Items.Add(redoMenuItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(cutMenuItem);
            contextMenu.Items.Add(copyMenuItem);
            contextMenu.Items.Add(pasteMenuItem);
            contextMenu.Items.Add(deleteMenuItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(selectAllMenuItem);
            contextMenu.Items.Add(runSeparator);
            contextMenu.Items.Add(runMenuItem);
            contextMenu.Items.Add(runSelectionMenuItem);
            contextMenu.Opening += ContextMenu_Opening;
            return contextMenu;
        }

        /// <summary>
        /// Hides Control.Focus so that focusing this control puts the caret in the inner editor.
        /// </summary>
        new public bool Focus()
        {
            return fastColoredTextBox.Focus();
        }

        /// <summary>
        /// Unsubscribes any earlier provider before storing the new one, so at most one provider is
        /// ever attached through this method. Passing null only detaches, which is what Dispose
        /// does.
        /// </summary>
        public void SetPythonContext(EventHandler<PythonTextBoxAutocompleteEventArgs> autocompleteProvider)
        {
            if (this.autocompleteProvider != null)
            {
                AutocompleteRequested -= this.autocompleteProvider;
            }

            this.autocompleteProvider = autocompleteProvider;
            if (this.autocompleteProvider != null)
            {
                AutocompleteRequested += this.autocompleteProvider;
            }
        }

        public void ShowFind()
        {
            fastColoredTextBox.ShowFindDialog();
        }

        public void ShowReplace()
        {
            fastColoredTextBox.ShowReplaceDialog();
        }

        public void ShowGoToLine()
        {
            ShowGoToLineDialog();
        }

        /// <summary>
        /// Guarded by CanUndo, so calling this with an empty history, or before the editor exists,
        /// does nothing.
        /// </summary>
        public void Undo()
        {
            if (CanUndo)
            {
                fastColoredTextBox.Undo();
            }
        }

        public void Redo()
        {
            if (CanRedo)
            {
                fastColoredTextBox.Redo();
            }
        }

        public void RunScript()
        {
            if (RunScriptRequested != null)
            {
                RunScriptRequested(this, EventArgs.Empty);
            }
        }

        public void RunSelection()
        {
            if (RunSelectionRequested != null)
            {
                RunSelectionRequested(this, EventArgs.Empty);
            }
        }

        public void GoToLine(int lineNumber)
        {
            if (lineNumber < 1)
            {
                lineNumber = 1;
            }

            if (lineNumber > fastColoredTextBox.LinesCount)
            {
                lineNumber = fastColoredTextBox.LinesCount;
            }

            int lineIndex = lineNumber - 1;
            fastColoredTextBox.Navigate(lineIndex);
            fastColoredTextBox.Selection = new Range(fastColoredTextBox, 0, lineIndex, 0, lineIndex);
            fastColoredTextBox.DoCaretVisible();
        }

        /// <summary>
        /// Unlike GoToLine, an out-of-range number is ignored. The selection runs from column 0 to
        /// the end of the line, without the line break.
        /// </summary>
        public void SelectLine(int lineNumber)
        {
            if (lineNumber < 1 || lineNumber > fastColoredTextBox.LinesCount)
            {
                return;
            }

            int lineIndex = lineNumber - 1;
            int lineLength = fastColoredTextBox.Lines[lineIndex].Length;

            fastColoredTextBox.Selection = new Range(fastColoredTextBox, 0, lineIndex, lineLength, lineIndex);
            fastColoredTextBox.DoSelectionVisible();
        }

        public void SelectLines(int firstLineNumber, int lastLineNumber)
        {
            if (fastColoredTextBox.LinesCount == 0)
            {
                return;
            }

            if (firstLineNumber < 1)
            {
                firstLineNumber = 1;
            }

            if (lastLineNumber > fastColoredTextBox.LinesCount)
            {
                lastLineNumber = fastColoredTextBox.LinesCount;
            }

            if (lastLineNumber < firstLineNumber)
            {
                return;
            }

            int firstLineIndex = firstLineNumber - 1;
            int lastLineIndex = lastLineNumber - 1;
            int endColumn = fastColoredTextBox.Lines[lastLineIndex].Length;

            fastColoredTextBox.Selection = new Range(fastColoredTextBox, 0, firstLineIndex, endColumn, lastLineIndex);
            fastColoredTextBox.DoRangeVisible(fastColoredTextBox.Selection, true);
            fastColoredTextBox.Invalidate();
        }

        public void ClearModifiedFlag()
        {
            SetModifiedFlag(false);
        }

        /// <summary>
        /// Sets the editor's changed flag directly, then lets UpdateModifiedState raise
        /// ModifiedChanged only if the value differs from the last one reported.
        /// </summary>
        public void SetModifiedFlag(bool modified)
        {
            if (fastColoredTextBox == null)
            {
                return;
            }

            fastColoredTextBox.IsChanged = modified;
            UpdateModifiedState();
        }

        /// <summary>
        /// Any earlier marker is cleared first, so at most one error line is shown. An out-of-range
        /// line leaves nothing marked and ErrorMessage null. The line number is one-based, so
        /// SetErrorLine(5, msg) bookmarks and shades index 4.
        /// </summary>
        public void SetErrorLine(int lineNumber, string message)
        {
            ClearErrorLine();

            if (lineNumber < 1 || lineNumber > fastColoredTextBox.LinesCount)
            {
                return;
            }

            errorLine = lineNumber - 1;
            errorMessage = message ?? "";
            fastColoredTextBox.BookmarkLine(errorLine);
            ApplyErrorLineStyle();
            hasErrorDisplay = true;
            fastColoredTextBox.Invalidate();
        }

        /// <summary>
        /// When nothing is displayed, only the message is reset and the editor is not repainted.
        /// Otherwise every bookmark in the editor is cleared, not just the error's, and the error
        /// style is stripped from all lines.
        /// </summary>
        public void ClearErrorLine()
        {
            if (!hasErrorDisplay && errorLine < 0)
            {
                errorMessage = null;
                return;
            }

            if (fastColoredTextBox.Bookmarks != null)
            {
                fastColoredTextBox.Bookmarks.Clear();
            }

            ClearErrorLineStyles();
            errorLine = -1;
            errorMessage = null;
            hasErrorDisplay = false;
            fastColoredTextBox.Invalidate();
        }

        /// <summary>
        /// Walks every line rather than relying on errorLine. Empty lines are skipped because they
        /// cannot carry the style, and ApplyErrorLineStyle never puts it on them either.
        /// </summary>
        private void ClearErrorLineStyles()
        {
            for (int lineNumber = 0; lineNumber < fastColoredTextBox.LinesCount; lineNumber++)
            {
                int lineLength = fastColoredTextBox.Lines[lineNumber].Length;
                if (lineLength == 0)
                {
                    continue;
                }

                Range lineRange = new Range(fastColoredTextBox, 0, lineNumber, lineLength, lineNumber);
                lineRange.ClearStyle(errorLineStyle);
            }
        }

        /// <summary>
        /// Returns true when the key was consumed, having set SuppressKeyPress, and false to let
        /// the editor handle it normally. The order of the checks matters. Alt combinations are
        /// never handled. While the autocomplete menu is open, its navigation keys, the commit keys
        /// '.' and '(', and Shift or modifier keys are dealt with before any of the shortcuts
        /// below, so that Tab and Return go to the menu instead of indenting.
        /// </summary>
        internal bool ProcessKeyDown(KeyEventArgs e)
        {
            if (e.Alt)
            {
                return false;
            }

            // Return, Tab, Escape, arrows and paging keys belong to the open menu, so they are
            // left unhandled here.
            if (IsAutocompleteMenuVisible() && IsAutocompleteMenuKey(e.KeyCode))
            {
                return false;
            }

            // '.' or '(' accepts the highlighted completion and then types the character itself.
            if (IsAutocompleteMenuVisible() && TryAutocompleteCommitAndInsert(e))
            {
                return true;
            }

            // Shift alone, or Shift with a printable key, passes through so capitals and shifted
            // symbols can be typed with the menu still open.
            if (IsAutocompleteMenuVisible() && IsAutocompletePassThroughKey(e))
            {
                return false;
            }

            if (e.KeyCode == Keys.F5)
            {
                RunScript();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.KeyCode == Keys.F9)
            {
                RunSelection();
                e.SuppressKeyPress = true;
                return true;
            }

            // Ctrl+Space forces the list open even when nothing has been typed yet.
            if (e.Control && e.KeyCode == Keys.Space)
            {
                ShowAutocompleteList(true);
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.Control && e.KeyCode == Keys.F)
            {
                ShowFind();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.Control && e.KeyCode == Keys.H)
            {
                ShowReplace();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.Control && e.KeyCode == Keys.G)
            {
                ShowGoToLineDialog();
                e.SuppressKeyPress = true;
                return true;
            }

            // OemQuestion is the slash key on common layouts and Divide is the keypad slash. The
            // key is swallowed even in read-only mode, so it never falls through to the editor.
            if (e.Control && (e.KeyCode == Keys.OemQuestion || e.KeyCode == Keys.Divide))
            {
                if (!fastColoredTextBox.ReadOnly)
                {
                    ToggleCommentSelectedLines();
                }

                e.SuppressKeyPress = true;
                return true;
            }

            // Ctrl+V and Shift+Insert are intercepted so that pasted text goes through
            // InsertNormalizedText and its tabs become spaces.
            if (e.Control && e.KeyCode == Keys.V)
            {
                PasteFromClipboard();
                e.SuppressKeyPress = true;
                return true;
            }

            if (e.Shift && e.KeyCode == Keys.Insert)
            {
                PasteFromClipboard();
                e.SuppressKeyPress = true;
                return true;
            }

            // Tab is resolved in priority order. Read-only does nothing, Shift+Tab unindents the
            // selected lines or the caret line, and a selection indents its lines. Otherwise Tab
            // completion is tried, and four spaces are inserted only if nothing was completed. Tab
            // is always swallowed, so a real tab character is never typed.
            if (e.KeyCode == Keys.Tab)
            {
                if (fastColoredTextBox.ReadOnly)
                {
                    // A read-only editor takes no indentation
                }
                else if (e.Shift)
                {
                    UnindentSelectedLines();
                }
                else if (HasSelection)
                {
                    IndentSelectedLines();
                }
                else if (!CompleteCurrentInput())
                {
                    fastColoredTextBox.InsertText(IndentText);
                }

                e.SuppressKeyPress = true;
                return true;
            }

            // Return is always swallowed, so the editor's own newline handling never runs. In
            // read-only mode it does nothing at all.
            if (e.KeyCode == Keys.Return)
            {
                if (!fastColoredTextBox.ReadOnly)
                {
                    InsertNewLineWithIndent();
                }

                e.SuppressKeyPress = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches Ctrl+F only when Control is the sole modifier. For example, Control|F masks to
        /// Control and opens Find, while Control|Shift|F does not match and is left to other
        /// handling.
        /// </summary>
        internal bool ProcessCommandKey(Keys keyData)
        {
            if ((keyData & Keys.Alt) == Keys.Alt)
            {
                return false;
            }

            if (((keyData & Keys.KeyCode) == Keys.F) && ((keyData & (Keys.Shift | Keys.Control | Keys.Alt)) == Keys.Control))
            {
                ShowFind();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs for typed characters and is skipped during internal text changes and in read-only
        /// mode. '(' first commits the highlighted completion. Letters, digits, '_' and '.'
        /// schedule the list to be shown, and other printable characters schedule it to be hidden.
        /// Control characters such as Backspace do neither. BeginInvoke defers the work until after
        /// the character has been inserted, so the completion context includes it; it needs a
        /// window handle, hence the IsHandleCreated checks.
        /// </summary>
        internal void ProcessKeyPress(KeyPressEventArgs e)
        {
            if (internalTextChange || fastColoredTextBox.ReadOnly)
            {
                return;
            }

            if (IsAutocompleteMenuVisible() && IsAutocompleteCommitAndContinueCharacter(e.KeyChar))
            {
                autocompleteMenu.OnSelecting();
            }

            if (IsAutocompleteTriggerCharacter(e.KeyChar) && IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)ShowAutocompleteListAfterTextInput);
            }
            else if (!char.IsControl(e.KeyChar) && IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)HideAutocompleteList);
            }
        }

        internal void ProcessSelectionChanged()
        {
            HighlightMatchingBrackets();
        }

        /// <summary>
        /// A user edit removes the error marker, since the marked line may no longer hold the
        /// failing code. A programmatic ScriptText assignment has already cleared it.
        /// </summary>
        private void PythonEditorTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!internalTextChange)
            {
                ClearErrorLine();
            }

            UpdateModifiedState();

            if (ScriptTextChanged != null)
            {
                ScriptTextChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only the range reported as changed is rehighlighted. An open completion list is
        /// refreshed so that it follows what was just typed.
        /// </summary>
        private void PythonEditorTextBox_TextChangedDelayed(object sender, TextChangedEventArgs e)
        {
            syntaxHighlighter.Highlight(e.ChangedRange);
            UpdateLineNumberMargin();

            if (IsAutocompleteMenuVisible())
            {
                ShowAutocompleteList(false);
            }
        }

        /// <summary>
        /// When focus leaves and the menu is not visible, it is closed and its items cleared. A
        /// visible menu is left untouched.
        /// </summary>
        private void PythonEditorTextBox_Leave(object sender, EventArgs e)
        {
            if (!IsAutocompleteMenuVisible())
            {
                HideAutocompleteList();
            }
        }

        /// <summary>
        /// Each time the menu opens, the enabled state is recomputed from the live editor state.
        /// Run needs text that is not only whitespace, while Run Selection only needs a non-empty
        /// selection.
        /// </summary>
        private void ContextMenu_Opening(object sender, CancelEventArgs e)
        {
            bool hasSelection = HasSelection;
            undoMenuItem.Enabled = fastColoredTextBox.UndoEnabled;
            redoMenuItem.Enabled = fastColoredTextBox.RedoEnabled;
            cutMenuItem.Enabled = hasSelection && !fastColoredTextBox.ReadOnly;
            copyMenuItem.Enabled = hasSelection;
            pasteMenuItem.Enabled = Clipboard.ContainsText() && !fastColoredTextBox.ReadOnly;
            deleteMenuItem.Enabled = hasSelection && !fastColoredTextBox.ReadOnly;
            selectAllMenuItem.Enabled = fastColoredTextBox.TextLength > 0;
            runMenuItem.Enabled = !string.IsNullOrWhiteSpace(ScriptText);
            runSelectionMenuItem.Enabled = hasSelection;
        }

        private void ContextMenuUndo_Click(object sender, EventArgs e)
        {
            Undo();
        }

        private void ContextMenuRedo_Click(object sender, EventArgs e)
        {
            Redo();
        }

        /// <summary>
        /// Cut, Copy and Delete act only when something is selected, so a bare caret removes or
        /// copies nothing.
        /// </summary>
        private void ContextMenuCut_Click(object sender, EventArgs e)
        {
            if (HasSelection)
            {
                fastColoredTextBox.Cut();
            }
        }

        private void ContextMenuCopy_Click(object sender, EventArgs e)
        {
            if (HasSelection)
            {
                fastColoredTextBox.Copy();
            }
        }

        private void ContextMenuPaste_Click(object sender, EventArgs e)
        {
            PasteFromClipboard();
        }

        private void ContextMenuDelete_Click(object sender, EventArgs e)
        {
            if (HasSelection)
            {
                fastColoredTextBox.ClearSelected();
            }
        }

        private void ContextMenuSelectAll_Click(object sender, EventArgs e)
        {
            fastColoredTextBox.SelectAll();
        }

        private void ContextMenuRun_Click(object sender, EventArgs e)
        {
            RunScript();
        }

        private void ContextMenuRunSelection_Click(object sender, EventArgs e)
        {
            RunSelection();
        }

        /// <summary>
        /// Fires on transitions only. A burst of typing raises one event on the change from false
        /// to true, and the next one comes only after the flag is cleared or set back.
        /// </summary>
        private void UpdateModifiedState()
        {
            bool isModified = IsModified;
            if (lastKnownModified == isModified)
            {
                return;
            }

            lastKnownModified = isModified;

            if (ModifiedChanged != null)
            {
                ModifiedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The margin holds at least three digits and widens with the line count. For example, 57
        /// lines keep 3 characters and 1234 lines need 4. The property is assigned only when the
        /// width changes.
        /// </summary>
        private void UpdateLineNumberMargin()
        {
            int charCount = Math.Max(3, fastColoredTextBox.LinesCount.ToString().Length);
            if (fastColoredTextBox.ReservedCountOfLineNumberChars != charCount)
            {
                fastColoredTextBox.ReservedCountOfLineNumberChars = charCount;
            }
        }

        /// <summary>
        /// Nothing is pasted when the editor is read-only or the clipboard holds no text.
        /// </summary>
        private void PasteFromClipboard()
        {
            if (fastColoredTextBox.ReadOnly)
            {
                return;
            }

            if (!Clipboard.ContainsText())
            {
                return;
            }

            InsertNormalizedText(Clipboard.GetText());
        }

        /// <summary>
        /// Every tab is replaced, not only leading ones. For example, "\tx\ty" becomes "    x
        /// y".
        /// </summary>
        private void InsertNormalizedText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            text = text.Replace("\t", IndentText);
            fastColoredTextBox.InsertText(text);
        }

        /// <summary>
        /// The new line copies the current line's leading whitespace, with tabs turned into spaces.
        /// It adds one more level when the text before the caret ends with ':' once trailing spaces
        /// are ignored. For example, with the caret at the end of "    if x:  ", a newline and 8
        /// spaces are inserted. Text after the caret moves down with the new line. A caret column
        /// past the line end is clamped before the substring is taken.
        /// </summary>
        private void InsertNewLineWithIndent()
        {
            Place place = fastColoredTextBox.Selection.Start;
            if (place.iLine < 0 || place.iLine >= fastColoredTextBox.LinesCount)
            {
                fastColoredTextBox.InsertText(Environment.NewLine);
                return;
            }

            string currentLine = fastColoredTextBox.Lines[place.iLine];
            int safeColumn = Math.Min(place.iChar, currentLine.Length);
            string beforeCaret = currentLine.Substring(0, safeColumn);
            string indent = GetLeadingWhitespace(currentLine);

            if (beforeCaret.TrimEnd().EndsWith(":"))
            {
                indent += IndentText;
            }

            fastColoredTextBox.InsertText(Environment.NewLine + indent);
        }

        /// <summary>
        /// Returns an empty string for an empty line. Each leading tab expands to four spaces, so
        /// "\t  x" yields six spaces.
        /// </summary>
        private string GetLeadingWhitespace(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return "";
            }

            int index = 0;
            while (index < line.Length && (line[index] == ' ' || line[index] == '\t'))
            {
                index++;
            }

            return line.Substring(0, index).Replace("\t", IndentText);
        }

        private void GetSelectedLineRange(out int firstLine, out int lastLine)
        {
            Place start = fastColoredTextBox.Selection.Start;
            Place end = fastColoredTextBox.Selection.End;
            firstLine = Math.Min(start.iLine, end.iLine);
            lastLine = Math.Max(start.iLine, end.iLine);

            if (HasSelection && (start.iLine > end.iLine ? start.iChar : end.iChar) == 0 && lastLine > firstLine)
            {
                lastLine--;
            }
        }

        /// <summary>
        /// Inserts four spaces at column 0 of each line, empty lines included, inside one auto-undo
        /// group so that a single Undo reverts all of them. Each insertion moves the selection, so
        /// the original selection is captured first and then restored shifted by IndentSize on the
        /// affected lines.
        /// </summary>
        private void IndentSelectedLines()
        {
            int firstLine;
            int lastLine;
            GetSelectedLineRange(out firstLine, out lastLine);

            Place originalStart = fastColoredTextBox.Selection.Start;
            Place originalEnd = fastColoredTextBox.Selection.End;

            fastColoredTextBox.BeginAutoUndo();
            try
            {
                for (int lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
                {
                    fastColoredTextBox.Selection = new Range(fastColoredTextBox, 0, lineNumber, 0, lineNumber);
                    fastColoredTextBox.InsertText(IndentText);
                }
            }
            finally
            {
                fastColoredTextBox.EndAutoUndo();
            }

            RestoreSelectionAfterLinePrefixChange(originalStart, originalEnd, firstLine, lastLine, IndentSize);
        }

        /// <summary>
        /// Each line loses one leading tab or up to four spaces, grouped as one undo step. The
        /// amount removed is recorded per line because it differs from line to line, and the
        /// selection restore needs those exact amounts.
        /// </summary>
        private void UnindentSelectedLines()
        {
            int firstLine;
            int lastLine;
            GetSelectedLineRange(out firstLine, out lastLine);

            Place originalStart = fastColoredTextBox.Selection.Start;
            Place originalEnd = fastColoredTextBox.Selection.End;
            Dictionary<int, int> removedByLine = new Dictionary<int, int>();

            fastColoredTextBox.BeginAutoUndo();
            try
            {
                for (int lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
                {
                    string line = fastColoredTextBox.Lines[lineNumber];
                    int removeCount = GetUnindentCount(line);
                    removedByLine[lineNumber] = removeCount;

                    if (removeCount > 0)
                    {
                        fastColoredTextBox.Selection = new Range(fastColoredTextBox, 0, lineNumber, removeCount, lineNumber);
                        fastColoredTextBox.ClearSelected();
                    }
                }
            }
            finally
            {
                fastColoredTextBox.EndAutoUndo();
            }

            RestoreSelectionAfterLineUnindent(originalStart, originalEnd, firstLine, lastLine, removedByLine);
        }

        /// <summary>
        /// Examples: "\t    x" gives 1, because only the tab is removed; "  x" gives 2; "      x"
        /// gives 4; and "x" gives 0.
        /// </summary>
        private int GetUnindentCount(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return 0;
            }

            if (line[0] == '\t')
            {
                return 1;
            }

            int spaceCount = 0;
            while (spaceCount < line.Length && spaceCount < IndentSize && line[spaceCount] == ' ')
            {
                spaceCount++;
            }

            return spaceCount;
        }

        /// <summary>
        /// Only places on lines within firstLine to lastLine are moved, all by the same delta.
        /// Places on other lines are kept as they were.
        /// </summary>
        private void RestoreSelectionAfterLinePrefixChange(Place originalStart, Place originalEnd, int firstLine, int lastLine, int delta)
        {
            Place start = AdjustPlaceByDelta(originalStart, firstLine, lastLine, delta);
            Place end = AdjustPlaceByDelta(originalEnd, firstLine, lastLine, delta);
            fastColoredTextBox.Selection = new Range(fastColoredTextBox, start, end);
        }

        private void RestoreSelectionAfterLineUnindent(Place originalStart, Place originalEnd, int firstLine, int lastLine, Dictionary<int, int> removedByLine)
        {
            Place start = AdjustPlaceByRemovedPrefix(originalStart, firstLine, lastLine, removedByLine);
            Place end = AdjustPlaceByRemovedPrefix(originalEnd, firstLine, lastLine, removedByLine);
            fastColoredTextBox.Selection = new Range(fastColoredTextBox, start, end);
        }

        /// <summary>
        /// Example: a caret at column 3 on an indented line, with a delta of 4, moves to column 7.
        /// </summary>
        private Place AdjustPlaceByDelta(Place place, int firstLine, int lastLine, int delta)
        {
            if (place.iLine < firstLine || place.iLine > lastLine)
            {
                return place;
            }

            return new Place(place.iChar + delta, place.iLine);
        }

        /// <summary>
        /// The result is clamped at column 0. For example, a caret at column 1 on a line that lost
        /// 4 spaces moves to column 0. A line that lost nothing keeps its place.
        /// </summary>
        private Place AdjustPlaceByRemovedPrefix(Place place, int firstLine, int lastLine, Dictionary<int, int> removedByLine)
        {
            if (place.iLine < firstLine || place.iLine > lastLine)
            {
                return place;
            }

            int removed;
            if (!removedByLine.TryGetValue(place.iLine, out removed) || removed == 0)
            {
                return place;
            }

            return new Place(Math.Max(0, place.iChar - removed), place.iLine);
        }

        /// <summary>
        /// Uncomments only when every non-blank line in the range already starts, after its
        /// indentation, with '#'. In every other case all lines are commented.
        /// </summary>
        private void ToggleCommentSelectedLines()
        {
            int firstLine;
            int lastLine;
            GetSelectedLineRange(out firstLine, out lastLine);

            if (AreSelectedLinesCommented(firstLine, lastLine))
            {
                UncommentLines(firstLine, lastLine);
                return;
            }

            CommentLines(firstLine, lastLine);
        }

        /// <summary>
        /// Blank lines are ignored. A range made only of blank lines returns false, so toggling
        /// comments such a range instead of uncommenting it.
        /// </summary>
        private bool AreSelectedLinesCommented(int firstLine, int lastLine)
        {
            bool foundNonEmptyLine = false;
            for (int lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
            {
                string line = fastColoredTextBox.Lines[lineNumber];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                foundNonEmptyLine = true;
                int commentIndex = GetFirstNonWhitespaceIndex(line);
                if (commentIndex >= line.Length || line[commentIndex] != '#')
                {
                    return false;
                }
            }

            return foundNonEmptyLine;
        }

        /// <summary>
        /// "# " goes before the first non-whitespace character, which keeps the indentation. Lines
        /// that are blank or only whitespace get it at column 0. The selection is restored shifted
        /// by 2 on every line in the range.
        /// </summary>
        private void CommentLines(int firstLine, int lastLine)
        {
            Place originalStart = fastColoredTextBox.Selection.Start;
            Place originalEnd = fastColoredTextBox.Selection.End;

            fastColoredTextBox.BeginAutoUndo();
            try
            {
                for (int lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
                {
                    string line = fastColoredTextBox.Lines[lineNumber];
                    int commentIndex = string.IsNullOrWhiteSpace(line) ? 0 : GetFirstNonWhitespaceIndex(line);
                    fastColoredTextBox.Selection = new Range(fastColoredTextBox, commentIndex, lineNumber, commentIndex, lineNumber);
                    fastColoredTextBox.InsertText("# ");
                }
            }
            finally
            {
                fastColoredTextBox.EndAutoUndo();
            }

            RestoreSelectionAfterLinePrefixChange(originalStart, originalEnd, firstLine, lastLine, 2);
        }

        /// <summary>
        /// Removes the first '#' after the indentation, plus one following space if there is one.
        /// For example, "    # x" becomes "    x" with 2 removed, and "#x" becomes "x" with 1
        /// removed. Lines without a '#' record 0 so that the selection restore leaves them alone.
        /// </summary>
        private void UncommentLines(int firstLine, int lastLine)
        {
            Place originalStart = fastColoredTextBox.Selection.Start;
            Place originalEnd = fastColoredTextBox.Selection.End;
            Dictionary<int, int> removedByLine = new Dictionary<int, int>();

            fastColoredTextBox.BeginAutoUndo();
            try
            {
                for (int lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
                {
                    string line = fastColoredTextBox.Lines[lineNumber];
                    int commentIndex = GetFirstNonWhitespaceIndex(line);
                    int removeCount = 0;

                    if (commentIndex < line.Length && line[commentIndex] == '#')
                    {
                        removeCount = 1;
                        if (commentIndex + 1 < line.Length && line[commentIndex + 1] == ' ')
                        {
                            removeCount = 2;
                        }

                        fastColoredTextBox.Selection = new Range(fastColoredTextBox, commentIndex, lineNumber, commentIndex + removeCount, lineNumber);
                        fastColoredTextBox.ClearSelected();
                    }

                    removedByLine[lineNumber] = removeCount;
                }
            }
            finally
            {
                fastColoredTextBox.EndAutoUndo();
            }

            RestoreSelectionAfterLineUnindent(originalStart, originalEnd, firstLine, lastLine, removedByLine);
        }

        /// <summary>
        /// Returns line.Length for a line that is empty or contains only spaces and tabs.
        /// </summary>
        private int GetFirstNonWhitespaceIndex(string line)
        {
            int index = 0;
            while (index < line.Length && (line[index] == ' ' || line[index] == '\t'))
            {
                index++;
            }

            return index;
        }

        /// <summary>
        /// Builds a modal dialog in code and disposes all of its parts afterwards. The spinner's
        /// range is 1 to the line count, kept at least 1, and it starts at the caret's one-based
        /// line. For example, a caret on index 9 shows 10. GoToLine runs only when the dialog is
        /// closed with OK.
        /// </summary>
        private void ShowGoToLineDialog()
        {
            using (Form dialog = new Form())
            using (Label label = new Label())
            using (NumericUpDown numericUpDown = new NumericUpDown())
            using (Button okButton = new Button())
            using (Button cancelButton = new Button())
            {
                dialog.Text = "Go To Line";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(220, 88);

                label.Text = "Line:";
                label.AutoSize = true;
                label.Location = new Point(12, 16);

                numericUpDown.Minimum = 1;
                numericUpDown.Maximum = Math.Max(1, fastColoredTextBox.LinesCount);
                numericUpDown.Value = Math.Min(numericUpDown.Maximum, Math.Max(1, fastColoredTextBox.Selection.Start.iLine + 1));
                numericUpDown.Location = new Point(58, 12);
                numericUpDown.Width = 145;

                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.Location = new Point(47, 52);
                okButton.Width = 75;

                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Location = new Point(128, 52);
                cancelButton.Width = 75;

                dialog.Controls.Add(label);
                dialog.Controls.Add(numericUpDown);
                dialog.Controls.Add(okButton);
                dialog.Controls.Add(cancelButton);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    GoToLine((int)numericUpDown.Value);
                }
            }
        }

        /// <summary>
        /// Does nothing when errorLine is out of range. A zero-length line gets no background, only
        /// the bookmark that SetErrorLine set.
        /// </summary>
        private void ApplyErrorLineStyle()
        {
            if (errorLine < 0 || errorLine >= fastColoredTextBox.LinesCount)
            {
                return;
            }

            int lineLength = fastColoredTextBox.Lines[errorLine].Length;
            if (lineLength == 0)
            {
                return;
            }

            Range errorLineRange = new Range(fastColoredTextBox, 0, errorLine, lineLength, errorLine);
            errorLineRange.SetStyle(errorLineStyle);
        }

        /// <summary>
        /// The previous markers are always cleared first, so moving away from a bracket removes its
        /// highlight. Both brackets are marked only when a partner is found; an unmatched bracket
        /// leaves nothing highlighted.
        /// </summary>
        private void HighlightMatchingBrackets()
        {
            if (fastColoredTextBox == null)
            {
                return;
            }

            fastColoredTextBox.Range.ClearStyle(matchingBracketStyle);

            Place bracketPlace;
            char bracket;
            if (!TryGetBracketNearCaret(out bracketPlace, out bracket))
            {
                return;
            }

            char openBracket;
            char closeBracket;
            bool forward;
            if (!GetBracketPair(bracket, out openBracket, out closeBracket, out forward))
            {
                return;
            }

            Place matchingPlace;
            if (!FindMatchingBracket(bracketPlace, openBracket, closeBracket, forward, out matchingPlace))
            {
                return;
            }

            HighlightSingleCharacter(bracketPlace);
            HighlightSingleCharacter(matchingPlace);
        }

        /// <summary>
        /// The character just after the caret is preferred, then the one just before it. For
        /// example, in "f(x)" with the caret at column 4 nothing lies after it, so the ')' at
        /// column 3 is taken.
        /// </summary>
        private bool TryGetBracketNearCaret(out Place place, out char bracket)
        {
            Place caret = fastColoredTextBox.Selection.Start;
            if (TryGetCharacterAt(caret, out bracket) && IsBracketCharacter(bracket))
            {
                place = caret;
                return true;
            }

            if (caret.iChar > 0)
            {
                Place before = new Place(caret.iChar - 1, caret.iLine);
                if (TryGetCharacterAt(before, out bracket) && IsBracketCharacter(bracket))
                {
                    place = before;
                    return true;
                }
            }

            place = Place.Empty;
            bracket = '\0';
            return false;
        }

        /// <summary>
        /// Fails for a line or column outside the text, including a caret at the end of a line.
        /// </summary>
        private bool TryGetCharacterAt(Place place, out char character)
        {
            character = '\0';
            if (place.iLine < 0 || place.iLine >= fastColoredTextBox.LinesCount)
            {
                return false;
            }

            string line = fastColoredTextBox.Lines[place.iLine];
            if (place.iChar < 0 || place.iChar >= line.Length)
            {
                return false;
            }

            character = line[place.iChar];
            return true;
        }

        private bool IsBracketCharacter(char c)
        {
            return c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}';
        }

        /// <summary>
        /// forward is true for an opening bracket, so the search for its partner runs toward the
        /// end of the text.
        /// </summary>
        private bool GetBracketPair(char bracket, out char openBracket, out char closeBracket, out bool forward)
        {
            forward = true;

            if (bracket == '(' || bracket == ')')
            {
                openBracket = '(';
                closeBracket = ')';
                forward = bracket == '(';
                return true;
            }

            if (bracket == '[' || bracket == ']')
            {
                openBracket = '[';
                closeBracket = ']';
                forward = bracket == '[';
                return true;
            }

            if (bracket == '{' || bracket == '}')
            {
                openBracket = '{';
                closeBracket = '}';
                forward = bracket == '{';
                return true;
            }

            openBracket = '\0';
            closeBracket = '\0';
            return false;
        }

        /// <summary>
        /// Depth counting starts on the bracket itself, so the first step raises the depth to 1,
        /// and brackets of other kinds are ignored. For example, in "(a(b)c)" searching from column
        /// 0 goes to depth 1, then 2, then back to 1, and reaches 0 at column 6. The search may
        /// span the whole script. On earlier lines the backward scan starts at the last column, and
        /// an empty line yields -1, so its loop is skipped.
        /// </summary>
        private bool FindMatchingBracket(Place bracketPlace, char openBracket, char closeBracket, bool forward, out Place matchingPlace)
        {
            int depth = 0;

            if (forward)
            {
                for (int lineNumber = bracketPlace.iLine; lineNumber < fastColoredTextBox.LinesCount; lineNumber++)
                {
                    string line = fastColoredTextBox.Lines[lineNumber];
                    int startColumn = lineNumber == bracketPlace.iLine ? bracketPlace.iChar : 0;
                    for (int column = startColumn; column < line.Length; column++)
                    {
                        char current = line[column];
                        if (current == openBracket)
                        {
                            depth++;
                        }
                        else if (current == closeBracket)
                        {
                            depth--;
                            if (depth == 0)
                            {
                                matchingPlace = new Place(column, lineNumber);
                                return true;
                            }
                        }
                    }
                }
            }
            else
            {
                for (int lineNumber = bracketPlace.iLine; lineNumber >= 0; lineNumber--)
                {
                    string line = fastColoredTextBox.Lines[lineNumber];
                    int startColumn = lineNumber == bracketPlace.iLine ? bracketPlace.iChar : line.Length - 1;
                    for (int column = startColumn; column >= 0; column--)
                    {
                        char current = line[column];
                        if (current == closeBracket)
                        {
                            depth++;
                        }
                        else if (current == openBracket)
                        {
                            depth--;
                            if (depth == 0)
                            {
                                matchingPlace = new Place(column, lineNumber);
                                return true;
                            }
                        }
                    }
                }
            }

            matchingPlace = Place.Empty;
            return false;
        }

        /// <summary>
        /// Marks exactly one character at the given place.
        /// </summary>
        private void HighlightSingleCharacter(Place place)
        {
            Range range = new Range(fastColoredTextBox, place.iChar, place.iLine, place.iChar + 1, place.iLine);
            range.SetStyle(matchingBracketStyle);
        }

        /// <summary>
        /// Tab completion cycles through candidates in place. A new cycle asks the providers and
        /// adds local names only for bare names with no expression, then sorts the results and
        /// inserts the first. A repeated Tab in the same context advances through the candidates,
        /// wrapping round. Returns false when there is nothing to complete, so that Tab falls back
        /// to inserting an indent.
        /// </summary>
        private bool CompleteCurrentInput()
        {
            string expression;
            string prefix;
            int replaceStartColumn;
            int lineIndex;
            List<string> localCompletions;
            if (!GetCompletionContext(out expression, out prefix, out replaceStartColumn, out lineIndex, out localCompletions))
            {
                return false;
            }

            if (string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(expression))
            {
                return false;
            }

            Place caret = fastColoredTextBox.Selection.Start;
            if (caret.iLine < 0 || caret.iLine >= fastColoredTextBox.LinesCount)
            {
                return false;
            }

            string line = fastColoredTextBox.Lines[caret.iLine];
            int caretColumn = Math.Min(caret.iChar, line.Length);

            // A new cycle starts whenever the recomputed context differs from the stored one, or
            // when the text being replaced is not one of the stored candidates.
            if (!CanContinueCompletionCycle(line, lineIndex, caretColumn, expression, replaceStartColumn))
            {
                List<string> completions = GetCompletions(expression, prefix);
                if (string.IsNullOrEmpty(expression))
                {
                    AddCompletions(completions, localCompletions);
                }

                if (completions == null || completions.Count == 0)
                {
                    ResetAutocomplete();
                    return false;
                }

                completions.Sort(StringComparer.OrdinalIgnoreCase);
                lastCompletionExpression = expression;
                lastCompletionReplaceStartLine = lineIndex;
                lastCompletionReplaceStartColumn = replaceStartColumn;
                lastCompletions = completions;
                lastCompletionIndex = 0;
            }
            else
            {
                // Wraps round. With three candidates, the index runs 0, 1, 2, then back to 0.
                lastCompletionIndex++;
                if (lastCompletionIndex >= lastCompletions.Count)
                {
                    lastCompletionIndex = 0;
                }
            }

            string replacement = lastCompletions[lastCompletionIndex];
            // Everything between the replacement start and the caret is replaced, whether that is
            // the typed prefix or the previously inserted candidate.
            int prefixLength = caretColumn - lastCompletionReplaceStartColumn;
            ReplaceLineRange(lastCompletionReplaceStartLine, lastCompletionReplaceStartColumn, prefixLength, replacement);
            return true;
        }

        /// <summary>
        /// Continues the cycle only if the expression, line and start column all match the stored
        /// ones and the text from the start column to the caret exactly matches a stored candidate,
        /// compared case-sensitively. That candidate's index is then stored, so the next step
        /// follows what is actually on the line.
        /// </summary>
        private bool CanContinueCompletionCycle(string line, int lineIndex, int column, string expression, int replaceStartColumn)
        {
            if (lastCompletions == null || lastCompletions.Count == 0)
            {
                return false;
            }

            if (lastCompletionReplaceStartLine < 0 || lastCompletionReplaceStartColumn < 0)
            {
                return false;
            }

            if (lastCompletionIndex < 0)
            {
                return false;
            }

            if (lastCompletionExpression != expression)
            {
                return false;
            }

            if (lastCompletionReplaceStartLine != lineIndex)
            {
                return false;
            }

            if (lastCompletionReplaceStartColumn != replaceStartColumn)
            {
                return false;
            }

            // A caret left of the start column would give a negative Substring length, so the
            // cycle is not continued.
            if (column < lastCompletionReplaceStartColumn)
            {
                return false;
            }

            string editedPrefix = line.Substring(lastCompletionReplaceStartColumn, column - lastCompletionReplaceStartColumn);
            for (int index = 0; index < lastCompletions.Count; index++)
            {
                if (string.Equals(editedPrefix, lastCompletions[index], StringComparison.Ordinal))
                {
                    lastCompletionIndex = index;
                    return true;
                }
            }

            return false;
        }

        private void ReplaceLineRange(int lineIndex, int startColumn, int length, string newText)
        {
            fastColoredTextBox.Selection = new Range(fastColoredTextBox, startColumn, lineIndex, startColumn + length, lineIndex);
            fastColoredTextBox.InsertText(newText);
        }

        /// <summary>
        /// Ends any active cycle, so the next Tab starts a fresh query.
        /// </summary>
        private void ResetAutocomplete()
        {
            lastCompletionExpression = null;
            lastCompletionReplaceStartLine = -1;
            lastCompletionReplaceStartColumn = -1;
            lastCompletions.Clear();
            lastCompletionIndex = -1;
        }

        /// <summary>
        /// Runs after a BeginInvoke delay, by which time the control may have been disposed or the
        /// editor may have lost focus. In either case the list is not shown.
        /// </summary>
        private void ShowAutocompleteListAfterTextInput()
        {
            if (IsDisposed || fastColoredTextBox == null || !fastColoredTextBox.Focused)
            {
                return;
            }

            ShowAutocompleteList(false);
        }

        /// <summary>
        /// When forced, as with Ctrl+Space, the list opens even with an empty prefix and no
        /// expression. Otherwise it is hidden in that case. It is also hidden when no candidates
        /// come back. Focus is returned to the editor so typing continues there.
        /// </summary>
        private void ShowAutocompleteList(bool forced)
        {
            string expression;
            string prefix;
            int replaceStartColumn;
            int lineIndex;
            List<string> localCompletions;
            if (!GetCompletionContext(out expression, out prefix, out replaceStartColumn, out lineIndex, out localCompletions))
            {
                HideAutocompleteList();
                return;
            }

            if (!forced && string.IsNullOrEmpty(prefix) && string.IsNullOrEmpty(expression))
            {
                HideAutocompleteList();
                return;
            }

            List<string> completions = GetCompletions(expression, prefix);
            if (string.IsNullOrEmpty(expression))
            {
                AddCompletions(completions, localCompletions);
            }

            if (completions == null || completions.Count == 0)
            {
                HideAutocompleteList();
                return;
            }

            completions.Sort(StringComparer.OrdinalIgnoreCase);
            PythonTextBoxAutocompleteMenuHelper.ShowPrepared(autocompleteMenu, completions);
            fastColoredTextBox.Focus();
        }

        /// <summary>
        /// Only the caret line up to the caret is split by the completion helper into an
        /// expression, a prefix and the column where replacement starts. The analyzer then sees all
        /// text before the caret, may rewrite the expression, and supplies the local names matching
        /// the prefix. Returns false only when the caret line is out of range.
        /// </summary>
        private bool GetCompletionContext(out string expression, out string prefix, out int replaceStartColumn, out int lineIndex, out List<string> localCompletions)
        {
            expression = "";
            prefix = "";
            replaceStartColumn = 0;
            lineIndex = -1;
            localCompletions = new List<string>();

            Place caret = fastColoredTextBox.Selection.Start;
            if (caret.iLine < 0 || caret.iLine >= fastColoredTextBox.LinesCount)
            {
                return false;
            }

            string line = fastColoredTextBox.Lines[caret.iLine];
            int caretLength = Math.Min(caret.iChar, line.Length);
            PythonTextBoxCompletionHelper.GetCompletionExpression(line.Substring(0, caretLength), out expression, out prefix, out replaceStartColumn);

            PythonTextBoxScriptAnalysis analysis = PythonTextBoxScriptAnalyzer.Analyze(GetTextBeforeCaret(caret, caretLength));
            expression = analysis.ResolveExpression(expression);
            localCompletions = analysis.GetMatchingNames(prefix);
            lineIndex = caret.iLine;

            return true;
        }

        private string GetTextBeforeCaret(Place caret, int column)
        {
            StringBuilder builder = new StringBuilder();
            for (int lineNumber = 0; lineNumber < caret.iLine; lineNumber++)
            {
                builder.AppendLine(fastColoredTextBox.Lines[lineNumber]);
            }

            if (caret.iLine >= 0 && caret.iLine < fastColoredTextBox.LinesCount)
            {
                string line = fastColoredTextBox.Lines[caret.iLine];
                column = Math.Min(column, line.Length);
                builder.Append(line.Substring(0, column));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The handler is copied to a local before the null check and the call. Callers treat a
        /// null or empty result as having no candidates.
        /// </summary>
        private List<string> GetCompletions(string expression, string prefix)
        {
            PythonTextBoxAutocompleteEventArgs eventArgs = new PythonTextBoxAutocompleteEventArgs(expression, prefix);
            EventHandler<PythonTextBoxAutocompleteEventArgs> handler = AutocompleteRequested;
            if (handler != null)
            {
                handler(this, eventArgs);
            }

            return eventArgs.Completions;
        }

        /// <summary>
        /// Adds the extra names into the given list in place, skipping case-insensitive duplicates.
        /// For example, a local "Foo" is not added when "foo" is already present. Nothing is added
        /// if either list is null.
        /// </summary>
        private void AddCompletions(List<string> completions, List<string> additionalCompletions)
        {
            if (completions == null || additionalCompletions == null)
            {
                return;
            }

            HashSet<string> existing = new HashSet<string>(completions, StringComparer.OrdinalIgnoreCase);
            foreach (string completion in additionalCompletions)
            {
                if (existing.Add(completion))
                {
                    completions.Add(completion);
                }
            }
        }

        /// <summary>
        /// Closing the menu and clearing its items together keeps the next ShowPrepared call from
        /// reusing old entries.
        /// </summary>
        private void HideAutocompleteList()
        {
            if (autocompleteMenu == null)
            {
                return;
            }

            autocompleteMenu.Close();
            PythonTextBoxAutocompleteMenuHelper.ClearAutocompleteItems(autocompleteMenu);
        }

        private bool IsAutocompleteMenuVisible()
        {
            return autocompleteMenu != null && autocompleteMenu.Visible;
        }

        /// <summary>
        /// Keys that the open autocomplete menu handles itself. ProcessKeyDown therefore leaves
        /// them unhandled while the menu is visible.
        /// </summary>
        private bool IsAutocompleteMenuKey(Keys keyCode)
        {
            return keyCode == Keys.Return ||
                   keyCode == Keys.Tab ||
                   keyCode == Keys.Escape ||
                   keyCode == Keys.Up ||
                   keyCode == Keys.Down ||
                   keyCode == Keys.PageUp ||
                   keyCode == Keys.PageDown;
        }

        private bool IsAutocompletePassThroughKey(KeyEventArgs e)
        {
            return IsModifierKey(e.KeyCode) || IsShiftPrintableKey(e);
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
        /// True only for Shift without Control or Alt, combined with a letter, a digit or one of
        /// the listed punctuation keys.
        /// </summary>
        private bool IsShiftPrintableKey(KeyEventArgs e)
        {
            if (!e.Shift || e.Control || e.Alt)
            {
                return false;
            }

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
        /// Accepts the highlighted completion, then inserts the triggering character so that it is
        /// not lost. After '.', the list is scheduled to reopen for the next member. The key press
        /// is suppressed so the character is not typed a second time.
        /// </summary>
        private bool TryAutocompleteCommitAndInsert(KeyEventArgs e)
        {
            string text;
            if (!TryGetAutocompleteCommitAndInsertText(e, out text))
            {
                return false;
            }

            autocompleteMenu.OnSelecting();
            fastColoredTextBox.InsertText(text);
            if (text == "." && IsHandleCreated)
            {
                BeginInvoke((MethodInvoker)ShowAutocompleteListAfterTextInput);
            }
            e.SuppressKeyPress = true;
            return true;
        }

        /// <summary>
        /// '.' comes from the main or keypad period key pressed without Shift. '(' is recognised by
        /// the character the helper derives from the key, not by a fixed key code. Control or Alt
        /// combinations never commit.
        /// </summary>
        private bool TryGetAutocompleteCommitAndInsertText(KeyEventArgs e, out string text)
        {
            text = null;
            if (e.Control || e.Alt)
            {
                return false;
            }

            if (!e.Shift && (e.KeyCode == Keys.OemPeriod || e.KeyCode == Keys.Decimal))
            {
                text = ".";
                return true;
            }

            char keyChar;
            if (PythonTextBoxAutocompleteMenuHelper.TryGetKeyChar(e, out keyChar) && keyChar == '(')
            {
                text = "(";
                return true;
            }

            return false;
        }

        private bool IsAutocompleteCommitAndContinueCharacter(char c)
        {
            return c == '(';
        }

        /// <summary>
        /// Letters, digits, '_' and '.' open or refresh the list as they are typed.
        /// </summary>
        private bool IsAutocompleteTriggerCharacter(char c)
        {
            return c == '.' ||
                   c == '_' ||
                   char.IsLetterOrDigit(c);
        }

    }
}
