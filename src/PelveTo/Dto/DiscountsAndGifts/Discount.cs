/*
 * Pairs a discount id with the sum it contributes, serialized as "guid" and "sum". The id is kept
 * as an unchecked string.
 */
using Newtonsoft.Json;
namespace PluginInstance.PelveTo.Dto.DiscountsAndGifts
{
    public class Discount
    {
        public Discount(string discountId, decimal discountSum)
        {
            DiscountId = discountId;
            DiscountSum = discountSum;
        }
        [JsonProperty("guid")]
        public string DiscountId { get; set; }
        [JsonProperty("sum")]
        public decimal DiscountSum { get; set; }
    }
}
