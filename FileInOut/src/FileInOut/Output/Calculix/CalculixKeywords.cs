/*
 * Models the keyword objects that the CalculiX writer outputs as plain text. CalKeyword holds a
 * keyword text and a data text and returns them unchanged. CalTitle, CalDeactivated and
 * CalOverridden build their text in the constructor and pass it on with empty data, so all they
 * write comes from the keyword part. CalOverridden takes its text and signature from
 * CalculixFileWriter and keeps the children of the keyword it replaces.
 */
using CaeModel;
using System;
using System.Linq;

namespace FileInOut.Output.Calculix
{
    /// <summary>
    /// A generated keyword: the keyword line(s) and the data lines, each ending with a new line.
    /// </summary>
    [Serializable]
    public class CalKeyword : CalculixKeyword
    {
        #region Fields

        protected string _keyword;
        protected string _data;

        #endregion

        #region Constructors

        public CalKeyword(string keyword, string data)
        {
            _keyword = keyword;
            // A null data argument becomes empty, so GetDataString never returns null.
            _data = data ?? "";
        }

        #endregion

        #region Methods

        public override string GetKeywordString()
        {
            return _keyword;
        }
        public override string GetDataString()
        {
            return _data;
        }

        #endregion
    }

    /// <summary>
    /// A comment heading a group of keywords, which are its children.
    /// </summary>
    [Serializable]
    public class CalTitle : CalKeyword
    {
        #region Properties

        public string Title { get; }

        #endregion

        #region Constructors

        public CalTitle(string title, string comment = "")
            : base(GetTitleString(title, comment), "")
        {
            Title = title;
        }

        #endregion

        #region Methods

        private static string GetTitleString(string title, string comment)
        {
            // The plus signs pad towards a fixed width: a 10-character title gets 60 of them, and
            // any title of 67 or more characters gets the minimum of 3.
            string line = "** " + title + " " + new string('+', Math.Max(3, 70 - title.Length));
            // The title line sits between lone "**" lines, and the comment line is added only when
            // the comment is non-empty.
            return "**" + Environment.NewLine + line + Environment.NewLine + "**" + Environment.NewLine +
                   (string.IsNullOrEmpty(comment) ? "" : "** " + comment + Environment.NewLine);
        }

        #endregion
    }

    /// <summary>
    /// A deactivated model item: its keywords, the children, are written as comments.
    /// </summary>
    [Serializable]
    public class CalDeactivated : CalKeyword
    {
        #region Constructors

        public CalDeactivated(string itemName)
            : base("** Deactivated " + itemName + Environment.NewLine, "")
        {
        }

        #endregion
    }

    /// <summary>
    /// A generated keyword the user edited: its text replaced, or written as a comment when disabled.
    /// </summary>
    [Serializable]
    public class CalOverridden : CalKeyword
    {
        #region Fields

        private string _signature;
        private bool _disabled;

        #endregion

        #region Properties

        public string Signature { get { return _signature; } }
        public bool Disabled { get { return _disabled; } }

        #endregion

        #region Constructors

        /// <summary>
        /// With null data, the full generated text from GetCompleteKeywordData is kept; otherwise
        /// the user's text replaces it.
        /// </summary>
        public CalOverridden(CalculixKeyword keyword, string data, bool disabled)
            : base(data == null ? CalculixFileWriter.GetCompleteKeywordData(keyword) : data, "")
        {
            _signature = CalculixFileWriter.GetKeywordSignature(keyword);
            _disabled = disabled;
            // Ensures a closing newline so the next keyword starts on its own line; a text ending
            // in a bare \n is accepted too.
            if (!_keyword.EndsWith(Environment.NewLine) && !_keyword.EndsWith("\n")) _keyword += Environment.NewLine;
            _keywords.AddRange(keyword.Keywords);
        }

        #endregion

        #region Methods

        public override string GetKeywordString()
        {
            if (!_disabled) return _keyword;
            // Splits on the platform newline or a bare \n and drops blank lines, so "A\nB\n"
            // becomes "** A" and "** B".
            return string.Concat(_keyword.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None)
                                         .Where(line => line.Length > 0).Select(line => "** " + line + Environment.NewLine));
        }

        #endregion
    }
}
