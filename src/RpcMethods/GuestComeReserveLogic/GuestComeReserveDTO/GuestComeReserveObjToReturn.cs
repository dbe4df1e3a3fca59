/*
 * Holds a reservation's id, date, coming time, status and banquet flag; the id and dates are
 * parsed, and the flag stays text. The DateTime fields are not nullable, so a JSON null in them
 * fails deserialization.
 */
using Newtonsoft.Json;
using System;

namespace PluginInstance.RpcMethods.GuestComeReserveLogic.GuestComeReserveDTO
{
    class GuestComeReserveObjToReturn
    {
        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("date")]
        public DateTime Date { get; set; }

        [JsonProperty("comingTime")]
        public DateTime ComingTime { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("isBanquet")]
        public string IsBanquet { get; set; }

        public GuestComeReserveObjToReturn() { }
    }
}
