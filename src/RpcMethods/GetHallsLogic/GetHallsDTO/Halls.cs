/*
 * Names one hall and keeps its id as a string; internal, with a parameterless constructor for
 * JSON.
 */
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods.GetHallsLogic.GetHallsDTO
{
    class Halls
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("guid")]
        public string HallId { get; set; }

        public Halls() { }
    }
}
