/*
 * Copies the discount types known to the front API into flat serializable records. The constructor
 * reads the id, the name and each capability flag from one IDiscountType, and GetDiscountItems
 * applies it to every type the API returns. DiscountRequest fills its items list with the same
 * mapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dto.Discounts
{
    public class DiscountItem
    {
        /// <summary>
        /// discountType must not be null, since every field is read from it.
        /// </summary>
        public DiscountItem(IDiscountType discountType)
        {
            // The id is sent as text in whatever form ToString gives for it, not as its native
            // type.
            Id = discountType.Id.ToString();
            Name = discountType.Name;
            Deleted = discountType.Deleted;
            IsActive = discountType.IsActive;
            IsAutomatic = discountType.IsAutomatic;
            CanApplyManually = discountType.CanApplyManually;
            CanApplyByCardNumber = discountType.CanApplyByCardNumber;
            DiscountByFlexibleSum = discountType.DiscountByFlexibleSum;
            CanApplyByDiscountCard = discountType.CanApplyByDiscountCard;
            CanApplySelectively = discountType.CanApplySelectively;
        }

        [JsonProperty("guid")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("deleted")]
        public bool Deleted { get; set; }
        [JsonProperty("isActive")]
        public bool IsActive { get; set; }
        [JsonProperty("isAutomatic")]
        public bool IsAutomatic { get; set; }
        [JsonProperty("canApplyManually")]
        public bool CanApplyManually { get; set; }
        [JsonProperty("canApplyByCardNumber")]
        public bool CanApplyByCardNumber { get; set; }
        [JsonProperty("discountByFlexibleSum")]
        public bool DiscountByFlexibleSum { get; set; }
        [JsonProperty("canApplyByDiscountCard")]
        public bool CanApplyByDiscountCard { get; set; }
        [JsonProperty("canApplySelectively")]
        public bool CanApplySelectively { get; set; }

        public static List<DiscountItem> GetDiscountItems()
        {
            // Deleted and inactive types are kept in the list. Their state travels in the deleted
            // and isActive fields instead.
            return PluginContext.Operations.GetDiscountTypes().Select(d => new DiscountItem(d)).ToList();
        }
    }
}
