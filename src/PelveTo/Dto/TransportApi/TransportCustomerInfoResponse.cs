/*
 * Holds a customer record returned by the transport API. Keys missing from the JSON leave the
 * strings null and Sex at 0. Birthday is kept as unparsed text.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.TransportApi
{
    public class TransportCustomerInfoResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("middleName")]
        public string MiddleName { get; set; }

        [JsonProperty("sex")]
        public int Sex { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("birthday")]
        public string Birthday { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
