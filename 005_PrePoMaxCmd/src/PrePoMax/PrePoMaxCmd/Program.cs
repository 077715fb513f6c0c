using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrePoMaxCmd
{
    static class Program
    {
        private const string GuiExecutableName = "PrePoMax.exe";

        // Returned when the GUI executable cannot be started.
        private const int LauncherErrorExitCode = 6;
        // Returned when an analysis was cancelled by the user.
        private const int CancelledExitCode = 7;
        // The exit code of an analysis that was terminated by PrePoMaxCmd.
        private const int KilledExitCode = -1;
        // Under Mono the killed exit code reads 255, and a terminated process exits with 128 + SIGKILL.
        private static readonly int[] KilledExitCodes = { KilledExitCode, KilledExitCode & 0xFF, 128 + 9 };

        // The event name prefix followed by the PID of the GUI process.
        private const string CancelEventNamePrefix = "PrePoMax.Cancel.";
        // Time to wait for a cancelled analysis to stop gracefully before PrePoMaxCmd
        // resorts to terminating it.
        private const int CancelGracePeriodMilliseconds = 30000;

        private static Process _guiProcess;
        private static int _numberOfCancels;
        private static volatile bool _isKilled;

        private static int Main()
        {
            // PrePoMax.exe is expected in the same folder as this launcher.
            string guiExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GuiExecutableName);

            if (!File.Exists(guiExePath))
            {
                Console.Error.WriteLine("The file '" + guiExePath + "' does not exist.");
                return LauncherErrorExitCode;
            }

            try
            {
                // Pass all command-line arguments to PrePoMax.exe
                ProcessStartInfo processInfo = new ProcessStartInfo(guiExePath, GetForwardedArguments());
                processInfo.UseShellExecute = false;

                // Without a handler Ctrl+C would terminate PrePoMaxCmd and orphan the analysis. It is added before
                // PrePoMax starts: Mono sets up the terminal then, waiting up to 1 s for its answer, and a Ctrl+C that
                // comes meanwhile leaves PrePoMaxCmd's exit stuck for minutes.
                Console.CancelKeyPress += OnCancelKeyPress;

                using (Process process = Process.Start(processInfo))
                {
                    _guiProcess = process;

                    process.WaitForExit();

                    int exitCode = process.ExitCode;

                    // A cancelled or killed analysis that exits with the killed exit code
                    // is reported with the cancelled exit code. Any other exit code is kept.
                    return (_isKilled || Volatile.Read(ref _numberOfCancels) > 0) && Array.IndexOf(KilledExitCodes, exitCode) >= 0
                        ? CancelledExitCode
                        : exitCode;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return LauncherErrorExitCode;
            }
            finally
            {
                // Afterwards Ctrl+C no longer reaches a disposed process.
                _guiProcess = null;
            }
        }

        private static void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            // Copied to a local because Main's finally clears the field, possibly while this
            // handler runs.
            Process guiProcess = _guiProcess;

            // Before PrePoMax starts and after it ends, Ctrl+C is left to end PrePoMaxCmd as
            // usual.
            if (guiProcess == null)
            {
                return;
            }

            // Keeps PrePoMaxCmd alive so Main can still wait for and report the exit code.
            e.Cancel = true;

            // The first Ctrl+C asks PrePoMax to cancel. A second press, or a failed signal, kills
            // it at once. Interlocked keeps the count right if two presses run the handler
            // together.
            if (Interlocked.Increment(ref _numberOfCancels) > 1 || !SignalCancel(guiProcess))
            {
                Kill(guiProcess);
                return;
            }

            Console.Error.WriteLine("Cancelling - press Ctrl+C again to stop PrePoMax at once.");

            // The grace period runs on the pool so the handler returns at once. Exceptions are
            // swallowed because the process may be disposed once Main returns.
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    if (!guiProcess.WaitForExit(CancelGracePeriodMilliseconds))
                    {
                        Kill(guiProcess);
                    }
                }
                catch
                {
                }
            });
        }

        private static bool SignalCancel(Process guiProcess)
        {
            try
            {
                // For PID 1234 the name is "PrePoMax.Cancel.1234".
                string eventName = CancelEventNamePrefix + guiProcess.Id;
                EventWaitHandle cancelEvent;

                if (!EventWaitHandle.TryOpenExisting(eventName, out cancelEvent))
                {
                    // The event is not registered - the process cannot be cancelled gracefully. Under Mono, where named
                    // events are not shared between processes, PrePoMax cancels on the SIGINT it is sent.
                    return Type.GetType("Mono.Runtime") != null && kill(guiProcess.Id, SigInt) == 0;
                }

                using (cancelEvent)
                {
                    cancelEvent.Set();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private const int SigInt = 2;
        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        private static void Kill(Process guiProcess)
        {
            try
            {
                if (!guiProcess.HasExited)
                {
                    guiProcess.Kill();
                    // Set only after Kill succeeds, so Main maps the exit code only for a process
                    // this launcher ended.
                    _isKilled = true;
                }
            }
            catch
            {
                // The analysis may already have finished on its own.
            }
        }

        private static string GetForwardedArguments()
        {
            // Environment.CommandLine contains the whole command line verbatim: quotes,
            // spaces and all.
            string commandLine = Environment.CommandLine;
            int end;

            if (commandLine.Length > 0 && commandLine[0] == '"')
            {
                // The path of this executable is quoted. A file name cannot contain a quote,
                // so the next one ends it.
                end = commandLine.IndexOf('"', 1);
                // For "C:\a b\PrePoMaxCmd.exe" -x, end falls just past the second quote. Without a
                // closing quote the whole line is the path and no arguments are forwarded.
                end = end < 0 ? commandLine.Length : end + 1;
            }
            else
            {
                // The path is not quoted - everything up to the first white space is it.
                end = 0;

                while (end < commandLine.Length && !char.IsWhiteSpace(commandLine[end]))
                {
                    ++end;
                }
            }

            // Drops the spaces that separate the path from the arguments. This gives an empty
            // string when there are none.
            return commandLine.Substring(end).TrimStart();
        }
    }
}
