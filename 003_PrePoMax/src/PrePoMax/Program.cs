using System;
using System.Threading;
using System.Windows.Forms;

namespace PrePoMax
{
    static class Program
    {
        // The exit code of a session stopped by the cancel event; PrePoMaxCmd reports it as cancelled.
        private const int CancelledExitCode = -1;
        // The exit code of a command line that cannot be read.
        private const int CommandLineErrorExitCode = 1;
        // The event name prefix followed by the PID of this process; PrePoMaxCmd signals it.
        private const string CancelEventNamePrefix = "PrePoMax.Cancel.";

        private static EventWaitHandle _cancelEvent;

        // Properties
        public static bool ShowGui { get; private set; } = true;
        public static string FileName { get; private set; }
        public static string WorkDirectory { get; private set; }
        public static bool Regenerate { get; private set; }
        public static bool StartAutomationServer { get; private set; }
        public static bool AutomationReadOnly { get; private set; }


        // Methods
        [STAThread]
        private static int Main(string[] args)
        {
            string error = ReadCommandLine(args);
            if (error != null)
            {
                Console.Error.WriteLine(error);
                return CommandLineErrorExitCode;
            }
            //
            StartCancelListener();
            //
            if (!ShowGui && !StartAutomationServer && !Regenerate)
            {
                return OpenCommandLineFile(new Controller(null)) == null ? 0 : CommandLineErrorExitCode;
            }
            //
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Without a window no dialog waits for a user
            if (!ShowGui) CaeGlobals.MessageBoxes.IsNonInteractiveThread = true;
            using (FrmMain form = new FrmMain())
            {
                string openError = OpenCommandLineFile(form.Controller);
                if (!ShowGui)
                {
                    if (openError != null) return CommandLineErrorExitCode;
                    // A batch regeneration without the automation server ends once the history ran again
                    if (!StartAutomationServer) return 0;
                    return RunAutomationSession(form);
                }
                if (StartAutomationServer) form.StartAutomationServer(AutomationReadOnly, false);
                // The window shows the file it could not open
                if (openError != null) form.WriteErrorToOutput(openError);
                Application.Run(form);
            }
            return 0;
        }
        // A session without a window that serves the automation server: the window is never shown, it only hosts the
        // thread the automation calls run on, until exit_session (exit on the pipe) ends its message loop.
        private static int RunAutomationSession(FrmMain form)
        {
            try
            {
                form.StartAutomationServer(AutomationReadOnly, true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The automation server could not be started: " + ex.Message);
                return CommandLineErrorExitCode;
            }
            Console.WriteLine("PrePoMax automation server: pipe " + form.RpcServer.PipeName + ", " + form.RpcServer.EndpointUrl);
            Application.Run();
            return 0;
        }
        // Opens the file given with -f, or runs its history again with -r; the error, or null when it opened
        private static string OpenCommandLineFile(Controller controller)
        {
            if (FileName == null) return null;
            try
            {
                if (Regenerate) controller.RegenerateFile(FileName);
                else controller.OpenFile(FileName);
                return null;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return ex.Message;
            }
        }
        private static string ReadCommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string value = i + 1 < args.Length ? args[i + 1] : null;
                //
                if (arg == "-r") Regenerate = true;
                else if (arg == "--rpc")
                {
                    StartAutomationServer = true;
                    if (value != null && value.Equals("ReadOnly", StringComparison.OrdinalIgnoreCase))
                    {
                        AutomationReadOnly = true;
                        i++;
                    }
                }
                else if (arg == "-f" || arg == "-w" || arg == "-g")
                {
                    if (value == null) return "The switch " + arg + " needs a value.";
                    i++;
                    if (arg == "-f") FileName = value;
                    else if (arg == "-w") WorkDirectory = value;
                    else if (value.Equals("No", StringComparison.OrdinalIgnoreCase)) ShowGui = false;
                    else if (value.Equals("Yes", StringComparison.OrdinalIgnoreCase)) ShowGui = true;
                    else return "The switch -g takes Yes or No, not '" + value + "'.";
                }
                else return "Unknown argument: '" + arg + "'. Use -f FILE, -g Yes|No, -w DIR, -r, --rpc [ReadOnly].";
            }
            return null;
        }
        private static void StartCancelListener()
        {
            try
            {
                _cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset,
                                                   CancelEventNamePrefix + System.Diagnostics.Process.GetCurrentProcess().Id);
            }
            catch
            {
                // Without the event PrePoMaxCmd terminates the session instead of cancelling it.
                return;
            }
            //
            // Under Mono, where the event is not shared, PrePoMaxCmd sends a SIGINT, as a Ctrl+C of the terminal does: it
            // cancels as the event does. Mono.Posix's UnixSignal is taken by name (the reference assemblies lack it), as
            // Console.CancelKeyPress would stop a session run in the background of a terminal.
            Type unixSignal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, " +
                                           "PublicKeyToken=0738eb9f132ed756");
            if (unixSignal != null)
            {
                WaitHandle sigint = (WaitHandle)Activator.CreateInstance(unixSignal,
                    Enum.Parse(unixSignal.Assembly.GetType("Mono.Unix.Native.Signum"), "SIGINT"));
                Thread interrupt = new Thread(() =>
                {
                    sigint.WaitOne();
                    _cancelEvent.Set();
                });
                interrupt.IsBackground = true;
                interrupt.Start();
            }
            Thread listener = new Thread(() =>
            {
                _cancelEvent.WaitOne();
                PrePoMax.Python.PythonEngineManager.InterruptRunning();
                Environment.Exit(CancelledExitCode);
            });
            listener.IsBackground = true;
            listener.Start();
        }
    }
}
