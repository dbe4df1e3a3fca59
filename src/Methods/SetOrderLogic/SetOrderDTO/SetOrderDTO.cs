/*
 * Defines the JSON shapes for "SetOrder" messages and their cached state. SetOrderObjToSend holds
 * one order with its table ids, timestamps as preformatted strings, its total as text, the guest
 * and a list of Item entries; Newtonsoft attributes fix the wire names.
 * StringDecimalCustomConverter lets Item's count, price and cost hold either a decimal or a string
 * and writes whichever it gets as a JSON number or string.
 */
using Newtonsoft.Json;
using PluginInstance.RpcMethods;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace PluginInstance.Methods.SetOrderLogic.SetOrderDTO
{
    /// <summary>
    /// Cache entry pairing a reserve id with an order status; SetOrderCache stores it under a table
    /// Guid.
    /// </summary>
    [Serializable]
    class SetOrderCacheData
    {
        [JsonProperty("reserveId")]
        public Guid ReserveId { get; set; }

        [JsonProperty("status")]
        public OrderStatus Status { get; set; }
    }

    public class SetOrderObjToSend
    {
        [JsonProperty("tablesGUIDs")]
        public List<string> TablesIds { get; set; }

        [JsonProperty("guid")]
        public string OrderId { get; set; }

        [JsonProperty("status")]
        public OrderStatus Status { get; set; }

        /// <summary>
        /// Null when the order has no reserve, and then written as a JSON null because this
        /// property does not ignore nulls.
        /// </summary>
        [JsonProperty("reserveGUID")]
        public Guid? ReserveId { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("order_open_time")]
        public string OrderOpenTime { get; set; }

        [JsonProperty("closeTime")]
        public string CloseTime { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("total")]
        public string Total { get; set; }

        [JsonProperty("guest")]
        public Guest Guest { get; set; }

        [JsonProperty("items")]
        public List<Item> Items { get; set; }
    }

    public class Item
    {
        [JsonProperty("guid")]
        public string ItemId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Typed as object so one field can carry a decimal quantity or a preformatted string; the
        /// converter writes either as it is.
        /// </summary>
        [JsonProperty("count")]
        [JsonConverter(typeof(StringDecimalCustomConverter))]
        public object Count { get; set; }

        [JsonProperty("price")]
        [JsonConverter(typeof(StringDecimalCustomConverter))]
        public object Price { get; set; }

        /// <summary>
        /// Properties marked NullValueHandling.Ignore are left out of the JSON entirely when null,
        /// rather than sent as null.
        /// </summary>
        [JsonProperty("discount", NullValueHandling = NullValueHandling.Ignore)]
        public string Discount { get; set; }

        [JsonProperty("cost")]
        [JsonConverter(typeof(StringDecimalCustomConverter))]
        public object Cost { get; set; }

        [JsonProperty("product_guid", NullValueHandling = NullValueHandling.Ignore)]
        public string ProductId { get; set; }

        [JsonProperty("guest_rank", NullValueHandling = NullValueHandling.Ignore)]
        public int? GuestRank { get; set; }

        [JsonProperty("course", NullValueHandling = NullValueHandling.Ignore)]
        public OrderItemCourse? Course { get; set; }

        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]

        public OrderItemStatus? Status { get; set; }

        [JsonProperty("discounts", NullValueHandling = NullValueHandling.Ignore)]
        public IList<PelveTo.Dto.DiscountsAndGifts.Discount> Discounts { get; set; }

        [JsonProperty("gift", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsGiftItem { get; set; }
    }

    public class StringDecimalCustomConverter : JsonConverter
    {
        /// <summary>
        /// Only decimal and string values produce output; for any other type this method writes
        /// nothing.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch (value)
            {
                case decimal decimalValue:
                    writer.WriteValue(decimalValue);
                    return;
                case string stringValue:
                    writer.WriteValue(stringValue);
                    break;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object value;
            // Every branch returns the reader's current token value unchanged, so a value read
            // back keeps the type the reader produced.
            switch (reader.Value)
            {
                case decimal decimalValue:
                    value = decimalValue;
                    break;
                case string stringValue:
                    value = stringValue;
                    break;
                default:
                    value = reader.Value;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Accepts any type, so it applies wherever the attribute places it.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
    }
}
