using System;
using System.Linq;
using PrePoMax.Python;
using UserControls;

namespace PrePoMax
{
    // The Python panel: the console lines, the editor scripts and the completions go to the Python engine,
    // which sees the API of the controller as pmx
    public partial class FrmMain
    {
        #region Python panel  ######################################################################################################

        private void PythonPanel_ExecuteCommand(object sender, PythonTextBoxCommandEventArgs e)
        {
            PythonEngineResult result = RunPython(() => PythonEngineManager.ExecuteLine(e.Command));
            e.Output = result.Output;
            e.Error = result.GetErrorText();
            e.NeedMoreInput = result.NeedMoreInput;
        }
        private void PythonPanel_ExecuteScript(object sender, PythonTextBoxCommandEventArgs e)
        {
            PythonEngineResult result = RunPython(() => PythonEngineManager.ExecuteScript(e.Command));
            e.Output = result.Output;
            e.Error = result.GetErrorText();
        }
        // The script is recorded in the history as one command
        private void PythonPanel_RecordAndExecuteScript(object sender, PythonTextBoxCommandEventArgs e)
        {
            PythonEngineResult result;
            if (StartPythonEngine())
            {
                result = _controller.RunPythonScriptCommand(e.Command, null, null);
                _controller.UpdateDeferredScriptView();
            }
            else result = new PythonEngineResult() { Error = _pythonEngineError };
            e.Output = result.Output;
            e.Error = result.GetErrorText();
        }
        private void PythonPanel_AutocompleteRequested(object sender, PythonTextBoxAutocompleteEventArgs e)
        {
            if (!StartPythonEngine()) return;
            e.Completions.AddRange(PythonEngineManager.GetCompletions(e.Expression, e.Prefix));
        }
        private PythonEngineResult RunPython(Func<PythonEngineResult> execute)
        {
            if (!StartPythonEngine())
            {
                return new PythonEngineResult() { Error = _pythonEngineError };
            }
            PythonEngineResult result = _controller.ExecutePythonWithKeywordStateReport(execute);
            _controller.UpdateDeferredScriptView();
            return result;
        }
        // Starts the engine at its first use and gives it the API of this window; false when the Python library cannot be loaded
        private bool StartPythonEngine()
        {
            if (_pythonEngineStarted) return true;
            try
            {
                PythonEngineManager.Initialize(_controller.PythonApi);
                _pythonEngineStarted = true;
                return true;
            }
            catch (Exception ex)
            {
                _pythonEngineError = "The Python engine could not be started: " + ex.Message;
                return false;
            }
        }

        #endregion  ################################################################################################################
    }
}
