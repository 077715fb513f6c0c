using System.Threading;
using Python.Runtime;

namespace PrePoMax.Python
{
    // One run of Python code on one thread; it can be interrupted from another thread while it runs.
    public class PythonExecution
    {
        // Variables                                                                                                                
        private readonly ulong _pythonThreadId;
        private volatile bool _isFinished;
        private readonly ManualResetEventSlim _finished = new ManualResetEventSlim(false);


        // Properties                                                                                                               
        public bool IsFinished { get { return _isFinished; } }
        // The Python identifier of the thread that runs the code.
        public ulong ThreadId { get { return _pythonThreadId; } }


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
            _finished.Set();
        }
        // Waits for the code to return; false when it did not within the time.
        public bool WaitForFinish(int milliseconds)
        {
            return _finished.Wait(milliseconds);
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
