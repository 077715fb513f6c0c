/*
 * Turns MCP tool calls into requests on the automation server's RpcDispatcher and hands the
 * answers back as JSON text. GetTools builds the list of tool descriptors and their JSON schemas
 * once. GetInstructions and the get_guide branch of Execute supply the fixed text a client reads
 * first. Execute picks a branch by tool name, checks the arguments, and either forwards them as
 * dispatcher parameters or writes a short Python source or expression for exec or eval. Answers
 * marked failed, and the exceptions the dispatcher raises, become McpException. Answers that need
 * reshaping pass through Shape, which keeps the shaping function per dispatcher and call id in the
 * static _shapedCalls list, so get_call can later shape a long call's collected answer the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CaeGlobals;
using PrePoMax.Python.Journal;
using PrePoMax.Rpc;

namespace PrePoMax.Mcp
{
    // The tools the MCP server offers and the code that runs them.
    public static class McpToolCatalog
    {
        /// <summary>
        /// Fragment placed at the front of each timeout property's JSON. It opens with the type and
        /// the 0 to 600 bounds and ends with a comma and a space, so the "description" key
        /// concatenated after it lands in the same JSON object. AddTimeout enforces the same 0 to
        /// 600 bounds at run time, so the schema and the check have to be changed together.
        /// </summary>
        static readonly string TimeoutRange =
            "\"type\": \"integer\", \"minimum\": 0, \"maximum\": 600, ";

        // The fixed schema of the tools that take no argument.
        const string NoArguments = "{\"type\": \"object\", \"properties\": {}, \"additionalProperties\": false}";

        // How many rows of the topology one part is read out with when the client did not say.
        const int DefaultTopologyLimit = 40;

        // The most rows the topology answer holds in all, across one part or several.
        // What does not fit comes with a line that points at get_face_data, get_edge_data and
        // get_vertex_data.
        const int TopologyRowBudget = 240;

        /// <summary>
        /// The built tool list. It is null until the first GetTools call, and afterwards every
        /// caller is handed this same list instance.
        /// </summary>
        static List<McpTool> _tools;

        /// <summary>
        /// Builds the descriptors on first use and returns the cached list on every later call.
        /// Each McpTool gets the tool name, a title, the description the client reads, the input
        /// schema as JSON text and a flag. Execute dispatches by comparing names on its own and
        /// never consults this list. A tool added here without a matching branch there is therefore
        /// answered with "There is no tool named".
        /// </summary>
        public static List<McpTool> GetTools()
        {
            // Once the list exists it is reused, so the descriptions, which splice in constants
            // such as TopologyRowBudget and DefaultTopologyLimit, are assembled only on the first
            // call.
            if (_tools != null)
                return _tools;

            // The list is filled in a local and assigned to _tools only after the last Add, so
            // this method never stores a partly built list.
            List<McpTool> tools = new List<McpTool>();

            // get_guide and list_sessions use NoArguments, which declares no process_id. Execute
            // answers both before AssertSession runs, so these two are the tools whose arguments
            // are never read for a session check.
            tools.Add(new McpTool(
                "get_guide",
                "Read the driving guide",
                "How to drive a PrePoMax session: the order the work goes in, what a number " +
                "without a unit means, how to find the face you meant before you load it, how " +
                "to run an analysis and read it back, and what to do when a call is refused. " +
                "It is served by the application, so it is the guide of this version. Read it " +
                "before the first change of a session.",
                NoArguments,
                true));

            // list_sessions has no arguments. get_status takes process_id: it answers on the
            // session reached.
            tools.Add(new McpTool(
                "list_sessions",
                "List PrePoMax sessions",
                "Lists the running PrePoMax instances that have their automation server on, each " +
                "with the URL it answers on, and marks the one this connection reaches. Every tool " +
                "here acts on that one session - the URL is the address, so there is nothing to " +
                "switch. Call this when the user has more than one PrePoMax open, and tell them " +
                "which URL to point the client at; do not try to reach another session yourself.",
                NoArguments,
                true));

            // SessionSchema(null) gives get_status a schema whose only property is the optional
            // process_id. In Execute this tool maps straight onto the dispatcher's "status"
            // method, and its answer goes back unshaped.
            tools.Add(new McpTool(
                "get_status",
                "Read the session state",
                "Reports what PrePoMax is doing right now: whether it is idle or busy and why, the " +
                "open model file, the current view (model.currentView: 'geometry', 'femodel' or " +
                "'results', as pmx.view.current names it), the model space (model.modelSpace), the unit " +
                "system (model.unitSystem), how many commands are in the history, whether the " +
                "server is in read only mode, whether Regenerate is replaying the history " +
                "(isRegenerating) or a recorded script keeps what runs out of the history " +
                "(isCommandRecordingSuppressed), and under calls the long calls still running " +
                "or waiting to be collected. Call it when a tool answers that the application is " +
                "busy, and before a change, so the state the change assumes is the state it finds.",
                SessionSchema(null),
                true));

            // The path property is optional. Execute forwards it to the dispatcher's "describe"
            // method only when it is given, so leaving it out leaves the choice of starting point
            // to that method.
            tools.Add(new McpTool(
                "describe_api",
                "Learn the Python API",
                "Describes a part of the PrePoMax Python API, read off the API itself, so it is " +
                "always current. 'pmx' is the root object; every path below it is described the " +
                "same way, and a collection also reports the item names it holds right now. A " +
                "path that ends at a method or a property describes that member with its " +
                "parameters, and a mistyped path is answered with the likely paths. This is how " +
                "to find the right call before writing it: start at 'pmx', then 'pmx.model', " +
                "then the collection the work belongs to.",
                SessionSchema(
                    "\"path\": {\"type\": \"string\", \"description\": \"The Python path to describe, for " +
                    "example pmx, pmx.model.steps or pmx.model.steps['Step-1'].loads. It may also be an API " +
                    "type name, for example Loads, to read a collection before anything holding it exists, " +
                    "or a type name followed by a member path, for example Result.mesh, to read the results " +
                    "side before a result is open. Defaults to pmx.\"}",
                    null),
                true));

            // Reading the model changes nothing.
            tools.Add(new McpTool(
                "read_model",
                "Read the model",
                "Returns a snapshot of the open model as JSON: the model properties, the parts with " +
                "their mesh state - whether each one is meshed, with its node and element count - " +
                "the item names of every collection, the mesh setup items, how many " +
                "user keywords and keyword edits there are, the parameters with their equation, " +
                "value and description, the steps with what " +
                "they contain, and the analyses with their status and is_up_to_date, which is " +
                "false when the results file was modified after the run - not when the model " +
                "changed. Nothing is changed. This is the cheapest way to see what is in the " +
                "model before deciding what to do to it.",
                SessionSchema(null),
                true));

            // Reading the topology changes nothing.
            tools.Add(new McpTool(
                "read_topology",
                "Read the part geometry",
                "Returns the faces, edges and vertices of the parts as JSON, each with the ID a " +
                "selection takes, its size, its centroid and - for a face - its normal. This is " +
                "how to find the entity you mean without seeing the viewport: the top face of a " +
                "box is the one whose normal points up. Nothing is changed.\n" +
                "\n" +
                "Every part is summarized with its counts and its bounding box. The faces of a " +
                "part are listed largest first, its edges longest first and its vertices in index " +
                "order, each kind capped at limit per part, and the whole answer lists no more than " +
                TopologyRowBudget + " rows together, so on an assembly the first parts are " +
                "detailed and the rest say to ask for them by name. Read the remainder of one part " +
                "through get_face_data, get_edge_data and get_vertex_data on it. Part names are " +
                "compared regardless of case but never trimmed, and a name that matches no part - " +
                "a padded one included - is reported under unmatched_part_names.",
                SessionSchema(
                    "\"part_names\": {\"type\": \"array\", \"items\": {\"type\": \"string\"}, " +
                    "\"description\": \"The parts to read, at least one. All of them when this is " +
                    "left out.\"}, \"limit\": {\"type\": \"integer\", \"minimum\": 1, " +
                    "\"maximum\": " + TopologyRowBudget + ", " +
                    "\"description\": \"How many faces, edges and vertices to list per part, 1 to " + TopologyRowBudget +
                    ". Defaults to " + DefaultTopologyLimit + ".\"}",
                    null),
                true));

            // expression is required both in this schema and by RequireString in Execute. The
            // timeout property is validated there by AddTimeout against the same 0 to 600 range
            // that TimeoutRange writes into the schema.
            tools.Add(new McpTool(
                "eval_expression",
                "Evaluate an expression",
                "Evaluates one Python expression against the live model and returns its value, both as JSON when it has a JSON form and as its repr. Use it for reading - a name list, a property, a computed number. It is not meant to change the model; use run_python for that. An expression that takes longer than the wait is answered the way run_python answers a long call.",
                SessionSchema(
                    "\"expression\": {\"type\": \"string\", \"description\": \"One Python expression, for example pmx.model.parts.get_names().\"}, " +
                    "\"timeout\": {" + TimeoutRange + "\"description\": \"How many seconds to wait for the answer, 0 to 600. " +
                    "Defaults to the requestTimeout get_status reports. A call that takes longer " +
                    "is not stopped: it is answered with running and a callId, and get_call " +
                    "collects its answer. The wait for another call to finish first counts in " +
                    "it, and a call that cannot start within it, or within the requestTimeout, is refused as busy. Keep it below the request timeout of your own client, or pass 0 and wait " +
                    "through get_call for long work.\"}",
                    "\"expression\""),
                false));

            // source is the only required property. Execute forwards record to "exec" only when
            // the client gives it, so an absent record leaves the recording mode to the
            // dispatcher. The timeout goes through AddTimeout like that of eval_expression.
            tools.Add(new McpTool(
                "run_python",
                "Run Python in the session",
                "Runs Python against the model the user has open, through the same engine the " +
                "Python panel in PrePoMax runs. Every change is recorded in the command history " +
                "as the command the user would have produced by hand, so the user can see it in " +
                "the tree, remove it in Edit - Edit History, and rebuild the model in Edit - " +
                "Regenerate History. Write the API calls directly; use describe_api to find them. " +
                "The variables of one call survive into the next, because the scope is the one " +
                "the Python console uses.\n" +
                "\n" +
                "record: 'commands' (the default) records each API call as its own command. " +
                "'script' records the whole source as one command instead, which is what keeps a " +
                "computed model parametric - regeneration re-runs the source - but the variables " +
                "do not survive the call. A script that fails after it changed the model is still " +
                "recorded, so the history holds what it did up to the error.\n" +
                "\n" +
                "What the source prints to stderr comes back as stderr and does not fail the " +
                "call: failed is true only when the Python ended with an exception, which is in " +
                "error.\n" +
                "\n" +
                "A long operation - meshing a large part, an import, a regeneration - may outlast the " +
                "wait, which is the requestTimeout get_status reports unless timeout says otherwise. " +
                "It is not stopped and not lost: the answer is {\"running\": true, \"callId\": n}, " +
                "the call runs to the end and records its commands as usual, and get_call with that " +
                "callId returns the answer this tool would have returned. Until then every other " +
                "tool waits for it and is refused as busy after the requestTimeout - all but " +
                "get_status, get_call, cancel_call, get_guide and list_sessions - and get_status " +
                "names it. The wait for such a call counts against timeout: a " +
                "run_python that is still waiting for its turn when timeout runs out is refused " +
                "as busy and does not run, at once for a timeout of 0.\n" +
                "\n" +
                "If the answer says the application is busy, the user is editing something. " +
                "Wait and try again rather than working around it.",
                SessionSchema(
                    "\"source\": {\"type\": \"string\", \"description\": \"The Python source to run. More than one line is fine.\"}, " +
                    "\"record\": {\"type\": \"string\", \"enum\": [\"commands\", \"script\"], " +
                    "\"description\": \"How the source is recorded in the command history. " +
                    "Defaults to commands.\"}, \"timeout\": {" + TimeoutRange + "\"description\": \"How many seconds to wait " +
                    "for the answer, 0 to 600. " +
                    "Defaults to the requestTimeout get_status reports. A call that takes longer " +
                    "is not stopped: it is answered with running and a callId, and get_call " +
                    "collects its answer. The wait for another call to finish first counts in " +
                    "it, and a call that cannot start within it, or within the requestTimeout, is refused as busy. Keep it below the request timeout of your own client, or pass 0 and wait " +
                    "through get_call for long work.\"}",
                    "\"source\""),
                false));

            // The schema requires call_id and a minimum of 1. Execute enforces the same rule: a
            // value of 0 or less, including the 0 that GetInt falls back on when call_id is
            // absent, is refused before any request is made.
            tools.Add(new McpTool(
                "get_call",
                "Collect a long call",
                "Collects the answer of a call that was still running when its wait ran out and " +
                "was answered with running and a callId - by run_python or eval_expression, or " +
                "by read_model, read_topology, run_job or get_job, which run Python as well. It " +
                "waits up to timeout seconds and returns the answer the tool that started the " +
                "call would have returned - for run_python its output, its error and the " +
                "commands it recorded, for read_model the snapshot - or, if it is still " +
                "working, running and the callId once more; ask again. " +
                "An answer is given up once its response has been written to the client; one whose " +
                "response the client gave up on or cancelled stays collectable, the latest " +
                "16 for an hour. " +
                "get_status lists the calls that are running or waiting to be collected.",
                SessionSchema(
                    "\"call_id\": {\"type\": \"integer\", \"minimum\": 1, " +
                    "\"description\": \"The callId the still running call was answered with.\"}, " +
                    "\"timeout\": {" + TimeoutRange + "\"description\": \"How many seconds to wait for it, 0 to 600. " +
                    "Defaults to the requestTimeout get_status reports. Keep it below the " +
                    "request timeout of your own client.\"}",
                    "\"call_id\""),
                true));

            // cancel_call shares the call_id rule of get_call and maps onto the dispatcher's
            // "cancel" method. It does not go through Shape, so its answer reaches the client as
            // the dispatcher wrote it.
            tools.Add(new McpTool(
                "cancel_call",
                "Stop a long call",
                "Stops a call that was answered with running and a callId - by run_python, " +
                "eval_expression or another tool that runs Python - one that loops forever or is " +
                "doing more than was meant. It is answered within a few seconds, also while that call " +
                "holds the session, and in read only mode, because it changes nothing in the " +
                "model itself.\n" +
                "\n" +
                "The call is interrupted at its next Python statement and ends with a " +
                "KeyboardInterrupt error. A mesher the call waits for is stopped, so its meshing ends " +
                "with nothing meshed from that run on, and the answer says isMesherStopped. Any other " +
                "operation of PrePoMax it is inside - an import, a regeneration - cannot be " +
                "interrupted and finishes first, and a blocking wait - time.sleep, a socket, " +
                "input() - is not interrupted until it returns, so the answer may say it has not " +
                "stopped yet. Code that catches the interrupt - a bare except - keeps running, and " +
                "meshing of several parts may start its next mesher: cancel it again, since every " +
                "cancel delivers a new interrupt and stops the mesher running then. The answer says " +
                "only what happened: isInterrupted when the interrupt was delivered, " +
                "isInterruptPending while it waits - for such an operation to return, or for a call " +
                "that has not reached its Python yet, which then does not run it and ends with a " +
                "KeyboardInterrupt error or with the refusal it meets first, such as busy. The " +
                "commands it recorded before it stopped stay in the command history. Collect its " +
                "answer with get_call afterwards: it lists them.",
                SessionSchema(
                    "\"call_id\": {\"type\": \"integer\", \"minimum\": 1, " +
                    "\"description\": \"The callId the still running call was answered with.\"}",
                    "\"call_id\""),
                false));

            // include_journal is always sent, as false when absent. journal_file and limit are
            // sent only when the client gives them. The limit schema allows 0, which the
            // description reads as listing every command.
            tools.Add(new McpTool(
                "get_history",
                "Read the command history",
                "Returns the command history of the session and, on request, the journal of it: " +
                "the whole session written as the Python script a user would have written. The " +
                "journal is the best way to learn what the user did by hand - it names the " +
                "exact API calls - and the best way to hand the session back as a script. A " +
                "journal longer than 200,000 characters is not returned inline: it is written to " +
                "a file in the temporary folder, and the answer gives its path as " +
                "journal.fileName. It changes neither the model nor the view, but it writes " +
                "files: journal_file overwrites a file that already " +
                "exists under that name, also in read only mode, which protects only the command " +
                "history. " +
                "A journal holds the whole history, so it is replayed on an empty model - " +
                "pmx.new_model first, which the user's session refuses while its model has " +
                "unsaved changes: save first, or pass discard_changes=True after asking the user " +
                "- through run_python with record='commands', which records each call it makes; a " +
                "recorded script inside it is flattened into those calls. The guide says more.",
                SessionSchema(
                    "\"include_journal\": {\"type\": \"boolean\", " +
                    "\"description\": \"Emit the history as a Python script as well. Defaults to false.\"}, " +
                    "\"journal_file\": {\"type\": \"string\", \"description\": \"The .py file to write " +
                    "the journal to instead of returning it inline; the answer gives its path as " +
                    "journal.fileName. Needs include_journal. A file that already exists under the name is overwritten. A relative name " +
                    "is placed in the PrePoMax folder of the temporary folder " +
                    "(%TEMP%\\\\PrePoMax), and a missing folder it points into is created.\"}, " +
                    "\"limit\": {\"type\": \"integer\", \"minimum\": 0, " +
                    "\"description\": \"How many of the most recent commands to list. 0 lists all of " +
                    "them. Defaults to 200.\"}",
                    null),
                false));

            // The job name is the only argument. Execute turns it into a two-line Python source
            // run through "exec", and GetRunJobAnswer splits the two printed lines back into name
            // and status.
            tools.Add(new McpTool(
                "run_job",
                "Run an analysis",
                "Writes the solver input file and starts the analysis, without waiting for it, " +
                "and returns the status it started with. The solver runs while the user keeps " +
                "working; no monitor is opened for it. Poll get_job for the status, and open " +
                "the results with run_python when it reports OK. If the user opens the monitor " +
                "of the analysis, it is a dialog like any other: every tool but get_status, " +
                "get_call, cancel_call, get_guide and list_sessions is refused as busy until it " +
                "is closed.",
                SessionSchema(
                    "\"name\": {\"type\": \"string\", \"description\": \"The name of the analysis to run.\"}",
                    "\"name\""),
                false));

            // Execute answers this tool with one eval expression that builds a dict of status and
            // is_up_to_date, plus the solver output when include_output is true. No timeout is
            // passed, so the wait is whatever the server applies when none is given.
            tools.Add(new McpTool(
                "get_job",
                "Read an analysis status",
                "Reports the status of an analysis - None, InQueue, Running, OK, Killed, " +
                "TimedOut, Failed or FailedWithResults - and is_up_to_date, which is false when " +
                "the results file was modified after the run or the analysis has not finished " +
                "one; it does not say whether the " +
                "model changed since. On request it also returns everything the solver wrote " +
                "to its output.",
                SessionSchema(
                    "\"name\": {\"type\": \"string\", \"description\": \"The name of the analysis.\"}, " +
                    "\"include_output\": {\"type\": \"boolean\", " +
                    "\"description\": \"Return the solver output as well. Defaults to false.\"}",
                    "\"name\""),
                true));

            // Only file_name, transparent_background and magnification reach the dispatcher's
            // "screenshot" method. The view, field, component, orientation and zoom_to_fit
            // arguments become a pmx.view script that GetViewSource writes and "exec" runs first.
            // magnification is bounded 1 to 4 here, and Execute hands it, with the file name, to
            // RpcScreenshotMethod.GetArgumentError before anything moves.
            tools.Add(new McpTool(
                "screenshot",
                "Picture the viewport",
                "Writes a PNG of the 3D viewport, returns the path and attaches the picture as " +
                "an image, unless it is larger than 4 MB. Use it to see what the " +
                "user sees - a picture settles a question about orientation, a selection or a " +
                "result plot that no amount of reading the model can.\n" +
                "\n" +
                "The optional arguments set up the shot before it is taken, through pmx.view, " +
                "and are the same calls you could send with run_python. They move the user's " +
                "view and it stays moved, so ask for what you need and no more. None of it is " +
                "recorded in the command history, because none of it changes the model.",
                SessionSchema(
                    "\"file_name\": {\"type\": \"string\", \"description\": \"Where to write the .png. " +
                    "Defaults to a new file in the PrePoMax folder of the temporary folder, and a " +
                    "relative name is taken in that folder too.\"}, " +
                    "\"transparent_background\": {\"type\": \"boolean\", \"description\": " +
                    "\"Leave the viewport background out of the picture, so it can be put on a page " +
                    "of any color. Defaults to false, which pictures the background the user sees.\"}, " +
                    "\"magnification\": {\"type\": \"integer\", \"minimum\": 1, \"maximum\": 4, " +
                    "\"description\": \"Render the picture this many times larger than the viewport, " +
                    "1 to 4. Defaults to 1. It is " +
                    "for a picture that is going to be printed, not for reading a label: the model is " +
                    "drawn at the larger size, but the legend, the scale bar and the triad keep the " +
                    "size they have on screen, so they come out smaller.\"}, " +
                    "\"view\": {\"type\": \"string\", \"enum\": [\"geometry\", \"femodel\", \"results\"], " +
                    "\"description\": \"The tree to display first.\"}, " +
                    "\"orientation\": {\"type\": \"string\", \"enum\": " +
                    "[\"Front\", \"Back\", \"Top\", \"Bottom\", \"Left\", \"Right\", \"Isometric\", " +
                    "\"IsometricNegative\", \"Normal\", \"Vertical\"], " +
                    "\"description\": \"Where to put the camera.\"}, " +
                    "\"zoom_to_fit\": {\"type\": \"boolean\", " +
                    "\"description\": \"Fit everything visible in the viewport first.\"}, " +
                    "\"field\": {\"type\": \"string\", \"description\": \"The result field to plot, " +
                    "for example DISP. Needs an open result.\"}, " +
                    "\"component\": {\"type\": \"string\", \"description\": \"The component of that " +
                    "field, for example U3. Defaults to the first one. Needs field.\"}",
                    null),
                false));

            // exit_session closes only a session without a window.
            tools.Add(new McpTool(
                "exit_session",
                "Close a hidden session",
                "Closes this PrePoMax, and only when it runs without a window - a session started with " +
                "-g No and the automation server, which nobody is looking at and which has no " +
                "other way to end. A session open on the user's desktop is refused: the user " +
                "closes their own application. The model is not saved; one with unsaved changes " +
                "is refused unless discard_changes is true, so save it with pmx.save(file_name) first when " +
                "the work should be kept. While an analysis is running it is refused, naming the " +
                "analysis, whatever discard_changes says: wait for it or kill it first.",
                SessionSchema(
                    "\"discard_changes\": {\"type\": \"boolean\", \"description\": " +
                    "\"Close although the model has unsaved changes, which are lost. Defaults to false.\"}"),
                false));
            // The complete list is stored only here, after the last Add, and the same instance is
            // returned from now on.
            _tools = tools;
            return _tools;
        }

        /// <summary>
        /// Builds the instructions text anew on every call, from fixed pieces only. Nothing in it
        /// depends on the session or the dispatcher, so it can be served before any session is
        /// reached.
        /// </summary>
        public static string GetInstructions()
        {
            // The pieces are joined without separators, so each Append ends with the space or the
            // "\n\n" paragraph break that the next piece needs.
            StringBuilder text = new StringBuilder();
            text.Append("These tools drive a running PrePoMax session - the one the user has open on their own ");
            text.Append("desktop. The model changes in front of them while you work, so treat it as their model: ");
            text.Append("read it before you change it, and change it the way they asked.\n\n");
            text.Append("Call get_guide before the first change of a session. It is short, it is served by ");
            text.Append("this application so it matches this version, and it says how the work is ordered and ");
            text.Append("where a scripted model usually goes wrong.\n\n");
            text.Append("The model surface is the PrePoMax Python API. 'pmx' is its root object, ");
            text.Append("describe_api is how to learn it, and run_python is how to use ");
            text.Append("it. Look a call up rather than guessing: the API refuses what it does not recognize, ");
            text.Append("and the refusal names the reason.\n\n");
            text.Append("A plain number is a value in the model's unit system, which get_status reports as ");
            text.Append("model.unitSystem. Nothing converts it and nothing warns you, so read the unit system before ");
            text.Append("you write the first number: 210000 is a steel modulus in MM_TON_S_C and wrong in ");
            text.Append("M_KG_S_C. Where the user could type an expression you may pass one as a string, and ");
            text.Append("it is stored as an equation that re-evaluates.\n\n");
            text.Append("Everything you change is recorded in the command history as the command the user would ");
            text.Append("have produced by hand. They can see it in the model tree, remove it in ");
            text.Append("Edit - Edit History and rebuild the model in Edit - Regenerate History, so a mistake is ");
            text.Append("recoverable - but it is still ");
            text.Append("their session, so do not save over their file or close their application.\n\n");
            text.Append("A tool that answers that the application is busy means the user is doing something - a ");
            text.Append("dialog is open, or a mesher is running. Nothing was done. Wait and try the same call ");
            text.Append("again rather than working around it.\n\n");
            text.Append("A call that outlasts its wait - meshing a large part, an import, a regeneration, a ");
            text.Append("long expression - is answered with running and a callId. It is not stopped: it finishes and ");
            text.Append("records its commands as usual, and get_call with that callId returns its answer. Do not ");
            text.Append("send the same work again; collect it. If it should not finish - a loop that never ends - ");
            text.Append("stop it with cancel_call.");
            return text.ToString();
        }

        /// <summary>
        /// A linear search over the cached list. It returns the first descriptor whose name matches
        /// exactly, and null for any name that matches none, which callers have to test for.
        /// </summary>
        public static McpTool Find(string name)
        {
            foreach (McpTool tool in GetTools())
            {
                // C# string == compares ordinally, so the match is case-sensitive: "Run_Python"
                // does not find run_python.
                if (tool.Name == name)
                    return tool;
            }
            return null;
        }

        // Throws McpException for a tool-level failure.
        public static string Execute(string name, object arguments, RpcDispatcher dispatcher)
        {
            // The guide is fixed Markdown with CRLF line ends, returned without touching the
            // dispatcher, so it is answered even when dispatcher is null. It is handled before
            // AssertSession, so a process_id in its arguments is never looked at.
            if (name == "get_guide")
                return "# Driving a PrePoMax session\r\n" +
                    "\r\n" +
                    "You are working in the PrePoMax session the user has open. The model changes in their viewport and\r\n" +
                    "their model tree while you work, and every change you make is recorded as the command they would\r\n" +
                    "have produced by hand. Treat it as their model: read it before you change it.\r\n" +
                    "\r\n" +
                    "## The order the work goes in\r\n" +
                    "\r\n" +
                    "1. `get_status` - is it idle, which model is open, which unit system, is the server read only.\r\n" +
                    "2. `read_model` - what the model already holds. Cheaper than asking for pieces one at a time.\r\n" +
                    "3. `read_topology` - the faces, edges and vertices of the parts, when you have to select geometry.\r\n" +
                    "4. `describe_api` - the exact call and its arguments. Look it up; do not guess a member name.\r\n" +
                    "5. `run_python` - make the change.\r\n" +
                    "6. `get_history` with `include_journal` - what the user did by hand, written as Python.\r\n" +
                    "\r\n" +
                    "## Writing the Python\r\n" +
                    "\r\n" +
                    "`pmx` is the root object. A model item is created by `add_<type>` on the collection that owns it:\r\n" +
                    "\r\n" +
                    "```python\r\n" +
                    "pmx.model.materials.add('Steel', [pmx.create.elastic(210000, 0.3), pmx.create.density(7.85e-9)])\r\n" +
                    "pmx.model.sections.add_solid('Section-1', 'Steel', part_selection)\r\n" +
                    "step = pmx.model.steps.add_static('Step-1')\r\n" +
                    "step.bcs.add_fixed('Fix-1', pmx.create.region('NodeSetName', 'Bottom'))\r\n" +
                    "```\r\n" +
                    "\r\n" +
                    "- `pmx.create.*` makes the detached parts that an `add` takes. It records nothing.\r\n" +
                    "- Every `add_*` that makes an item has a `replace_*` taking `old_name` first. On the model side what\r\n" +
                    "  you do not pass is kept, so a replace changes only what you name. These have no replace:\r\n" +
                    "  `geometry.parts.add_compound`, `element_sets.add_from_quality`, `tree.add_group` and the view\r\n" +
                    "  annotations (`pmx.view.annotations.add_*`).\r\n" +
                    "- Variables survive from one `run_python` call to the next, because the scope is the Python console's.\r\n" +
                    "- `describe_api` also takes an API type name - `Loads`, `Model.Steps` - so you can read what a\r\n" +
                    "  collection offers before the step that would hold it exists, and a type name followed by a member\r\n" +
                    "  path - `Result.mesh`, `Result.steps.last().increments` - so you can read the results side before\r\n" +
                    "  an analysis has run. A name the model and the results sides share is refused with the candidates\r\n" +
                    "  to choose from. A path that ends at a method or a property - `pmx.create.selection_by_ids`,\r\n" +
                    "  `Loads.add_pressure` - describes that one member with its parameters, and a mistyped path is answered\r\n" +
                    "  with the paths it most likely meant.\r\n" +
                    "- A map the API returns is a Python dict: print it, index it, or loop over `.items()`.\r\n" +
                    "\r\n" +
                    "## Numbers have units\r\n" +
                    "\r\n" +
                    "A plain number is a value in the model's unit system, which `get_status` reports as `model.unitSystem`. In\r\n" +
                    "`MM_TON_S_C` a length is a millimetre, a force a newton, a stress a megapascal. Nothing converts for\r\n" +
                    "you, and nothing warns you: 210000 is a correct steel modulus in that system and wrong in `M_KG_S_C`.\r\n" +
                    "Read the unit system before you write the first number.\r\n" +
                    "\r\n" +
                    "Anywhere the user could type an expression you may pass a string instead of a number, and it is\r\n" +
                    "stored as an equation that re-evaluates - `'=2*width'` follows the parameter `width`. Use\r\n" +
                    "`pmx.model.parameters` for a value the user will want to change.\r\n" +
                    "\r\n" +
                    "## Selecting the thing you mean\r\n" +
                    "\r\n" +
                    "This is where a scripted model goes wrong most often, so spend a call on it.\r\n" +
                    "\r\n" +
                    "- `read_topology` gives a face its area, centroid, normal and the ID a selection takes. The top face\r\n" +
                    "  of a box is the one whose normal is `[0, 0, 1]`; you do not need a picture to find it. It lists the\r\n" +
                    "  largest faces of each part up to a cap, so name the part when a big assembly is only summarized.\r\n" +
                    "- Select it by ID, grouped by part ID:\r\n" +
                    "  `pmx.create.selection_by_ids('femodel', 'surfaces', 'surfaces', {1: [3]})`\r\n" +
                    "- Or by a point, which the application resolves the way a mouse click does:\r\n" +
                    "  `pmx.create.selection_by_pick('femodel', 'surfaces', [0.5, 0.5, 1.0], 'Surface')`\r\n" +
                    "- A point pick takes the **nearest** entity, so a mistyped coordinate selects the wrong face rather\r\n" +
                    "  than failing. An area or box pick selects only what lies inside it, and reports nothing when empty.\r\n" +
                    "- Check before you commit: `selection.preview()` resolves it and reports the count, the parts, the\r\n" +
                    "  bounding box and the centroid, and records nothing. A count of zero or a centroid in the wrong\r\n" +
                    "  place is the mistake, caught before it becomes a boundary condition.\r\n" +
                    "- A pick survives a mesh change, because it is resolved again rather than replayed from IDs. Prefer\r\n" +
                    "  it for a script meant to outlive one mesh.\r\n" +
                    "\r\n" +
                    "## Running an analysis\r\n" +
                    "\r\n" +
                    "```python\r\n" +
                    "pmx.jobs.add('Job-1')\r\n" +
                    "```\r\n" +
                    "\r\n" +
                    "Then `run_job`, which starts the solver and returns at once, and poll `get_job`. `OK` means it\r\n" +
                    "finished. Open the results with `pmx.jobs.open_results('Job-1')` and read values through\r\n" +
                    "`pmx.results.current`; result steps and increments are indexed by result IDs, not by model step names.\r\n" +
                    "\r\n" +
                    "## Looking at it\r\n" +
                    "\r\n" +
                    "`pmx.view` is what the application shows, and none of it is a model change, so none of it is\r\n" +
                    "recorded. Set the view before a screenshot and put it back afterwards:\r\n" +
                    "\r\n" +
                    "```python\r\n" +
                    "camera = pmx.view.get_parameters()\r\n" +
                    "view = pmx.view.current\r\n" +
                    "pmx.view.current = 'results'\r\n" +
                    "pmx.view.set_result_field('DISP', 'U3')\r\n" +
                    "pmx.view.set_orientation('Isometric')\r\n" +
                    "pmx.view.zoom_to_fit()\r\n" +
                    "# ... take the screenshot, then put the view back\r\n" +
                    "pmx.view.current = view\r\n" +
                    "pmx.view.set_parameters(camera)\r\n" +
                    "```\r\n" +
                    "\r\n" +
                    "`screenshot` then writes a PNG of the viewport and returns its path. Use it when a question is about\r\n" +
                    "orientation, a selection or a result plot - no amount of reading the model answers those. Its\r\n" +
                    "`transparent_background` leaves the viewport background out, for a picture that goes onto a page of\r\n" +
                    "its own, and `magnification` renders it up to four times larger than the viewport, for one that is\r\n" +
                    "going to be printed - it draws the model larger, not the legend, so it is not the way to read a\r\n" +
                    "label that is too small.\r\n" +
                    "\r\n" +
                    "A report picture is set up the same way. `rotate(azimuth_deg, elevation_deg)` turns a standard view a little,\r\n" +
                    "`look_at(point, parallel_scale)` frames a detail, `deformation_type` and `undeformed_model` control\r\n" +
                    "the deformed plot, and `set_legend_range(min_value, max_value)` gives pictures of different increments or models\r\n" +
                    "one color scale - reset it afterwards. `pmx.view.annotations` adds the labels: `add_text(name, text,\r\n" +
                    "anchor_point)`, `add_node(node_id)`, `add_element(element_id)`, and `show_min_max(show_min, show_max)`\r\n" +
                    "for the extreme value labels, whose setting `get_min_max()` reads so it can be put back. Every one of\r\n" +
                    "these that needs an open result says so when there is none.\r\n" +
                    "\r\n" +
                    "## Long operations\r\n" +
                    "\r\n" +
                    "Meshing a large part, importing a file and regenerating a model can take minutes. A `run_python` or\r\n" +
                    "`eval_expression` call waits for its answer as long as `requestTimeout` in `get_status` says - 30 s\r\n" +
                    "unless the user changed it - or as long as its own `timeout` argument says, up to 600 s. A call that\r\n" +
                    "takes longer is **not stopped and not lost**: it is answered with `running`, a `callId` and how long\r\n" +
                    "it has run, and it goes on to the end and records its commands as usual.\r\n" +
                    "\r\n" +
                    "- Collect the answer with `get_call` and that `callId`. It waits again and returns exactly what the\r\n" +
                    "  original call would have - output, error and `recordedCommands` - or `running` once more.\r\n" +
                    "  `read_model`, `read_topology`, `run_job` and `get_job` run Python too, so they can be answered\r\n" +
                    "  with a `callId` as well, and `get_call` then returns what that tool would have returned.\r\n" +
                    "- Do not send the same work again. Every other tool waits for the running one - all but\r\n" +
                    "  `get_status`, `get_call`, `cancel_call`, `get_guide` and `list_sessions`, reading tools included -\r\n" +
                    "  and is refused as busy if it waits longer than `requestTimeout`; `get_status` names the call that\r\n" +
                    "  holds it. For `run_python` and `eval_expression` that wait counts against their own `timeout`,\r\n" +
                    "  so one that cannot start within it is refused as busy and does not run.\r\n" +
                    "- When you know a call is long, pass a larger `timeout` - or `timeout=0` to be answered at once with\r\n" +
                    "  the `callId` and do the waiting through `get_call`; with nothing else running it starts at once.\r\n" +
                    "  Keep `timeout` below the request timeout of your own client: a client that gives up first never\r\n" +
                    "  sees the answer, and for long work `timeout=0` and `get_call` is the safe way.\r\n" +
                    "- An answer is handed over once it has reached you. One whose response never arrived - your client\r\n" +
                    "  gave up on the request, or cancelled it - is kept: `get_status` lists under `calls` the ones still\r\n" +
                    "  running or not collected yet, and `get_call` collects them. Uncollected answers are kept for an\r\n" +
                    "  hour, the latest 16 of them.\r\n" +
                    "- A call that should not finish - a loop that never ends, or more work than you meant - is stopped\r\n" +
                    "  with `cancel_call` and its `callId`. It is answered within a few seconds, even while that call\r\n" +
                    "  holds the session, and also in read only mode. The call stops at its next Python statement with a\r\n" +
                    "  `KeyboardInterrupt` error - one that has not reached its Python yet does not run it, and ends with\r\n" +
                    "  that error or with the refusal it meets first, such as busy. A mesher the call waits for is\r\n" +
                    "  stopped (`isMesherStopped`), so its meshing ends with nothing meshed from that run on. Any other\r\n" +
                    "  operation of PrePoMax it is inside - an import, a regeneration - cannot be interrupted and finishes\r\n" +
                    "  first, and a blocking wait - `time.sleep`, a socket, `input()` - is not interrupted until it\r\n" +
                    "  returns. Code that catches the interrupt - a bare `except:` - keeps running, and meshing of several\r\n" +
                    "  parts may start its next mesher; cancel again, as every cancel delivers a new interrupt and stops the\r\n" +
                    "  mesher running then. What it recorded before it stopped stays in the history: collect its answer with\r\n" +
                    "  `get_call` and check `recordedCommands`.\r\n" +
                    "- Printed output is capped: an answer keeps the first 1,000,000 and the last 100,000 characters and\r\n" +
                    "  says `[output truncated: N characters omitted]` between them. Print what you need, not everything.\r\n" +
                    "- What your code prints to `stderr` - a warning, a log line - comes back as `stderr` and does not\r\n" +
                    "  fail the call. A call failed only when `failed` is true: its Python ended with the exception in\r\n" +
                    "  `error`.\r\n" +
                    "\r\n" +
                    "## When a call is refused\r\n" +
                    "\r\n" +
                    "- **Busy.** The user has a dialog open or a mesher is running, and nothing was done. Wait and send\r\n" +
                    "  the same call again. Do not work around it. If the reason names an automation call, it is one of\r\n" +
                    "  yours that is still running: collect it with `get_call` first.\r\n" +
                    "- **Read only.** The user has protected the model - in the settings, or by starting the session with\r\n" +
                    "  `--rpc ReadOnly`; the refusal says which. Reading still works; ask them before asking for more.\r\n" +
                    "  Read only protects the command history, not the files: `get_history` with `journal_file` still\r\n" +
                    "  writes, and overwrites, the file it is given.\r\n" +
                    "- **An API error.** The traceback ends in `PythonAPIException:` and a message that names the\r\n" +
                    "  reason and usually the accepted values. Read it and fix the call rather than trying variations.\r\n" +
                    "  An error that carries a .NET stack trace (`   at ...` lines) is a fault of PrePoMax, not of your\r\n" +
                    "  call: report it to the user.\r\n" +
                    "- **PromptRefused.** The call reached a question PrePoMax asks the user - a confirmation such as\r\n" +
                    "  Continue? - which an unattended call cannot answer, so it stopped there; what it\r\n" +
                    "  did before the question stays. The refusal quotes the question. Change the call so the question\r\n" +
                    "  does not arise, or ask the user to make that step.\r\n" +
                    "- **`messages`.** An error or a warning PrePoMax would show in a box with only an OK button is not\r\n" +
                    "  shown; its text comes back in the answer's `messages`, present only when there is one, and goes to\r\n" +
                    "  the output window. Read it: it is often the only reason given, such as why an analysis did not start.\r\n" +
                    "- **Nothing answers on the address.** PrePoMax is closed, or its automation server is off. Ask the\r\n" +
                    "  user to open it and switch on Tools - Automation Server. Retrying will not help.\r\n" +
                    "\r\n" +
                    "## What not to do\r\n" +
                    "\r\n" +
                    "- Do not save over the user's file and do not close their application. `exit_session` closes only a\r\n" +
                    "  session without a window - one started with `-g No` for you to work in - and is refused for one the\r\n" +
                    "  user has open; save with `pmx.save(file_name)` first, or pass `discard_changes` to drop the changes.\r\n" +
                    "  It is refused while an analysis runs, naming it: wait for `get_job` to report it finished, or kill it.\r\n" +
                    "- Do not throw away the user's work. In a session with a window, `pmx.new_model` and `pmx.open` are\r\n" +
                    "  refused while the model has unsaved changes. Save it with `pmx.save(file_name)` first, or ask the\r\n" +
                    "  user and pass `discard_changes=True` only once they agree to lose the changes.\r\n" +
                    "- Do not invent a member name. `describe_api` is cheap and the API refuses what it does not know.\r\n" +
                    "- Do not use `eval_expression` to change the model. It reports a command it recorded as a warning,\r\n" +
                    "  which means you asked the wrong tool.\r\n" +
                    "- Do not use `record='script'` for ordinary work. It records the whole source as one command, which\r\n" +
                    "  keeps a computed model parametric but leaves the user one undo for everything you did.\r\n" +
                    "\r\n" +
                    "## Undoing your work\r\n" +
                    "\r\n" +
                    "Everything you recorded is in **Edit - Edit History**, which lists it, removes it and reorders it, and\r\n" +
                    "**Edit - Regenerate History** rebuilds the model without it. Say so when you tell the user what you changed.\r\n" +
                    "A call that opens a `.pmx` or starts a new model replaces the history; its answer says `historyReplaced`, and\r\n" +
                    "`recordedCommands` lists only what the call made, not the history the opened file brings.\r\n" +
                    "`get_history`, its journal and the command count of `get_status` leave out what the user undid; a call\r\n" +
                    "that records after an undo drops the undone commands, as a user's next action does.\r\n" +
                    "\r\n" +
                    "## Replaying a journal\r\n" +
                    "\r\n" +
                    "A journal holds the whole history, from the new model it starts with, so replay it on an empty model:\r\n" +
                    "`pmx.new_model(...)` first - in the user's session with unsaved work that is refused, so save first or\r\n" +
                    "ask the user before passing `discard_changes=True` - then the journal source to `run_python` with the\r\n" +
                    "default `record='commands'`. Every call it makes is recorded as its own command, so the history matches\r\n" +
                    "the one it came from, except that a recorded script inside it is flattened into the calls it made. The\r\n" +
                    "files the session saved or exported are written to `pmx.work_directory` under their names, and the\r\n" +
                    "replay stops with `FileExistsError` rather than overwrite a file there it did not write itself.\r\n" +
                    "`record='script'` keeps the whole journal as one command that Regenerate, Undo and Redo run again;\r\n" +
                    "those runs write over the files of the first run, which `pmx.is_rerun` tells the journal.\r\n";
            // ListSessions reads the sessions from RpcSessionInfoReader and compares them with
            // this process's id. Like get_guide, it never reaches the dispatcher and comes before
            // the process_id check.
            if (name == "list_sessions")
                return ListSessions();

            // get_status takes process_id the way the others do: its question is of a session.
            AssertSession(arguments);

            // Every branch from here on runs only after AssertSession has accepted process_id or
            // found none. get_status forwards no parameters, passing null rather than an empty
            // dictionary.
            if (name == "get_status")
                return Call(dispatcher, "status", null);

            // "describe" gets a dictionary even when it stays empty. A path is added only when
            // GetString returns one, so an absent path sends no key at all rather than a null
            // value.
            if (name == "describe_api")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                string memberPath = JsonReader.GetString(arguments, "path", null);
                if (memberPath != null)
                    parameters.Add("path", memberPath);
                return Call(dispatcher, "describe", parameters);
            }

            // McpModelScript supplies the Python that builds the snapshot. CallAndReadOutput runs
            // it through "exec" with the echo note and returns the script's printed output in
            // place of the exec answer that wraps it.
            if (name == "read_model")
                return CallAndReadOutput(dispatcher, McpModelScript.GetSource(), "Automation server - read_model");

            // There are three cases for part_names. When it is absent, given is null and partNames
            // stays null. An empty array is refused below. Any other array is turned into a string
            // list and handed to the script as an array.
            if (name == "read_topology")
            {
                // An empty part_names is refused rather than matching no part.
                List<object> given = JsonReader.GetArray(arguments, "part_names");
                // given is null when part_names is absent, so only a present, empty array reaches
                // this refusal, and it is refused before any request is made.
                if (given != null && given.Count == 0)
                    throw new McpException("The argument part_names is an empty list. Name at least one part, " +
                        "or leave it out to read every part. Nothing was done.");

                // When names comes back null, partNames stays null instead of becoming an empty
                // array, so the script can tell "every part" from a named set.
                List<string> names = JsonReader.ToStringList(given);
                string[] partNames = names == null ? null : names.ToArray();
                // limit falls back to DefaultTopologyLimit, 40 per kind per part. It is handed to
                // the script as read, together with TopologyRowBudget, 240, as the overall cap the
                // script works within.
                int limit = JsonReader.GetInt(arguments, "limit", DefaultTopologyLimit);

                return CallAndReadOutput(dispatcher,
                    McpTopologyScript.GetSource(partNames, limit, TopologyRowBudget),
                    "Automation server - read_topology");
            }

            // expression has to be a non-empty string. A timeout is added only when present and
            // within 0 to 600. Then "eval" is called through Call, so an answer marked failed
            // becomes a tool error.
            if (name == "eval_expression")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("expression", RequireString(arguments, "expression"));
                AddTimeout(arguments, parameters);
                return Call(dispatcher, "eval", parameters);
            }

            // Maps onto "exec" with source, the optional record and the optional timeout. It goes
            // through Call, not Shape, so a run that outlasts its wait comes back as the
            // dispatcher's running answer with its callId, and get_call later returns the
            // collected answer unshaped.
            if (name == "run_python")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("source", RequireString(arguments, "source"));
                string record = JsonReader.GetString(arguments, "record", null);
                if (record != null)
                    parameters.Add("record", record);
                AddTimeout(arguments, parameters);
                return Call(dispatcher, "exec", parameters);
            }

            // Collects the answer of a call that outlasted its wait.
            if (name == "get_call")
            {
                // get_call has to name a positive callId. The collected answer may belong to a
                // tool that shapes its answer, so it is fetched raw first.
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                int callId = JsonReader.GetInt(arguments, "call_id", 0);
                // 0 is both GetInt's fallback here and an invalid id, so an absent call_id and an
                // explicit 0 or negative number are refused alike.
                if (callId <= 0)
                    throw new McpException("The argument call_id is required.");
                parameters.Add("call_id", callId);
                AddTimeout(arguments, parameters);
                // Uses Invoke rather than Call, so a failed answer is not yet an exception: a
                // registered shape has to see it first. GetRunJobAnswer, ReadOutput and
                // GetViewSetUpAnswer each turn a failure into their own refusal.
                string collected = Invoke(dispatcher, "wait", parameters);

                // A call started by a tool that shapes its answer is shaped the same way once it finished.
                Func<string, string> shape = FindShape(dispatcher, callId);
                // A shape is applied only to a finished answer. While the call still runs, the
                // answer goes back unchanged with running and the callId, and the shape stays in
                // _shapedCalls for the next get_call. For example, run_job answered running with
                // callId 7: a get_call that still sees running returns it as is, and a later one
                // returns name, status and run.
                if (shape != null && !IsRunning(collected))
                    return shape(collected);

                // Without a shape, or for an answer still running, a failed answer becomes a tool
                // error, just as Call would have raised it for a call answered at once.
                if (IsFailed(collected))
                    throw new McpException(collected);
                return collected;
            }

            // Stops a call that is still running.
            if (name == "cancel_call")
            {
                // cancel_call takes the same call_id rule as get_call. Unlike get_call, it passes
                // no timeout and goes through Call, so a failed cancel answer is a refusal.
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                int callId = JsonReader.GetInt(arguments, "call_id", 0);
                if (callId <= 0)
                    throw new McpException("The argument call_id is required.");
                parameters.Add("call_id", callId);
                return Call(dispatcher, "cancel", parameters);
            }

            // get_history builds its parameters from three optional arguments and sends them to
            // "history" through Call.
            if (name == "get_history")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                // include_journal is always sent, false unless the client says true, so "history"
                // always receives an explicit choice.
                parameters.Add("include_journal", JsonReader.GetBool(arguments, "include_journal", false));

                // A given journal_file that is no string is refused, so absence and a wrong value are told apart.
                if (JsonReader.HasItem(arguments, "journal_file"))
                {
                    // journalFile is compared with null only. An empty string therefore passes
                    // this check and is handed on as given, and only a value GetString does not
                    // return as a string is refused.
                    string journalFile = JsonReader.GetString(arguments, "journal_file", null);
                    if (journalFile == null)
                        throw new McpException("The argument journal_file must be a file name. Nothing was done.");
                    parameters.Add("journal_file", journalFile);
                }

                // limit is forwarded only when the client gave one. When it is absent, the key is
                // left out and the server's own default applies. The 200 here is only the value
                // GetInt falls back on.
                if (JsonReader.HasItem(arguments, "limit"))
                    parameters.Add("limit", JsonReader.GetInt(arguments, "limit", 200));
                return Call(dispatcher, "history", parameters);
            }

            // run_job does not forward the name as a parameter. It writes Python that indexes the
            // jobs collection and runs the job without waiting.
            if (name == "run_job")
            {
                // The name the model holds is printed first, then the status the run started with.
                string jobName = RequireString(arguments, "name");
                // The reference is pmx.jobs[ followed by the name as Quote writes it and ]. It is
                // used twice in the source, so both lines address the same job.
                string reference = "pmx.jobs[" + Quote(jobName) + "]";
                // Two print statements on separate lines. The printed output therefore holds the
                // model's name of the job on its first line and whatever run(wait=False) returns
                // after it, and GetRunJobAnswer relies on that first line break to split them.
                string source = "print(" + reference + ".name)\nprint(" + reference + ".run(wait=False))";
                // Invoke rather than Call, because a failed exec still has to pass through Shape.
                // Shape registers GetRunJobAnswer for the started call id, and that shape raises
                // the refusal. ExecArguments passes no timeout, so the server's default wait
                // applies.
                return Shape(dispatcher, Invoke(dispatcher, "exec", ExecArguments(source)), GetRunJobAnswer);
            }

            // get_job reads everything through eval, so no command is recorded for it in the way
            // exec records.
            if (name == "get_job")
            {
                // Read through one expression.
                string jobName = RequireString(arguments, "name");
                bool includeOutput = JsonReader.GetBool(arguments, "include_output", false);
                string reference = "pmx.jobs[" + Quote(jobName) + "]";
                // With the name Job-1 and include_output false, the expression is a dict literal
                // with two entries, status and is_up_to_date, each read off the same pmx.jobs
                // reference. With include_output true, a third entry, output, calls get_output().
                // All of it is evaluated in a single eval request.
                string expression = "{'status': " + reference + ".status, 'is_up_to_date': " + reference + ".is_up_to_date" +
                    (includeOutput ? ", 'output': " + reference + ".get_output()" : "") + "}";
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("expression", expression);
                // Call, not Shape: the eval answer is returned as the dispatcher gives it. A long
                // evaluation comes back as running, and get_call later returns it unshaped.
                return Call(dispatcher, "eval", parameters);
            }

            // screenshot checks its own arguments, optionally runs a view set-up script, and then
            // asks for the picture. Each stage can end the call before the next.
            if (name == "screenshot")
            {
                string fileName = JsonReader.GetString(arguments, "file_name", null);
                // magnification defaults to 1 and is bounds-checked only by GetArgumentError. A
                // file_name left out stays null here and is not added to the screenshot request.
                int magnification = JsonReader.GetInt(arguments, "magnification", 1);

                // Checked before the view is touched, so a shot refused for its own reason
                // moves nothing.
                string argumentError = RpcScreenshotMethod.GetArgumentError(fileName, magnification);
                if (argumentError != null)
                    throw new McpException(argumentError);

                // GetViewSource can itself throw, for an empty field or component or for a
                // component given without a field. It builds text only and runs nothing, so such a
                // refusal also leaves the view untouched.
                string viewSource = GetViewSource(arguments);
                if (viewSource.Length > 0)
                {
                    // The set-up runs through Call, so a failed set-up raises a tool error and no
                    // picture is taken. ExecArguments gives it no timeout, so it waits as long as
                    // the server's default.
                    string viewAnswer = Call(dispatcher, "exec", ExecArguments(viewSource));

                    // The shot is not taken while the set-up is still running: it would be of
                    // a view that is still settling.
                    if (IsRunning(viewAnswer))
                        return Shape(dispatcher, viewAnswer, GetViewSetUpAnswer);
                }

                // The screenshot request itself carries file_name only when given,
                // transparent_background always (false by default), and the magnification that
                // GetArgumentError already accepted.
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                if (fileName != null)
                    parameters.Add("file_name", fileName);
                parameters.Add("transparent_background", JsonReader.GetBool(arguments, "transparent_background", false));
                parameters.Add("magnification", magnification);
                return Call(dispatcher, "screenshot", parameters);
            }

            // discard_changes is always sent, false unless the client says true. Nothing here
            // checks for a window, unsaved changes or a running analysis, so any such refusal
            // comes back from "exit" and Call raises it.
            if (name == "exit_session")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("discard_changes", JsonReader.GetBool(arguments, "discard_changes", false));
                return Call(dispatcher, "exit", parameters);
            }

            // Reached only by a name that matched no branch, and only after AssertSession. A
            // process_id naming another process is therefore reported before an unknown tool name
            // is.
            throw new McpException("There is no tool named " + name + ".");
        }

        // The answer of a started analysis as one object: the name the model holds, the status
        // it started with and the answer of the run. A failed run stays a refusal.
        static string GetRunJobAnswer(string answer)
        {
            // The failure check comes first, so the refusal carries the whole exec answer, with
            // its error, rather than a half-built object.
            if (IsFailed(answer))
                throw new McpException(answer);

            // An answer that does not parse as JSON is handed back unchanged rather than reshaped.
            // TryParse's error text is not used.
            if (!JsonReader.TryParse(answer, out object result, out string error))
                return answer;

            // Line ends are normalized to "\n" and the whole output is trimmed, so a Windows line
            // end or a trailing break cannot shift the split or leave a "\r" on the name. An
            // absent output becomes "".
            string output = JsonReader.GetString(result, "output", "").Replace("\r\n", "\n").Trim();
            // The first line break separates the name from the status. Any further lines stay with
            // the status.
            int breakIndex = output.IndexOf('\n');
            // Example: the output "Job-1\r\nRunning\r\n" becomes "Job-1\nRunning", the break is at
            // index 5, the name is "Job-1" and the status "Running". With a single line,
            // breakIndex is -1, the whole output is the name and the status is "".
            string name = (breakIndex < 0 ? output : output.Substring(0, breakIndex)).Trim();
            string status = breakIndex < 0 ? "" : output.Substring(breakIndex + 1).Trim();

            // The shaped answer is a new JSON object: name and status as strings, then the
            // untouched exec answer.
            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("name", name);
            writer.WriteValue("status", status);
            // The exec answer is written raw under run, so whatever fields it holds stay available
            // to the client next to the split name and status.
            writer.WriteRawValue("run", answer);
            writer.EndObject();
            return writer.ToString();
        }

        // The answer of a screenshot whose view set-up outlasted its wait: no picture is taken.
        static string GetViewSetUpAnswer(string answer)
        {
            // This shape only ever runs from get_call. Execute registers it while the set-up is
            // still running, and Shape passes a running answer through, so by the time it is
            // applied the set-up has finished and no picture was taken.
            if (IsFailed(answer))
                throw new McpException(answer);

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("isPictureTaken", false);
            writer.WriteValue("note", "The view of the screenshot is set up, but the set-up outlasted its " +
                "wait, so no picture was taken. Call screenshot again, without the view arguments, to take it.");
            // The finished set-up answer is embedded raw under viewSetUp, next to isPictureTaken
            // false and the note telling the client to call screenshot again.
            writer.WriteRawValue("viewSetUp", answer);
            writer.EndObject();
            return writer.ToString();
        }

        // Runs a script and answers with its output, or refuses with its error when the
        // script failed. The note is passed with the request.
        static string CallAndReadOutput(RpcDispatcher dispatcher, string source, string echoNote)
        {
            // Invoke, not Call, with the echo note attached. A failed script then reaches
            // ReadOutput, which refuses with the Python error text alone rather than the whole
            // exec answer, and Shape registers ReadOutput for get_call.
            return Shape(dispatcher,
                Invoke(dispatcher, "exec", ExecArguments(source), echoNote),
                ReadOutput);
        }

        /// <summary>
        /// Reduces an exec answer to what the script printed. read_model and read_topology
        /// therefore answer with the script's own output and not with the exec wrapper.
        /// </summary>
        static string ReadOutput(string result)
        {
            // Text that is not JSON is handed back as it came, so ReadOutput never throws on a
            // malformed answer.
            if (!JsonReader.TryParse(result, out object answer, out _))
                return result;

            // A failed script raises its error text. When the answer has no error field, the
            // fallback "The script failed." is used.
            if (JsonReader.GetBool(answer, "failed", false))
                throw new McpException(JsonReader.GetString(answer, "error", "The script failed."));

            // The printed output alone is returned, "" when the answer has none.
            return JsonReader.GetString(answer, "output", "");
        }

        // Remembers the shape for the call last started, so get_call can shape its answer later,
        // and shapes an answer that finished; one still running is passed through as it came.
        static string Shape(RpcDispatcher dispatcher, string answer, Func<string, string> shape)
        {
            // LastStartedCallId is read after the Invoke that produced answer has returned,
            // because that Invoke is evaluated as Shape's argument. A value of 0 or less registers
            // nothing, and a finished answer is still shaped.
            int callId = RpcDispatcher.LastStartedCallId;
            if (callId > 0)
            {
                // _shapedCalls is static and shared by every dispatcher and every thread that runs
                // tools, so every read and write of it holds this lock.
                lock (_shapedCalls)
                {
                    // Shapes of calls the dispatcher no longer knows are dropped.
                    _shapedCalls.RemoveAll(entry => entry.Item1.FindCall(entry.Item2) == null);

                    // Entries are only ever appended, so index 0 always holds the oldest one.
                    _shapedCalls.Add(Tuple.Create(dispatcher, callId, shape));
                    // The cap is MaximumShapedCalls, 64. If 64 entries survive pruning, adding one
                    // more removes the oldest, and that call's answer, once collected, comes back
                    // from get_call unshaped.
                    if (_shapedCalls.Count > MaximumShapedCalls)
                        _shapedCalls.RemoveAt(0);
                }
            }

            // A running answer is returned untouched, keeping running and the callId for the
            // client. A finished one is shaped now, and its entry waits to be pruned once the
            // dispatcher no longer finds the call.
            return IsRunning(answer) ? answer : shape(answer);
        }

        // The shape a call was remembered with, or null when there is none.
        static Func<string, string> FindShape(RpcDispatcher dispatcher, int callId)
        {
            // The lock is held for the whole scan, so an entry cannot be removed by Shape while it
            // is being matched.
            lock (_shapedCalls)
            {
                foreach (Tuple<RpcDispatcher, int, Func<string, string>> entry in _shapedCalls)
                {
                    // ReferenceEquals on the dispatcher means a shape registered on one dispatcher
                    // is never applied to the same call id on another. The first matching entry
                    // wins.
                    if (ReferenceEquals(entry.Item1, dispatcher) && entry.Item2 == callId)
                        return entry.Item3;
                }
                return null;
            }
        }

        /// <summary>
        /// Tells a long call's placeholder answer from a finished one.
        /// </summary>
        static bool IsRunning(string result)
        {
            // Text that is not JSON counts as not running, so it is shaped or returned as a
            // finished answer.
            if (!JsonReader.TryParse(result, out object answer, out _))
                return false;
            return JsonReader.GetBool(answer, "running", false);
        }

        // The `view` and the result-plot arguments of a screenshot, as the script that
        // sets them up through pmx.view - empty when none of them asks for anything.
        static string GetViewSource(object arguments)
        {
            // Each requested setting becomes one Python line ending in "\n", in the order view,
            // result field, orientation, zoom_to_fit, so the zoom is the last statement before the
            // picture.
            System.Text.StringBuilder source = new System.Text.StringBuilder();

            // view is written as an assignment to pmx.view.current with the value as Quote writes
            // it. An absent view adds nothing.
            string view = JsonReader.GetString(arguments, "view", null);
            if (view != null)
                source.Append("pmx.view.current = ").Append(Quote(view)).Append("\n");

            // Example: view results, field DISP, component U3 and orientation Isometric give three
            // lines: the view assignment, set_result_field with both names, and set_orientation,
            // each value quoted by Quote.
            string field = JsonReader.GetString(arguments, "field", null);
            string component = JsonReader.GetString(arguments, "component", null);

            // An empty field or component is refused rather than plotting the default.
            if (field != null && field.Trim().Length == 0)
                throw new McpException("The argument field of screenshot is empty. Name the result field to " +
                    "plot, or leave it out. Nothing was done.");
            // Trim is used only for the test. A component with blanks around a name passes and is
            // quoted with its blanks.
            if (component != null && component.Trim().Length == 0)
                throw new McpException("The argument component of screenshot is empty. Name the component of " +
                    "the field, or leave it out. Nothing was done.");
            // This runs after the emptiness checks, so an empty component given without a field is
            // reported as empty, not as needing field.
            if (field == null && component != null)
                throw new McpException("The argument component of screenshot needs field. Nothing was done.");

            // Without component, set_result_field gets the field alone, leaving the component to
            // pmx.view.
            if (field != null)
            {
                source.Append("pmx.view.set_result_field(").Append(Quote(field));
                if (component != null)
                    source.Append(", ").Append(Quote(component));
                source.Append(")\n");
            }

            // orientation is quoted into set_orientation as given. An absent orientation adds
            // nothing.
            string orientation = JsonReader.GetString(arguments, "orientation", null);
            if (orientation != null)
                source.Append("pmx.view.set_orientation(").Append(Quote(orientation)).Append(")\n");

            // Only a true zoom_to_fit adds a line. False and absent are treated alike.
            if (JsonReader.GetBool(arguments, "zoom_to_fit", false))
                source.Append("pmx.view.zoom_to_fit()\n");

            // Empty when no view argument asked for anything. Execute then skips the set-up
            // request entirely and takes the picture straight away.
            return source.ToString();
        }

        // Absent leaves the wait to the server; an out-of-range value is a mistake in the call,
        // so it is refused here with the range it has to fit in.
        static void AddTimeout(object arguments, Dictionary<string, object> parameters)
        {
            // An absent timeout sends no key at all, so the dispatcher's own requestTimeout
            // decides the wait.
            if (!JsonReader.HasItem(arguments, "timeout"))
                return;
            // The fallback -1 lies outside the range, so if GetInt returns its fallback for a
            // present timeout, that value is refused rather than sent.
            int timeout = JsonReader.GetInt(arguments, "timeout", -1);
            // Example: 0 is sent as 0, 600 is sent as 600, 601 and -1 are refused, and nothing
            // reaches the dispatcher.
            if (timeout < 0 || timeout > 600)
                throw new McpException("The argument timeout must be a number of seconds from 0 to 600.");
            parameters.Add("timeout", timeout);
        }

        /// <summary>
        /// Only source is set: no record and no timeout. run_job, read_model, read_topology and the
        /// screenshot set-up therefore run with the dispatcher's defaults for both.
        /// </summary>
        static Dictionary<string, object> ExecArguments(string source)
        {
            return new Dictionary<string, object>() { { "source", source } };
        }

        // A failed answer is turned into a tool error.
        static string Call(RpcDispatcher dispatcher, string method, Dictionary<string, object> parameters)
        {
            // Invoke has already turned dispatcher exceptions into McpException. This adds the
            // case of an answer that parsed as JSON and is marked failed.
            string result = Invoke(dispatcher, method, parameters);
            if (IsFailed(result))
                throw new McpException(result);
            return result;
        }

        /// <summary>
        /// The overload used by every request that carries no echo note.
        /// </summary>
        static string Invoke(RpcDispatcher dispatcher, string method, Dictionary<string, object> parameters)
        {
            return Invoke(dispatcher, method, parameters, null);
        }

        // An empty result is answered as an empty object, and a refusal comes to the tool
        // as an McpException naming its code. The note is passed with the request.
        static string Invoke(RpcDispatcher dispatcher, string method, Dictionary<string, object> parameters, string echoNote)
        {
            // Checked before a request is built. Every tool that gets this far needs the
            // dispatcher, while get_guide and list_sessions are answered without it.
            if (dispatcher == null)
                throw new McpException("The automation server is not running.");
            try
            {
                // The request is built per call from the method name and the parameters, which may
                // be null for "status".
                RpcRequest request = RpcRequest.Create(method, parameters);
                // The note travels with the request. Only CallAndReadOutput sets one, and
                // everywhere else it is null.
                request.EchoNote = echoNote;
                string result = dispatcher.Invoke(request);
                // A null or empty result becomes "{}", which parses, so IsFailed and IsRunning
                // read it as neither failed nor running and a shape receives an empty object.
                return string.IsNullOrEmpty(result) ? "{}" : result;
            }
            catch (RpcException exception)
            {
                // The refusal text starts with the name RpcErrorCode gives the exception's code,
                // followed by its message. The "busy" and "read only" refusals that clients watch
                // for therefore keep a recognisable prefix.
                throw new McpException(RpcErrorCode.GetName(exception.Code) + ": " + exception.Message);
            }
            catch (PromptRefusedException exception)
            {
                // A prompt the call ran into is reported under the name RpcErrorCode gives this
                // fixed code, with the exception's message, which quotes the question.
                throw new McpException(RpcErrorCode.GetName(-32003) + ": " + exception.Message);
            }
            catch (APIs.Python.PythonAPIException exception)
            {
                // An error raised by the Python API is reported under the name for this fixed code
                // and keeps the API's own message.
                throw new McpException(RpcErrorCode.GetName(-32004) + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Text that is not JSON counts as not failed. Only an explicit true in failed makes an
        /// answer a failure.
        /// </summary>
        static bool IsFailed(string result)
        {
            if (!JsonReader.TryParse(result, out object answer, out _))
                return false;
            return JsonReader.GetBool(answer, "failed", false);
        }

        // The PrePoMax sessions on this machine whose automation server is on, with this one marked.
        static string ListSessions()
        {
            // Answered from RpcSessionInfoReader alone. The list includes this session when it is
            // listed there and needs no dispatcher.
            List<RpcSessionInfo> sessions = RpcSessionInfoReader.GetSessions();
            // Read once and compared with each session's ProcessId, so at most the entries
            // carrying this process's id get isThisSession true.
            int thisProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("count", sessions.Count);
            writer.BeginArray("sessions");
            foreach (RpcSessionInfo session in sessions)
            {
                writer.BeginObject();
                writer.WriteValue("processId", session.ProcessId);
                // The marker the list_sessions description promises: the session whose process id
                // is this process's own.
                writer.WriteValue("isThisSession", session.ProcessId == thisProcessId);
                writer.WriteValue("url", session.EndpointUrl);
                writer.WriteValue("port", session.Port);
                writer.WriteValue("applicationVersion", session.ApplicationVersion);
                writer.WriteValue("protocolVersion", session.ProtocolVersion);
                writer.WriteValue("modelFileName", session.ModelFileName);
                writer.WriteValue("startTime", session.StartTime);
                writer.EndObject();
            }
            writer.EndArray();
            writer.EndObject();
            return writer.ToString();
        }

        // process_id is checked, not routed: this URL serves one session, so a call naming
        // another one is refused with where that one answers.
        static void AssertSession(object arguments)
        {
            // An absent process_id gives 0, and 0 or a negative value skips the check, so the
            // argument acts only as an assertion when it is positive.
            int requested = JsonReader.GetInt(arguments, "process_id", 0);
            if (requested <= 0)
                return;

            // A process_id that names this very process is accepted, and the tool goes on as if
            // none had been given.
            int thisProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            if (requested == thisProcessId)
                return;

            // Looks the other process up only to word the refusal. The call is never forwarded to
            // it.
            RpcSessionInfo serving = RpcSessionInfoReader.Find(requested);
            // Example: this process is 1200 and process_id is 3400. When 3400 is not listed, or
            // has an empty URL, the message says no PrePoMax with that id is listening; otherwise
            // it names the URL where 3400 answers.
            string situation = serving == null || serving.EndpointUrl.Length == 0
                ? "no PrePoMax with that process id is listening"
                : "it answers on " + serving.EndpointUrl;

            // Always throws here, so a mismatched process_id stops the tool before any request is
            // made.
            throw new McpException("This URL serves PrePoMax process " + thisProcessId + ", not process " + requested +
                " - " + situation + ". Call list_sessions for the sessions that are open, and ask the user to " +
                "point the client at the URL of the one they mean.");
        }

        /// <summary>
        /// null and "" are both refused with the argument's name. A string of blanks passes and is
        /// used as given.
        /// </summary>
        static string RequireString(object arguments, string name)
        {
            string value = JsonReader.GetString(arguments, name, null);
            // Covers an absent key and an empty string alike. The message names the argument so
            // the client can see which one to supply.
            if (string.IsNullOrEmpty(value))
                throw new McpException("The argument " + name + " is required.");
            return value;
        }

        // The same quoting the journal uses, so a value comes out valid
        // no matter what it contains.
        static string Quote(string value)
        {
            // run_job, get_job and GetViewSource all build their Python through this one function,
            // so a value is quoted the same way in every generated source.
            return PythonValueFormatter.Text(value);
        }

        // The schema of a tool with the given properties besides process_id and nothing required.
        static string SessionSchema(string properties)
        {
            // Example: SessionSchema(null) gives an object schema whose properties hold only
            // process_id, with no required list and additionalProperties false.
            return SessionSchema(properties, null);
        }

        // process_id is listed last in every schema and is optional.
        static string SessionSchema(string properties, string required)
        {
            // The schema is assembled as text. properties and required are inserted verbatim, so
            // they have to be valid JSON fragments already.
            StringBuilder schema = new StringBuilder();
            schema.Append("{\"type\": \"object\", \"properties\": {");
            // The caller's properties are followed by ", ", because process_id is appended after
            // them in the same object.
            if (properties != null)
                schema.Append(properties).Append(", ");
            // process_id is an integer of at least 1 and never appears in the required list.
            schema.Append("\"process_id\": {\"type\": \"integer\", \"minimum\": 1, \"description\": ");
            schema.Append("\"The process id this call expects to reach, from list_sessions. It is checked, not ");
            schema.Append("routed: this URL serves one session, so a call naming another one is refused rather ");
            schema.Append("than served against the wrong model. Leave it out unless you mean to assert.\"}}");
            // required is raw text with its quotes in place. For example, "\"name\"" gives
            // "required": ["name"].
            if (required != null)
                schema.Append(", \"required\": [").Append(required).Append("]");
            // Every schema built here closes with additionalProperties false, so a client that
            // validates against it sends no other argument names.
            schema.Append(", \"additionalProperties\": false}");
            return schema.ToString();
        }

        // The shapes of calls, by dispatcher and callId.
        static readonly List<Tuple<RpcDispatcher, int, Func<string, string>>> _shapedCalls =
            new List<Tuple<RpcDispatcher, int, Func<string, string>>>();

        // The most shapes kept.
        const int MaximumShapedCalls = 64;
    }
}
