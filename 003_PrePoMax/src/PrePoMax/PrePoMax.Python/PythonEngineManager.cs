using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using APIs.Python;
using PrePoMax.Rpc;
using Python.Runtime;

namespace PrePoMax.Python
{
    // The one Python engine of the application (pythonnet on libpython): the scripts see the API as pmx and
    // run in one shared namespace, from the console, the editor and the automation server.
    public static class PythonEngineManager
    {
        // Variables                                                                                                                
        // The library of the engine when PYTHONNET_PYDLL does not name one (Debian's libpython3.11).
        public const string DefaultPythonLibrary = "libpython3.11.so.1.0";
        private static readonly object _initializeLock = new object();
        private static bool _isInitialized;
        private static volatile PythonExecution _running;
        private static PyDict _globals;
        private static PyObject _run;
        private static PyObject _complete;
        private static PyObject _console;
        private static PyObject _wake;
        // Runs code with its standard output and error captured; an eval also returns the value as repr, str and JSON.
        // SIGUSR1 raises KeyboardInterrupt in the main thread, which the program's cancel sends (wake).
        private const string HelperSource =
            "import sys, io, json, traceback, code, signal, threading\n" +
            "try:\n" +
            "    signal.signal(signal.SIGUSR1, signal.default_int_handler)\n" +
            "except ValueError:\n" +
            "    pass\n" +
            "def _to_json(value):\n" +
            "    if isinstance(value, (str, bytes)):\n" +
            "        raise TypeError()\n" +
            "    return list(value)\n" +
            "def run(source, mode, glb, console):\n" +
            "    out, err = io.StringIO(), io.StringIO()\n" +
            "    old = sys.stdout, sys.stderr\n" +
            "    sys.stdout, sys.stderr = out, err\n" +
            "    error, more, value, described = '', False, None, None\n" +
            "    try:\n" +
            "        if mode == 'console':\n" +
            "            more = console.push(source)\n" +
            "        elif mode == 'eval':\n" +
            "            value = eval(compile(source, '<expression>', 'eval'), glb)\n" +
            "            try:\n" +
            "                text = json.dumps(value, default=_to_json)\n" +
            "            except Exception:\n" +
            "                text = None\n" +
            "            described = (repr(value), str(value), type(value).__name__, text)\n" +
            "        else:\n" +
            "            exec(compile(source, '<string>', 'exec'), glb)\n" +
            "    except BaseException:\n" +
            "        kind, value, trace = sys.exc_info()\n" +
            "        error = ''.join(traceback.format_exception(kind, value, trace.tb_next))\n" +
            "    finally:\n" +
            "        sys.stdout, sys.stderr = old\n" +
            "    return out.getvalue(), err.getvalue(), error, more, described\n" +
            "def wake(ident):\n" +
            "    if ident == threading.main_thread().ident and signal.getsignal(signal.SIGUSR1) is signal.default_int_handler:\n" +
            "        signal.pthread_kill(ident, signal.SIGUSR1)\n" +
            "        return True\n" +
            "    return False\n" +
            "def complete(expression, prefix, glb):\n" +
            "    try:\n" +
            "        names = dir(eval(expression, glb)) if expression else list(glb) + dir(glb['__builtins__'])\n" +
            "    except BaseException:\n" +
            "        return []\n" +
            "    return sorted(set(n for n in names if n.startswith(prefix) and not n.startswith('__')))\n";


        // Properties                                                                                                               
        public static bool IsInitialized { get { return _isInitialized; } }


