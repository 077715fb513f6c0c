using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;

namespace PrePoMax.Commands
{
    // The model history: the commands executed on the controller, in order
    public class CommandsCollection
    {
        // Variables                                                                                                                
        private static long _lastSequenceNumber = 0;
        private static int _historyGeneration = 0;
        //
        private readonly Controller _controller;
        private List<Command> _commands;
        private bool _isReplayingHistory;
        private int _suppressRecordingCount;
        private string _blockReason;


        // Properties                                                                                                               
        // The sequence number of the last command recorded in this process
        public static long LastSequenceNumber { get { return _lastSequenceNumber; } }
        // Grows each time the history is replaced (a new model, an opened file)
        public static int HistoryGeneration { get { return _historyGeneration; } }
        public bool IsReplayingHistory { get { return _isReplayingHistory; } }
        public bool IsRecordingSuppressed { get { return _suppressRecordingCount > 0; } }
        public bool IsBlocked { get { return _blockReason != null; } }
        public int Count { get { return _commands.Count; } }


        // Constructors                                                                                                             
        public CommandsCollection(Controller controller)
        {
            _controller = controller;
            _commands = new List<Command>();
            _isReplayingHistory = false;
            _suppressRecordingCount = 0;
            _blockReason = null;
        }


        // Methods                                                                                                                  
        // False when the command failed, as a recorded script that raised
        public bool AddAndExecute(Command command)
        {
            if (_blockReason != null) throw new CaeException(_blockReason);
            //
            bool executed = command.Execute(_controller);
            if (_suppressRecordingCount == 0)
            {
                command.SequenceNumber = ++_lastSequenceNumber;
                _commands.Add(command);
                _controller.ModelChanged = true;
            }
            return executed;
        }
        // Records a command whose work is already done
        public void AddExecuted(Command command)
        {
            if (_suppressRecordingCount > 0) return;
            command.SequenceNumber = ++_lastSequenceNumber;
            _commands.Add(command);
            _controller.ModelChanged = true;
        }
        // Executes the commands of a history again, from a new model; returns the commands that failed
        public List<Command> ReplayHistory(List<Command> commands)
        {
            Clear();
            List<Command> failed = new List<Command>();
            _isReplayingHistory = true;
            try
            {
                foreach (Command command in commands)
                {
                    if (!AddAndExecute(command)) failed.Add(command);
                }
                return failed;
            }
            finally
            {
                _isReplayingHistory = false;
            }
        }
        // Takes the history of an opened model file, whose model its commands made: they are not run, and they were
        // recorded by the session that saved the file
        public void SetHistory(List<Command> commands)
        {
            Clear();
            foreach (Command command in commands) command.SequenceNumber = 0;
            _commands.AddRange(commands);
        }
        public void Clear()
        {
            _commands.Clear();
            _historyGeneration++;
        }
        public void SuppressRecording()
        {
            _suppressRecordingCount++;
        }
        public void ResumeRecording()
        {
            if (_suppressRecordingCount > 0) _suppressRecordingCount--;
        }
        public void Block(string reason)
        {
            _blockReason = reason ?? "The commands are blocked.";
        }
        public void Unblock()
        {
            _blockReason = null;
        }
        public List<Command> GetCommands()
        {
            return _commands.ToList();
        }
    }
}
