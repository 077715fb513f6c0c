// A replacement for FastColoredTextBox (FastColoredTextBoxNS), written from the calls in UserControls:
// a stretch of the text between two places, and the styles set on it.
using System;
using System.Text.RegularExpressions;

namespace FastColoredTextBoxNS
{
    public class Range
    {
        private readonly FastColoredTextBox _tb;

        public Place Start { get; set; }
        public Place End { get; set; }
        public bool ColumnSelectionMode { get; set; }

        public bool IsEmpty
        {
            // Column mode is ignored here. FastColoredTextBox calls a column range empty when its
            // Start and End share a character index.
            get { return Start == End; }
        }

        public string Text
        {
            get
            {
                // Column mode is ignored here too, so this gives one stretch between the two
                // places rather than the column block FastColoredTextBox returns.
                GetPositions(out int start, out int end);
                return _tb.Text.Substring(start, end - start);
            }
        }

        public Range(FastColoredTextBox tb, Place start, Place end)
        {
            _tb = tb;
            Start = start;
            End = end;
        }

        public Range(FastColoredTextBox tb, int iStartChar, int iStartLine, int iEndChar, int iEndLine)
            : this(tb, new Place(iStartChar, iStartLine), new Place(iEndChar, iEndLine))
        {
        }

        // Text positions of the range, in order and inside the text
        internal void GetPositions(out int start, out int end)
        {
            int length = _tb.TextLength;
            int p1 = Math.Max(0, Math.Min(length, _tb.PlaceToPosition(Start)));
            int p2 = Math.Max(0, Math.Min(length, _tb.PlaceToPosition(End)));
            start = Math.Min(p1, p2);
            end = Math.Max(p1, p2);
        }

        public void SetStyle(Style style)
        {
            GetPositions(out int start, out int end);
            _tb.AddStyle(style, start, end);
            _tb.ShowStyles();
        }

        public void SetStyle(Style style, string regexPattern)
        {
            SetStyle(style, regexPattern, RegexOptions.None);
        }

        public void SetStyle(Style style, string regexPattern, RegexOptions options)
        {
            GetPositions(out int start, out int end);
            string text = _tb.Text.Substring(start, end - start);
            //
            foreach (Match match in Regex.Matches(text, regexPattern, options))
                _tb.AddStyle(style, start + match.Index, start + match.Index + match.Length);
            _tb.ShowStyles();
        }

        public void ClearStyle(params Style[] styles)
        {
            GetPositions(out int start, out int end);
            _tb.ClearStyles(styles, start, end);
            _tb.ShowStyles();
        }
    }
}
