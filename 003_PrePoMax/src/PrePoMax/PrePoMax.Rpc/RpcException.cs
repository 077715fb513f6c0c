/*
 * Carries a JSON-RPC error code, such as one of RpcErrorCodes, with the exception's message; the
 * code is set at construction and cannot change.
 */
using System;

namespace PrePoMax.Rpc
{
    // A request refused with a JSON-RPC error code.
    public class RpcException : Exception
    {
        // Properties                                                                                                               
        public int Code { get; }


        // Constructors                                                                                                             
        public RpcException(int code, string message)
            : base(message)
        {
            Code = code;
        }
        public RpcException(int code, string message, Exception innerException)
            : base(message, innerException)
        {
            Code = code;
        }
    }
}
