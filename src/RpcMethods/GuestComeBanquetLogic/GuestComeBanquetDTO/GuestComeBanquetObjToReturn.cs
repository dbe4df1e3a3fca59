/*
 * Has the same fields and JSON names as GuestComeReserveObjToReturn, so the same body fits both.
 * The id and dates are non-nullable, and isBanquet stays a string.
 */
using Newtonsoft.Json;
using System;

namespace PluginInstance.RpcMethods.GuestComeBanquetLogic.GuestComeBanquetDTO
{
    class GuestComeBanquetObjToReturn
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

        public GuestComeBanquetObjToReturn() { }
    }
}
