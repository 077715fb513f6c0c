using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UserControls;

namespace PrePoMax
{
    // The output pane: the messages of the window, with the files they name as links; a clicked model, history or
    // results file is opened as the command line's -f opens it
    public partial class FrmMain
    {
        // Variables                                                                                                                
        private readonly StringBuilder _outputText = new StringBuilder();
        private int _outputLineCount;
        private bool _outputPosted;
        private bool _outputChanged;
        private bool _outputTakenByJobRun;
        private static readonly Regex FilePathRegex = new Regex(@"(?:[A-Za-z]:)?[\\/][^\s""'<>|*?]*[^\s""'<>|*?.,;:)]");
        private static readonly string[] OpenedExtensions = new string[] { ".pmx", ".pmh", ".frd", ".dat" };


        #region Output  ############################################################################################################

        private void AppendOutputText(string text)
        {
            string outputText;
            lock (_outputText)
            {
                AddOutputText(text);
                outputText = _outputText.ToString();
            }
            _outputTextBox.SetOutputText(outputText);
        }
        // The output keeps what the pane can show: past four times its lines, the last lines it shows
        private void AddOutputText(string text)
        {
            _outputText.Append(text);
            _outputLineCount += text.Count(c => c == '\n');
            if (_outputLineCount <= 4 * OutputTextBox.MaxLines) return;
            //
            _outputText.Remove(0, OutputTextBox.GetLastLinesStart(_outputText.ToString()));
            _outputLineCount = OutputTextBox.MaxLines;
        }
        // Text of another thread waits for one post: the pane takes all the lines written meanwhile at once, and lines
        // written while it took them are posted 100 ms after, as posts coming one after another would leave the window no
        // time to paint and to read the keyboard (Mono reads them only when no post waits); a job run on the window's
        // thread takes its output itself
        private void PostOutputText(string text)
        {
            lock (_outputText)
            {
                AddOutputText(text);
                _outputChanged = true;
                if (_outputPosted || _outputTakenByJobRun) return;
                _outputPosted = true;
            }
            PostOutputUpdate();
        }
        private void PostOutputUpdate()
        {
            Task.Delay(100).ContinueWith(task => BeginInvoke(new Action(() =>
            {
                bool posted;
                lock (_outputText) _outputChanged = false;
                AppendOutputText("");
                lock (_outputText) posted = _outputPosted = _outputChanged && !_outputTakenByJobRun;
                if (posted) PostOutputUpdate();
            })));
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
