/*
 * Models a transaction and its payments as exchanged in JSON. One constructor fills id, order
 * number, order id and check. Another maps the order's payment items, and CheckTransactionRequest
 * builds on that one. Optional fields drop out when null, but transaction_id is always written, as
 * null if unset.
 */
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dtos.ShowCustomInfo;
using Resto.Front.Api.Data.Payments;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dto.Transaction
{
    public class Transaction
    {
        public Transaction(int transactionId, int? orderNumber, string orderId, Cheque cheque)
        {
            TransactionId = transactionId;
            OrderNumber = orderNumber;
            OrderId = orderId;
            Cheque = cheque;
        }

        /// <summary>
        /// Each payment item becomes one entry with its payment type id and sum. For example, items
        /// of 300 and 200 give two entries in that order. A null list leaves "payments" out, while
        /// an empty list gives an empty array.
        /// </summary>
        public Transaction(int? transactionId, IReadOnlyList<IPaymentItem> orderPayments = null)
        {
            TransactionId = transactionId;
            TransactionPayments = orderPayments?
                .Select(p => new TransactionPayment(p.Type.Id, p.Sum)).ToList();
        }

        public Transaction() { }


        /// <summary>
        /// The setter is private. After construction only ChangeTransactionId, or Newtonsoft
        /// filling a JsonProperty-marked setter during deserialization, changes it.
        /// </summary>
        [JsonProperty("transaction_id")]
        public int? TransactionId { get; private set; }

        [JsonProperty("order_number", NullValueHandling = NullValueHandling.Ignore)]
        public int? OrderNumber { get; set; }

        [JsonProperty("order_id", NullValueHandling = NullValueHandling.Ignore)]
        public string OrderId { get; set; }

        [JsonProperty("check", NullValueHandling = NullValueHandling.Ignore)]
        public Cheque Cheque { get; private set; }

        [JsonProperty("show_info", NullValueHandling = NullValueHandling.Ignore)]
        public ShowInfo ShowInfo { get; set; }

        [JsonProperty("payments", NullValueHandling = NullValueHandling.Ignore)]
        public List<TransactionPayment> TransactionPayments { get; set; }

        public void ChangeTransactionId(int transactionId)
        {
            TransactionId = transactionId;
        }
    }

    public class TransactionPayment
    {
        public TransactionPayment(System.Guid paymentTypeId, decimal paymentTypeSum)
        {
            PaymentTypeId = paymentTypeId;
            PaymentTypeSum = paymentTypeSum;
        }

        [JsonProperty("guid")]
        public System.Guid PaymentTypeId { get; set; }

        [JsonProperty("sum")]
        public decimal PaymentTypeSum { get; set; }
    }
}
