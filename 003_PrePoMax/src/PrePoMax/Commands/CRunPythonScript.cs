/*
 * Records one Python script run as a history command. Execute hands the stored source to the
 * controller's RunPythonScript and keeps the result. The command counts as failed when that result
 * carries error text.
 */
using System;
using PrePoMax.Python;

namespace PrePoMax.Commands
{
    // A Python script recorded as one command: a regeneration of the history runs the source again
    [Serializable]
    class CRunPythonScript : Command
    {
        // Variables                                                                                                                
        private string _source;
        private string _fileName;
        /// <summary>
        /// The result is not serialized, so after the command is loaded from a file Result stays
        /// null until Execute runs it again.
        /// </summary>
        [NonSerialized] private PythonEngineResult _result;


        // Properties                                                                                                               
        public string Source { get { return _source; } }
        public PythonEngineResult Result { get { return _result; } }


        // Constructors                                                                                                             
        public CRunPythonScript(string source, string fileName, string label)
            : base(label ?? "Run Python script")
        {
            _source = source;
            // The file name may be null; GetCommandString then labels the command by the script's
            // first line instead.
            _fileName = fileName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            _result = receiver.RunPythonScript(_source);
            // Any non-empty error text counts as failure, which is how
            // CommandsCollection.ReplayHistory puts a script that raised into its failed list.
            return _result.Error == null || _result.Error.Length == 0;
        }
        public override string GetCommandString()
        {
            // Only the first line is shown, with a trailing carriage return removed: "a = 1\r\nb =
            // 2" gives "a = 1". A null source gives an empty string.
            string firstLine = _source == null ? "" : _source.Split('\n')[0].TrimEnd('\r');
            return base.GetCommandString() + (_fileName ?? firstLine);
        }
    }
}
