/*
 * Replacement of the JSON-RPC library's exception: thrown by a method, it becomes the reply's
 * "error" with this code and message.
 */
using System;

namespace AustinHarris.JsonRpc
{
    public class JsonRpcException : Exception
    {
        public JsonRpcException(int code, string message)
            : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
