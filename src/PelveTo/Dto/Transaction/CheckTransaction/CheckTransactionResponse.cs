/*
 * Holds the state returned by a transaction check. StringEnumConverter reads "status" by enum
 * member name, not by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PluginInstance.PelveTo.Dto.Transaction.CheckTransaction
{
    public class CheckTransactionResponse
    {
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        public CheckTransactionStatus CheckTransactionStatus { get; set; }
    }
}
