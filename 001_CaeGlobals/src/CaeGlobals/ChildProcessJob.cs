/*
 * Keeps a lock-guarded list of the processes handed to Add and kills those still running when the
 * application domain's ProcessExit event fires. Each Add first drops the processes that have
 * exited, so the list holds only processes that may still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CaeGlobals
{
    /// <summary>
    /// The child processes the program started; those still running when the program exits are ended with it.
    /// </summary>
    public static class ChildProcessJob
    {
        // Variables                                                                                                                
        private static readonly object _lock = new object();
        private static readonly List<Process> _processes = new List<Process>();


        // Constructors                                                                                                             
        static ChildProcessJob()
        {
            // The static constructor runs on the first use of the class, so the exit handler is in
            // place before the first process is stored.
            AppDomain.CurrentDomain.ProcessExit += delegate { KillAll(); };
        }


        // Methods                                                                                                                  
        public static void Add(Process process)
        {
            lock (_lock)
            {
                // Pruning on every Add keeps finished processes from piling up in the list.
                _processes.RemoveAll(HasExited);
                _processes.Add(process);
            }
        }
        private static void KillAll()
        {
            lock (_lock)
            {
                foreach (Process process in _processes)
                {
                    // A process that cannot be queried or killed is skipped, so the others are
                    // still ended.
                    try
                    {
                        if (!process.HasExited) process.Kill();
                    }
                    catch
                    {
                    }
                }
                _processes.Clear();
            }
        }
        private static bool HasExited(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch
            {
                // A process whose state cannot be read counts as exited and is removed.
                return true;
            }
        }
    }
}
