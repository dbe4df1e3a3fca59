/*
 * Lists products with a flag saying whether each may be sold. They are serialized as "products"
 * entries with "guid" and "allowedForSale".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PluginInstance.PelveTo.Dto.ProductRemains
{
    public class RemainingProductsRequest
    {
        [JsonProperty("products")]
        public List<RemainingProduct> Products { get; set; }

    }

    public class RemainingProduct
    {
        [JsonProperty("guid")]
        public System.Guid ProductId { get; set; }
        [JsonProperty("allowedForSale")]
        public bool AllowedForSale { get; set; }
    }
}
