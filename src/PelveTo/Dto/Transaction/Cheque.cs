/*
 * Holds the "qr" and "text" values of a transaction's check.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.Transaction
{
    public class Cheque
    {
        [JsonProperty("qr")]
        public string Qr { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
