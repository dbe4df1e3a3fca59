/*
 * Describes one product group as a serializable category with its id, name and optional parent id.
 * It can also build the full category list from the front API.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dto.Categories
{
    public class CategoryItem
    {
        [JsonProperty("guid")]
        public System.Guid CategoryId { get; set; }
        [JsonProperty("name")]
        public string CategoryName { get; set; }
        [JsonProperty("parent")]
        public System.Guid? ParentCategoryId { get; set; }

        /// <summary>
        /// Makes one parent lookup per group; ParentCategoryId stays null wherever that lookup
        /// gives null. This is the same mapping the CategoriesRequest constructor performs.
        /// </summary>
        public static List<CategoryItem> GetCategoryItems()
        {
            return PluginContext.Operations
                .GetProductGroups()
                .Select(productGroup => new CategoryItem
                {
                    CategoryId = productGroup.Id,
                    CategoryName = productGroup.Name,
                    ParentCategoryId = PluginContext.Operations.TryGetParentByProductGroup(productGroup)?.Id
                }).ToList();
        }
    }
}
