/*
 * Reports the bonus sum available for payment, while the deposit sum is always zero.
 */
namespace PluginInstance.PelveTo.WaiterApi.Models
{
    public class PaymentLimitsResponse
    {
        public PaymentLimitsResponse(decimal bonusSum)
        {
            BonusSum = bonusSum;
        }

        public decimal BonusSum { get; set; }

        public decimal DepositSum => decimal.Zero;
    }
}
