using System;
using System.Collections.Generic;
using System.Linq;
using APIs.Python;
using CaeModel;
using PrePoMax.Commands;
using PrePoMax.Python;

namespace PrePoMax
{
    public partial class Controller
    {
        // Variables                                                                                                                
        private PrePoMaxAPI _pythonApi;


        // Properties                                                                                                               
        // The API the Python scripts see as pmx
        public PrePoMaxAPI PythonApi
        {
            get
            {
                if (_pythonApi == null) _pythonApi = CreatePythonApi();
                return _pythonApi;
            }
        }


        #region Python  ############################################################################################################

        private PrePoMaxAPI CreatePythonApi()
        {
            return new PrePoMaxAPI(_results, new ControllerPythonCommandGateway(this), new ControllerPythonSelectionGateway(this),
                                   new ControllerPythonModelGateway(this), new ControllerPythonMeshGateway(this),
                                   new ControllerPythonJobGateway(this),
                                   new ControllerPythonViewGateway(this));
        }
        // Runs the script and records it as one command, so that a regeneration of the history runs it again.
        // The commands the script executes are not recorded on their own
        public PythonEngineResult RunPythonScriptCommand(string source, string fileName, string label)
        {
            CRunPythonScript command = new CRunPythonScript(source, fileName, label);
            _commands.AddAndExecute(command);
            return command.Result;
        }
        public PythonEngineResult RunPythonScript(string source)
        {
            // A history that runs again, as a batch regeneration, may start the engine
            PythonEngineManager.Initialize(PythonApi);
            _commands.SuppressRecording();
            try
            {
                return ExecutePythonWithKeywordStateReport(() => PythonEngineManager.ExecuteScript(source));
            }
            finally
            {
                _commands.ResumeRecording();
            }
        }
        // Runs the Python and adds to its output a warning about the keyword edits the changes of the model
        // left without the keyword they edit
        public PythonEngineResult ExecutePythonWithKeywordStateReport(Func<PythonEngineResult> execute)
        {
            HashSet<CalculixKeywordOverride> suppressedBefore = GetSuppressedKeywordOverrides();
            PythonEngineResult result = execute();
            //
            int numOfNewlySuppressed = GetSuppressedKeywordOverrides().Count(item => !suppressedBefore.Contains(item));
            if (numOfNewlySuppressed > 0)
            {
                result.Output += "Warning: " + numOfNewlySuppressed + " keyword edit(s) no longer match the keywords " +
                                 "of the model and are suppressed." + Environment.NewLine;
            }
            return result;
        }
        private HashSet<CalculixKeywordOverride> GetSuppressedKeywordOverrides()
        {
            if (_model.CalculixKeywordOverrides == null) return new HashSet<CalculixKeywordOverride>();
            return new HashSet<CalculixKeywordOverride>(_model.CalculixKeywordOverrides.Where(item => item.IsSuppressed));
        }

        #endregion  ################################################################################################################
    }
}
