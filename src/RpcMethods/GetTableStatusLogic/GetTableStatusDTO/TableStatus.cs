/*
 * Carries one table's status and the reservation linked to it, with every id kept as a plain
 * string; the class is internal.
 */
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods.GetTableStatusLogic.GetTableStatusDTO
{
    class TableStatus
    {
        [JsonProperty("guid")]
        public string TableId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("reserveGUID")]
        public string ReserveId { get; set; }

        public TableStatus() { }
    }
}
