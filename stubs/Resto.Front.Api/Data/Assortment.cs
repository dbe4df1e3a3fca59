// Stands in for the front's plugin SDK (written from the plugin's calls): products, product groups,
// modifiers and the stop list key.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }

        string Name { get; }

        decimal Price { get; }

        string Description { get; }

        ProductType Type { get; }

        // Null for a product sold without sizes.
        IProductScale Scale { get; }

        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IPriceCategory priceCategory);

        IReadOnlyList<IGroupModifier> GetGroupModifiers(IPriceCategory priceCategory);

        // Null for a product at the top of the menu.
        IProductGroup TryGetParent();
    }

    public interface IProductGroup
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IProductSize
    {
    }

    public interface IProductScale
    {
    }

    public interface IPriceCategory
    {
    }

    public interface ISimpleModifier
    {
        IProduct Product { get; }

        int MinimumAmount { get; }

        int MaximumAmount { get; }

        int DefaultAmount { get; }
    }

    public interface IChildModifier
    {
        IProduct Product { get; }

        int MinimumAmount { get; }

        int MaximumAmount { get; }

        int DefaultAmount { get; }
    }

    public interface IGroupModifier
    {
        // May be null.
        IProductGroup ProductGroup { get; }

        int MinimumAmount { get; }

        int MaximumAmount { get; }

        IReadOnlyList<IChildModifier> Items { get; }
    }

    // Key of the stop list; equal when product and size are equal.
    public sealed class ProductAndSize : IEquatable<ProductAndSize>
    {
        public ProductAndSize(IProduct product, IProductSize productSize)
        {
            Product = product;
            ProductSize = productSize;
        }

        public IProduct Product { get; }

        public IProductSize ProductSize { get; }

        public bool Equals(ProductAndSize other)
        {
            return other != null && Equals(Product, other.Product) && Equals(ProductSize, other.ProductSize);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ProductAndSize);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((Product?.GetHashCode() ?? 0) * 397) ^ (ProductSize?.GetHashCode() ?? 0);
            }
        }
    }

    public enum ProductType
    {
    }
}
