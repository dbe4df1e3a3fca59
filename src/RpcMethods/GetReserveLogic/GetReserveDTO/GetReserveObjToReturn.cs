/*
 * Receives a reservation read back from the service. Every scalar field, including duration, guest
 * count and the reminder flag, is held as a string, so callers must parse the values themselves.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PluginInstance.RpcMethods.GetReserveLogic.GetReserveDTO
{
    public class GetReserveObjToReturn
    {
        [JsonProperty("guid")]
        public string ReserveId { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        /// <summary>
        /// Reuses the shared Guest type, so the guest's id, phones and cards arrive typed rather
        /// than as strings.
        /// </summary>
        [JsonProperty("guest")]
        public Guest Guest { get; set; }

        [JsonProperty("duration")]
        public string Duration { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("guestCount")]
        public string GuestCount { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("tablesGUIDs")]
        public List<string> TablesIds { get; set; }

        [JsonProperty("isRemind")]
        public string IsRemind { get; set; }

        [JsonProperty("cancelReason")]
        public string CancelReason { get; set; }

        /// <summary>
        /// Unlike ReserveObj there are no coming or closing times, dishes, deposits or banquet
        /// flag; Newtonsoft ignores such JSON fields on read.
        /// </summary>
        public GetReserveObjToReturn() { }
    }
}
