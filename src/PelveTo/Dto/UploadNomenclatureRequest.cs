/*
 * Turns products into nomenclature JSON. Each NomenclatureItem carries a product's category, type
 * name, price and description, plus its simple modifiers and its group modifiers with their
 * children. Both modifier lists are taken for the host terminal group's price category.
 * UploadNomenclatureRequest wraps a list the caller supplies, while GetNomenclatureItems loads the
 * active products itself and returns the bare list. Modifier has one constructor per modifier
 * kind, and both copy the same product id and amounts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dto
{
    public class UploadNomenclatureRequest
    {
        /// <summary>
        /// Output order follows the input list. An empty list gives an empty "products" array, and
        /// a null list throws in the foreach.
        /// </summary>
        public UploadNomenclatureRequest(List<IProduct> activeIikoProducts)
        {
            Products = new List<NomenclatureItem>();
            foreach (var activeIikoProduct in activeIikoProducts)
            {
                Products.Add(new NomenclatureItem(activeIikoProduct));
            }
        }

        [JsonProperty("products")]
        public List<NomenclatureItem> Products { get; set; }
    }

    public class NomenclatureItem
    {
        public NomenclatureItem(IProduct iikoProduct)
        {
            ProductId = iikoProduct.Id;
            Name = iikoProduct.Name;
            // A product without a parent group gets a null category, written as "category": null.
            CategoryId = iikoProduct.TryGetParent()?.Id;
            Type = iikoProduct.Type;
            Price = iikoProduct.Price;
            Description = iikoProduct.Description;

            Modifiers = new List<Modifier>();
            // For example, a product with two simple modifiers and one group of three children
            // yields two Modifiers and one GroupModifier holding three ChildModifiers.
            foreach (var m in iikoProduct.GetSimpleModifiers(PriceCategory))
            {
                Modifiers.Add(new Modifier(m));
            }

            GroupModifiers = new List<GroupModifier>();
            foreach (var g in iikoProduct.GetGroupModifiers(PriceCategory))
            {
                GroupModifiers.Add(new GroupModifier(g));
            }
        }

        [JsonIgnore]
        private IPriceCategory PriceCategory => PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;

        [JsonProperty("guid")]
        public Guid ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("category")]
        public Guid? CategoryId { get; set; }

        /// <summary>
        /// Written as the ProductType member name instead of its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("type")]
        public ProductType Type { get; set; }


        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("modifiers")]
        public List<Modifier> Modifiers { get; set; }

        [JsonProperty("groupModifiers")]
        public List<GroupModifier> GroupModifiers { get; set; }

        /// <summary>
        /// Builds items from the active products at call time, without wrapping them in
        /// UploadNomenclatureRequest.
        /// </summary>
        public static List<NomenclatureItem> GetNomenclatureItems()
        {
            return PluginContext.Operations.GetActiveProducts()
                .Select(p => new NomenclatureItem(p))
                .ToList();
        }
    }

    public class GroupModifier
    {
        public GroupModifier(IGroupModifier groupModifier)
        {
            // A group modifier without a product group gets a null guid.
            ProductCategoryId = groupModifier.ProductGroup?.Id;
            MinAmount = groupModifier.MinimumAmount;
            MaxAmount = groupModifier.MaximumAmount;

            ChildModifiers = new List<Modifier>();

            foreach (var childModifier in groupModifier.Items)
            {
                ChildModifiers.Add(new Modifier(childModifier));
            }
        }

        [JsonProperty("guid")]
        public Guid? ProductCategoryId { get; set; }

        [JsonProperty("minAmount")]
        public int MinAmount { get; set; }

        [JsonProperty("maxAmount")]
        public int MaxAmount { get; set; }

        [JsonProperty("childModifiers")]
        public List<Modifier> ChildModifiers { get; set; }
    }

    public class Modifier
    {
        /// <summary>
        /// Both constructors copy the same four values, so simple and child modifiers look
        /// identical in the JSON.
        /// </summary>
        public Modifier(ISimpleModifier simpleModifier)
        {
            ProductId = simpleModifier.Product.Id;
            MinAmount = simpleModifier.MinimumAmount;
            MaxAmount = simpleModifier.MaximumAmount;
            DefaultAmount = simpleModifier.DefaultAmount;
        }

        public Modifier(IChildModifier childModifier)
        {
            ProductId = childModifier.Product.Id;
            MinAmount = childModifier.MinimumAmount;
            MaxAmount = childModifier.MaximumAmount;
            DefaultAmount = childModifier.DefaultAmount;
        }

        [JsonProperty("guid")]
        public Guid ProductId { get; set; }

        [JsonProperty("minAmount")]
        public int MinAmount { get; set; }

        [JsonProperty("maxAmount")]
        public int MaxAmount { get; set; }

        [JsonProperty("defaultAmount")]
        public int DefaultAmount { get; set; }
    }
}
