/*
 * A transaction request whose WithdrawBonuses is reset to null after the base constructor has run.
 */
using PluginInstance.PelveTo.Dto.Transaction;

namespace PluginInstance.PelveTo.Dto.DiscountsAndGifts
{
    public class MakeDiscountsRequest : MakeOrUpdateTransactionRequest
    {
        public MakeDiscountsRequest() : base()
        {
            WithdrawBonuses = null;
        }
    }
}
