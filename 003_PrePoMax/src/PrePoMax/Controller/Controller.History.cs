using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeJob;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        // Properties                                                                                                               
        public bool IsReplayingHistory { get { return _commands.IsReplayingHistory; } }
        public bool IsCommandRecordingSuppressed { get { return _commands.IsRecordingSuppressed; } }


        #region History  ###########################################################################################################

        public List<Command> GetCommands()
        {
            return _commands.GetCommands();
        }
        // The commands that make up the current model
        public List<Command> GetActiveCommands()
        {
            return _commands.GetCommands();
        }
        public int GetActiveCommandCount()
        {
            return _commands.Count;
        }
        // While blocked, every command is refused with the reason
        public void BlockCommands(string reason)
        {
            _commands.Block(reason);
        }
        public void UnblockCommands()
        {
            _commands.Unblock();
        }

        #endregion  ################################################################################################################

        #region Jobs  ##############################################################################################################

        public AnalysisJob[] GetAllJobs()
        {
            return _jobs.Values.ToArray();
        }
        // Stops the mesher or geometry tool an automation call waits for; true when one was running
        public bool StopExecutableJobOfCancelledCall()
        {
            bool wasKilled = _jobRunner.WasKilled;
            if (wasKilled) return false;
            _jobRunner.Kill("The automation call was cancelled.");
            // The runner marks the job killed once its process has exited
            for (int i = 0; i < 40 && !_jobRunner.WasKilled; i++) System.Threading.Thread.Sleep(50);
            return _jobRunner.WasKilled;
        }

        #endregion  ################################################################################################################
    }
}
