/*
 * Colors Python keywords, strings, comments and numbers in a FastColoredTextBox range using four
 * text styles it owns; Highlight reapplies them from scratch, and Dispose releases them.
 */
using FastColoredTextBoxNS;
using System;
using System.Drawing;
using System.Text.RegularExpressions;

namespace UserControls
{
    internal class PythonTextBoxSyntaxHighlighter : IDisposable
    {
        private readonly TextStyle _keywordStyle = new TextStyle(Brushes.Blue, null, FontStyle.Regular);
        private readonly TextStyle _stringStyle = new TextStyle(Brushes.Brown, null, FontStyle.Regular);
        private readonly TextStyle _commentStyle = new TextStyle(Brushes.Green, null, FontStyle.Italic);
        private readonly TextStyle _numberStyle = new TextStyle(Brushes.DarkCyan, null, FontStyle.Regular);

        public void Highlight(Range range)
        {
            // Clears only these four styles before reapplying them, leaving any other styles on
            // the range in place.
            range.ClearStyle(_keywordStyle, _stringStyle, _commentStyle, _numberStyle);

            // Comments are styled first, then triple-quoted strings that may span lines,
            // single-line strings with backslash escapes, numbers such as 3, 2.5 or 1e-3, and
            // finally the keyword list.
            range.SetStyle(_commentStyle, @"#.*$", RegexOptions.Multiline);
            range.SetStyle(_stringStyle, "\"\"\".*?\"\"\"", RegexOptions.Singleline);
            range.SetStyle(_stringStyle, "'''.*?'''", RegexOptions.Singleline);
            range.SetStyle(_stringStyle, "\"([^\"\\\\]|\\\\.)*\"");
            range.SetStyle(_stringStyle, @"'([^'\\]|\\.)*'");
            range.SetStyle(_numberStyle, @"\b\d+(\.\d+)?([eE][+-]?\d+)?\b");
            range.SetStyle(
                _keywordStyle,
                @"\b(False|None|True|and|as|assert|async|await|break|class|continue|def|del|elif|else|except|finally|for|from|global|if|import|in|is|lambda|nonlocal|not|or|pass|raise|return|try|while|with|yield)\b");
        }

        public void Dispose()
        {
            _keywordStyle.Dispose();
            _stringStyle.Dispose();
            _commentStyle.Dispose();
            _numberStyle.Dispose();
        }
    }
}
