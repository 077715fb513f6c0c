using System;
using System.Windows.Forms;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Shows the running state only when a call outlives a short delay, and releases it, whatever the outcome of the call.
    /// </summary>
    public class RpcBusyState
    {
        /// <summary>
        /// Calls that return within this delay never change the state shown, so short calls do not
        /// make the window flicker.
        /// </summary>
        private const int DelayMilliseconds = 300;

        private readonly FrmMain _form;
        private readonly string _text;
        /// <summary>
        /// Volatile because End writes it on the request thread while the timer callback and the
        /// user interface thread read it.
        /// </summary>
        private volatile bool _isFinished;
        private bool _isTaken; //accessed only on the user interface thread
        private System.Threading.Timer _timer;


        #region Constructor                                                                                                     

        /// <summary>
        /// Initializes the timer that shows the running state.
        /// </summary>
        public RpcBusyState(FrmMain form, string text)
        {
            _form = form;
            _text = text;
            _isFinished = false;
            _isTaken = false;
            _timer = null;
        }

        #endregion

        #region Static Methods                                                                                                  

        /// <summary>
        /// Runs a call on the server thread and shows, while it takes long, that a call is running on the model.
        /// </summary>
        public static string Run(FrmMain form, string text, Func<string> handler)
        {
            RpcBusyState busyState = new RpcBusyState(form, text);
            busyState.Begin();

            try
            {
                // End runs in the finally block, so a handler that throws still releases the state
                // it showed.
                return handler();
            }
            finally
            {
                busyState.End();
            }
        }

        #endregion

        #region Methods                                                                                                         

        /// <summary>
        /// Starts the delay. The call must call End when it returns, whether the state was shown or not.
        /// </summary>
        public void Begin()
        {
            // With no form no timer starts, and End posts nothing because Post returns on a null
            // form.
            if (_form == null) return;

            // The period is Infinite, so the timer fires at most once, 300 ms after Begin.
            _timer = new System.Threading.Timer(OnDelayExpired, null, DelayMilliseconds, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Reports that the call returned, on whatever thread it returned.
        /// </summary>
        public void End()
        {
            // Set before the timer is disposed, so a callback that is already running sees it and
            // posts nothing. Take also checks it, so it shows nothing once the call has returned.
            _isFinished = true;

            System.Threading.Timer timer = _timer;
            _timer = null;
            // Release is posted even when the timer never fired. A Take queued before End runs
            // first on the user interface thread, so Release still sees _isTaken.
            if (timer != null) timer.Dispose();

            //the form may be closed by the user while the request is pending
            Post(Release);
        }


        #region Private Methods                                                                                                 

        private void OnDelayExpired(object ignored)
        {
            //the call may have returned before the delay expired
            if (_isFinished) return;

            Post(Take);
        }

        /// <summary>
        /// Shows the running state, unless the call returned while showing it was waiting.
        /// </summary>
        private void Take()
        {
            //never show a state after the call returned
            if (_isFinished) return;

            // SetStateWorking reports whether the state was shown. Release restores it only when
            // this call showed it.
            _isTaken = _form.SetStateWorking(_text, false);
        }

        /// <summary>
        /// Restores the state only when this call showed it, and only once.
        /// </summary>
        private void Release()
        {
            if (!_isTaken) return;

            _isTaken = false;
            _form.SetStateReady(_text);
        }

        /// <summary>
        /// Queues the method on the user interface thread, and gives up silently when the form is gone.
        /// </summary>
        private void Post(MethodInvoker method)
        {
            // BeginInvoke needs a live handle. A form that is gone simply drops the method.
            if (_form == null || _form.IsDisposed || !_form.IsHandleCreated) return;

            try
            {
                // The handle can be destroyed between the check and this call, so an exception is
                // still possible here.
                _form.BeginInvoke(method);
            }
            catch (Exception) { } //the form is being closed
        }

        #endregion

        #endregion
    }
}
