/*
 * Describes one dish line of a reservation, with its modifiers, comment and the action to apply to
 * the line.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PluginInstance.RpcMethods
{
    public class Dish
    {
        /// <summary>
        /// Here guid is the dish id and itemId is a separate line id, whereas Deposits maps its own
        /// ItemId to guid.
        /// </summary>
        [JsonProperty("guid")]
        public Guid DishId { get; set; }

        [JsonProperty("itemId")]
        public Guid? ItemId { get; set; }

        [JsonProperty("dordevioItemId")]
        public int? DordevioItemId { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("modifiers")]
        public List<Modifier> Modifiers { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Serialized as the enum member's name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("action")]
        public Actions Action { get; set; }
    }
}
