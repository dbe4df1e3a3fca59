/*
 * Builds an outgoing JSON-RPC 2.0 request. The constructor stamps a new GUID as the id, wraps the
 * method name and typed params in JsonRpcStruct, and serializes the result once into ReadyJson, so
 * the caller can match the reply to the request by Id.
 */
using System;
using Newtonsoft.Json;

namespace PluginInstance
{
    internal class RpcRequestConstructor<T>
    {
        private string _method { get; set; }

        private T __params { get; set; }
        public string ReadyJson { get; set; }
        public string Id { get; set; }

        public RpcRequestConstructor(string methodName, T parameters)
        {
            Id = System.Guid.NewGuid().ToString();
            var data = new JsonRpcStruct<T>()
            {
                jsonrpc = "2.0",
                method = methodName,
                _params = parameters,
                id = Id
            };
            ReadyJson = JsonConvert.SerializeObject(data);
        }
    }

    internal class JsonRpcStruct<T>
    {
        [JsonProperty("jsonrpc")]
        internal String jsonrpc { get; set; }

        [JsonProperty("method")]
        internal String method { get; set; }

        /// <summary>
        /// This property is serialized under the name "params" because params is a C# keyword, so
        /// the property itself needs a different name.
        /// </summary>
        [JsonProperty("params")]
        internal T _params { get; set; }

        [JsonProperty("id")]
        internal String id { get; set; }
    }
}
