/*
 * Exception carrying a user-facing message, thrown by the Python argument converters.
 */
using System;

namespace APIs.Python
{
    public class PythonAPIException : Exception
    {
        public PythonAPIException(string message) : base(message)
        {
        }
    }
}
