// Stands in for the front's plugin SDK (written from the plugin's calls): an edit session collects
// changes; IOperationService.SubmitChanges applies them at once and returns the entities created.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// The SDK's IEditSession declares many more edit methods than this stub does. Only the ones
    /// listed here exist, so code that calls any other edit method will not compile against this
    /// stub.
    /// </summary>
    public interface IEditSession
    {
        bool HasChanges { get; }

        // Orders and reserves
        INewOrderStub CreateOrder(IEnumerable<ITable> tables, IClient client, bool isDeliveryOrder);

        INewOrderStub ActivateReserve(IReserve reserve);

        void BindReserveToOrder(IReserve reserve, IOrderStub order);

        void AddOrderGuest(string name, IOrderStub order);

        void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order);

        void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables);

        void ChangeReserveDuration(TimeSpan duration, IReserve reserve);

        void ChangeReserveComment(string comment, IReserve reserve);

        void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserve reserve);

        void ChangeReserveGuestsCount(int guestsCount, IReserve reserve);

        void ChangeReserveReminder(bool shouldRemind, IReserve reserve);

        void ChangeReserveTables(IEnumerable<ITable> tables, IReserve reserve);

        void DeleteOrderExternalData(string key, IOrderStub order);

        // Payments and discounts
        IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isPrepay, ExternalPaymentItemAdditionalData additionalData,
            IPointOfSale pointOfSale, IPaymentType paymentType, IOrderStub order);

        void DeleteDiscount(IOrderDiscount discount, IOrderStub order);

        // Items and modifiers
        IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuest guest, IProductSize size);

        void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub orderItem);

        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub orderItem, IOrderStub order);

        void DeleteOrderItem(IOrderStub order, IOrderItem orderItem);

        // modifierGroup is null for a simple modifier.
        void AddOrderModifierItem(decimal amount, IProduct modifier, IProductGroup modifierGroup, IOrderStub order,
            IOrderProductItemStub productItem);

        void ChangeOrderModifierItemAmount(decimal amount, IOrderStub order, IOrderProductItemStub productItem, IOrderModifierItem modifierItem);

        void DeleteOrderModifierItem(IOrderStub order, IOrderProductItemStub productItem, IOrderModifierItem modifierItem);
    }

    // The entities a submit created, found by the stubs the session returned.
    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub order);

        IOrderProductItem Get(IOrderProductItemStub productItem);

        IPaymentItem Get(IPaymentItemStub paymentItem);
    }
}
