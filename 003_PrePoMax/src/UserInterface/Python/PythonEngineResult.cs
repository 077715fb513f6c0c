using System;

namespace PrePoMax.Python
{
    // The outcome of one execution of a Python script or statement.
    public class PythonEngineResult
    {
        // The script's standard output and standard error.
        public String Output { get; set; }
        public String ErrorOutput { get; set; }

        // The error of a script that did not finish.
        public String Error { get; set; }

        // True while a statement is still incomplete and needs more input.
        public Boolean NeedMoreInput { get; set; }

        /// <summary>
        /// Every text starts empty, so none is null unless it is set to null later.
        /// </summary>
        public PythonEngineResult()
        {
            Output = "";
            ErrorOutput = "";
            Error = "";
            NeedMoreInput = false;
        }

        // The standard error output followed by the error, starting it on a new line.
        public String GetErrorText()
        {
            String stderrText = ErrorOutput ?? "";
            String error = Error ?? "";
            // A new line is added only when both parts are present and stderr does not already end
            // in "\n". Example: "warn" and "Err" give "warn" + NewLine + "Err".
            if (stderrText.Length > 0 && error.Length > 0 && stderrText.EndsWith("\n") == false)
            {
                stderrText += Environment.NewLine;
            }
            return stderrText + error;
        }
    }
}
