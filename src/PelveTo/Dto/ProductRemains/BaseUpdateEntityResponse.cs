/*
 * A generic reply to an update call: a numeric status and a message, both read as sent.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.ProductRemains
{
    public class BaseUpdateEntityResponse
    {
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
