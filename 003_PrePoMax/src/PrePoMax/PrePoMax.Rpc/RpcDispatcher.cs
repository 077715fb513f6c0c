/*
 * Routes each RPC request to its handler and decides whether it may run alongside other calls.
 * Invoke looks up the method's allowed parameters and refuses unknown ones. It then runs the
 * method in one of three ways: at once for the methods that IsSerialized leaves out; under the
 * one-slot semaphore _turn; or, for exec and eval, as an RpcRunningCall that can outlive the
 * request. Such a call is answered within the caller's timeout or later through Collect, by its
 * id. Finished calls stay in _calls under _callLock until their answer is delivered or they age
 * out. Dispatch turns thrown exceptions into error responses.
 */
using System;
using CaeGlobals;
using PrePoMax.Python;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace PrePoMax.Rpc
{
    public class RpcDispatcher
    {
        // Fields
        public const int MaximumWaitSeconds = 600;
        /// <summary>
        /// Both limits apply only to finished calls waiting to be collected; running calls are
        /// never pruned.
        /// </summary>
        public const int MaximumUncollectedCalls = 16;
        public const int MaximumUncollectedMinutes = 60;
        private readonly RpcServer _server;
        /// <summary>
        /// Only one serialized call runs at a time. For a started call the turn is released by
        /// FinishCall when the work ends, not when the request returns.
        /// </summary>
        private readonly SemaphoreSlim _turn;
        private readonly object _callLock;
        private readonly Dictionary<int, RpcRunningCall> _calls;
        private readonly object _blockLock;
        /// <summary>
        /// Only StartWhenFree sets this, so while an ExecuteWhenFree call holds the turn it stays
        /// null.
        /// </summary>
        private RpcRunningCall _runningCall;
        private int _lastCallId;
        /// <summary>
        /// Counts nested read only blocks, so that the controller is blocked on the first and
        /// unblocked only after the last one ends.
        /// </summary>
        private int _blockCount;
        [ThreadStatic]
        private static string _echoNote;
        /// <summary>
        /// Non-null only between BeginDelivery and EndDelivery on the same thread; while it is set,
        /// collected calls are kept until delivery is confirmed.
        /// </summary>
        [ThreadStatic]
        private static List<RpcRunningCall> _undeliveredCalls;
        /// <summary>
        /// Reset to 0 at the start of each Invoke, so after the call it tells whether this request
        /// started a call, and which one.
        /// </summary>
        [ThreadStatic]
        private static int _lastStartedCallId;

        // Properties
        public RpcServer Server { get { return _server; } }
        public static string CurrentEchoNote { get { return _echoNote; } }
        public static int LastStartedCallId { get { return _lastStartedCallId; } }

        // Constructor
        public RpcDispatcher(RpcServer server)
        {
            _server = server;
            _turn = new SemaphoreSlim(1, 1);
            _callLock = new object();
            _calls = new Dictionary<int, RpcRunningCall>();
            _blockLock = new object();
            _runningCall = null;
            _lastCallId = 0;
            _blockCount = 0;
        }

        // Methods
        public RpcResponse Dispatch(RpcRequest request)
        {
            try
            {
                // The handler's string result becomes the response. Each exception kind below maps
                // to its own error code, and anything else maps to InternalError.
                return RpcResponse.FromResult(request.Id, Invoke(request));
            }
            catch (RpcException ex)
            {
                return RpcResponse.FromError(request.Id, ex.Code, ex.Message);
            }
            catch (PromptRefusedException ex)
            {
                return RpcResponse.FromError(request.Id, -32003, ex.Message);
            }
            catch (APIs.Python.PythonAPIException ex)
            {
                return RpcResponse.FromError(request.Id, -32004, ex.Message);
            }
            catch (System.Exception ex)
            {
                return RpcResponse.FromError(request.Id, RpcErrorCodes.InternalError, ex.Message);
            }
        }

        public string Invoke(RpcRequest request)
        {
            // The thread's earlier flag is saved and restored in the finally block, so a reused
            // thread gets back its own value.
            bool isNonInteractiveThread = MessageBoxes.IsNonInteractiveThread;
            MessageBoxes.IsNonInteractiveThread = true;
            _lastStartedCallId = 0;
            try
            {
                string[] parameters = GetParameters(request.Method);
                if (parameters == null) throw CreateMethodNotFound(request.Method);
                // Parameters are checked before any waiting, so a bad argument fails at once
                // instead of after the turn.
                request.RefuseUnknownParameters(parameters);
                // Unserialized methods skip the turn entirely, which lets status or cancel answer
                // while a long call runs.
                if (!IsSerialized(request.Method)) return Execute(request);
                if (ShowsBusyState(request.Method)) return StartWhenFree(request);
                return ExecuteWhenFree(request);
            }
            finally
            {
                MessageBoxes.IsNonInteractiveThread = isNonInteractiveThread;
            }
        }

        private string ExecuteWhenFree(RpcRequest request)
        {
            // At least one second, so a RequestTimeout of 0 or less still gives a short wait
            // rather than an instant refusal.
            WaitForTurn(System.Math.Max(1, _server.RequestTimeout));
            try
            {
                return Execute(request);
            }
            finally { _turn.Release(); }
        }

        private void WaitForTurn(int seconds)
        {
            // No turn within the time throws -32001. The message names the running call when one
            // is known.
            if (_turn.Wait(1000 * seconds)) return;
            RpcRunningCall running = GetRunningCall();
            string timeout = " and this one waited " + seconds.ToString(CultureInfo.InvariantCulture) + " s for its turn. Nothing was done; ";
            // This is null when the turn is held by an ExecuteWhenFree call, or when a started
            // call has just finished.
            if (running == null)
                throw new RpcException(-32001, "Another automation call is still running" + timeout +
                    "call get_status (status on the pipe) and try again.");
            throw new RpcException(-32001, "Automation call " + running.Id.ToString(CultureInfo.InvariantCulture) + " (" + running.Method + ") is still running after " +
                RpcRunningCall.FormatSeconds(running.Elapsed) + timeout +
                "collect its answer with get_call (wait on the pipe), then try again.");
        }

        private string StartWhenFree(RpcRequest request)
        {	// The wait for the turn is part of the caller's own timeout: only what is left of it
            // is spent on waiting for the answer, so a call never waits twice the asked time altogether.
            int waitSeconds = GetWaitSeconds(request, "timeout", _server.RequestTimeout);
            System.Diagnostics.Stopwatch wentToStart = System.Diagnostics.Stopwatch.StartNew();
            WaitForTurn(System.Math.Min(System.Math.Max(1, _server.RequestTimeout), waitSeconds));
            // Clamped at 0, so a turn wait that used up the whole time still collects once without
            // waiting.
            int waitMilliseconds = (int)System.Math.Max(0L, 1000L * waitSeconds - wentToStart.ElapsedMilliseconds);

            RpcRunningCall call;
            lock (_callLock)
            {
                // Ids only grow and are handed out under the lock, so sorting by id gives the
                // start order.
                _lastCallId++;
                call = new RpcRunningCall(_lastCallId, request.Method);
                _runningCall = call;
                _calls.Add(call.Id, call);
                // Pruning on every start keeps the map bounded even if no one ever collects.
                RemoveOldestCollectableCalls();
            }
            try
            {
                // FinishCall is passed as the completion step; it clears _runningCall and releases
                // the turn taken above.
                call.Start(() => ExecuteOnCallThread(request), () => FinishCall(call));
            }
            catch (System.Exception)
            {
                // If Start throws, the entry and the turn taken above are given back here before
                // rethrowing, so a failed start leaves no call behind and the next caller can get
                // the turn.
                lock (_callLock)
                {
                    _calls.Remove(call.Id);
                    if (ReferenceEquals(_runningCall, call)) _runningCall = null;
                }
                _turn.Release();
                throw;
            }
            // Set only after a successful start, on the requesting thread, where the caller reads
            // it back.
            _lastStartedCallId = call.Id;
            return CollectWithin(call, waitMilliseconds, false);
        }

        private string ExecuteOnCallThread(RpcRequest request)
        {
            // These thread-static values belong to the thread that runs the work, so they are set
            // here rather than relying on values set in Invoke.
            MessageBoxes.IsNonInteractiveThread = true;
            _echoNote = request.EchoNote;
            try { return Execute(request); }
            finally { _echoNote = null; }
        }

        private void FinishCall(RpcRunningCall call)
        {
            lock (_callLock)
            {
                if (ReferenceEquals(_runningCall, call)) _runningCall = null;
            }
            _turn.Release();
        }

        private string CollectWithin(RpcRunningCall call, int waitMilliseconds, bool isCollected)
        {
            // A call not done in time gives an interim answer and stays in _calls, so it can be
            // fetched later with Collect.
            if (!call.Wait(waitMilliseconds)) return call.GetRunningAnswer();
            if (_undeliveredCalls != null) _undeliveredCalls.Add(call);         // keeps it, until its answer is delivered
            else lock (_callLock) { _calls.Remove(call.Id); }                   // delivered, then removed right away
            // Collect asks for the collected form of the result, while a call answered within its
            // first wait gets the plain result.
            return isCollected ? call.GetCollectedResult() : call.GetResult();
        }

        public void BeginDelivery()
        {
            _undeliveredCalls = new List<RpcRunningCall>();
        }

        /// <summary>
        /// When delivery failed, the calls are left in _calls, so their answers can still be
        /// collected again.
        /// </summary>
        public void EndDelivery(bool isDelivered)
        {
            List<RpcRunningCall> handedOver = _undeliveredCalls;
            _undeliveredCalls = null;
            if (handedOver == null || !isDelivered) return;
            lock (_callLock)
            {
                foreach (RpcRunningCall call in handedOver) _calls.Remove(call.Id);
            }
        }

        /// <summary>
        /// Pruning runs before the lookup, so an answer past its age or count limit reports as
        /// missing, just like one already delivered.
        /// </summary>
        public string Collect(int callId, int waitSeconds)
        {
            RpcRunningCall call;
            lock (_callLock)
            {
                RemoveOldestCollectableCalls();
                _calls.TryGetValue(callId, out call);
            }
            if (call == null)
                throw new RpcException(RpcErrorCodes.InvalidParams, "There is no automation call " + callId.ToString(CultureInfo.InvariantCulture) + " to collect: " +
                    "its answer was already delivered, it was never started, or it waited too long - the latest " + MaximumUncollectedCalls.ToString(CultureInfo.InvariantCulture) +
                    " answers are kept for " + MaximumUncollectedMinutes.ToString(CultureInfo.InvariantCulture) + " minutes. " +
                    "Call get_status (status on the pipe) for the calls that are running or waiting to be collected.");
            // Waits in milliseconds: 600 s becomes 600000 ms, which fits an int.
            return CollectWithin(call, 1000 * waitSeconds, true);
        }

        private void RemoveOldestCollectableCalls()
        {	// Called inside _callLock. A call that never answers must not hold on to its answer
            // for ever, so the oldest answers are forgotten; the calls still running are never
            // touched. The newest are the ones their callers come back for.
            System.DateTime oldestKept = System.DateTime.Now.AddMinutes(-MaximumUncollectedMinutes);
            var finishedIds = new List<int>();
            foreach (KeyValuePair<int, RpcRunningCall> item in _calls)
            {
                if (item.Value.IsFinished) finishedIds.Add(item.Key);
            }
            // Sorted by id, oldest first. With 20 finished calls, indexes 0 to 3 are dropped,
            // because each is below 20 - 16, and the 16 newest stay. Any of those that ended more
            // than 60 minutes ago is dropped as well.
            finishedIds.Sort();
            for (int i = 0; i < finishedIds.Count; i++)
            {
                if (i < finishedIds.Count - MaximumUncollectedCalls || _calls[finishedIds[i]].EndTime < oldestKept)
                    _calls.Remove(finishedIds[i]);
            }
        }

        public RpcRunningCall GetRunningCall()
        {
            lock (_callLock) { return _runningCall; }
        }

        public RpcRunningCall FindCall(int callId)
        {
            RpcRunningCall call;
            lock (_callLock)
            {
                RemoveOldestCollectableCalls();
                _calls.TryGetValue(callId, out call);
            }
            return call;
        }

        public List<RpcRunningCall> GetCalls()
        {	// Ordered by the time the call was started; the collectable answers are
            // removed first, so the list changes as answers are delivered.
            List<RpcRunningCall> calls;
            lock (_callLock)
            {
                RemoveOldestCollectableCalls();
                calls = new List<RpcRunningCall>(_calls.Values);
            }
            calls.Sort(delegate(RpcRunningCall first, RpcRunningCall second)
            {
                return first.Id.CompareTo(second.Id);
            });
            return calls;
        }

        /// <summary>
        /// Without the argument, the default is clamped to 0..600 (a default of 900 gives 600, and
        /// -5 gives 0). With the argument, any value outside 0..600 is refused with InvalidParams
        /// instead of being clamped.
        /// </summary>
        public static int GetWaitSeconds(RpcRequest request, string name, int defaultSeconds)
        {
            if (!request.Has(name)) return System.Math.Min(MaximumWaitSeconds, System.Math.Max(0, defaultSeconds));
            int seconds = request.GetInt(name, -1);
            if (seconds < 0 || seconds > MaximumWaitSeconds)
                throw new RpcException(RpcErrorCodes.InvalidParams, "The argument " + name +
                    " must be a number of seconds from 0 to " + MaximumWaitSeconds.ToString(CultureInfo.InvariantCulture) + ".");
            return seconds;
        }

        private static bool ShowsBusyState(string method)
        {
            // Only these two run as RpcRunningCall objects and go through RpcBusyState.
            return method == "exec" || method == "eval";
        }

        /// <summary>
        /// Returning null here is what makes Invoke answer Method not found before anything runs.
        /// </summary>
        private static string[] GetParameters(string method)
        {	// One row per method. A method left out of this list is not there at all:
            // it answers Method not found.
            if (method == "ping") return RpcPingMethod.Parameters;
            if (method == "shutdown") return RpcShutdownMethod.Parameters;
            if (method == "exit") return RpcExitMethod.Parameters;
            if (method == "wait") return RpcWaitMethod.Parameters;
            if (method == "cancel") return RpcCancelMethod.Parameters;
            if (method == "status") return RpcStatusMethod.Parameters;
            if (method == "describe") return RpcDescribeMethod.Parameters;
            if (method == "eval") return RpcEvalMethod.Parameters;
            if (method == "exec") return RpcExecMethod.Parameters;
            if (method == "history") return RpcHistoryMethod.Parameters;
            if (method == "screenshot") return RpcScreenshotMethod.Parameters;
            return null;
        }

        /// <summary>
        /// ping, status, shutdown, wait and cancel run without the turn. Every other method found
        /// in GetParameters, exit included, waits for it.
        /// </summary>
        private static bool IsSerialized(string method)
        {
            return method != "ping" && method != "status" &&
                method != "shutdown" && method != "wait" &&
                method != "cancel";
        }

        /// <summary>
        /// When requireIdle is set, the UI must become idle within RequestTimeout before the
        /// handler runs. The busy-state wrapper is used only for exec and eval.
        /// </summary>
        private string Serve(RpcRequest request, bool requireIdle, System.Func<RpcRequest, RpcServer, string> handler)
        {
            int timeout = _server.RequestTimeout;
            if (requireIdle) _server.GetUiThread().CheckIdle(timeout);
            return WithReadOnlyBlock(request, delegate
            {
                return ShowsBusyState(request.Method)
                    ? RpcBusyState.Run(_server.Form, Globals.AutomationText, delegate { return handler(request, _server); })
                    : handler(request, _server);
            });
        }

        /// <summary>
        /// Like Serve, but the handler itself is run through the UI thread, with the same timeout.
        /// </summary>
        private string ServeOnUiThread(RpcRequest request, bool requireIdle, System.Func<RpcRequest, RpcServer, string> handler)
        {
            int timeout = _server.RequestTimeout;
            if (requireIdle) _server.GetUiThread().CheckIdle(timeout);
            return WithReadOnlyBlock(request, delegate
            {
                return _server.GetUiThread().Run(timeout, delegate { return handler(request, _server); });
            });
        }

        private string WithReadOnlyBlock(RpcRequest request, System.Func<string> handler)
        {
            // Only serialized calls block commands, so status never blocks anything, even in read
            // only mode.
            bool isReadOnlyCall = _server.IsReadOnly && IsSerialized(request.Method);
            if (isReadOnlyCall) BlockCommands();
            try { return handler(); }
            finally { if (isReadOnlyCall) UnblockCommands(); }
        }

        private void BlockCommands()
        {
            Controller controller = _server.Controller;
            if (controller == null) return;
            lock (_blockLock)
            {
                _blockCount++;
                // Blocking happens only on the step from 0 to 1, so nested calls set the reason
                // once.
                if (_blockCount == 1) controller.BlockCommands(GetReadOnlyReason());
            }
        }

        private void UnblockCommands()
        {
            Controller controller = _server.Controller;
            if (controller == null) return;
            lock (_blockLock)
            {
                // The guard keeps the count from going below 0 if an unblock comes without a
                // matching block.
                if (_blockCount > 0) _blockCount--;
                if (_blockCount == 0) controller.UnblockCommands();
            }
        }

        private string GetReadOnlyReason()
        {
            string reason = "The automation server is in read only mode, so an automation call may not change the model. ";
            // The reason names where read only came from: the startup option, which holds for the
            // whole run, or the settings, which the user can change.
            if (_server.IsReadOnlyRequested) return reason + "This session was started with --rpc ReadOnly, which holds for the whole run.";
            return reason + "Read only is set in Tools - Settings - Automation, where the user can change it.";
        }

        /// <summary>
        /// The methods here must match GetParameters. A name that GetParameters accepts but this
        /// method does not still ends in Method not found, but only after the parameter check and
        /// any wait for the turn.
        /// </summary>
        private string Execute(RpcRequest request)
        {
            if (request.Method == "ping") return RpcPingMethod.Execute(request, _server);
            if (request.Method == "shutdown") return RpcShutdownMethod.Execute(request, _server);
            if (request.Method == "exit") return RpcExitMethod.Execute(request, _server);
            if (request.Method == "wait") return RpcWaitMethod.Execute(request, _server);
            if (request.Method == "cancel") return RpcCancelMethod.Execute(request, _server);
            // Status passes false for requireIdle, so it answers even while the window is busy.
            if (request.Method == "status") return Serve(request, false, RpcStatusMethod.Execute);

            if (request.Method == "describe") return Serve(request, true, RpcDescribeMethod.Execute);
            if (request.Method == "eval") return Serve(request, true, RpcEvalMethod.Execute);
            if (request.Method == "exec") return Serve(request, true, RpcExecMethod.Execute);
            if (request.Method == "history") return Serve(request, true, RpcHistoryMethod.Execute);
            if (request.Method == "screenshot") return ServeOnUiThread(request, true, RpcScreenshotMethod.Execute);
            throw CreateMethodNotFound(request.Method);
        }

        private static RpcException CreateMethodNotFound(string method)
        {
            return new RpcException(RpcErrorCodes.MethodNotFound, "The method " + method + " does not exist. Call status to see the methods this server serves.");
        }
    }
}
