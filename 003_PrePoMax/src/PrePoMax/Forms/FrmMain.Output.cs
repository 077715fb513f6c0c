using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrePoMax
{
    // The output pane: the messages of the window, with the files they name as links; a clicked model, history or
    // results file is opened as the command line's -f opens it
    public partial class FrmMain
    {
        // Variables                                                                                                                
        private readonly StringBuilder _outputText = new StringBuilder();
        private static readonly Regex FilePathRegex = new Regex(@"(?:[A-Za-z]:)?[\\/][^\s""'<>|*?]*[^\s""'<>|*?.,;:)]");
        private static readonly string[] OpenedExtensions = new string[] { ".pmx", ".pmh", ".frd", ".dat" };


        #region Output  ############################################################################################################

        private void AppendOutputText(string text)
        {
            _outputText.Append(text);
            _outputTextBox.SetOutputText(_outputText.ToString());
        }
        // The paths of the existing files a line names: their start and length
        private static int[][] FindOutputLinks(int line, string text)
        {
            return GetFilePaths(text).Select(match => new int[] { match.Index, match.Length }).ToArray();
        }
        private static IEnumerable<Match> GetFilePaths(string text)
        {
            return FilePathRegex.Matches(text).Cast<Match>().Where(match => File.Exists(match.Value));
        }
        private void OutputTextBox_LinkClicked(string lineText, int charIndex)
        {
            Match link = GetFilePaths(lineText).FirstOrDefault(match => charIndex >= match.Index &&
                                                                        charIndex < match.Index + match.Length);
            if (link == null || !OpenedExtensions.Contains(Path.GetExtension(link.Value).ToLowerInvariant())) return;
            //
            try
            {
                _controller.OpenFile(link.Value);
            }
            catch (Exception ex)
            {
                CaeGlobals.ExceptionTools.Show(this, ex);
            }
        }

        #endregion  ################################################################################################################
    }
}
