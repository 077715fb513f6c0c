using Python.Runtime;

namespace PrePoMax.Python
{
    // One run of Python code on one thread; it can be interrupted from another thread while it runs.
    public class PythonExecution
    {
        // Variables                                                                                                                
        private readonly ulong _pythonThreadId;
        private volatile bool _isFinished;


        // Properties                                                                                                               
        public bool IsFinished { get { return _isFinished; } }


        // Constructors                                                                                                             
        // Called holding the GIL, on the thread that runs the code.
        public PythonExecution()
        {
            _pythonThreadId = PythonEngine.GetPythonThreadID();
            _isFinished = false;
        }


        // Methods                                                                                                                  
        // Called holding the GIL, when the code returned.
        public void Finish()
        {
            _isFinished = true;
        }
        // Raises KeyboardInterrupt at the next Python statement of the run; false when it has finished.
        public bool Interrupt()
        {
            using (Py.GIL())
            {
                if (_isFinished) return false;
                return PythonEngine.Interrupt(_pythonThreadId) > 0;
            }
        }
    }
}
