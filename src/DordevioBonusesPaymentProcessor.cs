using System;
using System.Linq;
using Newtonsoft.Json;
using PluginInstance;
using PluginInstance.Methods.SetOrderLogic;
using PluginInstance.PelveTo;
using PluginInstance.PelveTo.Dto.Transaction;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace PluginInstance
{
    public partial class DordevioBonusesPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Call this method to collect orderId, paymentType, cashier and other data. 
        /// This data will be visible for plugin in IPaymentDataContext "context"
        /// </summary>
        /// <param name="context">Payment context</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // The name is only used in error messages and is null when no payment type has this
            // id.
            var paymentName = PluginContext.Operations.GetPaymentTypes()
                    .FirstOrDefault(p => p.Id.Equals(paymentTypeId))?.Name;
            // Bonus payment is only allowed from the pay screen; starting it from any other screen
            // aborts before the payment item is added.
            if (!(PluginInstance.CurrentScreen is IOrderPayScreen))
            {
                throw new PaymentActionFailedException(
                    string.Format(Properties.Resource.DordevioBonusesPaymentProcessorUseOnlyFromPayScreenError, paymentName));
            }

            var order = PluginContext.Operations.TryGetOrderById(orderId);
            // A guest must be checked in, which means the order carries "GuestInfo" external data;
            // without it the payment is refused.
            if (string.IsNullOrEmpty(PluginContext.Operations.TryGetOrderExternalDataByKey(order, "GuestInfo")))
            {
                throw new PaymentActionFailedException(
                    string.Format(Properties.Resource.DordevioBonusesPaymentProcessorUseWithotCheckinError, paymentName));
            }
        }

        /// <summary>
        /// Calls after payment item is added to order. 
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService
            operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var info = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "GuestInfo");
                if (string.IsNullOrEmpty(info))
                {
                    return;
                }

                // A transaction must already be recorded on the order; its id is sent back so the
                // service updates that transaction instead of making a new one.
                var transactionData = order.TryGetOrderExternalDataByKey("AddedTransactionId");
                int? transactionId = null;
                if (!string.IsNullOrEmpty(transactionData))
                {
                    var transaction = JsonConvert.DeserializeObject<Transaction>(transactionData);
                    transactionId = transaction.TransactionId;
                }
                else
                {
                    throw new ArgumentException("In payment context transaction id can't be null", nameof(transactionId));
                }

                var guest = new PelveTo.Dto.GetGuest.GuestRegistrationResponse();
                if (!string.IsNullOrEmpty(info))
                {
                    guest = JsonConvert.DeserializeObject<PelveTo.Dto.GetGuest.GuestRegistrationResponse>(info);
                }

                // Returns early when the helper reports a bonus payment item, so the balance
                // window and the transaction are skipped.
                if (LoyaltyHelper.GetPaymentItem(order, PelveTo.Models.PaymentProcessorTypes.Bonuses, out var paymentItemBonus))
                {
                    return;
                }

                var discountsAndGiftsInfo = LoyaltyHelper.GetDiscountsAndGiftsInfo(order, guest.Id);
                // The write-off limit comes from the loyalty service's discounts and gifts
                // response for this guest.
                var totalForWriteoff = discountsAndGiftsInfo.WithdrawBonusLimit;

                // Blocks on the balance window; the amount the cashier enters is read from
                // ShowBalanceWindow afterwards.
                LoyaltyProvider.ShowBalance(viewManager, guest, order, totalForWriteoff);

                var bonusPaymentType = LoyaltyHelper.GetDordevioPaymentType(PelveTo.Models.PaymentProcessorTypes.Bonuses);

                var bonusesToWriteOff = Convert.ToDecimal(LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff);

                // Caps the write-off at the order total. Example: 500 bonuses on a 320 order
                // writes off 320.
                if (bonusesToWriteOff > order.ResultSum)
                {
                    bonusesToWriteOff = order.ResultSum;
                }

                // The order is fetched again before each edit, because an edit changes the order
                // and a stale copy would cause an entity-modified error.
                order = PluginContext.Operations.GetOrderById(order.Id);

                // The same value is used as the sum and both limits of the bonus payment item.
                operationService.ChangePaymentItemSum(bonusesToWriteOff, bonusesToWriteOff, bonusesToWriteOff,
                    order.Payments.FirstOrDefault(p => p.Type.Id == bonusPaymentType.Id), order, LoyaltyProvider.Credentials);

                order = PluginContext.Operations.GetOrderById(order.Id);
                operationService.AddOrderExternalDataWithRetries("AddedBonuses",
                    bonusesToWriteOff.ToString(), sendToRMS: false, credentials: LoyaltyProvider.Credentials, order: order);

                PluginContext.Log.Info($"{LoyaltyProvider.Source}Payment item for the amount {bonusesToWriteOff} was added to order {order.Number}");

                // When the window was closed, the sum is still applied to the order but no
                // transaction is sent to the service.
                if (LoyaltyProvider.ShowBalanceWindow.WindowWasClosed)
                {
                    return;
                }

                var itemConverter = new ItemConverter(order, true);

                LoyaltyHelper.FillDiscountsForItems(order, itemConverter.ResultList);

                // The request takes the capped bonusesToWriteOff, the same sum as the payment item.
                var request = LoyaltyHelper.CreateTransactionRequest(order, guest.Id, transactionId, bonusesToWriteOff);

                // Blocks synchronously on the async call; the payment hook waits until the service
                // answers.
                var transactionResult = ApiClient.Instance.PostRequestAsync<MakeOrUpdateTransactionRequest, Transaction>(request,
                    "loyalty/transaction/makeorupdate", "OnPaymentAdded", false, false, true).Result;
                if (transactionResult != null)
                {
                    // Popups and windows from the service are shown only when it sent at least one
                    // of them.
                    if (transactionResult.ShowInfo.Windows != null || transactionResult.ShowInfo.Popup != null)
                    {
                        CustomInfoViewHandler.Handle(transactionResult.ShowInfo, order.Id);
                    }

                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // The whole transaction response is stored on the order so the next call can
                    // read its TransactionId.
                    operationService.AddOrderExternalDataWithRetries("AddedTransactionId",
                        JsonConvert.SerializeObject(transactionResult), sendToRMS: false, credentials: LoyaltyProvider.Credentials, order: order);
                }
            }
            catch (Resto.Front.Api.Exceptions.EntityModifiedException ex)
            {
                PluginContext.Log.Error($"{LoyaltyProvider.Source}[{nameof(OnPaymentAdded)}] - Get entity modifier exception:\n{ex}");
                // Entity-modified errors are rethrown as they are so the front can treat them as
                // concurrent edits; everything else becomes a payment failure.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{LoyaltyProvider.Source}[{nameof(OnPaymentAdded)}] - error:\n{ex}");
                // Wraps the error so the cashier sees a payment failure message that includes the
                // original error text.
                throw new PaymentActionFailedException(
                    string.Format(Properties.Resource.DordevioBonusesPaymentProcessorAddPaymentError, PaymentSystemName, ex.Message));
            }
        }

        /// <summary>
        /// Calls after payment item is added to order and is paid.
        /// </summary>
        /// <param name="sum">Payment item sum</param>
        /// <param name="paymentItem">Added payment item</param>
        /// <param name="transactionId">Transaction id</param>
        /// <param name="pointOfSale">Point of sale</param>
        /// <param name="cashier">User (cashier) who made payment</param>
        /// <param name="operationService">IOperationService for processing the order</param>
        /// <param name="printer">Printer for fiscal receipts</param>
        /// <param name="viewManager"></param>
        /// <param name="context">Additional data about payment</param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            ///Пустая заглушка, нужна для оплаты, которая происходит без процессинга
        }

        /// <summary>
        /// Cancel payment after checking
        /// </summary>
        /// <param name="sum">Cancelled sum</param>
        /// <param name="orderId">Cancelled order id</param>
        /// <param name="paymentTypeId">Payment type id</param>
        /// <param name="transactionId">Operation id</param>
        /// <param name="pointOfSale">Point of sale</param>
        /// <param name="cashier">User (cashier) who made cancellation</param>
        /// <param name="printer">Printer for fiscal receipts</param>
        /// <param name="viewManager"></param>
        /// <param name="context">Additional data</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Informs the possibility of processing a corresponding payment item without user interaction
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // Always true, so the front never needs cashier input to process this payment type.
            return true;
        }

        /// <summary>
        /// Payment item that pay through plugin (Create by external link or through payment processor) can be deleted.
        /// Method called, when transaction has already been submitted for processing
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService
            operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        ///<inheritdoc cref="IPaymentProcessor"/>
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        ///<inheritdoc cref="IPaymentProcessor"/>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
           IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public string PaymentSystemKey => "Dordevio";
        public string PaymentSystemName => "Dordevio payment";
    }
}
