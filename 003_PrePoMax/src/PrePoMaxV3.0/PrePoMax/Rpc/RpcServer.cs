using CaeGlobals;
using PrePoMax.Mcp;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Accepts local automation connections and runs the GUI based ones on the GUI thread.
    /// It outlives its clients, so nothing is torn down when one of them disconnects.
    /// </summary>
    public class RpcServer
    {
        // The pipe accepts a few simultaneous connections, so one can block waiting for the GUI thread
        // while another answers quick requests such as get_status.
        private const int MaximumConnections = 4;

        // How long releasing the listener waits to connect to its pending pipe.
        private const int ListenerReleaseTimeout = 1000;     // milliseconds
        /// <summary>
        /// _isStopping is volatile because Stop sets it on one thread while Listen reads it on the
        /// listener thread. _listening is the pipe instance waiting for a client; it is null when
        /// there is none and is only touched under _listenerLock.
        /// </summary>
        private readonly FrmMain _form;
        private readonly Controller _controller;
        private readonly RpcDispatcher _dispatcher;
        private readonly RpcUiThread _uiThread;
        private readonly object _connectionLock;
        private readonly object _listenerLock;
        private readonly object _sessionFileLock;
        private readonly List<RpcSession> _sessions;
        // The HTTP transport. It is started and stopped together with the pipe.
        private readonly McpHttpServer _httpServer;
        private string _pipeName;
        private DateTime _startTime;
        private Thread _listener;
        private NamedPipeServerStream _listening;
        private bool _isRunning;
        private volatile bool _isStopping;
        private bool _isReadOnlyRequested;
        private int _requestedPort;
        private int _requestedTimeout;
        private string _lastError;

        public event Action StateChanged;

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        public string PipeName
        {
            get { return _pipeName; }
        }

        /// <summary>The HTTP transport.</summary>
        public McpHttpServer HttpServer
        {
            get { return _httpServer; }
        }

        /// <summary>Where the HTTP endpoint listens.</summary>
        public string EndpointUrl
        {
            get { return _httpServer.EndpointUrl; }
        }

        /// <summary>The port of the HTTP endpoint.</summary>
        public int EndpointPort
        {
            get { return _httpServer.Port; }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
        }

        public string LastError
        {
            get { return _lastError; }
        }

        public Controller Controller
        {
            get { return _controller; }
        }

        public FrmMain Form
        {
            get { return _form; }
        }

        /// <summary>
        /// The connections open on all transports: the single HTTP client and the pipe sessions.
        /// <see cref="PipeConnectionCount"/> counts only the pipe sessions.
        /// </summary>
        public int ConnectionCount
        {
            // The HTTP transport adds at most one connection.
            get { return PipeConnectionCount + (_httpServer.IsClientActive ? 1 : 0); }
        }

        /// <summary>The number of clients connected to the pipe now.</summary>
        public int PipeConnectionCount
        {
            get
            {
                lock (_connectionLock)
                    return _sessions.Count;
            }
        }

        /// <summary>The model the window has opened.</summary>
        public string ModelFileName
        {
            get
            {
                // The window's model name is preferred; the controller's is used only when there
                // is no window.
                if (_form != null)
                    return _form.AutomationModelFileName;
                if (_controller != null)
                    return _controller.OpenedFileName;
                return null;
            }
        }

        /// <summary>True when this server rejects commands that change the model.</summary>
        public bool IsReadOnlyRequested
        {
            get { return _isReadOnlyRequested; }
            set { _isReadOnlyRequested = value; }
        }

        /// <summary>The HTTP port the server starts with (0 - the default).</summary>
        public int RequestedPort
        {
            get { return _requestedPort; }
            set { _requestedPort = value; }
        }

        /// <summary>
        /// The waiting limit the server starts with, in seconds (0 - from the user settings).
        /// </summary>
        public int RequestedTimeout
        {
            get { return _requestedTimeout; }
            set { _requestedTimeout = value; }
        }

        /// <summary>The waiting limit the requests are held to, in seconds.</summary>
        public int RequestTimeout
        {
            // Zero or a negative value falls back to the user settings.
            get { return _requestedTimeout > 0 ? _requestedTimeout : Settings.RequestTimeout; }
        }

        /// <summary>
        /// True when read-only was requested for this server, or when the user settings say so.
        /// </summary>
        public bool IsReadOnly
        {
            get { return _isReadOnlyRequested || Settings.IsReadOnly; }
        }

        public AutomationSettings Settings
        {
            get
            {
                // This never returns null. The default is a new object on every call, so changes
                // made to it are not kept.
                if (_controller == null) return new AutomationSettings();
                AutomationSettings settings = _controller.AutomationSettings;
                return settings == null ? new AutomationSettings() : settings;
            }
        }

        public RpcServer(FrmMain form, Controller controller)
        {
            _form = form;
            _controller = controller;
            _uiThread = new RpcUiThread(form);
            _dispatcher = new RpcDispatcher(this);
            _connectionLock = new object();
            _listenerLock = new object();
            _sessionFileLock = new object();
            _sessions = new List<RpcSession>();
            _httpServer = new McpHttpServer(this);
            _pipeName = null;
            _startTime = DateTime.MinValue;
            _listener = null;
            _listening = null;
            _isRunning = false;
            _isStopping = false;
            _isReadOnlyRequested = false;
            _requestedPort = 0;
            _requestedTimeout = 0;
            _lastError = null;
        }

        /// <summary>
        /// Does nothing when the server is already running. On failure both transports are stopped
        /// and the exception is passed on. StateChanged is raised only after a successful start.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;

            // Before the pipe, so the session file can name the HTTP endpoint.
            _httpServer.Start();

            try
            {
                _pipeName = RpcSessionInfoWriter.GetPipeName();

                _startTime = DateTime.Now;
                // This must be cleared before the listener starts, because a previous Stop left it
                // set and Listen would otherwise exit at once.
                _isStopping = false;
                _isRunning = true;

                _listener = new Thread(Listen);
                _listener.IsBackground = true;
                _listener.Name = "PrePoMax automation server";
                _listener.Start();

                // The file is written only after the listener runs, and under the same lock that
                // UpdateSessionFile and Stop take.
                lock (_sessionFileLock)
                    WriteSessionFile();
            }
            catch (Exception)
            {
                // Stop returns at once while _isRunning is false, for example when GetPipeName
                // throws, so the HTTP server is also stopped here.
                Stop();
                _httpServer.Stop();
                throw;
            }

            OnStateChanged();
        }

        /// <summary>
        /// Rewrites the session file so it names the model the server works with now. Does nothing when
        /// the server is not running: the file must never say a server is running when its listener is not.
        /// </summary>
        public void UpdateSessionFile()
        {
            try
            {
                lock (_sessionFileLock)
                {
                    // The check is made inside the lock. Stop clears _isRunning before it removes
                    // the file under the same lock, so an update can never recreate the file after
                    // its removal.
                    if (!_isRunning)
                        return;
                    WriteSessionFile();
                }
            }
            catch (Exception ex)
            {
                ReportError("The session file of the automation server could not be updated: " + ex.Message);
            }
        }

        private void WriteSessionFile()
        {
            RpcSessionInfoWriter.Write(ModelFileName, _startTime, _httpServer.EndpointUrl, _httpServer.Port,
                                       _httpServer.AccessToken);
        }

        /// <summary>
        /// The order matters: the flags come first so the woken listener sees the stop, and
        /// _pipeName is cleared last because ReleaseListener needs it.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;

            _isStopping = true;
            _isRunning = false;
            ReleaseListener();

            // Sessions close themselves and unregister afterwards, so the list is copied first.
            List<RpcSession> sessions;
            lock (_connectionLock)
                sessions = new List<RpcSession>(_sessions);
            foreach (RpcSession session in sessions)
                session.Close();

            _httpServer.Stop();

            lock (_sessionFileLock)
                RpcSessionInfoWriter.Remove();

            _pipeName = null;
            OnStateChanged();
        }

        /// <summary>Stops the server from a session, handing the actual work to the GUI thread.</summary>
        public void RequestStop()
        {
            // Without a window handle BeginInvoke cannot run, so the stop happens on the calling
            // thread.
            if (_form == null || !_form.IsHandleCreated)
            {
                Stop();
                return;
            }

            // The session answers the shutdown request first, because stopping closes its own pipe. A session without a
            // window has nothing left to serve and ends.
            _form.BeginInvoke((MethodInvoker)delegate
            {
                Stop();
                // Application.ExitThread ends the GUI message loop, and with it a hidden window.
                if (_form.IsWindowHidden) Application.ExitThread();
            });
        }

        /// <summary>
        /// Unblocks the connection waiting for a client and disposes the pending pipe it leaves behind.
        /// Done by connecting as a client over the pipe: this ends the listener's WaitForConnection call.
        /// </summary>
        private void ReleaseListener()
        {
            // Read before the lock; a null pipe name means there is nothing to connect to.
            string pipeName = _pipeName;

            NamedPipeServerStream pending;
            lock (_listenerLock)
            {
                pending = _listening;
                // Taking the pending stream under the lock means the listener no longer treats it
                // as its own to clear.
                _listening = null;
            }

            if (pending == null || pipeName == null)
                return;

            try
            {
                // The listener wakes up, sees the stop and disposes the stream itself.
                using (NamedPipeClientStream wakeup = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    wakeup.Connect(ListenerReleaseTimeout);
            }
            catch
            {
                // Nothing was waiting on the pipe, so the pending stream is disposed here.
                try { pending.Dispose(); }
                catch { }
            }
        }

        public RpcUiThread GetUiThread()
        {
            return _uiThread;
        }

        public RpcDispatcher GetDispatcher()
        {
            return _dispatcher;
        }

        /// <summary>
        /// Accepts connections. Another instance of the pipe is created before each one is served, so
        /// several clients can connect at the same time.
        /// </summary>
        private void Listen()
        {
            // Only failures in a row count; any accepted connection resets the counter to 0.
            int consecutiveFailures = 0;

            while (!_isStopping)
            {
                NamedPipeServerStream stream = null;

                try
                {
                    lock (_listenerLock)
                    {
                        // The stop flag is checked under the same lock that ReleaseListener takes.
                        // Either the listener sees the stop here, or its new stream is already in
                        // _listening when ReleaseListener looks, so it can never be missed.
                        if (_isStopping)
                            break;
                        stream = CreateStream();
                        _listening = stream;
                    }

                    stream.WaitForConnection();

                    // The active connection hands itself to a session below; only a pending one is still
                    // this thread's to release.
                    lock (_listenerLock)
                    {
                        if (_listening == stream)
                            _listening = null;
                    }

                    consecutiveFailures = 0;

                    // The client that just connected may be ReleaseListener's wake-up connection,
                    // which is closed instead of served.
                    if (_isStopping)
                    {
                        stream.Dispose();
                        break;
                    }

                    Serve(stream);
                    // The session owns the stream now, so the catch below must not dispose it.
                    stream = null;
                }
                catch (Exception ex)
                {
                    if (stream != null)
                    {
                        lock (_listenerLock)
                        {
                            if (_listening == stream)
                                _listening = null;
                        }
                        try { stream.Dispose(); }
                        catch { }
                    }

                    if (_isStopping)
                        break;

                    // Every pipe instance is held by a connected client: wait for one of them to leave.
                    if (PipeConnectionCount >= MaximumConnections)
                    {
                        // A full pipe does not count as a failure and never stops the server.
                        Thread.Sleep(200);
                        continue;
                    }

                    // Three failures in a row, 200 ms apart, stop the whole server.
                    consecutiveFailures++;
                    ReportError("The automation server could not accept a connection: " + ex.Message);

                    // A window that lost its pipe is useless, so it is stopped rather than spinning.
                    if (consecutiveFailures >= 3)
                    {
                        RequestStop();
                        break;
                    }

                    Thread.Sleep(200);
                }
            }
        }

        private void ReportError(string message)
        {
            // Only the latest error is kept.
            _lastError = message;
            if (MessageBoxes.WriteDataToOutput != null)
                MessageBoxes.WriteDataToOutput(message);
        }

        /// <summary>The pipe is restricted to the account that owns the window.</summary>
        private NamedPipeServerStream CreateStream()
        {
            // Mono has no pipe ACLs (PipeSecurity throws NotImplementedException): the pipe is made without them there.
            if (Type.GetType("Mono.Runtime") != null)
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, MaximumConnections, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Only one allow rule is added, for the account running the window. CreateNewInstance
            // is part of it because Listen creates a new pipe instance for every client.
            PipeSecurity security = new PipeSecurity();
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;

            const PipeAccessRights rights =
                PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions;

            security.AddAccessRule(new PipeAccessRule(owner, rights, AccessControlType.Allow));

            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                MaximumConnections,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 4096,
                outBufferSize: 4096,
                pipeSecurity: security);
        }

        private void Serve(NamedPipeServerStream stream)
        {
            // The session is registered before its thread starts, so PipeConnectionCount includes
            // it at once when Listen checks MaximumConnections.
            RpcSession session = new RpcSession(this, stream);

            lock (_connectionLock)
                _sessions.Add(session);

            OnStateChanged();

            Thread thread = new Thread(() =>
            {
                try
                {
                    session.Run();
                }
                finally
                {
                    // This runs even when Run throws, so a session can never stay in the list.
                    lock (_connectionLock)
                        _sessions.Remove(session);
                    OnStateChanged();
                }
            });
            thread.IsBackground = true;
            thread.Name = "PrePoMax automation session";
            thread.Start();
        }

        /// <summary>Tells the window the server changed; the window redraws its indicator.</summary>
        public void NotifyStateChanged()
        {
            OnStateChanged();
        }

        private void OnStateChanged()
        {
            // A local copy keeps an unsubscribe on another thread from nulling the handler between
            // the check and the call. Handlers run on the listener, session and calling threads,
            // not only on the GUI thread.
            Action handler = StateChanged;
            if (handler == null) return;
            try
            {
                handler();
            }
            catch (Exception)
            {
                // A broken indicator is not a reason to stop automation.
            }
        }
    }
}
