using System;

namespace PrePoMax
{
    // A call that needed an answer of the user - a dialog - on a thread that may not show one.
    public class PromptRefusedException : Exception
    {
        // Constructors                                                                                                             
        public PromptRefusedException(string message)
            : base(message)
        {
        }
    }
}
