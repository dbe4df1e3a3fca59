/*
 * Maps a payment type's id and name from JSON, and keeps the id as a string rather than a Guid.
 */
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods
{
    public class PaymentTypesDto
    {
        [JsonProperty("guid")]
        public string PaymentTypeId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
