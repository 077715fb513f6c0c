using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using APIs.Python;
using CaeGlobals;
using CaeModel;
using PrePoMax.Python;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// A call that is running on the model, on a thread of its own and out of the user interface.
    /// </summary>
    public class RpcRunningCall
    {
        #region Fields                                                                                                          

        /// <summary>
        /// Cancel waits up to this long for a call that has not yet reached Python to pick up the
        /// request.
        /// </summary>
        private const int CancelStartWaitMilliseconds = 1000;
        private const int InterruptDeliveryWaitMilliseconds = 1000;

        private readonly int _id;
        private readonly string _method;
        private readonly DateTime _startTime;
        private readonly object _stateLock;
        private DateTime _endTime;
        /// <summary>
        /// Volatile because IsFinished and Elapsed read it without the lock. _endTime is written
        /// before it, so once it reads true the end time is set.
        /// </summary>
        private volatile bool _isFinished;
        private string _result;
        private ExceptionDispatchInfo _exception;
        private volatile bool _isCancelRequested;
        private PythonExecution _execution;
        private int _startInterruptCount;
        private bool _hasReachedPython;
        /// <summary>
        /// Thread-static, so each call thread sees only its own call, and only while its handler
        /// runs.
        /// </summary>
        [ThreadStatic] private static RpcRunningCall _current;

        #endregion


        #region Properties                                                                                                      

        /// <summary>
        /// Returns the identifier of the call, printed by the summary and accepted by get_call and cancel_call.
        /// </summary>
        public int Id { get { return _id; } }

        /// <summary>
        /// Returns the method that was called.
        /// </summary>
        public string Method { get { return _method; } }

        /// <summary>
        /// Returns whether the call returned.
        /// </summary>
        public bool IsFinished { get { return _isFinished; } }

        /// <summary>
        /// Returns whether the call has been asked to stop.
        /// </summary>
        public bool IsCancelRequested { get { return _isCancelRequested; } }

        /// <summary>
        /// Returns whether Python has begun to execute user code for this call.
        /// </summary>
        public bool HasReachedPython
        {
            get { lock (_stateLock) return _hasReachedPython; }
        }

        /// <summary>
        /// Returns how many attempts to attach an already-requested cancellation have been performed.
        /// </summary>
        public int StartInterruptCount
        {
            get { lock (_stateLock) return _startInterruptCount; }
        }

        /// <summary>
        /// Returns when the call returned, or DateTime.MinValue while it is still running.
        /// </summary>
        public DateTime EndTime { get { lock (_stateLock) return _endTime; } }

        /// <summary>
        /// Returns the call that runs on the current thread, if any.
        /// </summary>
        public static RpcRunningCall Current { get { return _current; } }

        /// <summary>
        /// Returns how long the call has been running, in seconds: until it returned, once it has.
        /// </summary>
        public double Elapsed { get { return ((_isFinished ? _endTime : DateTime.Now) - _startTime).TotalSeconds; } }

        #endregion

        #region Constructor                                                                                                     

        /// <summary>
        /// Initializes a call, started later.
        /// </summary>
        public RpcRunningCall(int id, string method)
        {
            _id = id;
            _method = method;
            _startTime = DateTime.Now;
            _stateLock = new object();
            _endTime = DateTime.MinValue;
        }

        #endregion

        #region Methods                                                                                                         

        /// <summary>
        /// Runs the call on a thread of its own, and reports when it has returned, however it returned.
        /// </summary>
        public void Start(Func<string> handler, Action finished)
        {
            // A background thread does not keep the process alive while a call is still running.
            new Thread(() =>
            {
                Run(handler, finished);
            })
            { IsBackground = true, Name = "PrePoMax automation call " + _id.ToString(CultureInfo.InvariantCulture) }.Start();
        }

        private void Run(Func<string> handler, Action finished)
        {
            _current = this;
            try
            {
                _result = handler();
            }
            catch (Exception ex)
            {
                _exception = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // Current is already null while finished runs.
                _current = null;

                try
                {
                    finished();
                }
                finally
                {
                    // finished runs before waiters are released, so a Wait that returns true means
                    // finished has already run. The finally block marks the call finished even
                    // when finished throws.
                    lock (_stateLock)
                    {
                        _endTime = DateTime.Now;
                        _isFinished = true;
                        Monitor.PulseAll(_stateLock);
                    }
                }
            }
        }

        /// <summary>
        /// Waits for the call to return or for the timeout to pass; returns whether the call returned.
        /// </summary>
        public bool Wait(int milliseconds)
        {
            // A negative timeout counts as zero, so the state is checked once. UtcNow keeps a
            // change of the local clock from stretching the wait.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, milliseconds));

            lock (_stateLock)
            {
                while (!_isFinished)
                {
                    // Rounding up keeps a fraction of a millisecond from ending the wait early.
                    // The loop also absorbs wakeups from AttachExecution and spurious ones.
                    int remaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (remaining <= 0) return false;

                    Monitor.Wait(_stateLock, remaining);
                }

                return true;
            }
        }

        /// <summary>
        /// Registers an execution; returns true when cancellation was already requested, to be delivered now.
        /// </summary>
        public bool AttachExecution(PythonExecution execution)
        {
            lock (_stateLock)
            {
                _execution = execution;
                _hasReachedPython = true;

                if (_isCancelRequested)
                {
                    // The count rises only when a cancellation was already requested. Cancel
                    // watches for this change to learn that its request was picked up.
                    _startInterruptCount++;
                }
                Monitor.PulseAll(_stateLock);

                return _isCancelRequested;
            }
        }

        /// <summary>
        /// Unregisters an execution.
        /// </summary>
        public void DetachExecution(PythonExecution execution)
        {
            lock (_stateLock)
            {
                // Only the same execution is cleared, so a late detach cannot clear a newer one.
                if (ReferenceEquals(_execution, execution)) _execution = null;
            }
        }

        /// <summary>
        /// Requests cancellation; returns whether the call was asked to stop.
        /// </summary>
        public bool Cancel(out bool isDelivered)
        {
            isDelivered = false;
            PythonExecution execution;
            int startInterruptCount;
            bool hasReachedPython;

            lock (_stateLock)
            {
                if (_isFinished) return false;

                // State is copied under the lock, and RequestInterrupt runs outside it. That wait
                // of up to 1000 ms would otherwise block AttachExecution and the end of Run.
                startInterruptCount = _startInterruptCount;
                _isCancelRequested = true;
                execution = _execution;
                hasReachedPython = _hasReachedPython;
            }

            if (execution != null)
            {
                return PythonEngineManager.RequestInterrupt(execution, InterruptDeliveryWaitMilliseconds, out isDelivered);
            }

            if (hasReachedPython)
            {
                //during a short Python callback there is no execution to wait for
                return false;
            }

            //the call has not yet reached Python; wait for it to pick up the request
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(CancelStartWaitMilliseconds);
            lock (_stateLock)
            {
                // The loop ends when AttachExecution picks up the request, when the call finishes,
                // or after one second. It returns true even when nothing was delivered, because
                // the request stays set for a later AttachExecution.
                while (!_isFinished && _startInterruptCount == startInterruptCount)
                {
                    int remaining = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                    if (remaining <= 0) break;

                    Monitor.Wait(_stateLock, remaining);
                }

                isDelivered = _startInterruptCount > startInterruptCount;
                return true;
            }
        }

        /// <summary>
        /// Returns the result of the call, once it has returned.
        /// </summary>
        public string GetResult()
        {
            if (_exception != null) _exception.Throw();

            return _result;
        }

        /// <summary>
        /// Returns the call's answer, translated by the scheme it came from.
        /// </summary>
        public string GetCollectedResult()
        {
            // On success the raw result passes through unchanged.
            if (_exception == null) return _result;

            Exception ex = _exception.SourceException;
            string id = _id.ToString(CultureInfo.InvariantCulture);
            string message = "The call " + id + " was refused: " + ex.Message;

            //a call refused by its own handler keeps the reason that the handler gave
            RpcException rpcException = ex as RpcException;
            // The code of the handler is kept, and only the message gains the call id. For call 7
            // the message reads "The call 7 was refused: ...".
            if (rpcException != null) throw new RpcException(rpcException.Code, message, ex);

            //a call that ended in a prompt that was refused
            if (ex is PromptRefusedException) throw new RpcException(-32003, message, ex);

            //an exception raised by the Python script
            if (ex is PythonAPIException) throw new RpcException(-32004, message, ex);

            // Any other exception is an internal error and is reported as failed rather than
            // refused.
            throw new RpcException(ErrorCode.Internal, "The call " + id + " failed: " + ex.Message, ex);
        }

        /// <summary>
        /// Returns the answer that says that the timeout ran out before the call returned.
        /// </summary>
        public string GetRunningAnswer()
        {
            string id = _id.ToString(CultureInfo.InvariantCulture);

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("running", true);
            writer.WriteValue("callId", _id);
            writer.WriteValue("method", _method);
            writer.WriteValue("elapsed", Elapsed);
            writer.WriteValue("message", "The call is still running after " + FormatSeconds(Elapsed) + ". It has not been abandoned: it runs to the end, and what it changes is recorded as usual. Collect its answer with get_call - the wait method on the pipe - and call id " + id + ". Until it is done every other call waits for it and is refused as busy after the requestTimeout - or after its own timeout when that is shorter - except get_status, get_call, cancel_call, get_guide and list_sessions (status, wait, cancel, ping and shutdown on the pipe). To stop it instead, cancel it with cancel_call - the cancel method on the pipe - and the same call id.");
            writer.EndObject();
            return writer.ToString();
        }

        /// <summary>
        /// Returns the reason that other calls are refused while this one is running.
        /// </summary>
        public string GetBusyReason()
        {
            return "Automation call " + _id.ToString(CultureInfo.InvariantCulture) + " (" + _method + ") has been running for " + FormatSeconds(Elapsed) + ". Collect its answer with get_call (wait on the pipe).";
        }

        /// <summary>
        /// Formats a duration, so that an answer looks the same on every machine.
        /// </summary>
        public static string FormatSeconds(double seconds)
        {
            // Always one decimal with a period: 12.36 gives "12.4 s".
            return seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        }

        #endregion
    }
}
