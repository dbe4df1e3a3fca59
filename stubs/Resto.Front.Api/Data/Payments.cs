// Stands in for the front's plugin SDK (written from the plugin's calls): payment types, payment
// items and the payment system a plugin registers.
using System;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }

        string Name { get; }

        PaymentTypeKind Kind { get; }

        // Null when the payment type is not tied to a discount type.
        IDiscountType DiscountType { get; }

        bool IsEnabled { get; }

        bool IsHidden { get; }

        bool IsCombinable { get; }

        bool CanBeExternalProcessed { get; }

        bool CanDisplayChange { get; }

        bool FiscalizeAsDiscount { get; }

        bool ProcessAsDiscount { get; }

        bool OpenCashDrawerOnPay { get; }

        bool PrintCheque { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }

        IPaymentType Type { get; }

        decimal Sum { get; }

        bool IsPrepay { get; }

        PaymentStatus Status { get; }
    }

    public interface IPaymentDataContext
    {
    }

    public class ExternalPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }

    // Implemented by a plugin's payment system (IOperationService.RegisterPaymentSystem); the front
    // calls it while a payment of its PaymentSystemKey is added, paid, returned or deleted.
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }

        string PaymentSystemName { get; }

        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager);
    }

    // 0 (no member) is a payment that is not cancelled.
    public enum PaymentStatus
    {
        Cancelled = 1
    }

    /// <summary>
    /// This enum has no members in this stub, unlike the SDK, whose enum names payment kinds such
    /// as cash and card. Here a kind is only a number and cannot be matched to a named kind.
    /// </summary>
    public enum PaymentTypeKind
    {
    }
}
