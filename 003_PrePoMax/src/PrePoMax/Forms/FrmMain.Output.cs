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
        private bool _outputPosted;
        private bool _outputTakenByJobRun;
        private static readonly Regex FilePathRegex = new Regex(@"(?:[A-Za-z]:)?[\\/][^\s""'<>|*?]*[^\s""'<>|*?.,;:)]");
        private static readonly string[] OpenedExtensions = new string[] { ".pmx", ".pmh", ".frd", ".dat" };


        #region Output  ############################################################################################################

        private void AppendOutputText(string text)
        {
            string outputText;
            lock (_outputText)
            {
                _outputText.Append(text);
                _outputPosted = false;
                outputText = _outputText.ToString();
            }
            _outputTextBox.SetOutputText(outputText);
        }
        // Text of another thread waits for one post: the pane takes all the lines written meanwhile at once; a job run on
        // the window's thread takes them itself, as posts coming one after another would leave the window no time to paint
        private void PostOutputText(string text)
        {
            lock (_outputText)
            {
                _outputText.Append(text);
                if (_outputPosted || _outputTakenByJobRun) return;
                _outputPosted = true;
            }
            BeginInvoke(new Action(() => AppendOutputText("")));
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
