using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CaeGlobals
{
    /// <summary>
    /// Shows the program's messages. Every shown message is also reported: it is kept until the reported messages are
    /// cleared and written to the output when WriteDataToOutput is set. A thread marked non-interactive, or a session without a window, shows no dialog.
    /// </summary>
    public static class MessageBoxes
    {
        // Variables                                                                                                                
        [ThreadStatic]
        private static bool _isNonInteractiveThread;
        private static readonly object _lock = new object();
        private static readonly List<string> _reportedMessages = new List<string>();


        // Properties                                                                                                               
        /// <summary>
        /// True on a thread that must not block on a dialog, such as one running an automation call.
        /// </summary>
        public static bool IsNonInteractiveThread
        {
            get { return _isNonInteractiveThread; }
            set { _isNonInteractiveThread = value; }
        }
        /// <summary>
        /// Writes a message to the output; null if there is no output.
        /// </summary>
        public static Action<string> WriteDataToOutput;


        // Methods                                                                                                                  
        public static string[] GetReportedMessages()
        {
            lock (_lock) return _reportedMessages.ToArray();
        }
        public static void ClearReportedMessages()
        {
            lock (_lock) _reportedMessages.Clear();
        }
        public static void ShowError(string text)
        {
            Show(text, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, DialogResult.OK);
        }
        public static void ShowWarning(string text)
        {
            Show(text, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, DialogResult.OK);
        }
        public static void ShowWorkDirectoryError()
        {
            ShowError("The work directory does not exist.");
        }
        /// <summary>
        /// A non-interactive thread gets Cancel.
        /// </summary>
        public static DialogResult ShowWarningQuestionYesNoCancel(string text)
        {
            return Show(text, "Warning", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, DialogResult.Cancel);
        }
        private static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                                         DialogResult nonInteractiveResult)
        {
            string message = caption + ": " + text;
            lock (_lock) _reportedMessages.Add(message);
            WriteDataToOutput?.Invoke(message);
            //
            if (_isNonInteractiveThread || !IsWindowShown()) return nonInteractiveResult;
            return MessageBox.Show(text, caption, buttons, icon);
        }
        // False in a session without a window: no form of the program is shown
        private static bool IsWindowShown()
        {
            foreach (Form form in Application.OpenForms)
            {
                if (form.Visible) return true;
            }
            return false;
        }
    }
}
