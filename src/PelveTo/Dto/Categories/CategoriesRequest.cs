/*
 * Builds the full list of the front API's product groups as category items, each with its id, name
 * and parent group id, and exposes it under "categories". The API is queried in the constructor,
 * so every new instance reads the groups again.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace PluginInstance.PelveTo.Dto.Categories
{
    public class CategoriesRequest
    {
        public CategoriesRequest()
        {
            var productGroups = PluginContext.Operations.GetProductGroups();
            List<CategoryItem> result = new List<CategoryItem>();
            foreach (var productGroup in productGroups)
            {
                // ParentCategoryId stays null when TryGetParentByProductGroup finds no parent,
                // because of the ?. operator.
                CategoryItem categoryItem = new CategoryItem
                {
                    CategoryId = productGroup.Id,
                    CategoryName = productGroup.Name,
                    ParentCategoryId = PluginContext.Operations.TryGetParentByProductGroup(productGroup)?.Id
                };
                result.Add(categoryItem);
            }
            Categories = result;
        }

        [JsonProperty("categories")]
        public List<CategoryItem> Categories { get; set; }
    }
}
