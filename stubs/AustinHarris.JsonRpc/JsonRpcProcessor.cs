/*
 * Replacement of the JSON-RPC library's processor: takes the text of one JSON-RPC 2.0 request,
 * calls the registered method of that name with the request's params (an object) bound to its
 * parameters by name, and returns the reply text carrying the request's id: "result" with the
 * method's return value (default Newtonsoft serialization), or "error" {code, message}:
 * the code of a JsonRpcException thrown by the method, -32700 for text that is not JSON, -32600 for
 * JSON that is not a request object, -32601 for an unknown method, -32602 for params that cannot be
 * bound, -32603 for any other exception. A parameter missing from params gets its declared default,
 * or the default of its type.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AustinHarris.JsonRpc
{
    public static class JsonRpcProcessor
    {
        /// <param name="json">The request text.</param>
        /// <param name="context">The caller's context for this request; not used.</param>
        public static Task<string> Process(string json, object context)
        {
            return Task.FromResult(Handle(json));
        }

        private static string Handle(string json)
        {
            JToken request;
            try
            {
                // Dates stay strings until a parameter's type asks for a date, so a string
                // parameter receives the text as it was sent.
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    request = JToken.ReadFrom(reader);
                }
            }
            catch (Exception)
            {
                return Error(null, -32700, "Parse error");
            }

            if (!(request is JObject requestObject) || !(requestObject["method"] is JValue methodName) || methodName.Type != JTokenType.String)
            {
                return Error((request as JObject)?["id"], -32600, "Invalid Request");
            }

            var id = requestObject["id"];
            if (!JsonRpcService.Methods.TryGetValue((string)methodName, out var registered))
            {
                return Error(id, -32601, "Method not found");
            }

            object[] arguments;
            try
            {
                arguments = BindArguments(registered.Method.GetParameters(), requestObject["params"]);
            }
            catch (Exception e)
            {
                return Error(id, -32602, "Invalid params: " + e.Message);
            }

            object result;
            try
            {
                result = registered.Method.Invoke(registered.Service, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException is JsonRpcException rpcException)
            {
                return Error(id, rpcException.Code, rpcException.Message);
            }
            catch (TargetInvocationException e)
            {
                return Error(id, -32603, "Internal error: " + e.InnerException?.Message);
            }
            catch (Exception e)
            {
                return Error(id, -32603, "Internal error: " + e.Message);
            }

            try
            {
                return Reply(id, "result", result == null ? JValue.CreateNull() : JToken.FromObject(result));
            }
            catch (Exception e)
            {
                return Error(id, -32603, "Internal error: " + e.Message);
            }
        }

        private static object[] BindArguments(ParameterInfo[] parameters, JToken parameterValues)
        {
            if (parameterValues != null && parameterValues.Type != JTokenType.Null && parameterValues.Type != JTokenType.Object)
            {
                throw new ArgumentException("params must be an object");
            }

            var arguments = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var value = (parameterValues as JObject)?[parameter.Name];
                if (value != null)
                {
                    arguments[i] = value.ToObject(parameter.ParameterType);
                }
                else if (parameter.HasDefaultValue)
                {
                    arguments[i] = parameter.DefaultValue;
                }
                else
                {
                    arguments[i] = parameter.ParameterType.IsValueType
                        ? Activator.CreateInstance(parameter.ParameterType)
                        : null;
                }
            }

            return arguments;
        }

        private static string Error(JToken id, int code, string message)
        {
            return Reply(id, "error", new JObject { ["code"] = code, ["message"] = message });
        }

        private static string Reply(JToken id, string name, JToken content)
        {
            var reply = new JObject
            {
                ["jsonrpc"] = "2.0",
                [name] = content,
                ["id"] = id?.DeepClone() ?? JValue.CreateNull()
            };
            return reply.ToString(Formatting.None);
        }
    }
}
