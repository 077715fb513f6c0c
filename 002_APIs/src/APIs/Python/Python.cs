/*
 * Exposes the application's analysis jobs to Python scripts. BaseAPI gives every Python-facing
 * object string forms, a dir listing and a help text, all built by reflection over members that
 * carry PythonAPIAttribute. JobsAPI is the collection scripts call: add goes through ValidateName,
 * Build and Add, and replace goes through BuildReplacement and Replace, all on a shared
 * JobService. JobService checks the Python arguments and builds new or cloned AnalysisJob objects,
 * which it hands to IPythonJobGateway. JobAPI keeps only a job name and looks the live job up
 * again on every read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CaeGlobals;
using CaeJob;
using CaeMesh;
using CaeModel;
using Python.Runtime;

namespace APIs.Python
{
    /// <summary>
    /// Base for Python-facing objects. The dunder-named methods follow Python's str, repr and dir
    /// protocols, so a subclass changes what Python shows by overriding ToString and ToFullString,
    /// and changes what dir lists through PythonAPIAttribute and GetDynamicPythonMemberNames.
    /// </summary>
    public class BaseAPI
    {
        public BaseAPI() { }

        /// <summary>
        /// By default ToFullString falls back to ToString, so a subclass that overrides only
        /// ToString changes both str and repr.
        /// </summary>
        public virtual string __str__() { return ToFullString(); }

        public virtual string __repr__() { return ToString(); }

        /// <summary>
        /// Lists only attributed members plus any dynamic names, so public members without
        /// PythonAPIAttribute stay out of dir. That includes this method, help_text and the dunder
        /// methods.
        /// </summary>
        public string[] __dir__() { return GetPythonMemberNames().ToArray(); }

        /// <summary>
        /// Prints all Python API members and their documented types, signatures, Returns annotations and examples.
        /// </summary>
        [PythonAPI("Prints documented Python API members for this object.", Returns = "None")]
        public void help()
        {
            // The GIL is taken before any Python object is created. The nested usings dispose the
            // module handle and the converted text in reverse order. Calling Python's own print
            // sends the text to sys.stdout, so it appears where the script's output goes.
            using (Py.GIL())
            using (PyObject builtins = Py.Import("builtins"))
            using (PyObject helpText = GetPythonHelpText().ToPython())
                builtins.InvokeMethod("print", new PyObject[] { helpText });
        }

        /// <summary>
        /// Returns the same text help prints, but needs no GIL because it never touches a Python
        /// object. It has no attribute, so it is neither listed by __dir__ nor shown in the help
        /// lines.
        /// </summary>
        public string help_text()
        {
            return GetPythonHelpText();
        }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Hook for subclasses whose Python members are not attributed CLR members. Names returned
        /// here are merged into __dir__ but get no help line.
        /// </summary>
        protected virtual IEnumerable<string> GetDynamicPythonMemberNames()
        {
            return new string[0];
        }

        protected virtual string ToFullString()
        {
            return ToString();
        }

        /// <summary>
        /// Collects names into a set, so overloads sharing a name, or a dynamic name that repeats a
        /// reflected one, appear only once.
        /// </summary>
        protected List<string> GetPythonMemberNames()
        {
            HashSet<string> names = new HashSet<string>();
            Type type = GetType();
            // Instance and Public only, so static members are never offered to Python, even when
            // attributed.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;

            // Documented API properties are API members individually, so [PythonAPI] is the switch.
            foreach (PropertyInfo property in type.GetProperties(flags))
                if (property.GetCustomAttributes(typeof(PythonAPIAttribute), true).Length > 0)
                    names.Add(property.Name);

            // Documented API methods, not the type's own helper methods.
            foreach (MethodInfo method in type.GetMethods(flags))
                if (!method.IsSpecialName &&
                    method.GetCustomAttributes(typeof(PythonAPIAttribute), true).Length > 0)
                    names.Add(method.Name);

            // Dynamic names are added after the reflected ones, and the HashSet drops any that are
            // already present.
            foreach (string dynamicName in GetDynamicPythonMemberNames())
                names.Add(dynamicName);

            List<string> result = names.ToList();
            // Reflection does not promise an order, so the case-insensitive sort keeps dir output
            // stable. For example, "run", "Add" and "name" come out as Add, name, run.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// The first line is the object's ToString, and each member line follows on its own line.
        /// For a job this gives "Job(name=…, solver=…, status=…)" followed by entries such as "
        /// run(wait: bool = True, timeout: float = None) -&gt; str: …".
        /// </summary>
        private string GetPythonHelpText()
        {
            StringBuilder help = new StringBuilder();
            help.Append(ToString());

            foreach (string line in GetPythonMemberHelpLines())
            {
                help.Append('\n');
                help.Append(line);
            }

            return help.ToString();
        }

        /// <summary>
        /// Builds one line per attributed property or method using the same flags as
        /// GetPythonMemberNames, so help and dir agree on which reflected members exist. A method
        /// with an Example attribute adds a second line indented by six spaces.
        /// </summary>
        private IEnumerable<string> GetPythonMemberHelpLines()
        {
            Type type = GetType();
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            List<string> lines = new List<string>();

            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                PythonAPIAttribute attribute = (PythonAPIAttribute)property.GetCustomAttributes(
                    typeof(PythonAPIAttribute), true).FirstOrDefault();

                if (attribute == null)
                    continue;

                // Returns overrides the reflected type name. For example, environment_variables is
                // typed object in C# but shows as "list[EnvironmentVariable]".
                string type_text = string.IsNullOrEmpty(attribute.Returns) ? property.PropertyType.Name :
                    attribute.Returns;
                lines.Add("  " + property.Name + " -> " + type_text + ": " + attribute.Description);
            }

            foreach (MethodInfo method in type.GetMethods(flags))
            {
                // Skips get_ and set_ accessors, which would otherwise appear next to their
                // properties as methods.
                if (method.IsSpecialName)
                    continue;

                PythonAPIAttribute attribute = (PythonAPIAttribute)method.GetCustomAttributes(
                    typeof(PythonAPIAttribute), true).FirstOrDefault();

                if (attribute == null)
                    continue;

                // Only a null Arguments falls back to the reflected parameter names, so a
                // parameterless method such as kill shows as "kill()". An empty Arguments string
                // also gives empty parentheses.
                string arguments = attribute.Arguments ?? string.Join(", ",
                    method.GetParameters().Select(parameter => parameter.Name));
                // An empty or missing Returns drops the " -> type" part entirely instead of
                // printing an empty type.
                string return_text = string.IsNullOrEmpty(attribute.Returns) ? "" : " -> " + attribute.Returns;
                lines.Add("  " + method.Name + "(" + arguments + ")" + return_text + ": " + attribute.Description);

                if (!string.IsNullOrEmpty(attribute.Example))
                    lines.Add("      " + attribute.Example);
            }

            // Sorts by whole line text, ignoring case, so properties and methods are interleaved
            // by name rather than grouped.
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            return lines;
        }
    }

    /// <summary>
    /// Provides a Python API object for an existing analysis.
    /// </summary>
    public class JobAPI : BaseAPI
    {
        /// <summary>
        /// Only the name is stored. Every property goes through Resolve, so the wrapper always
        /// reflects the job's current state, and it raises PythonAPIException once no job matches
        /// the name any more.
        /// </summary>
        private readonly string _jobName;
        private readonly JobService _service;

        [PythonAPI("The analysis name.", Returns = "str")]
        public string name { get { return Resolve().Name; } }

        [PythonAPI("The FEM solver: Calculix, Abaqus or FEMaster.", Returns = "str")]
        public string fem_solver { get { return Resolve().FEMSolver.ToString(); } }

        [PythonAPI("The solver executable file.", Returns = "str")]
        public string executable { get { return Resolve().Executable; } }

        [PythonAPI("The command line arguments the solver is given. It names the input file.", Returns = "str")]
        public string argument { get { return Resolve().Argument; } }

        [PythonAPI("The work directory the analysis runs in.", Returns = "str")]
        public string work_directory { get { return Resolve().WorkDirectory; } }

        [PythonAPI("True when the solver runs in the simplified compatibility mode.", Returns = "bool")]
        public bool compatibility_mode { get { return Resolve().CompatibilityMode; } }

        [PythonAPI("The number of solver CPUs.", Returns = "int")]
        public int number_of_cpus { get { return Resolve().NumCPUs; } }

        /// <summary>
        /// Each variable is deep-cloned before wrapping, so changing a returned item in Python does
        /// not change the job until the list is passed back through add or replace. A null list on
        /// the job comes back as an empty Python list.
        /// </summary>
        [PythonAPI("Detached copies of the solver environment variable definitions, as a plain list that goes back into the argument environment_variables of add and replace.", Returns = "list[EnvironmentVariable]")]
        public object environment_variables
        {
            get
            {
                List<EnvironmentVariable> variables = Resolve().EnvironmentVariables;

                if (variables == null)
                    return PythonListConverter.ToPythonList(new object[0]);

                object[] values = new object[variables.Count];

                for (int i = 0; i < values.Length; i++)
                    values[i] = new EnvironmentVariableAPI(variables[i].DeepClone());

                return PythonListConverter.ToPythonList(values);
            }
        }

        /// <summary>
        /// Inverts ExecutableOverridden. The inherit_* properties below do the same for their own
        /// override flags.
        /// </summary>
        [PythonAPI("True when the solver executable follows the application settings, False when the analysis overrides it. Give it back as inherit_executable of replace, rather than executable, so a replace keeps it following the settings.", Returns = "bool")]
        public bool inherit_executable { get { return !Resolve().ExecutableOverridden; } }

        [PythonAPI("True when the work directory follows the application settings, False when the analysis overrides it, which inherit_work_directory of replace takes back.", Returns = "bool")]
        public bool inherit_work_directory { get { return !Resolve().WorkDirectoryOverridden; } }

        [PythonAPI("True when the number of solver CPUs follows the application settings, False when the analysis overrides it, which inherit_number_of_cpus of replace takes back.", Returns = "bool")]
        public bool inherit_number_of_cpus { get { return !Resolve().NumCPUsOverridden; } }

        [PythonAPI("True when the solver environment variables follow the application settings, False when the analysis overrides them, which inherit_environment_variables of replace takes back.", Returns = "bool")]
        public bool inherit_environment_variables { get { return !Resolve().EnvironmentVariablesOverridden; } }

        [PythonAPI("The status of the last run: None, InQueue, Running, OK, Killed, TimedOut, Failed or FailedWithResults.", Returns = "str")]
        public string status { get { return Resolve().JobStatus.ToString(); } }

        /// <summary>
        /// Goes through the service, so a malformed work directory raises PythonAPIException rather
        /// than a raw path exception.
        /// </summary>
        [PythonAPI("The name of the results file the analysis writes.", Returns = "str")]
        public string results_file_name { get { return _service.GetResultsFileName(Resolve()); } }

        /// <summary>
        /// The service checks the results file path first, with the same error behaviour as
        /// results_file_name.
        /// </summary>
        [PythonAPI("True when the results file was not modified after the analysis last finished, so it holds the results of that run. False before the analysis has finished a run. It does not say whether the model changed since the run.", Returns = "bool")]
        public bool is_up_to_date { get { return _service.IsUpToDate(Resolve()); } }

        /// <summary>
        /// JobsAPI creates these in CreateItemAPI, passing the name the collection was asked for.
        /// </summary>
        internal JobAPI(string jobName, JobService service)
        {
            _jobName = jobName;
            _service = service;
        }

        /// <summary>
        /// wait and timeout are typed object so that Python None and values of any type arrive
        /// unconverted. JobService.Run does all the checking and conversion.
        /// </summary>
        [PythonAPI("Writes the solver input file and runs the analysis using command history. It returns the job status, which is OK when the solver finished successfully. With wait the call returns only when the solver has finished; a timeout in seconds kills the solver and returns TimedOut. The timeout starts when solver submission begins; refused preparation raises an error. A work directory or a solver executable that does not exist is refused before anything is recorded.", Arguments = "wait: bool = True, timeout: float = None", Returns = "str", Example = "print(job.run(timeout=600))")]
        public string run(object wait = null, object timeout = null)
        {
            return _service.Run(_jobName, false, wait, timeout);
        }

        /// <summary>
        /// Takes the same path as run, but passes true for onlyCheckModel, which also makes Run
        /// append the solver errors to a Failed status.
        /// </summary>
        [PythonAPI("Writes the solver input file and only checks the model, without solving it: the solver reads the input without an analysis. It returns the job status, OK, or Failed followed by the errors the solver reported. A work directory or a solver executable that does not exist is refused.", Arguments = "wait: bool = True, timeout: float = None", Returns = "str")]
        public string check_model(object wait = null, object timeout = null)
        {
            return _service.Run(_jobName, true, wait, timeout);
        }

        [PythonAPI("Kills a running analysis. An analysis that is not running is refused, as the user interface refuses it, and so is any kill in read only automation mode.", Returns = "None")]
        public void kill()
        {
            _service.Kill(_jobName);
        }

        [PythonAPI("Returns everything the solver wrote to its output.", Returns = "str")]
        public string get_output()
        {
            return Resolve().GetAllOutputData();
        }

        /// <summary>
        /// Resolves the job, so even printing a stale wrapper raises when the job no longer exists.
        /// </summary>
        public override string ToString()
        {
            AnalysisJob job = Resolve();
            return "Job(name=" + StringListAPI.ToDisplayString(job.Name) +
                ", solver=" + job.FEMSolver.ToString() +
                ", status=" + job.JobStatus.ToString() + ")";
        }

        private AnalysisJob Resolve()
        {
            return _service.ResolveJob(_jobName);
        }
    }

    /// <summary>
    /// Implements analyses with command history through the application gateway.
    /// </summary>
    internal class JobService
    {
        /// <summary>
        /// May be null. Read methods then return empty results or null, and every command raises
        /// through EnsureCommandsAvailable.
        /// </summary>
        private readonly IPythonJobGateway _jobGateway;

        public JobService(IPythonJobGateway jobGateway)
        {
            _jobGateway = jobGateway;
        }

        /// <summary>
        /// With no gateway there are no jobs, so name listing and name validation see an empty set.
        /// </summary>
        public string[] GetNames()
        {
            if (_jobGateway == null)
                return new string[0];

            return _jobGateway.GetAllJobs().Select(job => job.Name).ToArray();
        }

        /// <summary>
        /// Returns the first job PythonNameComparer.AreSame matches, or null when there is no
        /// match, no name or no gateway.
        /// </summary>
        public AnalysisJob GetJob(string name)
        {
            if (name == null || _jobGateway == null)
                return null;

            return _jobGateway.GetAllJobs().FirstOrDefault(job =>
                PythonNameComparer.AreSame(job.Name, name));
        }

        /// <summary>
        /// Same lookup as GetJob, but a missing job raises an error that names it.
        /// </summary>
        public AnalysisJob ResolveJob(string name)
        {
            AnalysisJob job = GetJob(name);

            if (job == null)
                throw new PythonAPIException("The analysis '" + name + "' does not exist.");

            return job;
        }

        /// <summary>
        /// Builds a new job without storing it. For example, add('Job-1') with nothing else gives
        /// Calculix, the settings executable for Calculix, the settings work directory, argument
        /// 'Job-1', and both Overridden flags false.
        /// </summary>
        public AnalysisJob Build(string name, object femSolver, object executable,
            object argument, object workDirectory, object compatibilityMode,
            object numCPUs = null, object environmentVariables = null)
        {
            EnsureCommandsAvailable();

            FEMSolverEnum solver = FEMSolverEnum.Calculix;

            if (femSolver != null)
                solver = PythonValueConverter.ToEnum<FEMSolverEnum>(
                    AsString(femSolver, "fem_solver"), "fem_solver");

            // The default executable is chosen after the solver is converted, so a given
            // fem_solver also picks the matching settings executable.
            string executablePath = executable != null ? AsPath(executable, "executable") :
                _jobGateway.GetSolverExecutable(solver);
            string directory = workDirectory != null ? AsPath(workDirectory, "work_directory") :
                _jobGateway.GetWorkDirectory();
            string jobArgument = argument != null ? AsString(argument, "argument") : name;

            AnalysisJob job = new AnalysisJob(name, executablePath, jobArgument, directory);
            // A value counts as overridden only when the caller gave it. Values filled in from
            // settings keep following the settings.
            job.ExecutableOverridden = executable != null;
            job.WorkDirectoryOverridden = workDirectory != null;
            job.FEMSolver = solver;

            // A given argument is assigned again after FEMSolver is set, so it is the job's final
            // argument. Without one, the job keeps what the constructor made from the name.
            if (argument != null)
                job.Argument = jobArgument;

            if (compatibilityMode != null)
                job.CompatibilityMode = PythonValueConverter.ToBool(
                    compatibilityMode, "compatibility_mode");

            ApplyExecutionSettings(job, numCPUs, environmentVariables);

            return job;
        }

        /// <summary>
        /// Builds the replacement as a deep clone of the existing job, so every value not given is
        /// kept. The gateway is changed only later, by Replace.
        /// </summary>
        public AnalysisJob BuildReplacement(string oldName, string name, object femSolver,
            object executable, object argument, object workDirectory, object compatibilityMode,
            object numCPUs, object environmentVariables, object inheritExecutable,
            object inheritWorkDirectory, object inheritNumCPUs, object inheritEnvironment)
        {
            EnsureCommandsAvailable();

            AnalysisJob origin = ResolveJob(oldName);

            // Queued jobs count as running here, as they do in IsRunning.
            if (origin.JobStatus == JobStatus.Running || origin.JobStatus == JobStatus.InQueue)
                throw new PythonAPIException("A running analysis cannot be replaced.");

            // The origin's own name is passed as allowed, so a replacement may keep its name, or
            // change only its case if PythonNameComparer.AreSame treats the two as the same.
            if (name != null)
                ValidateName(name, origin.Name);

            AnalysisJob replacement = origin.DeepClone();
            replacement.Name = name ?? origin.Name;

            if (femSolver != null)
                replacement.FEMSolver = PythonValueConverter.ToEnum<FEMSolverEnum>(
                    AsString(femSolver, "fem_solver"), "fem_solver");

            // Edited is judged against the origin's solver and name. An argument still at its
            // default is regenerated from the replacement's solver and name, while an edited one
            // is copied over unchanged.
            bool argumentEdited = origin.Argument !=
                AnalysisJob.GetDefaultArgument(origin.FEMSolver, origin.Name);

            if (argument != null)
                replacement.Argument = AsString(argument, "argument");
            else if (argumentEdited)
                replacement.Argument = origin.Argument;
            else
                replacement.Argument = AnalysisJob.GetDefaultArgument(
                    replacement.FEMSolver, replacement.Name);

            // Without an executable, the cloned Executable and its override flag stay as they
            // were. The work directory below follows the same rule.
            if (executable != null)
            {
                replacement.Executable = AsPath(executable, "executable");
                replacement.ExecutableOverridden = true;
            }

            if (workDirectory != null)
            {
                replacement.WorkDirectory = AsPath(workDirectory, "work_directory");
                replacement.WorkDirectoryOverridden = true;
            }

            if (compatibilityMode != null)
                replacement.CompatibilityMode = PythonValueConverter.ToBool(
                    compatibilityMode, "compatibility_mode");

            ApplyExecutionSettings(replacement, numCPUs, environmentVariables);

            // Inheritance is applied last, so an explicit inherit_* switch decides the final
            // override flag even after a value set it above. Passing True together with a value
            // raises an error. False with no value marks the cloned value as overridden.
            ApplyInheritance(replacement, inheritExecutable, executable, "executable");
            ApplyInheritance(replacement, inheritWorkDirectory, workDirectory, "work_directory");
            ApplyInheritance(replacement, inheritNumCPUs, numCPUs, "number_of_cpus");
            ApplyInheritance(replacement, inheritEnvironment, environmentVariables,
                "environment_variables");

            return replacement;
        }

        /// <summary>
        /// The name both builds the error text and picks the flag. Any name other than the first
        /// three sets the environment variables flag.
        /// </summary>
        private static void ApplyInheritance(AnalysisJob job, object inherit, object supplied,
            string name)
        {
            if (inherit == null)
                return;

            // Only the flag changes here. The cloned executable path or directory stays in the
            // job's field.
            bool inherited = PythonValueConverter.ToBool(inherit, "inherit_" + name);

            if (inherited && supplied != null)
                throw new PythonAPIException("The argument '" + name +
                    "' cannot be given together with 'inherit_" + name + "'.");

            if (name == "executable")
                job.ExecutableOverridden = !inherited;
            else if (name == "work_directory")
                job.WorkDirectoryOverridden = !inherited;
            else if (name == "number_of_cpus")
                job.NumCPUsOverridden = !inherited;
            else
                job.EnvironmentVariablesOverridden = !inherited;
        }

        /// <summary>
        /// number_of_cpus must convert to an integer of at least 1, so 0 or -2 raises an error.
        /// </summary>
        private static void ApplyExecutionSettings(AnalysisJob job, object numCPUs,
            object environmentVariables)
        {
            if (numCPUs != null)
            {
                int cpus = PythonValueConverter.ToInt(numCPUs, "number_of_cpus");

                if (cpus < 1)
                    throw new PythonAPIException("The argument 'number_of_cpus' must be positive.");

                job.NumCPUs = cpus;
                job.NumCPUsOverridden = true;
            }

            if (environmentVariables != null)
            {
                // The variables are copied out of their Python wrappers, so later edits to the
                // wrappers do not reach the job.
                List<EnvironmentVariable> variables = PythonObjectListConverter.ToList<EnvironmentVariableAPI>(
                    environmentVariables, "environment_variables", "a list of environment variables created by pmx.create.environment_variable")
                    .Select(variable => variable.GetVariableCopy()).ToList();

                // Duplicate names are checked case-insensitively, so 'PATH' and 'Path' in one list
                // raise an error.
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (EnvironmentVariable variable in variables)
                {
                    ValidateEnvironmentVariable(variable.Name, variable.Value);

                    if (!names.Add(variable.Name))
                        throw new PythonAPIException("Environment variable names must be unique.");
                }

                // The given list replaces the existing one completely, and an empty list becomes
                // an overridden empty set of variables.
                job.EnvironmentVariables = variables;
                job.EnvironmentVariablesOverridden = true;
            }
        }

        /// <summary>
        /// Whitespace-only names and values are refused, as is a NUL character in either. An equals
        /// sign is refused only in the name, because in an environment block it ends the name,
        /// while a value may contain one.
        /// </summary>
        internal static void ValidateEnvironmentVariable(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new PythonAPIException("The argument 'name' of an environment variable must not be empty.");

            if (name.IndexOf('=') >= 0 || name.IndexOf('\0') >= 0)
                throw new PythonAPIException("The argument 'name' of an environment variable must contain neither an equals sign nor a NUL character.");

            if (string.IsNullOrWhiteSpace(value))
                throw new PythonAPIException("The argument 'value' of an environment variable must not be empty.");

            if (value.IndexOf('\0') >= 0)
                throw new PythonAPIException("The argument 'value' of an environment variable must not contain a NUL character.");
        }

        /// <summary>
        /// Performs no validation of its own. JobsAPI.add calls ValidateName and Build first.
        /// </summary>
        public void Add(AnalysisJob job)
        {
            EnsureCommandsAvailable();
            _jobGateway.AddJob(job);
        }

        /// <summary>
        /// The old name is resolved to the stored spelling first. The new name is checked against
        /// that spelling, so keeping the same name is allowed, and the gateway receives the exact
        /// stored name.
        /// </summary>
        public void Replace(string oldName, AnalysisJob job)
        {
            EnsureCommandsAvailable();

            string replacedName = ResolveJob(oldName).Name;

            ValidateName(job.Name, replacedName);
            _jobGateway.ReplaceJob(replacedName, job);
        }

        /// <summary>
        /// The names are passed to the gateway as given.
        /// </summary>
        public void Duplicate(string[] names)
        {
            EnsureCommandsAvailable();
            _jobGateway.DuplicateJobs(names);
        }

        /// <summary>
        /// Every name is resolved and checked before the gateway is called. An unknown name or a
        /// running job therefore stops the whole batch, and nothing is removed.
        /// </summary>
        public void Remove(string[] names)
        {
            EnsureCommandsAvailable();

            foreach (string name in names)
                EnsureNotRunning(ResolveJob(name), "removed");

            _jobGateway.RemoveJobs(names);
        }

        /// <summary>
        /// The name format is checked before the gateway is.
        /// </summary>
        public void Rename(NamedClass item, string newName)
        {
            ValidateName(newName, item.Name);
            EnsureCommandsAvailable();
            EnsureNotRunning(ResolveJob(item.Name), "renamed");

            AnalysisJob job = item as AnalysisJob;

            // When the argument differs from its default, the rename is done as a full
            // replacement, so BuildReplacement's rule keeps the edited argument. Otherwise the
            // gateway's own rename is used.
            if (job != null && job.Argument !=
                AnalysisJob.GetDefaultArgument(job.FEMSolver, job.Name))
            {
                Replace(job.Name, BuildReplacement(job.Name, newName, null, null,
                    null, null, null, null, null, null, null, null, null));
                return;
            }

            _jobGateway.RenameJob(item, newName);
        }

        /// <summary>
        /// Arguments are checked before anything starts: the job must exist, the timeout must be in
        /// range, a timeout needs wait, and a running job is refused. Only then are the paths
        /// checked and the gateway asked to prepare and run the job.
        /// </summary>
        public string Run(string name, bool onlyCheckModel, object wait, object timeout)
        {
            EnsureCommandsAvailable();

            AnalysisJob job = ResolveJob(name);
            // An omitted wait means wait. An omitted timeout becomes 0.0, which means no timeout.
            bool doWait = wait == null || PythonValueConverter.ToBool(wait, "wait");
            double timeoutSeconds = timeout == null ? 0.0 : PythonValueConverter.ToFiniteDouble(timeout, "timeout");

            // The upper bound is 2147483.646 s, which is 2147483646 ms, just under int.MaxValue.
            // This keeps the later cast to int from overflowing.
            if (timeoutSeconds < 0.0 || timeoutSeconds > 2147483.646)
                throw new PythonAPIException("The argument 'timeout' must be a finite number of seconds between 0 and 2147483.646.");

            if (timeoutSeconds > 0.0 && !doWait)
                throw new PythonAPIException("A timeout needs 'wait' to be True, because a run that is not waited for has nothing to time out.");

            if (job.JobStatus == JobStatus.Running || job.JobStatus == JobStatus.InQueue)
                throw new PythonAPIException("The analysis is already running.");

            EnsureRunnable(job);
            // Milliseconds are rounded up and floored at 1, so a tiny positive timeout never
            // becomes 0, which would mean no timeout. For example, 2.5 s gives 2500 ms and 0.0001
            // s gives 1 ms.
            int timeoutMilliseconds = timeoutSeconds == 0.0 ? 0 :
                Math.Max(1, (int)Math.Ceiling(timeoutSeconds * 1000.0));
            // Messages are counted before the run, so on refusal only the new ones are reported.
            // For example, with 3 messages before and 5 after, the last 2 are appended to the
            // error.
            int errorCountBeforeRun = MessageBoxes.GetReportedMessages().Length;

            if (!_jobGateway.PrepareAndRunJob(job.Name, onlyCheckModel, doWait, timeoutMilliseconds))
            {
                string[] messages = MessageBoxes.GetReportedMessages()
                    .Skip(errorCountBeforeRun).ToArray();
                string detail = messages.Length == 0 ? "" : " " + string.Join(" ", messages);

                throw new PythonAPIException("The analysis was not started because model preparation was refused." + detail);
            }

            // The status is read after the gateway returns, so with wait False it may still be
            // InQueue or Running.
            if (onlyCheckModel && job.JobStatus == JobStatus.Failed)
                return job.JobStatus.ToString() + ": " + job.GetSolverErrors();

            return job.JobStatus.ToString();
        }

        /// <summary>
        /// The work directory is the job's own when it is not blank, and otherwise the settings
        /// one. Combining it with "&lt;name&gt;.inp" and taking the directory back out checks that
        /// the path is well-formed before checking that it exists.
        /// </summary>
        private void EnsureRunnable(AnalysisJob job)
        {
            bool ownWorkDirectory = job.WorkDirectory != null && job.WorkDirectory.Trim().Length > 0;
            string location;

            try
            {
                location = Path.GetDirectoryName(Path.Combine(
                    ownWorkDirectory ? job.WorkDirectory : _jobGateway.GetWorkDirectory(), job.Name + ".inp"));
            }
            catch (Exception exception) when (IsPathException(exception))
            {
                throw new PythonAPIException("The work directory of the analysis '" + job.Name +
                    "' is not a valid path: " + exception.Message + " " + GetWorkDirectoryHint(ownWorkDirectory));
            }

            if (location == null || !Directory.Exists(location))
                throw new PythonAPIException("The work directory '" + location + "' of the analysis '" +
                    job.Name + "' does not exist. " + GetWorkDirectoryHint(ownWorkDirectory));

            // The hint depends on ExecutableOverridden, pointing either to replace or to the
            // application settings, whichever supplies the executable.
            if (!File.Exists(job.Executable))
                throw new PythonAPIException("The executable file '" + job.Executable +
                    "' of the analysis '" + job.Name + "' does not exist. " +
                    (job.ExecutableOverridden ?
                        "Give it an existing 'executable' with pmx.jobs.replace." :
                        "Set the solver executable in the application settings, or give the analysis its own 'executable' with pmx.jobs.replace."));
        }

        /// <summary>
        /// The hint names whichever source supplies the directory: the analysis itself or the
        /// application settings.
        /// </summary>
        private static string GetWorkDirectoryHint(bool ownWorkDirectory)
        {
            return ownWorkDirectory ?
                "Create it, or give the analysis an existing 'work_directory' with pmx.jobs.replace." :
                "Set the work directory in the application settings, or give the analysis its own 'work_directory' with pmx.jobs.replace.";
        }

        /// <summary>
        /// A job that is not running or queued is refused. The gateway receives the stored name and
        /// a fixed reason text.
        /// </summary>
        public void Kill(string name)
        {
            EnsureCommandsAvailable();
            AnalysisJob job = ResolveJob(name);

            if (!IsRunning(job))
                throw new PythonAPIException("The analysis '" + job.Name + "' is not running.");

            string jobName = job.Name;
            _jobGateway.KillJob(jobName, "The analysis was killed from the Python API.");
        }

        /// <summary>
        /// Refuses while running or queued. A missing results file is refused before the gateway
        /// opens anything.
        /// </summary>
        public void OpenResults(string name)
        {
            EnsureCommandsAvailable();

            AnalysisJob job = ResolveJob(name);

            if (job.JobStatus == JobStatus.Running || job.JobStatus == JobStatus.InQueue)
                throw new PythonAPIException("The analysis '" + job.Name +
                    "' is still running. Open its results once it has finished.");

            string resultsFile = GetResultsFileName(job);

            if (!File.Exists(resultsFile))
                throw new PythonAPIException("The results file of the analysis '" + job.Name +
                    "' does not exist: " + resultsFile);

            _jobGateway.OpenResults(job.Name);
        }

        /// <summary>
        /// GetFullPath only validates the path, and its result is discarded, so the name returned
        /// is exactly as the job reports it. Reading ResultsFileName sits inside the try, so a path
        /// error raised while building it is also converted.
        /// </summary>
        public string GetResultsFileName(AnalysisJob job)
        {
            try
            {
                string fileName = job.ResultsFileName;
                Path.GetFullPath(fileName);
                return fileName;
            }
            catch (Exception exception) when (IsPathException(exception))
            {
                throw new PythonAPIException("The work directory of the analysis '" + job.Name +
                    "' is not a valid path: " + exception.Message);
            }
        }

        /// <summary>
        /// Validates the results path first, so a malformed work directory raises an error instead
        /// of returning an answer.
        /// </summary>
        public bool IsUpToDate(AnalysisJob job)
        {
            GetResultsFileName(job);

            return job.IsUpToDate;
        }

        /// <summary>
        /// Three stages: the format is checked, a name matching the allowed existing name passes,
        /// and any other name equal to an existing one, ignoring case, raises. For example, adding
        /// 'JOB-1' while 'Job-1' exists is refused.
        /// </summary>
        public void ValidateName(string name, string allowedExistingName)
        {
            PythonNameComparer.ValidateFormat(name, "name", allowedExistingName, AnalysisJob.GetAdditionalNameCharacters());

            if (allowedExistingName != null && PythonNameComparer.AreSame(name, allowedExistingName))
                return;

            foreach (string existingName in GetNames())
                if (string.Equals(name, existingName, StringComparison.OrdinalIgnoreCase))
                    throw new PythonAPIException("The analysis '" + name + "' already exists.");
        }

        /// <summary>
        /// Accepts only actual strings, with no conversion. A number given for fem_solver or
        /// argument raises an error.
        /// </summary>
        private static string AsString(object value, string argumentName)
        {
            if (!(value is string result))
                throw new PythonAPIException("The argument '" + argumentName + "' must be a string.");

            return result;
        }

        /// <summary>
        /// The path is validated with GetFullPath but returned as given, so a relative path is
        /// stored relative.
        /// </summary>
        private static string AsPath(object value, string argumentName)
        {
            string path = AsString(value, argumentName);

            try
            {
                Path.GetFullPath(path);
            }
            catch (Exception exception) when (IsPathException(exception))
            {
                throw new PythonAPIException("The argument '" + argumentName +
                    "' is not a valid path: '" + path + "'. " + exception.Message);
            }

            return path;
        }

        /// <summary>
        /// These are the exception types Path methods raise for malformed, unsupported, too-long or
        /// forbidden paths. Any other exception is not caught by the filters that call this.
        /// </summary>
        private static bool IsPathException(Exception exception)
        {
            return exception is ArgumentException || exception is NotSupportedException ||
                exception is PathTooLongException || exception is System.Security.SecurityException;
        }

        private static bool IsRunning(AnalysisJob job)
        {
            return job.JobStatus == JobStatus.Running || job.JobStatus == JobStatus.InQueue;
        }

        private static void EnsureNotRunning(AnalysisJob job, string participle)
        {
            if (IsRunning(job))
                throw new PythonAPIException("The analysis '" + job.Name + "' is running and cannot be " +
                    participle + ". Wait for it to finish or kill it first.");
        }

        /// <summary>
        /// Rejects operations that would replace data a running analysis still uses.
        /// </summary>
        internal static void EnsureNoAnalysisRunning(IPythonJobGateway jobGateway, string operation)
        {
            // Without a gateway there are no analyses, so nothing can be running.
            if (jobGateway == null)
                return;

            // Reports only the first running or queued job found.
            AnalysisJob running = jobGateway.GetAllJobs().FirstOrDefault(IsRunning);

            if (running != null)
                throw new PythonAPIException(operation + " is refused while the analysis '" +
                    running.Name + "' is running. Wait for it to finish or kill it first.");
        }

        /// <summary>
        /// Every command calls this before it uses the gateway, so a context without analyses fails
        /// with a clear message instead of a null reference.
        /// </summary>
        private void EnsureCommandsAvailable()
        {
            if (_jobGateway == null)
                throw new PythonAPIException("The analyses are not available in this Python API context.");
        }
    }

    /// <summary>
    /// Provides Python API access to analyses.
    /// </summary>
    public class JobsAPI : Model.ModelItemsAPI<AnalysisJob, JobAPI>
    {
        /// <summary>
        /// Shared with every JobAPI this collection creates, so items and the collection see the
        /// same gateway.
        /// </summary>
        private readonly JobService _service;

        internal JobsAPI(JobService service)
            : base("analysis")
        {
            _service = service;
        }

        [PythonAPI("Adds an analysis using command history. The solver executable and the work directory come from the application settings unless they are given; a given one must be a valid path.", Arguments = "name: str, fem_solver: str = None, executable: str = None, argument: str = None, work_directory: str = None, compatibility_mode: bool = None, number_of_cpus: int = None, environment_variables: list[EnvironmentVariable] = None", Returns = "Job", Example = "job = pmx.jobs.add('Job-1')")]
        public JobAPI add(object name, object fem_solver = null, object executable = null,
            object argument = null, object work_directory = null, object compatibility_mode = null,
            object number_of_cpus = null, object environment_variables = null)
        {
            // The name is converted and validated before Build, so an invalid or duplicate name is
            // refused before any argument is converted.
            string analysisName = PythonValueConverter.ToText(name, "name", false);

            _service.ValidateName(analysisName, null);

            AnalysisJob job = _service.Build(analysisName, fem_solver, executable, argument,
                work_directory, compatibility_mode, number_of_cpus, environment_variables);

            _service.Add(job);

            // The new job is returned through the collection's indexer, which gives a fresh
            // wrapper for the stored name.
            return this[analysisName];
        }

        [PythonAPI("Replaces an existing analysis using command history. A value that is not given is preserved from the analysis being replaced. Inherit switches restore application defaults. An argument edited away from the solver default is kept through a new name or solver; otherwise the argument follows them.", Arguments = "old_name: str, name: str = None, and the arguments of add; inherit_executable: bool = None, inherit_work_directory: bool = None, inherit_number_of_cpus: bool = None, inherit_environment_variables: bool = None", Returns = "Job")]
        public JobAPI replace(object old_name, object name = null, object fem_solver = null,
            object executable = null, object argument = null, object work_directory = null,
            object compatibility_mode = null, object number_of_cpus = null,
            object environment_variables = null, object inherit_executable = null,
            object inherit_work_directory = null, object inherit_number_of_cpus = null,
            object inherit_environment_variables = null)
        {
            // Unlike old_name, name is converted with true as its last argument. A null result
            // keeps the old name in BuildReplacement.
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);

            AnalysisJob job = _service.BuildReplacement(oldName, newName, fem_solver,
                executable, argument, work_directory, compatibility_mode, number_of_cpus,
                environment_variables, inherit_executable, inherit_work_directory,
                inherit_number_of_cpus, inherit_environment_variables);

            // Replace resolves old_name a second time and checks the new name against the stored
            // spelling before the gateway is called.
            _service.Replace(oldName, job);

            // Looked up by the replacement's final name, which is the old name when no new one was
            // given.
            return this[job.Name];
        }

        [PythonAPI("Opens the results of the named analysis using command history. The results become the current result of pmx.results. A running analysis and a missing results file are refused. A results file modified after the analysis finished raises the question the user interface asks, which an unattended run refuses as a prompt. As the Results action does, the result items the history holds for the analysis are then made again on the new results, as Settings - General - Open results - Run history postprocessing says; inside a recorded script they are not, since the script replays them itself. Where nobody can answer its Ask question - an automation call, an unattended run - Ask is taken as yes, decided before the results are opened.", Arguments = "name: str", Returns = "None", Example = "pmx.jobs.open_results('Job-1')")]
        public void open_results(object name)
        {
            string analysisName = PythonValueConverter.ToText(name, "name", false);

            _service.OpenResults(analysisName);
        }

        /// <summary>
        /// The base collection's hooks all delegate to the service, so listing, lookup,
        /// duplication, removal and renaming share its gateway checks.
        /// </summary>
        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override AnalysisJob GetItem(string name)
        {
            return _service.GetJob(name);
        }

        protected override JobAPI CreateItemAPI(string name)
        {
            return new JobAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        /// <summary>
        /// Renaming goes through Rename, which may turn into a full replacement when the argument
        /// was edited.
        /// </summary>
        protected override void RenameItem(AnalysisJob item, string newName)
        {
            _service.Rename(item, newName);
        }

        /// <summary>
        /// The names are listed once and used for both the count and the display, so the two always
        /// agree.
        /// </summary>
        public override string ToString()
        {
            string[] names = GetItemNames();
            return "Jobs(count=" + names.Length.ToString() + ", names=" +
                new StringListAPI(names).ToString() + ")";
        }
    }
}
