/*
 * Describes one table by id and name and links it to a hall through the hall id, all as plain
 * strings.
 */
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods.GetTablesLogic.GetTablesDTO
{
    class Tables
    {
        [JsonProperty("guid")]
        public string TableId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("hallGuid")]
        public string HallId { get; set; }

        public Tables() { }
    }
}
