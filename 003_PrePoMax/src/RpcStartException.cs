using CaeGlobals;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// A command line could not be started, or would not start as asked.
    /// </summary>
    public class RpcStartException : CaeException
    {
        #region Constructor                                                                                                     

        /// <summary>
        /// Initializes the exception with the reason that a command line could not be started.
        /// </summary>
        public RpcStartException(string message) : base(message)
        {
        }

        #endregion
    }
}
