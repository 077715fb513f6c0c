/*
 * Defines the program's own serializable exception, built from a message and optionally an inner
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace CaeGlobals
{
    [Serializable]
    public class CaeException : Exception
    {
        // Constructors                                                                                                             
        public CaeException(string message)
            : base(message)
        {
        }
        public CaeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        /// <summary>
        /// Serialization uses this constructor to rebuild the exception from a stream.
        /// </summary>
        protected CaeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
