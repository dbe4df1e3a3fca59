/*
 * Replacement of the JSON-RPC library's service base class: constructing a service registers its
 * [JsonRpcMethod] methods by name in the process-wide registry that JsonRpcProcessor dispatches
 * from. A later service with a method of the same name replaces the earlier registration.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace AustinHarris.JsonRpc
{
    public abstract class JsonRpcService
    {
        internal static readonly ConcurrentDictionary<string, (object Service, MethodInfo Method)> Methods =
            new ConcurrentDictionary<string, (object Service, MethodInfo Method)>();

        protected JsonRpcService()
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (method.GetCustomAttribute<JsonRpcMethodAttribute>() != null)
                {
                    Methods[method.Name] = (this, method);
                }
            }
        }
    }
}
