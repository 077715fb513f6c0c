// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// a RichTextBox whose text is read as lines and places, whose styles colour the RichTextBox characters,
// with its own undo, key table (HotkeysMapping), text changing/changed events and a find/replace dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace FastColoredTextBoxNS
{
    /// <summary>
    /// Unlike the library's FastColoredTextBox, which is a UserControl that lays out and paints its
    /// text itself, this box derives from RichTextBox and leaves the drawing to it.
    /// </summary>
    public class FastColoredTextBox : RichTextBox
    {
        #region Class Members
        private static readonly HotkeysMapping DefaultHotkeys = HotkeysMapping.CreateDefault();
        private static readonly FieldInfo MonoDocumentField = typeof(TextBoxBase).GetField("document", BindingFlags.Instance | BindingFlags.NonPublic);
        private const int MaxUndoCount = 100;

        private string _text = "";
        private string[] _lines;
        private readonly List<int> _charStyles = new List<int>();   // bit i of a character = _styles[i]
        private readonly List<int> _shownStyles = new List<int>();  // the styles a character is shown with, -1 unknown
        private readonly List<Style> _styles = new List<Style>();
        private readonly Dictionary<FontStyle, Font> _fonts = new Dictionary<FontStyle, Font>();
        private readonly List<KeyValuePair<string, int>> _undo = new List<KeyValuePair<string, int>>();
        private readonly List<KeyValuePair<string, int>> _redo = new List<KeyValuePair<string, int>>();
        private readonly Timer _delayTimer = new Timer();
        private bool _replacing;
        private bool _undoing;
        private bool _formatting;
        private int _autoUndo;
        private bool _autoUndoPushed;
        private int _updating;
        private bool _showPosted;
        private int _changedFirstLine = -1;
        private int _changedLastLine = -1;
        private int _delayedFirstLine = -1;
        private int _delayedLastLine = -1;

        public new event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<TextChangedEventArgs> TextChangedDelayed;
        public event EventHandler<TextChangingEventArgs> TextChanging;
        #endregion

        #region Properties
        public HotkeysMapping HotkeysMapping { get; set; } = HotkeysMapping.CreateDefault();
        public bool IsChanged { get; set; }
        public List<int> Bookmarks { get; } = new List<int>();
        public VerticalScrollProperties VerticalScroll { get; }
        public bool AutoCompleteBrackets { get; set; }
        public char[] AutoCompleteBracketsList { get; set; } = new char[] { '(', ')', '{', '}', '[', ']', '"', '"', '\'', '\'' };
        // The look of the parts a RichTextBox does not draw (line numbers, folding, current line, selection)
        public bool ShowLineNumbers { get; set; } = true;
        public int ReservedCountOfLineNumberChars { get; set; } = 1;
        public Color LineNumberColor { get; set; } = Color.Teal;
        public Color BookmarkColor { get; set; } = Color.PowderBlue;
        public Color CurrentLineColor { get; set; } = Color.Transparent;
        public Color ServiceLinesColor { get; set; } = Color.Silver;
        public new Color SelectionColor { get; set; } = Color.Blue;
        public bool ShowFoldingLines { get; set; }
        public bool SelectionHighlightingForLineBreaksEnabled { get; set; } = true;
        /// <summary>
        /// WordWrapMode, WordWrapAutoIndent, AutoIndent, TabLength, Language and CommentPrefix are
        /// only stored in this stub and nothing here reads them, while in the library they steer
        /// wrapping, indenting, tab width, built-in highlighting and comment toggling.
        /// </summary>
        public WordWrapMode WordWrapMode { get; set; }
        public bool WordWrapAutoIndent { get; set; } = true;
        public bool AutoIndent { get; set; } = true;
        public int TabLength { get; set; } = 4;
        public Language Language { get; set; }
        public string CommentPrefix { get; set; } = "//";

        public override string Text
        {
            get { return base.Text; }
            set
            {
                _replacing = true;
                try
                {
                    base.Text = Normalize(value);
                }
                finally
                {
                    _replacing = false;
                }
            }
        }

        public new IList<string> Lines
        {
            get { return GetLines(); }
        }

        public int LinesCount
        {
            get { return GetLines().Length; }
        }

        // Mono's RichTextBox counts a line break twice in SelectionLength
        public override int SelectionLength
        {
            get { return SelectedText.Length; }
            set { base.SelectionLength = value; }
        }

        public Range Selection
        {
            get { return new Range(this, PositionToPlace(SelectionStart), PositionToPlace(SelectionStart + SelectionLength)); }
            set
            {
                value.GetPositions(out int start, out int end);
                Select(start, end - start);
            }
        }

        public Range Range
        {
            get { return new Range(this, new Place(0, 0), PositionToPlace(TextLength)); }
        }

        public Range VisibleRange
        {
            get
            {
                Place start = PointToPlace(Point.Empty);
                Place end = PointToPlace(new Point(ClientSize.Width - 1, ClientSize.Height - 1));
                return new Range(this, start, end);
            }
        }

        public bool UndoEnabled
        {
            get { return _undo.Count > 0; }
        }

        public bool RedoEnabled
        {
            get { return _redo.Count > 0; }
        }

        public int CharWidth
        {
            get { return TextRenderer.MeasureText("MM", Font).Width - TextRenderer.MeasureText("M", Font).Width; }
        }

        public int CharHeight
        {
            get { return Font.Height; }
        }
        #endregion

        #region Constructor
        public FastColoredTextBox()
        {
            VerticalScroll = new VerticalScrollProperties(this);
            DetectUrls = false;
            HideSelection = false;
            _delayTimer.Interval = 100;
            _delayTimer.Tick += DelayTimer_Tick;
        }
        #endregion

        #region Lines and places
        private string[] GetLines()
        {
            if (_lines == null) _lines = _text.Split('\n');
            return _lines;
        }

        private static string Normalize(string text)
        {
            return text == null ? "" : text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        public int PlaceToPosition(Place place)
        {
            string[] lines = GetLines();
            int position = 0;
            for (int i = 0; i < place.iLine && i < lines.Length; i++) position += lines[i].Length + 1;
            return position + place.iChar;
        }

        public Place PositionToPlace(int position)
        {
            string[] lines = GetLines();
            int line = 0;
            while (line < lines.Length - 1 && position > lines[line].Length)
            {
                position -= lines[line].Length + 1;
                line++;
            }
            return new Place(position, line);
        }

        public Range GetRange(Place fromPlace, Place toPlace)
        {
            return new Range(this, fromPlace, toPlace);
        }

        public string GetLineText(int iLine)
        {
            return GetLines()[iLine];
        }

        public Place PointToPlace(Point point)
        {
            return PositionToPlace(GetCharIndexFromPosition(point));
        }

        public Point PlaceToPoint(Place place)
        {
            return GetPositionFromCharIndex(PlaceToPosition(place));
        }

        private Range GetLinesRange(int firstLine, int lastLine)
        {
            lastLine = Math.Min(lastLine, LinesCount - 1);
            firstLine = Math.Min(firstLine, lastLine);
            return new Range(this, 0, firstLine, GetLines()[lastLine].Length, lastLine);
        }
        #endregion

        #region Styles
        private int GetStyleBit(Style style)
        {
            int index = _styles.IndexOf(style);
            if (index < 0)
            {
                index = _styles.Count;
                _styles.Add(style);
            }
            return 1 << index;
        }

        internal void AddStyle(Style style, int start, int end)
        {
            int bit = GetStyleBit(style);
            for (int i = start; i < end; i++) _charStyles[i] |= bit;
        }

        internal void ClearStyles(Style[] styles, int start, int end)
        {
            int bits = 0;
            foreach (Style style in styles) bits |= GetStyleBit(style);
            for (int i = start; i < end; i++) _charStyles[i] &= ~bits;
        }

        public List<Style> GetStylesOfChar(Place place)
        {
            List<Style> styles = new List<Style>();
            int position = PlaceToPosition(place);
            if (position < 0 || position >= _charStyles.Count) return styles;
            //
            for (int i = 0; i < _styles.Count; i++)
                if ((_charStyles[position] & (1 << i)) != 0) styles.Add(_styles[i]);
            return styles;
        }

        // Colours the characters whose styles changed, at once or when the box is idle
        internal void ShowStyles()
        {
            if (_updating > 0 || _showPosted) return;
            //
            if (IsHandleCreated)
            {
                _showPosted = true;
                BeginInvoke(new MethodInvoker(FlushStyles));
            }
            else FlushStyles();
        }

        private void FlushStyles()
        {
            _showPosted = false;
            if (_updating > 0 || IsDisposed) return;
            //
            int selectionStart = SelectionStart;
            int selectionLength = SelectionLength;
            bool changed = false;
            _formatting = true;
            SuspendMonoLayout(true);
            try
            {
                int runStart = 0;
                while (runStart < _charStyles.Count)
                {
                    int mask = _charStyles[runStart];
                    int shown = _shownStyles[runStart];
                    int runEnd = runStart + 1;
                    while (runEnd < _charStyles.Count && _charStyles[runEnd] == mask && _shownStyles[runEnd] == shown) runEnd++;
                    //
                    if (mask != shown)
                    {
                        GetLook(mask, out Color foreColor, out Color backColor, out FontStyle fontStyle);
                        GetLook(shown, out Color shownForeColor, out Color shownBackColor, out FontStyle shownFontStyle);
                        Select(runStart, runEnd - runStart);
                        if (shown < 0 || foreColor != shownForeColor) base.SelectionColor = foreColor;
                        if (shown < 0 || backColor != shownBackColor) SelectionBackColor = backColor;
                        if (shown < 0 || fontStyle != shownFontStyle) SelectionFont = GetFont(fontStyle);
                        for (int i = runStart; i < runEnd; i++) _shownStyles[i] = mask;
                        changed = true;
                    }
                    runStart = runEnd;
                }
                if (changed) Select(selectionStart, selectionLength);
            }
            finally
            {
                SuspendMonoLayout(false);
                _formatting = false;
            }
        }

        private void GetLook(int mask, out Color foreColor, out Color backColor, out FontStyle fontStyle)
        {
            foreColor = ForeColor;
            backColor = BackColor;
            fontStyle = Font.Style;
            for (int i = 0; i < _styles.Count && mask > 0; i++)
                if ((mask & (1 << i)) != 0) _styles[i].Apply(ref foreColor, ref backColor, ref fontStyle);
        }

        // Mono's RichTextBox lays the whole text out again after each format change: hold that while colouring
        private void SuspendMonoLayout(bool suspend)
        {
            object document = MonoDocumentField?.GetValue(this);
            if (document == null) return;
            //
            MethodInfo method = document.GetType().GetMethod(suspend ? "SuspendRecalc" : "ResumeRecalc",
                                                             BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(document, suspend ? null : new object[] { true });
        }

        private Font GetFont(FontStyle fontStyle)
        {
            if (!_fonts.TryGetValue(fontStyle, out Font font))
            {
                font = new Font(Font, fontStyle);
                _fonts.Add(fontStyle, font);
            }
            return font;
        }

        protected override void OnFontChanged(EventArgs e)
        {
            _fonts.Clear();
            base.OnFontChanged(e);
            // The new font is set on every character: show the styles again
            ShowStylesAgain();
        }

        // Mono's RichTextBox drops the look its characters were given before its handle was made
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ShowStylesAgain();
        }

        private void ShowStylesAgain()
        {
            for (int i = 0; i < _shownStyles.Count; i++) _shownStyles[i] = -1;
            if (_shownStyles.Count > 0) ShowStyles();
        }
        #endregion

        #region Text changes
        private bool OnTextChanging()
        {
            TextChangingEventArgs args = new TextChangingEventArgs();
            TextChanging?.Invoke(this, args);
            return !args.Cancel;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            SyncText();
            base.OnTextChanged(e);
        }

        // Takes a change of the RichTextBox text into the lines, styles and undo of this box
        private void SyncText()
        {
            string text = base.Text;
            if (text == _text) return;
            // The changed middle between the common start and end of the old and new text
            int max = Math.Min(text.Length, _text.Length);
            int prefix = 0;
            int suffix = 0;
            if (!_replacing)
            {
                while (prefix < max && text[prefix] == _text[prefix]) prefix++;
                while (suffix < max - prefix && text[text.Length - 1 - suffix] == _text[_text.Length - 1 - suffix]) suffix++;
            }
            int oldLength = _text.Length - prefix - suffix;
            int newLength = text.Length - prefix - suffix;
            //
            _charStyles.RemoveRange(prefix, oldLength);
            _charStyles.InsertRange(prefix, new int[newLength]);
            // A new text is shown plain, inserted characters look as the one before them does: only a look other than that is set
            int[] shown = new int[newLength];
            if (!_replacing) for (int i = 0; i < newLength; i++) shown[i] = prefix > 0 ? _shownStyles[prefix - 1] : -1;
            _shownStyles.RemoveRange(prefix, oldLength);
            _shownStyles.InsertRange(prefix, shown);
            if (!_undoing) PushUndo(_text, prefix + oldLength);
            _text = text;
            _lines = null;
            IsChanged = true;
            // New characters have no style: show them plain
            if (newLength > 0) ShowStyles();
            //
            int firstLine = PositionToPlace(prefix).iLine;
            int lastLine = PositionToPlace(prefix + newLength).iLine;
            _changedFirstLine = _changedFirstLine < 0 ? firstLine : Math.Min(_changedFirstLine, firstLine);
            _changedLastLine = Math.Max(_changedLastLine, lastLine);
            _delayedFirstLine = _delayedFirstLine < 0 ? firstLine : Math.Min(_delayedFirstLine, firstLine);
            _delayedLastLine = Math.Max(_delayedLastLine, lastLine);
            if (_updating == 0) RaiseTextChanged();
        }

        private void RaiseTextChanged()
        {
            if (_changedFirstLine < 0) return;
            //
            Range range = GetLinesRange(_changedFirstLine, _changedLastLine);
            _changedFirstLine = -1;
            _changedLastLine = -1;
            TextChanged?.Invoke(this, new TextChangedEventArgs(range));
            //
            _delayTimer.Stop();
            _delayTimer.Start();
        }

        private void DelayTimer_Tick(object sender, EventArgs e)
        {
            _delayTimer.Stop();
            if (_delayedFirstLine < 0) return;
            //
            Range range = GetLinesRange(_delayedFirstLine, _delayedLastLine);
            _delayedFirstLine = -1;
            _delayedLastLine = -1;
            TextChangedDelayed?.Invoke(this, new TextChangedEventArgs(range));
        }

        public void BeginUpdate()
        {
            _updating++;
        }

        public void EndUpdate()
        {
            _updating--;
            if (_updating > 0) return;
            //
            FlushStyles();
            RaiseTextChanged();
        }

        // Mono's RichTextBox leaves the caret before the text when the line wraps at it: the caret is put after it
        public void InsertText(string text)
        {
            if (!OnTextChanging()) return;
            //
            text = Normalize(text);
            int position = SelectionStart + text.Length;
            SelectedText = text;
            Select(position, 0);
        }

        public new void AppendText(string text)
        {
            base.AppendText(Normalize(text));
        }

        public new void Clear()
        {
            Text = "";
        }

        public void ClearSelected()
        {
            if (SelectionLength == 0 || !OnTextChanging()) return;
            //
            SelectedText = "";
        }
        #endregion

        #region Undo
        private void PushUndo(string text, int position)
        {
            if (_autoUndo > 0 && _autoUndoPushed) return;
            //
            _autoUndoPushed = _autoUndo > 0;
            _undo.Add(new KeyValuePair<string, int>(text, position));
            if (_undo.Count > MaxUndoCount) _undo.RemoveAt(0);
            _redo.Clear();
        }

        private void Restore(List<KeyValuePair<string, int>> from, List<KeyValuePair<string, int>> to)
        {
            if (from.Count == 0) return;
            //
            KeyValuePair<string, int> state = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            to.Add(new KeyValuePair<string, int>(_text, SelectionStart));
            _undoing = true;
            try
            {
                Text = state.Key;
                Select(Math.Min(state.Value, TextLength), 0);
            }
            finally
            {
                _undoing = false;
            }
        }

        public new void Undo()
        {
            Restore(_undo, _redo);
        }

        public new void Redo()
        {
            Restore(_redo, _undo);
        }

        public new void ClearUndo()
        {
            _undo.Clear();
            _redo.Clear();
        }

        public void BeginAutoUndo()
        {
            _autoUndo++;
        }

        public void EndAutoUndo()
        {
            _autoUndo--;
            if (_autoUndo == 0) _autoUndoPushed = false;
        }
        #endregion

        #region Clipboard
        public new virtual void Copy()
        {
            if (SelectionLength == 0) return;
            //
            DataObject data = new DataObject();
            OnCreateClipboardData(data);
            Clipboard.SetDataObject(data, true);
        }

        protected virtual void OnCreateClipboardData(DataObject data)
        {
            data.SetData(DataFormats.UnicodeText, true, SelectedText);
        }

        public new void Cut()
        {
            Copy();
            ClearSelected();
        }

        public new void Paste()
        {
            if (Clipboard.ContainsText()) InsertText(Clipboard.GetText());
        }
        #endregion

        #region Selection and scrolling
        protected override void OnSelectionChanged(EventArgs e)
        {
            if (_formatting) return;
            // The RichTextBox can move the caret before it tells of the text change
            SyncText();
            OnSelectionChanged();
        }

        public virtual void OnSelectionChanged()
        {
            base.OnSelectionChanged(EventArgs.Empty);
        }

        /// <summary>
        /// The library switches to column selection when Alt is held at a mouse press; here the
        /// body is empty, so the call from OnMouseDown changes nothing.
        /// </summary>
        protected virtual void CheckAndChangeSelectionType()
        {
            // A RichTextBox selects whole lines only: there is no column selection to switch to
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            CheckAndChangeSelectionType();
            base.OnMouseDown(e);
        }

        public void DoCaretVisible()
        {
            ScrollToCaret();
        }

        public void DoSelectionVisible()
        {
            ScrollToCaret();
        }

        public void DoRangeVisible(Range range)
        {
            DoRangeVisible(range, false);
        }

        /// <summary>
        /// tryToCentre is ignored here, unlike the library, which centres the range in the view
        /// when it is true; this stub only scrolls the range's end and then its start into view.
        /// </summary>
        public void DoRangeVisible(Range range, bool tryToCentre)
        {
            range.GetPositions(out int start, out int end);
            ScrollToPositions(end, start);
        }

        public void Navigate(int iLine)
        {
            Selection = new Range(this, 0, iLine, 0, iLine);
            DoCaretVisible();
        }

        // Scrolls first to position1, then to position2 and keeps the selection
        internal void ScrollToPositions(int position1, int position2)
        {
            int selectionStart = SelectionStart;
            int selectionLength = SelectionLength;
            _formatting = true;
            try
            {
                Select(position1, 0);
                ScrollToCaret();
                Select(position2, 0);
                ScrollToCaret();
                Select(selectionStart, selectionLength);
            }
            finally
            {
                _formatting = false;
            }
        }

        /// <summary>
        /// The library recalculates its scroll bars here; this stub only makes the control repaint
        /// the areas already invalidated.
        /// </summary>
        public void UpdateScrollbars()
        {
            Update();
        }

        public void BookmarkLine(int iLine)
        {
            if (!Bookmarks.Contains(iLine)) Bookmarks.Add(iLine);
            Invalidate();
        }

        // A bookmarked line is framed in the bookmark colour over what the RichTextBox drew
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg != 0x000F || Bookmarks.Count == 0 || !IsHandleCreated) return;     // WM_PAINT
            //
            using (Graphics graphics = CreateGraphics())
            using (Pen pen = new Pen(BookmarkColor, 2))
            {
                foreach (int iLine in Bookmarks)
                {
                    if (iLine < 0 || iLine >= LinesCount) continue;
                    Point point = PlaceToPoint(new Place(0, iLine));
                    graphics.DrawRectangle(pen, 1, point.Y, ClientSize.Width - 3, CharHeight);
                }
            }
        }
        #endregion

        #region Keys
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys of the key table go to OnKeyDown, as typed keys do
            if (HotkeysMapping.ContainsKey(keyData) || DefaultHotkeys.ContainsKey(keyData)) return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            //
            if (!HotkeysMapping.TryGetValue(e.KeyData, out FCTBAction action))
            {
                // A key taken out of the key table does nothing
                if (DefaultHotkeys.ContainsKey(e.KeyData)) e.Handled = e.SuppressKeyPress = true;
                return;
            }
            //
            switch (action)
            {
                case FCTBAction.Copy: Copy(); break;
                case FCTBAction.Cut: if (!ReadOnly) Cut(); break;
                case FCTBAction.Paste: if (!ReadOnly) Paste(); break;
                case FCTBAction.SelectAll: SelectAll(); break;
                case FCTBAction.Undo: if (!ReadOnly) Undo(); break;
                case FCTBAction.Redo: if (!ReadOnly) Redo(); break;
                case FCTBAction.DeleteCharLeft:
                case FCTBAction.DeleteCharRight:
                    if (ReadOnly || OnTextChanging()) return;
                    break;
                default: return;    // moves are the RichTextBox's own
            }
            e.Handled = e.SuppressKeyPress = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled || ReadOnly || char.IsControl(e.KeyChar)) return;
            //
            if (!OnTextChanging())
            {
                e.Handled = true;
                return;
            }
            if (!AutoCompleteBrackets || AutoCompleteBracketsList == null) return;
            // A closing bracket typed before the same bracket steps over it
            int position = SelectionStart;
            for (int i = 1; i < AutoCompleteBracketsList.Length; i += 2)
            {
                if (AutoCompleteBracketsList[i] == e.KeyChar && SelectionLength == 0 &&
                    position < _text.Length && _text[position] == e.KeyChar)
                {
                    Select(position + 1, 0);
                    e.Handled = true;
                    return;
                }
            }
            // An opening bracket brings its closing bracket
            for (int i = 0; i < AutoCompleteBracketsList.Length - 1; i += 2)
            {
                if (AutoCompleteBracketsList[i] == e.KeyChar)
                {
                    SelectedText = e.KeyChar.ToString() + AutoCompleteBracketsList[i + 1];
                    Select(position + 1, 0);
                    e.Handled = true;
                    return;
                }
            }
        }
        #endregion

        #region Find and replace
        public void ShowFindDialog()
        {
            new FindReplaceForm(this, false).Show(FindForm());
        }

        public void ShowReplaceDialog()
        {
            new FindReplaceForm(this, true).Show(FindForm());
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _delayTimer.Dispose();
                foreach (Font font in _fonts.Values) font.Dispose();
                _fonts.Clear();
            }
            base.Dispose(disposing);
        }
    }

    public class VerticalScrollProperties
    {
        private readonly FastColoredTextBox _tb;

        public int Minimum
        {
            get { return 0; }
        }

        public int Maximum
        {
            get { return _tb.LinesCount - 1; }
        }

        // The first line shown
        public int Value
        {
            get { return _tb.PointToPlace(Point.Empty).iLine; }
            set
            {
                if (value == Value) return;
                _tb.ScrollToPositions(_tb.TextLength, _tb.PlaceToPosition(new Place(0, value)));
            }
        }

        internal VerticalScrollProperties(FastColoredTextBox tb)
        {
            _tb = tb;
        }
    }
}
