using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using PrePoMax.Python;
using PrePoMax.Rpc;

namespace PrePoMax
{
    // The automation server of the main window: its start, and what its calls ask of the window.
    public partial class FrmMain
    {
        // Variables                                                                                                                
        // How long the window waits after an exit call, so the call's answer is sent before the process ends.
        private const int AutomationExitDelay = 500;     // milliseconds
        private RpcServer _rpcServer;
        private ToolStripStatusLabel _automationLabel;
        private bool _isWindowHidden;


        // Properties                                                                                                               
        public RpcServer RpcServer { get { return _rpcServer; } }
        // True for a session without a window (-g No): the window exists only to run the automation calls.
        public bool IsWindowHidden { get { return _isWindowHidden; } }
        public string AutomationModelFileName { get { return _controller.OpenedFileName; } }


        // Methods                                                                                                                  
        // Starts the automation server (--rpc). A hidden window gets its handle here and is never shown; its message
        // loop runs until RequestAutomationExit.
        public void StartAutomationServer(bool readOnly, bool isWindowHidden)
        {
            _isWindowHidden = isWindowHidden;
            if (isWindowHidden) CreateHandle();
            //
            _rpcServer = new RpcServer(this, _controller);
            _rpcServer.IsReadOnlyRequested = readOnly;
            _rpcServer.RequestedPort = _controller.AutomationSettings.Port;
            _automationLabel = new ToolStripStatusLabel();
            _statusStrip.Items.Add(_automationLabel);
            _rpcServer.StateChanged += RpcServer_StateChanged;
            _rpcServer.Start();
            // A closed window takes its server and session file with it.
            FormClosed += (sender, e) => _rpcServer.Stop();
        }
        // The status bar shows the server's state and the model file it names
        private void RpcServer_StateChanged()
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)RpcServer_StateChanged);
                return;
            }
            string model = string.IsNullOrEmpty(_rpcServer.ModelFileName) ? "" :
                           " - " + System.IO.Path.GetFileName(_rpcServer.ModelFileName);
            _automationLabel.Text = !_rpcServer.IsRunning ? "Automation stopped" :
                                    "Automation: " + _rpcServer.ConnectionCount + " connection(s)" +
                                    (_rpcServer.IsReadOnly ? ", read only" : "") + model;
        }
        // Why an automation call cannot be served now, or null when the window is idle; called on the window's thread.
        public string GetAutomationBusyReason()
        {
            if (_workingText != null && _workingText != Globals.AutomationText)
                return "PrePoMax is busy: " + _workingText + ". Nothing was done; call get_status (status on the pipe) and try again.";
            foreach (Form form in Application.OpenForms)
            {
                if (form != this && form.Visible && form.Modal)
                    return "The dialog '" + form.Text + "' is open in PrePoMax and waits for the user. Nothing was done; try again when it is closed.";
            }
            return null;
        }
        // Closes a session without a window once the answer of the exit call is on its way.
        public void RequestAutomationExit()
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(state =>
            {
                timer.Dispose();
                BeginInvoke((MethodInvoker)delegate
                {
                    if (_rpcServer != null) _rpcServer.Stop();
                    if (_isWindowHidden) Application.ExitThread();
                    else Close();
                });
            }, null, AutomationExitDelay, Timeout.Infinite);
        }
        // Starts the Python engine on first use, with the controller's API as pmx.
        public void PrepareAutomationPythonEngine()
        {
            PythonEngineManager.Initialize(_controller.PythonApi);
        }
        // Writes an automation call to the output, as the user would have typed it, when the settings ask for it.
        public void EchoAutomationExecution(string note, string source, string output, string errorText)
        {
            AutomationSettings settings = _controller.AutomationSettings;
            if (_isWindowHidden || (settings != null && !settings.EchoToPythonPanel)) return;
            //
            string echo = "# " + (RpcDispatcher.CurrentEchoNote ?? note) + Environment.NewLine +
                          ">>> " + (source ?? "").TrimEnd().Replace("\n", Environment.NewLine + "... ");
            if (!string.IsNullOrEmpty(output)) echo += Environment.NewLine + output.TrimEnd();
            if (!string.IsNullOrEmpty(errorText)) echo += Environment.NewLine + errorText.TrimEnd();
            WriteDataToOutput(echo);
        }
        // Writes the viewport to a PNG file, magnified, with the background made transparent when asked.
        public void SaveAutomationScreenshot(string fileName, bool transparentBackground, int magnification)
        {
            InvokeIfRequired(() =>
            {
                Size size = _viewport.ClientSize;
                if (size.Width < 1 || size.Height < 1) size = new Size(800, 600);
                using (Bitmap image = new Bitmap(size.Width, size.Height))
                using (Bitmap magnified = new Bitmap(size.Width * magnification, size.Height * magnification))
                {
                    _viewport.DrawToBitmap(image, new Rectangle(Point.Empty, size));
                    if (transparentBackground) image.MakeTransparent(_viewport.BackColor);
                    using (Graphics graphics = Graphics.FromImage(magnified))
                    {
                        graphics.DrawImage(image, 0, 0, magnified.Width, magnified.Height);
                    }
                    magnified.Save(fileName, ImageFormat.Png);
                }
            });
        }
    }
}
