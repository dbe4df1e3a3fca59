/*
 * Flattens the non-deleted lines of an order into a flat list of SetOrderDTO.Item records, all
 * built in the constructor and exposed through ResultList. Product items come first, each followed
 * by its non-deleted assigned modifiers. Compound items follow, each as its primary component and
 * that component's modifiers, then an optional secondary component with its modifiers, then the
 * common modifiers. The requestFromLoyalty flag picks the output shape: loyalty requests carry
 * product ids, gift flags and numeric values, while other requests carry guest rank, course and
 * status and send numbers as strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PluginInstance.Methods.SetOrderLogic;
using PluginInstance.PelveTo;
using Resto.Front.Api.Data.Orders;

namespace PluginInstance.Methods.SetOrderLogic
{
    class ItemConverter
    {
        /// <summary>
        /// Filled once by the constructor, with all product items before any compound item,
        /// whatever their position in the order.
        /// </summary>
        public List<SetOrderDTO.Item> ResultList { get; set; }
        /// <summary>
        /// Each converter keeps its own request kind and gift list.
        /// </summary>
        private bool _requestFromLoyalty;
        /// <summary>
        /// Membership is tested with List.Contains, a linear scan for each converted item.
        /// </summary>
        private List<Guid> _giftedOrderItemsIds;

        public ItemConverter(IOrder order, bool requestFromLoyalty = false)
        {
            ResultList = new List<SetOrderDTO.Item>();
            // Must be assigned before the conversion calls below, since every conversion method
            // branches on it.
            _requestFromLoyalty = requestFromLoyalty;
            if (requestFromLoyalty)
            {
                // Only set for loyalty requests; it is read only when the flag is true.
                _giftedOrderItemsIds = LoyaltyHelper.GetGiftedOrderItemsIds(order);
            }
            // Deleted lines are dropped before the split by OfType, so deleted products or
            // compounds never reach the converters.
            ResultList.AddRange(IikoProductToItem(order.Items
                .Where(i => !i.Deleted)
                .OfType<IOrderProductItem>()
                .ToList()));

            ResultList.AddRange(IikoCompoundProductToItem(order.Items
                .Where(i => !i.Deleted)
                .OfType<IOrderCompoundItem>()
                .ToList()));
        }

        private List<SetOrderDTO.Item> IikoModifierToItem(List<IOrderModifierItem> modifiers)
        {
            var resultModifiers = new List<SetOrderDTO.Item>();

            foreach (var item in modifiers)
            {
                // Discount is filled from TaxPercent and stays null when the modifier has no tax
                // percent.
                string discount = item.TaxPercent.HasValue ? item.TaxPercent.Value.ToString() : null;
                // In loyalty mode Count, Price and Cost are boxed numbers; otherwise they are
                // strings from the default ToString, so their format follows the current culture.
                resultModifiers.Add(new SetOrderDTO.Item()
                {
                    ItemId = item.Id.ToString(),
                    ProductId = _requestFromLoyalty ? item.Product.Id.ToString() : null,
                    Name = item.Product.Name,
                    Count = _requestFromLoyalty ? (object) item.Amount : item.Amount.ToString(),
                    Price = _requestFromLoyalty ? (object) item.Product.Price : item.Product.Price.ToString(),
                    Discount = discount,
                    Cost = _requestFromLoyalty ? (object) item.ResultSum : item.ResultSum.ToString(),
                });
            }

            return resultModifiers;
        }

        private List<SetOrderDTO.Item> IikoProductToItem(List<IOrderProductItem> items)
        {
            var resultItems = new List<SetOrderDTO.Item>();

            foreach (var item in items)
            {
                string discount = item.TaxPercent.HasValue ? item.TaxPercent.Value.ToString() : null;

                // Loyalty-only fields (ProductId, IsGiftItem) and non-loyalty fields (GuestRank,
                // Course, Status) are mutually exclusive: each is null in the other mode.
                resultItems.Add(new SetOrderDTO.Item()
                {
                    ItemId = item.Id.ToString(),
                    ProductId = _requestFromLoyalty ? item.Product.Id.ToString() : null,
                    IsGiftItem = _requestFromLoyalty ? (bool?) _giftedOrderItemsIds.Contains(item.Id) : null,
                    GuestRank = _requestFromLoyalty ? null : (int?) item.Guest.Rank,
                    Course = _requestFromLoyalty ? null : (OrderItemCourse?) item.Course,
                    Status = _requestFromLoyalty ? null : (OrderItemStatus?) item.Status,
                    Name = item.Product.Name,
                    Count = _requestFromLoyalty ? (object) item.Amount : item.Amount.ToString(),
                    Price = _requestFromLoyalty ? (object) item.Product.Price : item.Product.Price.ToString(),
                    Discount = discount,
                    Cost = _requestFromLoyalty ? (object) item.ResultSum : item.ResultSum.ToString(),
                });

                // Modifiers are appended right after their parent, so a reader of ResultList sees
                // each product followed by its own modifiers.
                resultItems.AddRange(IikoModifierToItem(item.AssignedModifiers
                    .Where(m => !m.Deleted)
                    .ToList()));
            }

            return resultItems;
        }
            
        private List<SetOrderDTO.Item> IikoCompoundProductToItem(List<IOrderCompoundItem> compounds)
        {
            var resultItems = new List<SetOrderDTO.Item>();

            foreach (var item in compounds)
            {
                // ItemId and the gift check use the primary component's id, not the compound
                // item's id.
                resultItems.Add(new SetOrderDTO.Item()
                {
                    ItemId = item.PrimaryComponent.Id.ToString(),
                    ProductId = _requestFromLoyalty ? item.PrimaryComponent.Product.Id.ToString() : null,
                    IsGiftItem = _requestFromLoyalty ? (bool?) _giftedOrderItemsIds.Contains(item.PrimaryComponent.Id) : null,
                    GuestRank = _requestFromLoyalty ? null : (int?) item.Guest.Rank,
                    Course = _requestFromLoyalty ? null : (OrderItemCourse?) item.Course,
                    Status = _requestFromLoyalty ? null : (OrderItemStatus?) item.Status,
                    Name = item.PrimaryComponent.Product.Name,
                    Count = _requestFromLoyalty ? 
                        (object) (item.SecondaryComponent != null ? item.Amount / 2 : item.Amount) 
                        : item.SecondaryComponent != null ? (item.Amount / 2).ToString() : item.Amount.ToString(),
                    Price = _requestFromLoyalty ? (object) item.PrimaryComponent.Product.Price : item.PrimaryComponent.Product.Price.ToString(),
                    Discount = item.PrimaryComponent.TaxPercent.ToString(),
                    Cost = _requestFromLoyalty ? (object) item.PrimaryComponent.ResultSum : item.PrimaryComponent.ResultSum.ToString(),
                });

                // Only primary-component modifiers are also filtered by ResultSum > 0, so
                // zero-cost modifiers are omitted here but kept for the secondary component and
                // common modifiers.
                resultItems.AddRange(IikoModifierToItem(item.PrimaryComponent.Modifiers
                    .Where(m => !m.Deleted)
                    .Where(i => i.ResultSum > 0)
                    .ToList()));

                if (item.SecondaryComponent != null)
                {
                    // The secondary component becomes its own item with half the amount and its
                    // own price, cost and gift check.
                    resultItems.Add(new SetOrderDTO.Item()
                    {
                        ItemId = item.SecondaryComponent.Id.ToString(),
                        ProductId = _requestFromLoyalty ? item.SecondaryComponent.Product.Id.ToString() : null,
                        IsGiftItem = _requestFromLoyalty ? (bool?) _giftedOrderItemsIds.Contains(item.SecondaryComponent.Id) : null,
                        GuestRank = _requestFromLoyalty ? null : (int?) item.Guest.Rank,
                        Course = _requestFromLoyalty ? null : (OrderItemCourse?) item.Course,
                        Status = _requestFromLoyalty ? null : (OrderItemStatus?) item.Status,
                        Name = item.SecondaryComponent.Product.Name,
                        Count = _requestFromLoyalty ? (object) (item.Amount / 2) : (item.Amount / 2).ToString(),
                        Price = _requestFromLoyalty ? (object) item.SecondaryComponent.Product.Price : item.SecondaryComponent.Product.Price.ToString(),
                        Discount = item.SecondaryComponent.TaxPercent.ToString(),
                        Cost = _requestFromLoyalty ? (object) item.SecondaryComponent.ResultSum : item.SecondaryComponent.ResultSum.ToString(),
                    });

                    resultItems.AddRange(IikoModifierToItem(item.SecondaryComponent.Modifiers
                        .Where(m => !m.Deleted)
                        .ToList()));
                }

                // Common modifiers come last, after both components and their modifiers.
                resultItems.AddRange(IikoModifierToItem(item.CommonModifiers
                    .Where(m => !m.Deleted)
                    .ToList()));
            }

            return resultItems;
        }

    }
}
