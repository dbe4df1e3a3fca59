/*
 * Replacement of the JSON-RPC library's method marker: a public instance method of a
 * JsonRpcService with this attribute is callable by its own name.
 */
using System;

namespace AustinHarris.JsonRpc
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JsonRpcMethodAttribute : Attribute
    {
    }
}