        // Methods                                                                                                                  
        // Starts the engine once, from PYTHONNET_PYDLL or the default library, and gives the scripts the api as pmx.
        public static void Initialize(PrePoMaxAPI api)
        {
            lock (_initializeLock)
            {
                if (!_isInitialized)
                {
                    string library = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");
                    Runtime.PythonDLL = string.IsNullOrEmpty(library) ? DefaultPythonLibrary : library;
                    PythonEngine.Initialize();
                    PythonEngine.BeginAllowThreads();
                    //
                    using (Py.GIL())
                    {
                        PyModule helper = PyModule.FromString("prepomax_engine", HelperSource);
                        _run = helper.GetAttr("run");
                        _complete = helper.GetAttr("complete");
                        _wake = helper.GetAttr("wake");
                        _globals = new PyDict();
                        _globals["__builtins__"] = Py.Import("builtins");
                        _globals["__name__"] = new PyString("__main__");
                        using (PyObject codeModule = Py.Import("code"))
                            _console = codeModule.InvokeMethod("InteractiveConsole", _globals);
                    }
                    _isInitialized = true;
                }
                SetApi(api);
            }
        }
        // The object the scripts reach as pmx.
        public static void SetApi(PrePoMaxAPI api)
        {
            using (Py.GIL())
            {
                _globals["pmx"] = api == null ? PyObject.None : api.ToPython();
            }
        }
        // Runs a whole script, as the editor and the automation server do.
        public static PythonEngineResult ExecuteScript(string source)
        {
            PythonEngineResult result = new PythonEngineResult();
            Run(source, "exec", result);
            return result;
        }
        // Runs one line of the console; NeedMoreInput is set while the statement is incomplete.
        public static PythonEngineResult ExecuteLine(string line)
        {
            PythonEngineResult result = new PythonEngineResult();
            Run(line, "console", result);
            return result;
        }
        public static PythonEvalResult Evaluate(string expression)
        {
            PythonEvalResult result = new PythonEvalResult();
            Run(expression, "eval", result);
            return result;
        }
        // The names an expression's value has (the namespace's names for an empty expression) that start with the prefix,
        // for the autocomplete of the console and the editor; the expression is evaluated, so it should only read.
        public static List<string> GetCompletions(string expression, string prefix)
        {
            List<string> completions = new List<string>();
            if (!_isInitialized) return completions;
            using (Py.GIL())
            {
                using (PyObject names = _complete.Invoke(new PyString(expression ?? ""), new PyString(prefix ?? ""), _globals))
                {
                    for (long i = 0; i < names.Length(); i++) completions.Add(names[(int)i].As<string>());
                }
            }
            return completions;
        }
        // The object a name of the namespace holds, such as pmx, for reading; null with the error when there is none.
        public static object EvaluateToApiObject(string name, out string error)
        {
            error = null;
            AssertInitialized();
            using (Py.GIL())
            {
                PyObject value = _globals.HasKey(name) ? _globals.GetItem(name) : null;
                if (value == null || value.IsNone())
                {
                    error = "The name " + name + " is not defined.";
                    return null;
                }
                try { return value.AsManagedObject(typeof(object)); }
                catch (Exception)
                {
                    error = "The name " + name + " is not an object of the API.";
                    return null;
                }
            }
        }
        // Asks a running execution to stop: true when it was asked; isDelivered when the interrupt was raised in it
        // within the wait (an operation that holds Python gets it when it returns).
        public static bool RequestInterrupt(PythonExecution execution, int waitMilliseconds, out bool isDelivered)
        {
            isDelivered = false;
            if (execution == null || execution.IsFinished) return false;
            //
            Task<bool> interrupt = Task.Run(() => execution.Interrupt());
            isDelivered = interrupt.Wait(waitMilliseconds) && interrupt.Result;
            return true;
        }
        // Interrupts the Python code that runs, as the program's cancel stops it: the exit waits for Python to return
        public static void InterruptRunning()
        {
            PythonExecution execution = _running;
            if (execution == null) return;
            // The main thread gets the interrupt from a signal's handler, which also ends a blocking call as a sleep
            Task<bool> interrupt = Task.Run(() =>
            {
                using (Py.GIL())
                {
                    if (execution.IsFinished) return false;
                    return _wake.Invoke(new PyInt(execution.ThreadId)).As<bool>() || execution.Interrupt();
                }
            });
            if (interrupt.Wait(1000) && interrupt.Result) execution.WaitForFinish(5000);
        }
        private static void Run(string source, string mode, PythonEngineResult result)
        {
            AssertInitialized();
            using (Py.GIL())
            {
                PythonExecution execution = new PythonExecution();
                PythonExecution outer = _running;
                _running = execution;
                RpcRunningCall call = RpcRunningCall.Current;
                try
                {
                    // A call cancelled before its Python started is interrupted at its first statement.
                    if (call != null && call.AttachExecution(execution)) execution.Interrupt();
                    //
                    using (PyObject answer = _run.Invoke(new PyString(source ?? ""), new PyString(mode), _globals, _console))
                    {
                        result.Output = answer[0].As<string>();
                        result.ErrorOutput = answer[1].As<string>();
                        result.Error = answer[2].As<string>();
                        result.NeedMoreInput = answer[3].As<bool>();
                        using (PyObject described = answer[4])
                        {
                            if (result is PythonEvalResult evalResult && !described.IsNone())
                            {
                                evalResult.Repr = described[0].As<string>();
                                evalResult.Text = described[1].As<string>();
                                evalResult.TypeName = described[2].As<string>();
                                evalResult.Json = described[3].IsNone() ? null : described[3].As<string>();
                            }
                        }
                    }
                }
                catch (PythonException ex)
                {
                    // An interrupt that arrived between the statements of the helper itself.
                    result.Error = ex.Format();
                }
                finally
                {
                    execution.Finish();
                    _running = outer;
                    if (call != null) call.DetachExecution(execution);
                }
            }
        }
        private static void AssertInitialized()
        {
            if (!_isInitialized) throw new InvalidOperationException("The Python engine is not initialized.");
        }
    }
}
