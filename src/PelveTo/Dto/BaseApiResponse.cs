/*
 * Reads the numeric "status" key of an API response into StatusCode.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto
{
    public class BaseApiResponse
    {
        [JsonProperty("status")]
        public int StatusCode { get; set; }
    }
}
