using System;
using System.Windows.Forms;

namespace CaeGlobals
{
    public static class ExceptionTools
    {
        // Methods                                                                                                                  
        /// <summary>
        /// Shows the message of the exception as an error of the control's window.
        /// </summary>
        public static void Show(Control control, Exception exception)
        {
            string text = exception.Message;
            if (!(exception is CaeException) && exception.InnerException != null)
                text += Environment.NewLine + exception.InnerException.Message;
            MessageBoxes.ShowError(text);
        }
    }
}
