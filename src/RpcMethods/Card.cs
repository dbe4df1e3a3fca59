/*
 * Holds one loyalty card by its number and its track text, both as strings.
 */
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods
{
    public class Card
    {
        [JsonProperty("cardNumber")]
        public string CardNumber { get; set; }

        [JsonProperty("cardTrack")]
        public string CardTrack { get; set; }
    }
}
