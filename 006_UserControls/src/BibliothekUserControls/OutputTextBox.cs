/*
 * Shows program output in a read-only, word-wrapped FastColoredTextBox that keeps only recent
 * lines and turns caller-reported spans into clickable links. SetOutputText is the single entry
 * point and is given the whole output on every call. When the old text is a prefix of the new one
 * and the line budget allows, it appends only the new tail; otherwise it reloads the last MaxLines
 * lines. It then restyles the changed lines through LinkFinder. The mouse handlers hit-test
 * characters that carry the link style to switch the cursor and raise LinkClicked, the key map is
 * cut down to navigation, selection and copy, and copies carry plain text only.
 */
using FastColoredTextBoxNS;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace UserControls
{
	public class OutputTextBox : FastColoredTextBox
    {
        /// <summary>
        /// Link characters carry this exact instance, and IsLinkUnderPoint looks for it among a
        /// character's styles, so it must be the same object that SetLinkStyles applies.
        /// </summary>
        readonly TextStyle _linkStyle = new TextStyle(Brushes.Blue, null, FontStyle.Underline);
        // Mono's text box lays out each line it is given, at about a millisecond a line: the box shows the last lines of
        // the text, from MaxLines to twice as many
        public const int MaxLines = 500;
        /// <summary>
        /// Holds the whole last text passed in, with line breaks normalized to \n, even when the
        /// box shows only its tail; the next call compares against it to decide between appending
        /// and reloading.
        /// </summary>
        string _outputText = "";

        /// <summary>
        /// Called once per line with the line index and its text; returns one {start column,
        /// length} pair per link, or null for a line without links.
        /// </summary>
        public Func<int, string, int[][]> LinkFinder { get; set; }
        /// <summary>
        /// Raised with the text of the clicked line and the column of the clicked character,
        /// leaving it to the handler to work out which link that is.
        /// </summary>
        public event Action<string, int> LinkClicked;

        public OutputTextBox()
        {
            ReadOnly = true;
            ShowLineNumbers = false;
            WordWrap = true;
            WordWrapMode = WordWrapMode.WordWrapControlWidth;
            AutoIndent = false;
            WordWrapAutoIndent = false;
            CurrentLineColor = Color.Transparent;
            ServiceLinesColor = Color.Transparent;
            ShowFoldingLines = false;
            AllowDrop = false;
            SelectionHighlightingForLineBreaksEnabled = false;

            HotkeysMapping = GetTextBoxHotkeys(HotkeysMapping);
        }

        static HotkeysMapping GetTextBoxHotkeys(HotkeysMapping defaultHotkeys)
        {
            HashSet<FCTBAction> servicedActions = new HashSet<FCTBAction>
            {
                // Navigation and selection
                FCTBAction.GoLeft,
                FCTBAction.GoLeftWithSelection,
                FCTBAction.GoRight,
                FCTBAction.GoRightWithSelection,
                FCTBAction.GoUp,
                FCTBAction.GoUpWithSelection,
                FCTBAction.GoDown,
                FCTBAction.GoDownWithSelection,
                FCTBAction.GoHome,
                FCTBAction.GoHomeWithSelection,
                FCTBAction.GoEnd,
                FCTBAction.GoEndWithSelection,
                FCTBAction.GoPageUp,
                FCTBAction.GoPageUpWithSelection,
                FCTBAction.GoPageDown,
                FCTBAction.GoPageDownWithSelection,
                FCTBAction.GoFirstLine,
                FCTBAction.GoFirstLineWithSelection,
                FCTBAction.GoLastLine,
                FCTBAction.GoLastLineWithSelection,
                FCTBAction.GoWordLeft,
                FCTBAction.GoWordLeftWithSelection,
                FCTBAction.GoWordRight,
                FCTBAction.GoWordRightWithSelection,
                FCTBAction.SelectAll,

                // Copy
                FCTBAction.Copy,
            };

            HotkeysMapping hotkeysMapping = new HotkeysMapping();
            hotkeysMapping.Clear();

            // Keeps every default key bound to one of the listed actions; a key mapped to anything
            // else, such as an editing action, is dropped.
            foreach (var pair in defaultHotkeys)
                if (servicedActions.Contains(pair.Value)) hotkeysMapping[pair.Key] = pair.Value;

            return hotkeysMapping;
        }

        public void SetOutputText(string text)
        {
            text = text == null ? "" : text.Replace("\r\n", "\n");
            // Identical text after normalization leaves the box, caret and scroll position
            // untouched.
            if (text.Equals(_outputText, StringComparison.Ordinal)) return;

			// Caret, selection and scroll state are read before the text changes so they can be
			// put back afterwards.
			bool autoscroll = IsLastLineVisible();
            int verticalScroll = VerticalScroll.Value;
            int selectionStart = PlaceToPosition(Selection.Start);
            int selectionEnd = PlaceToPosition(Selection.End);

            BeginUpdate();

            try
            {
                int firstStyledLine;
                // Non-null only when the previous text was non-empty and is a prefix of the new
                // one; e.g. old "a\nb" and new "a\nb\nc" give "\nc".
                string appendedText = _outputText.Length > 0 && text.StartsWith(_outputText, StringComparison.Ordinal) ?
                    text.Substring(_outputText.Length) : null;
                _outputText = text;
                // The tail is appended only while current lines plus the pieces of the tail stay
                // within 2 * MaxLines; e.g. 600 lines plus "\nc\nd\ne" (4 pieces) gives 604 and is
                // appended, otherwise the box is reloaded from the last MaxLines lines.
                if (appendedText != null && LinesCount + appendedText.Split('\n').Length <= 2 * MaxLines)
                {
                    // The appended text continues the current last line, so styling restarts at
                    // that line to catch a link split across two writes.
                    firstStyledLine = Math.Max(0, LinesCount - 1);
                    AppendText(appendedText);
                }
                else
                {
                    firstStyledLine = 0;
                    Text = text.Substring(GetLastLinesStart(text));
                }

                ClearUndo();
                SetLinkStyles(firstStyledLine);

                int textLength = TextLength;
                // The caret of a pane that shows its last line follows the output, as putting it back scrolls the box to it
                if (autoscroll && selectionStart == selectionEnd) selectionStart = selectionEnd = textLength;
                // Saved character offsets are clamped to the new length, since a reload can make
                // the text shorter than the saved selection.
                Selection = GetRange(PositionToPlace(Math.Min(selectionStart, textLength)),
                    PositionToPlace(Math.Min(selectionEnd, textLength)));
            }
            finally
            {
                EndUpdate();
            }

            // A pane that showed its last line is scrolled to the end; any other gets its old
            // scroll value back, clamped to the scrollbar's current range.
            if (autoscroll)
                DoRangeVisible(GetRange(Range.End, Range.End));
            else
            {
                VerticalScroll.Value = Math.Max(VerticalScroll.Minimum, Math.Min(VerticalScroll.Maximum, verticalScroll));
                UpdateScrollbars();
            }

            Invalidate();
        }

        // The start of the last MaxLines lines of the text; a line break at its end ends its last line
        public static int GetLastLinesStart(string text)
        {
            // Scanning starts at the second-to-last character, so a final \n is not counted, and
            // the index after the MaxLines-th break from the end is returned. With a limit of 2,
            // "a\nb\nc\n" finds breaks at 3 and 1 and returns 2, giving "b\nc\n"; text with fewer
            // breaks returns 0.
            int lineBreaks = 0;
            for (int i = text.Length - 2; i >= 0; i--)
                if (text[i] == '\n' && ++lineBreaks == MaxLines) return i + 1;
            return 0;
        }

        bool IsLastLineVisible()
        {
            // An empty box counts as showing its last line, so the first output autoscrolls.
            return LinesCount == 0 || VisibleRange.End.iLine >= LinesCount - 1;
        }

        void SetLinkStyles(int firstLine)
        {
            if (LinkFinder == null) return;

            // Lines from firstLine to the end go through LinkFinder, and every returned pair is
            // styled on its line; lines before firstLine keep the styles they already have.
            for (int i = firstLine; i < LinesCount; i++)
            {
                int[][] linkRanges = LinkFinder(i, GetLineText(i));
                if (linkRanges == null) continue;

                foreach (int[] linkRange in linkRanges)
                    GetRange(new Place(linkRange[0], i), new Place(linkRange[0] + linkRange[1], i)).SetStyle(_linkStyle);
            }
        }

        /// <summary>
        /// Returns the column whose drawn cell actually contains the point, checking the column
        /// from PointToPlace and the one before it; a point past the end of a line or outside all
        /// lines gives false.
        /// </summary>
        bool GetCharUnderPoint(Point point, out Place place)
        {
            place = PointToPlace(point);
            if (place.iLine < 0 || place.iLine >= LinesCount) return false;

            int lineLength = GetLineText(place.iLine).Length;

            // Include the character directly under the cursor. PointToPlace
            // uses rounding, which is convenient for selection but brittle
            // for hyperlink hit testing near glyph boundaries.
            for (int i = place.iChar; i >= Math.Max(0, place.iChar - 1); i--)
            {
                if (i >= lineLength) continue;

                Place charPlace = new Place(i, place.iLine);
                Point charLocation = PlaceToPoint(charPlace);
                if (point.X >= charLocation.X && point.X < charLocation.X + CharWidth &&
                    point.Y >= charLocation.Y && point.Y < charLocation.Y + CharHeight)
                {
                    place = charPlace;
                    return true;
                }
            }

            return false;
        }

        bool IsLinkUnderPoint(Point point, out Place place)
        {
            return GetCharUnderPoint(point, out place) && GetStylesOfChar(place).Contains(_linkStyle);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // The hand cursor shows only while no button is held, so dragging a selection across a
            // link keeps the text cursor.
            Cursor cursor = e.Button == MouseButtons.None && IsLinkUnderPoint(e.Location, out _) ? Cursors.Hand : Cursors.IBeam;
            if (Cursor != cursor) Cursor = cursor;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (e.Button == MouseButtons.Left)
            {
                // A click that ends with a selection, such as a drag, does not count as a link
                // click.
                if (Selection.IsEmpty && IsLinkUnderPoint(e.Location, out Place place))
                    LinkClicked?.Invoke(GetLineText(place.iLine), place.iChar);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Suppress the middle-click paste behavior inherited from FCTB.
            if (e.Button == MouseButtons.Middle) return;
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Ctrl+wheel is swallowed before the base handler sees it, and marking
            // HandledMouseEventArgs as handled keeps it from being passed on.
            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                if (e is System.Windows.Forms.HandledMouseEventArgs handledMouseEventArgs)
                    handledMouseEventArgs.Handled = true;
                return;
            }

            base.OnMouseWheel(e);
        }

        protected override void CheckAndChangeSelectionType()
        {
            // Never allow FCTB's column selection fallback in this
            // read-only output view.
            Selection.ColumnSelectionMode = false;
        }

        public override void Copy()
        {
            if (Selection.IsEmpty) return;

            base.Copy();
        }

        protected override void OnCreateClipboardData(DataObject data)
        {
            // Only the selection's Unicode text goes into the data object, with conversion to
            // other text formats allowed.
            data.SetData(DataFormats.UnicodeText, true, Selection.Text);
        }
    }
}
