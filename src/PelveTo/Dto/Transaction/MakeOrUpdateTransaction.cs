/*
 * Builds the JSON body that creates or updates a transaction for a guest's order. BaseOrder
 * flattens an order's id, open time, sum, items, promocodes and certificate info into serializable
 * values, and WindowContentRequest reuses it for its own payload. The transaction id, bonus
 * withdrawal and master order id drop out of the JSON when null. This lets one type cover requests
 * both with and without a transaction id.
 */
using Newtonsoft.Json;
using PluginInstance.Methods.SetOrderLogic;
using SetOrderDTO = PluginInstance.Methods.SetOrderLogic.SetOrderDTO;
using PluginInstance.PelveTo.Dto.Certificate;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;

namespace PluginInstance.PelveTo.Dto.Transaction
{
    public class MakeOrUpdateTransactionRequest
    {
        /// <summary>
        /// Leaves every property at its default, so GuestId serializes as 0 and Order as null until
        /// they are set.
        /// </summary>
        public MakeOrUpdateTransactionRequest() { }
        /// <summary>
        /// Copies the arguments as given. A null transactionId, withdrawBonuses or splittedOrderId
        /// removes its key from the JSON.
        /// </summary>
        public MakeOrUpdateTransactionRequest(int guestId, BaseOrder order, int? transactionId, decimal? withdrawBonuses, string splittedOrderId)
        {
            TransactionId = transactionId;
            GuestId = guestId;
            WithdrawBonuses = withdrawBonuses;
            SplittedOrderId = splittedOrderId;
            Order = order;
        }

        [JsonProperty("transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public int? TransactionId { get; set; }

        [JsonProperty("guest_id")]
        public int GuestId { get; set; }

        [JsonProperty("withdraw_bonuses", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? WithdrawBonuses { get; set; }

        [JsonProperty("master_order_guid", NullValueHandling = NullValueHandling.Ignore)]
        public string SplittedOrderId { get; set; }

        [JsonProperty("order")]
        public BaseOrder Order { get; set; }
    }

    public class BaseOrder
    {
        /// <summary>
        /// Converts the id and time to text here. The Guid uses its default hyphenated form, and
        /// the time is year-month-day hours:minutes:seconds on a 24-hour clock, with no time zone.
        /// Items, promocodes and certificates keep the caller's references, and null ones serialize
        /// as JSON null.
        /// </summary>
        public BaseOrder(Guid guid, DateTime createdAt, decimal orderSum, List<SetOrderDTO.Item> items, ICollection<string> promocodes, OrderCertificatesInfo certificates)
        {
            Guid = guid.ToString();
            CreatedAt = createdAt.ToString("yyyy-MM-dd HH:mm:ss");
            OrderSum = orderSum;
            Items = items;
            Promocodes = promocodes;
            OrderCertificatesInfo = certificates;
        }

        [JsonProperty("guid")]
        public string Guid { get; set; }
        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("sum")]
        public decimal OrderSum { get; set; }

        [JsonProperty("items")]
        public List<SetOrderDTO.Item> Items { get; set; }

        [JsonProperty("promocodes")]
        public ICollection<string> Promocodes { get; set; }

        [JsonProperty("certificates")]
        public OrderCertificatesInfo OrderCertificatesInfo { get; set; }
    }
}
