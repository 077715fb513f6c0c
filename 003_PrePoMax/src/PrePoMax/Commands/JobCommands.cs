/*
 * Five serializable commands add, replace, duplicate, remove and rename analysis jobs on a
 * Controller. Each constructor only stores its arguments. Execute forwards them to the matching
 * Controller method and returns true. GetCommandString appends the command's own fields to the
 * base text. The add and replace commands keep the job object as passed and hand the Controller
 * the result of DeepClone each time they run. The other three commands carry only names.
 */
using System;
using CaeJob;

namespace PrePoMax.Commands
{
    /// <summary>
    /// Adds one job. The constructor keeps the job object exactly as it was passed, and DeepClone
    /// is applied only inside Execute.
    /// </summary>
    [Serializable]
    class CAddJob : Command
    {
        // Variables                                                                                                                
        private AnalysisJob _job;


        // Properties                                                                                                               
        public AnalysisJob Job { get { return _job; } }


        // Constructors                                                                                                             
        public CAddJob(AnalysisJob job)
            : base("Add analysis")
        {
            _job = job;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // AddJob receives _job.DeepClone() rather than _job, so the stored field itself is
            // never passed to the Controller.
            receiver.AddJob(_job.DeepClone());
            // Returns true unconditionally. If AddJob throws, the exception leaves Execute instead
            // of a false result.
            return true;
        }
        public override string GetCommandString()
        {
            // The job name is appended with no separator after the base text.
            return base.GetCommandString() + _job.Name;
        }
    }
    /// <summary>
    /// Addresses the job by its old name, so the replacement job may carry a different Name.
    /// </summary>
    [Serializable]
    class CReplaceJob : Command
    {
        // Variables                                                                                                                
        private string _oldJobName;
        private AnalysisJob _job;


        // Properties                                                                                                               
        public string OldJobName { get { return _oldJobName; } }
        public AnalysisJob Job { get { return _job; } }


        // Constructors                                                                                                             
        public CReplaceJob(string oldJobName, AnalysisJob job)
            : base("Edit analysis")
        {
            _oldJobName = oldJobName;
            _job = job;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Passes the old name together with a DeepClone result. The stored _job is not handed
            // over.
            receiver.ReplaceJob(_oldJobName, _job.DeepClone());
            return true;
        }
        public override string GetCommandString()
        {
            // Logs both names in order. For example, old name "A" with a job named "B" gives the
            // base text plus "A, B".
            return base.GetCommandString() + _oldJobName + ", " + _job.Name;
        }
    }
    /// <summary>
    /// Holds only names. Whatever duplicating involves is done by Controller.DuplicateJobs.
    /// </summary>
    [Serializable]
    class CDuplicateJobs : Command
    {
        // Variables                                                                                                                
        private string[] _jobNames;


        // Properties                                                                                                               
        public string[] JobNames { get { return _jobNames; } }


        // Constructors                                                                                                             
        public CDuplicateJobs(string[] jobNames)
            : base("Duplicate analyses")
        {
            // Arrays are reference types, so editing the caller's array after construction changes
            // what Execute later forwards.
            _jobNames = jobNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            receiver.DuplicateJobs(_jobNames);
            return true;
        }
        public override string GetCommandString()
        {
            // The name list is formatted by GetArrayAsString.
            return base.GetCommandString() + GetArrayAsString(_jobNames);
        }
    }
    /// <summary>
    /// Removes jobs by name. An empty or partial list is forwarded unchanged, and the Controller
    /// decides what happens.
    /// </summary>
    [Serializable]
    class CRemoveJobs : Command
    {
        // Variables                                                                                                                
        private string[] _jobNames;


        // Properties                                                                                                               
        public string[] JobNames { get { return _jobNames; } }


        // Constructors                                                                                                             
        public CRemoveJobs(string[] jobNames)
            : base("Remove analyses")
        {
            _jobNames = jobNames;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Returns true whatever RemoveJobs does with names it does not find, unless that call
            // throws.
            receiver.RemoveJobs(_jobNames);
            return true;
        }
        public override string GetCommandString()
        {
            return base.GetCommandString() + GetArrayAsString(_jobNames);
        }
    }
    /// <summary>
    /// Renames a job using only the two strings. No job object is held.
    /// </summary>
    [Serializable]
    class CRenameJob : Command
    {
        // Variables                                                                                                                
        private string _oldJobName;
        private string _newName;


        // Properties                                                                                                               
        public string OldJobName { get { return _oldJobName; } }
        public string NewName { get { return _newName; } }


        // Constructors                                                                                                             
        public CRenameJob(string oldJobName, string newName)
            : base("Rename analysis")
        {
            _oldJobName = oldJobName;
            _newName = newName;
        }


        // Methods                                                                                                                  
        public override bool Execute(Controller receiver)
        {
            // Passes both names in the order old, new.
            receiver.RenameJob(_oldJobName, _newName);
            return true;
        }
        public override string GetCommandString()
        {
            // For example, "A" renamed to "B" logs the base text plus "A, B".
            return base.GetCommandString() + _oldJobName + ", " + _newName;
        }
    }
}
