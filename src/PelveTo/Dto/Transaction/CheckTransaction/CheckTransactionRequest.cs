/*
 * Asks for a transaction's state by id, with an optional numeric code. The base constructor gets
 * null payments, so "payments" is left out. When the code is null or not given, "code" is also
 * omitted.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.Transaction.CheckTransaction
{
    public class CheckTransactionRequest : Transaction
    {
        public CheckTransactionRequest(int transactionId, long? code) : base(transactionId, null)
        {
            Code = code;
        }

        public CheckTransactionRequest(int transactionId) : base(transactionId, null) { }

        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public long? Code { get; private set; }
    }
}
