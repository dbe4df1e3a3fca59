// Stands in for the front's plugin SDK (written from the plugin's calls): orders, their items,
// guests and discounts.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder : IOrderStub
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        string OriginName { get; }

        bool IsBanquetOrder { get; }

        DateTime OpenTime { get; }

        DateTime? CloseTime { get; }

        decimal ResultSum { get; }

        IReserve Reserve { get; }

        IReadOnlyList<Guid> CustomerIds { get; }

        IReadOnlyList<ITable> Tables { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }

        bool WasPrepaid { get; }

        IReadOnlyList<IOrderItem> Items { get; }

        IReadOnlyList<IOrderGuest> Guests { get; }

        IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; }

        IReadOnlyList<IOrderDiscount> Discounts { get; }

        // Null when the order has no external data under the key.
        string TryGetOrderExternalDataByKey(string key);
    }

    /// <summary>
    /// This stub declares no members of its own, unlike the SDK's delivery order, which adds
    /// delivery data to IOrder. Here it only tells a delivery order apart from other orders by its
    /// type.
    /// </summary>
    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IOrderGuest
    {
        int Rank { get; }
    }

    public interface IOrderDiscount
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscount
    {
        IOrderDiscount Discount { get; }

        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    // The plugin keys a dictionary by it: one instance per discount type, or equality by Id.
    public interface IDiscountType
    {
        Guid Id { get; }

        string Name { get; }

        bool Deleted { get; }

        bool IsActive { get; }

        bool IsAutomatic { get; }

        bool CanApplyManually { get; }

        bool CanApplyByCardNumber { get; }

        bool CanApplyByDiscountCard { get; }

        bool CanApplySelectively { get; }

        bool DiscountByFlexibleSum { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }

        bool Deleted { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface IOrderProductItem : IOrderItem, IOrderProductItemStub
    {
        IProduct Product { get; }

        decimal Amount { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }

        IOrderGuest Guest { get; }

        OrderItemCourse Course { get; }

        OrderItemStatus Status { get; }

        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }

        // Null when the item has no comment.
        IOrderItemComment Comment { get; }

        IReadOnlyList<ISimpleModifier> AvailableSimpleModifiers { get; }

        IReadOnlyList<IGroupModifier> AvailableGroupModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }

        IProduct Product { get; }

        decimal Amount { get; }

        decimal ResultSum { get; }

        decimal? TaxPercent { get; }

        bool Deleted { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }

        IOrderGuest Guest { get; }

        OrderItemCourse Course { get; }

        OrderItemStatus Status { get; }

        IOrderItemComment Comment { get; }

        ICompoundItemComponent PrimaryComponent { get; }

        // Null for a compound item of one component.
        ICompoundItemComponent SecondaryComponent { get; }

        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface ICompoundItemComponent
    {
        Guid Id { get; }

        IProduct Product { get; }

        decimal? TaxPercent { get; }

        decimal ResultSum { get; }

        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }
    }

    // The numeric order is the order of the states: the plugin sorts by it.
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public enum OrderItemCourse
    {
        EMPTYVALUE
    }

    /// <summary>
    /// This enum has no members in this stub, unlike the SDK, whose enum names the states an order
    /// item passes through. Here a status is only its numeric value.
    /// </summary>
    public enum OrderItemStatus
    {
    }
}
