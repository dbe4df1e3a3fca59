/*
 * Describes one deposit on a reservation: the payment type, the amount and the action to apply. It
 * travels inside ReserveObj.Deposits.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PluginInstance.RpcMethods
{
    public class Deposits
    {
        [JsonProperty("guid")]
        public Guid? ItemId { get; set; }

        [JsonProperty("paymentTypeId")]
        public Guid PaymentTypeId { get; set; }

        [JsonProperty("dordevioItemId")]
        public int? DordevioItemId { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum member's name into the JSON instead of its numeric
        /// value.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("action")]
        public Actions Action { get; set; }
    }
}
