/*
 * Error body with status text, date string, numeric code and message. Here "status" is text, while
 * BaseApiResponse reads the same key as an int.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto
{
    public class UnsuccessfulResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
