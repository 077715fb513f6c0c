/*
 * Attribute that attaches help text to a class, method or property exposed to Python: a required
 * description plus optional arguments, return and example text, which stay null unless set.
 */
using System;

namespace APIs.Python
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class PythonAPIAttribute : Attribute
    {
        public string Description { get; private set; }
        public string Arguments { get; set; }
        public string Returns { get; set; }
        public string Example { get; set; }

        public PythonAPIAttribute(string description)
        {
            Description = description;
            Arguments = null;
            Returns = null;
            Example = null;
        }
    }
}
