/*
 * Wraps the same list that DiscountItem.GetDiscountItems builds, read from the front API in the
 * constructor, under "items".
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using Resto.Front.Api;

namespace PluginInstance.PelveTo.Dto.Discounts
{
    public class DiscountRequest
    {
        public DiscountRequest()
        {
            Items = PluginContext.Operations.GetDiscountTypes().Select(d => new DiscountItem(d)).ToList();
        }

        [JsonProperty("items")]
        public List<DiscountItem> Items { get; set; }
    }
}
