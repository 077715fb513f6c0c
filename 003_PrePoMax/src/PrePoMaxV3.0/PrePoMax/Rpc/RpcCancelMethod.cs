using CaeGlobals;
using System.Globalization;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// The cancel method. It interrupts an automation call that is still running and reports what happened.
    /// </summary>
    public static class RpcCancelMethod
    {
        // How long the request waits for the interrupted call to stop.
        private const int FinishWaitMilliseconds = 2000;

        /// <summary>
        /// Answers with a JSON object about the call, or throws RpcException -32602 when call_id is
        /// absent, below 1 or names no known call. It blocks for up to FinishWaitMilliseconds while
        /// the call stops.
        /// </summary>
        public static string Execute(RpcRequest request, RpcServer server)
        {
            if (!request.Has("call_id"))
            {
                throw new RpcException(-32602,
                    "The argument call_id is required: the callId a still running call was answered with.");
            }

            // The default of 0 can never name a call, because the check below rejects anything
            // under 1.
            int callId = request.GetInt("call_id", 0);

            if (callId < 1)
            {
                throw new RpcException(-32602,
                    "The argument call_id must be at least 1: the callId a still running call was answered with.");
            }

            // A null result covers calls never started, already collected or expired, as the error
            // text lists.
            RpcRunningCall call = server.GetDispatcher().FindCall(callId);

            if (call == null)
            {
                throw new RpcException(-32602,
                    "There is no automation call " + callId.ToString(CultureInfo.InvariantCulture) +
                    " to cancel: it was never started, its answer was already collected, or it finished" +
                    " and waited too long - the latest 16 answers are kept for 60 minutes." +
                    " Call get_status (status on the pipe) for the calls that are running or waiting to be collected.");
            }

            // Whether the call was still running when the request arrived. It may finish a fraction of
            // a second later, while its interrupt is raised, and its answer then says why it stopped,
            // but this answer describes the state the request met.
            bool wasRunning = !call.IsFinished;

            // Whether an interrupt was raised at the call before: a client may ask for the same call
            // to be cancelled again, and every request says what this one did.
            int startInterruptCountBefore = call.StartInterruptCount;

            bool isInterruptRequested;
            // The returned flag and the out flag are both used below, in the answer fields and in
            // the message.
            bool isDelivered = call.Cancel(out isInterruptRequested);

            // A mesher the running call waits for is stopped as well.
            bool isMesherStopped = wasRunning && !call.IsFinished && server.Controller != null &&
                server.Controller.StopExecutableJobOfCancelledCall();

            // Waiting here gives the caller something better than "cancel it again": most short calls
            // stop within the wait, and the caller can see whether the decision to raise the interrupt
            // reached it. Whether it handles the interrupt is up to the call, not to PrePoMax.
            bool isFinished = call.Wait(FinishWaitMilliseconds);
            bool hasReachedPython = call.HasReachedPython;
            // A rise in the counter since it was sampled above means an interrupt was raised at
            // the start of the call during this request.
            bool isDeliveredNow = call.StartInterruptCount > startInterruptCountBefore;

            if (isDeliveredNow)
            {
                // An interrupt raised at the call's start counts as requested, whatever Cancel
                // reported through its out flag.
                isInterruptRequested = true;
            }

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("callId", call.Id);
            writer.WriteValue("method", call.Method);
            // This reports whether the call was running when the request arrived, not whether
            // Cancel did anything: a call that had already finished answers false.
            writer.WriteValue("cancelRequested", wasRunning);
            writer.WriteValue("isInterrupted", isInterruptRequested);
            // Pending only while Cancel returned true, the out flag stayed false and the call did
            // not finish within the wait.
            writer.WriteValue("isInterruptPending", isDelivered && !isInterruptRequested && !isFinished);
            writer.WriteValue("isFinished", isFinished);
            writer.WriteValue("isMesherStopped", isMesherStopped);

            string message = GetMessage(call.Id, wasRunning, isDelivered, isInterruptRequested, isFinished,
                                        hasReachedPython, isDeliveredNow);

            // The mesher note goes in front, so it is read before the rest of the message.
            if (isMesherStopped)
            {
                message = "The mesher call " + call.Id.ToString(CultureInfo.InvariantCulture) +
                    " was waiting for was stopped, so its meshing ends with nothing meshed from that run on." +
                    " " + message;
            }

            writer.WriteValue("message", message);

            writer.EndObject();
            return writer.ToString();
        }

        /// <summary>
        /// The message says what was asked for as well as what happened: "the call was interrupted"
        /// would be a lie while it is pending, and a call that finished the moment the interrupt arrived
        /// has nothing to be interrupted at.
        /// </summary>
        private static string GetMessage(int callId, bool wasRunning, bool isRequested, bool isDelivered,
                                         bool isFinished, bool hasReachedPython, bool isInterruptedAtStart)
        {
            string call = "Call " + callId.ToString(CultureInfo.InvariantCulture);
            string collect = "Collect its answer with get_call - the wait method on the pipe.";
            string recordedCommands = " The commands it recorded before it stopped stay in the command history;" +
                " its answer lists them, and the user can remove them in Edit - Edit History.";
            string whyCannotStop = "An operation of PrePoMax it is inside - an import, a regeneration - cannot be" +
                " interrupted and finishes first, a mesher it waits for is stopped by every cancel," +
                " and a blocking wait - time.sleep, a socket, input() - returns first.";

            // The checks run from the most specific case to the least, and each later branch
            // assumes every earlier one failed; a call that was not running gets this answer
            // whatever the other flags say.
            if (!wasRunning)
            {
                return call + " had already finished, so there was nothing to cancel. " + collect;
            }

            // This is checked before the other flags, because an interrupt at the start means none
            // of the call's Python ran, whichever flags are set.
            if (isInterruptedAtStart)
            {
                return call + " was interrupted as its Python started, so none of its Python ran" +
                    (isFinished ? " and it has stopped. " : "; it has not finished yet. ") +
                    collect + " Its answer carries a KeyboardInterrupt error.";
            }

            if (isDelivered && isFinished)
            {
                return call + " was interrupted and has stopped. " + collect +
                    " Its answer carries a KeyboardInterrupt error, unless its code caught the interrupt" +
                    " and finished anyway." + recordedCommands;
            }

            if (isDelivered)
            {
                return call + " was interrupted but has not stopped yet. The interrupt is raised at the next" +
                    " Python statement the call runs. " + whyCannotStop +
                    " Code that catches the interrupt - a bare except - keeps running: cancel it again," +
                    " and every cancel delivers a new interrupt. " + collect + recordedCommands;
            }

            // A finished call that never reached Python ran nothing, so there are no recorded
            // commands to mention.
            if (isRequested && isFinished && !hasReachedPython)
            {
                return call + " was cancelled before its Python started, so nothing was run. " + collect;
            }

            if (isRequested && isFinished)
            {
                return call + " finished before the interrupt reached its Python. " + collect;
            }

            if (isRequested && !hasReachedPython)
            {
                return call + " has not reached its Python yet - it is waiting for the application to be idle" +
                    " - so the interrupt is pending: its Python does not run when it gets there, and the call" +
                    " ends with a KeyboardInterrupt error, or with the refusal it meets first, such as the" +
                    " application being busy. " + collect;
            }

            // Reached only when the interrupt was requested, the call has reached Python, is still
            // running and the fourth flag is false.
            if (isRequested)
            {
                return call + " is inside an operation of PrePoMax that holds Python - meshing, an import," +
                    " a regeneration - so the interrupt has not been delivered yet; it is raised when that" +
                    " operation returns to Python. A mesher the operation waits for is stopped by every cancel. " +
                    collect + recordedCommands;
            }

            // From here on neither the third nor the fourth flag is set.
            if (isFinished)
            {
                return call + " was not running Python when the cancel arrived and has finished: it had already" +
                    " run its Python, so it completed as it would have, or it ended before starting it. " + collect;
            }

            return call + " had already run its Python when the cancel arrived and is finishing after it," +
                " so it completes as it would have. " + collect;
        }

        /// <summary>
        /// The argument names this method accepts.
        /// </summary>
        public static readonly string[] Parameters = new string[] { "call_id" };
    }
}
