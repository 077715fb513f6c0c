/*
 * Handles the exit request and closes PrePoMax only while its window is hidden. The checks run in
 * this order: a shown window, then a running or queued analysis job, then unsaved model changes
 * unless discard_changes is true. Each failed check throws with advice and leaves the session
 * open. Only after all checks pass does it ask the form to exit, answering with exiting set to
 * true. With no controller, the job and change checks are skipped.
 */
using CaeGlobals;
using CaeJob;
using System.Linq;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Closes a session whose window is hidden. Refused while the window is shown, while an analysis is running or queued,
    /// and while the model has unsaved changes that are not to be discarded.
    /// </summary>
    public static class RpcExitMethod
    {
        public static readonly string[] Parameters = new[] { "discard_changes" };

        public static string Execute(RpcRequest request, RpcServer server)
        {
            if (server.Form == null || !server.Form.IsWindowHidden)
            {
                throw new RpcException(-32005, "PrePoMax is open on the user's desktop, so exit_session (exit on the pipe) is refused: the user closes their own session.");
            }

            Controller controller = server.Controller;
            bool discardChanges = request.GetBool("discard_changes", false);

            // The first job in list order that is running or queued is taken, and its name goes
            // into the message and into the kill hint.
            AnalysisJob running = controller == null ? null : controller.GetAllJobs().FirstOrDefault(job =>
                job.JobStatus == JobStatus.Running || job.JobStatus == JobStatus.InQueue);

            if (running != null)
            {
                throw new RpcException(-32005, "The analysis '" + running.Name + "' is running and closing kills it. Wait for it to finish, or kill it with pmx.jobs['" +
                    running.Name + "'].kill(), before exit_session (exit on the pipe).");
            }

            if (!discardChanges && controller != null && controller.ModelChanged)
            {
                throw new RpcException(-32005, "The model has unsaved changes and closing discards them. Save it with pmx.save(file_name) first, or call exit_session (exit on the pipe) with discard_changes set to true.");
            }

            server.Form.RequestAutomationExit();

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("exiting", true);
            writer.EndObject();
            return writer.ToString();
        }
    }
}
