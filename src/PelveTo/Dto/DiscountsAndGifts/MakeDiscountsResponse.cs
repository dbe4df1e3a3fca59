/*
 * Holds the reply to a discounts request: the recalculated order, a bonus withdrawal limit and
 * info to show. The order in turn carries the promocodes, the promocode status and the items.
 * Numeric and id fields that arrive as strings are kept raw and parsed on every read by computed
 * properties. Those properties fall back to zero or an empty Guid when parsing fails.
 */
using PluginInstance.Methods.SetOrderLogic.SetOrderDTO;
using PluginInstance.PelveTo.Dtos.ShowCustomInfo;
using System.Collections.Generic;

using Newtonsoft.Json;
namespace PluginInstance.PelveTo.Dto.DiscountsAndGifts
{
    public class MakeDiscountsResponse
    {
        [JsonProperty("order")]
        public OrderResponse Order { get; set; }
        [JsonProperty("withdraw_bonus_limit")]
        public decimal WithdrawBonusLimit { get; set; }
        [JsonProperty("show_info")]
        public ShowInfo ShowInfo { get; set; }
    }

    public class OrderResponse
    {
        [JsonProperty("discount_sum")]
        public string DiscountSumStr { get; set; }
        /// <summary>
        /// Declared nullable but never null, because TryParse leaves result at 0 on failure. So
        /// "abc", "12.5" or a null string all give 0, while "150" gives 150.
        /// </summary>
        public int? DiscountSum
        {
            get
            {
                int.TryParse(DiscountSumStr, out int result);
                return result;
            }
        }
        [JsonProperty("promocodes")]
        public List<string> Promocodes { get; set; }

        [JsonProperty("promocode_status")]
        public PromocodeStatus PromocodeStatus { get; set; }

        /// <summary>
        /// Массив товаров в формате, поддерживаемом в методе setOrder
        /// </summary>
        [JsonProperty("items")]
        public List<Item> Items { get; set; }
    }

    public class Gift
    {
        [JsonProperty("guid")]
        public string IdStr { get; set; }

        /// <summary>
        /// A missing or unparsable guid yields Guid.Empty, which looks the same as a real empty id.
        /// </summary>
        public System.Guid Id
        {
            get
            {
                System.Guid.TryParse(IdStr, out var result);
                return result;
            }
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("count")]
        public string CountStr { get; set; }

        /// <summary>
        /// Follows the same rule: "3" gives 3, and anything unparsable gives 0.
        /// </summary>
        public int Count
        {
            get
            {
                int.TryParse(CountStr, out var result);
                return result;
            }
        }
    }

    public class PromocodeStatus
    {
        [JsonProperty("status")]
        public PromocodeStatusResponse Status { get; set; } // принимаемые значения обработки промокода

        [JsonProperty("error")]
        public string Error { get; set; } // Описание ошибки при невозможности обработать проо

        [JsonProperty("promo")]
        public string Promo { get; set; } // промокод, который был введен кассиром

        [JsonProperty("message")]
        public string Message { get; set; } // Описание бонуса, полученного по промокоду
    }
}
