using System;
using System.Globalization;
using System.Windows.Forms;
using APIs.Python;
using CaeGlobals;
using CaeModel;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Runs a method on the user interface thread, from a request thread.
    /// </summary>
    public class RpcUiThread
    {
        #region Fields                                                                                                          

        private readonly FrmMain _form;

        #endregion


        #region Constructor                                                                                                     

        /// <summary>
        /// Initializes an instance that runs methods on the user interface thread of a form.
        /// </summary>
        public RpcUiThread(FrmMain form)
        {
            _form = form;
        }

        #endregion

        #region Methods                                                                                                         

        /// <summary>
        /// Refuses a request while the user interface thread is working, within the request timeout.
        /// </summary>
        public void CheckIdle(int timeoutSeconds)
        {
            string busy = Run(timeoutSeconds, () =>
            {
                string busyReason = _form.GetAutomationBusyReason();
                if (busyReason != null) return busyReason;
                // An empty string stands for "not busy", since the result must pass through Run as
                // a string.
                return "";
            });

            // This is the same code as the timeout refusal in Run, so callers treat both as busy.
            if (busy.Length > 0) throw new RpcException(-32001, busy);
        }

        /// <summary>
        /// Returns why the application cannot serve a request now, or null when it can; never refuses.
        /// </summary>
        public string GetBusyReason(int timeoutSeconds)
        {
            return Run(timeoutSeconds, () =>
            {
                string busyReason = _form.GetAutomationBusyReason();
                if (busyReason != null) return busyReason;
                return "";
            });
        }

        /// <summary>
        /// Returns the result of a method, run on the user interface thread of the form.
        /// </summary>
        public string Run(int timeoutSeconds, Func<string> handler)
        {
            // BeginInvoke needs a live window handle.
            if (_form == null || _form.IsDisposed || !_form.IsHandleCreated)
                throw new RpcException(ErrorCode.Internal, "The application window is not available.");

            RpcCall call = new RpcCall(handler);

            IAsyncResult result;
            try
            {
                result = _form.BeginInvoke(new MethodInvoker(call.Run));
            }
            catch (Exception ex)
            {
                throw new RpcException(ErrorCode.Internal, "The request could not be sent to the application: " + ex.Message);
            }

            // At least one second. Zero or negative seconds wait 1000 ms, and 5 waits 5000 ms.
            int timeoutMilliseconds = 1000 * Math.Max(1, timeoutSeconds);
            if (!result.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
            {
                //the call may have been started before it was given up
                if (call.Cancel())
                {
                    throw new RpcException(-32001, "PrePoMax did not answer within " + timeoutSeconds.ToString(CultureInfo.InvariantCulture) + " s. It is busy with something that does not release the user interface - a mesher, or a dialog that is waiting for the user. Nothing was done; call get_status (status on the pipe) and try again.");
                }

                // Once the call has started, this thread waits for it without limit, so the result
                // is complete when it is read.
                result.AsyncWaitHandle.WaitOne();
            }

            // An exception of the handler is rethrown here, on the request thread.
            return call.GetResult();
        }

        #endregion
    }
}
