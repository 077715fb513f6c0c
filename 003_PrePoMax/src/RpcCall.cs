using System;
using System.Threading;
using APIs.Python;
using CaeGlobals;
using CaeModel;
using PrePoMax.Python;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// One automation call, queued for the user interface thread.
    /// </summary>
    public class RpcCall
    {
        #region Fields                                                                                                          

        /// <summary>
        /// The state only moves from Pending to Running or from Pending to Cancelled, through
        /// CompareExchange, so exactly one of Run and Cancel wins.
        /// </summary>
        private const int Pending = 0;
        private const int Running = 1;
        private const int Cancelled = 2;

        private readonly Func<string> _handler;
        private int _state;                                     //Pending 0, Running 1, Cancelled 2
        private string _result;
        private System.Runtime.ExceptionServices.ExceptionDispatchInfo _exception;

        #endregion


        #region Properties                                                                                                      

        /// <summary>
        /// Returns whether the caller gave up waiting for the answer.
        /// </summary>
        public bool IsCancelled { get { return _state == Cancelled; } }

        #endregion

        #region Constructor                                                                                                     

        /// <summary>
        /// Queues a call for the user interface thread.
        /// </summary>
        public RpcCall(Func<string> handler)
        {
            _handler = handler;
            _state = Pending;
            _result = null;
            _exception = null;
        }


        #endregion

        #region Methods                                                                                                         

        /// <summary>
        /// Runs the call on the user interface thread.
        /// </summary>
        public void Run()
        {
            //a call that was cancelled waiting in the queue must not touch the model
            if (Interlocked.CompareExchange(ref _state, Running, Pending) != Pending) return;

            // The previous value is restored in finally, so a handler that throws still leaves the
            // flag as it was.
            bool isNonInteractiveThread = MessageBoxes.IsNonInteractiveThread;
            MessageBoxes.IsNonInteractiveThread = true; //no dialog must block the automation call
            try
            {
                _result = _handler();
            }
            catch (Exception ex)
            {
                // Capture keeps the original stack trace, so GetResult can rethrow it on the
                // request thread.
                _exception = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                MessageBoxes.IsNonInteractiveThread = isNonInteractiveThread;
            }
        }

        /// <summary>
        /// Gives up the answer, valid only while the call has not started; returns whether the call was given up.
        /// </summary>
        public bool Cancel()
        {
            // Returns false once Run has taken the call. The caller must then wait for it to
            // finish instead of abandoning it.
            return Interlocked.CompareExchange(ref _state, Cancelled, Pending) == Pending;
        }

        /// <summary>
        /// Returns the result of the call, once it has finished.
        /// </summary>
        public string GetResult()
        {
            // The exception of the handler is rethrown on the calling thread. A cancelled call has
            // neither result nor exception, so it returns null.
            if (_exception != null) _exception.Throw();

            return _result;
        }

        #endregion
    }
}
