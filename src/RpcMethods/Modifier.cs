/*
 * Names one modifier by its Guid and gives the count of it applied to a dish.
 */
using System;
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods
{
    public class Modifier
    {
        [JsonProperty("guid")]
        public Guid ModifierId { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
