/*
 * Body for updating a transaction with a whole-number bonus withdrawal and certificate ids.
 * Certificates starts empty, so it serializes as [] rather than null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PluginInstance.PelveTo.Dto.Transaction
{
    public class UpdateTransactionRequest
    {
        [JsonProperty("transaction_id")]
        public int TransactionId { get; set; }

        [JsonProperty("withdraw_bonuses")]
        public int WithdrawBonuses { get; set; }

        [JsonProperty("certificates")]
        public List<int> Certificates { get; set; } = new List<int>();
    }
}
