/*
 * One table entry for the "SetTables" message: display name, table Guid and the Guid of its hall.
 */
using Newtonsoft.Json;

namespace PluginInstance.Methods.SetTablesLogic.SetTableDTO
{
    public class TablesToSend
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("guid")]
        public string TableId { get; set; }

        [JsonProperty("hallGuid")]
        public string HallId { get; set; }
    }
}
