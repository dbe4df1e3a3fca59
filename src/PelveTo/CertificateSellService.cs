/*
 * Tracks gift certificates sold inside orders by keeping a JSON list of certificate id and order
 * item id pairs in the order's "SellingCertificateData" external data. SellCertificate reads a
 * number from the keyboard or a scanner, checks it with the loyalty API, adds the configured sale
 * dish priced at the certificate's nominal, and appends the pair to the list. A subscription to
 * order changes removes pairs whose items were deleted or are gone. When an order is split across
 * cash registers, the ids of split orders that should drop the data go into a shared static set,
 * and DeleteExternalDataFromSplittedOrder later removes the data from each queued order when it is
 * called with an edit session.
 */
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dto.Certificate;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace PluginInstance.PelveTo
{
    public class CertificateSellService: IDisposable
    {
        /// <summary>
        /// Holds both notification subscriptions so that Dispose ends them together.
        /// </summary>
        private readonly CompositeDisposable _subscribers;
        /// <summary>
        /// Static and shared by all instances and by the static delete method: it holds the ids of
        /// split orders whose certificate data still needs deleting. An id is added in
        /// OnOrderSplitted and is removed only after a successful delete.
        /// </summary>
        static HashSet<Guid> _ordersWithSoldCertificateExternalDataToDelete;
        
        public CertificateSellService()
        {
            // Each new instance replaces the shared set with an empty one, so any ids queued
            // before are dropped.
            _ordersWithSoldCertificateExternalDataToDelete = new HashSet<Guid>();
            _subscribers = new CompositeDisposable();
            // Only non-removal events for orders that currently carry certificate data reach the
            // pruning handler, so orders without the key are filtered out before any JSON parsing.
            _subscribers.Add(PluginContext.Notifications.OrderChanged
                .Where(e => e.EventType != Resto.Front.Api.Data.Common.EntityEventType.Removed)
                .Where(e => !String.IsNullOrEmpty(e.Entity.TryGetOrderExternalDataByKey("SellingCertificateData")))
                .Select(e => e.Entity)
                .Subscribe(OnOrderWithSellingCertificateChanged));

            // The split event carries the source order, the ids of the resulting orders and the
            // user, and only the ids are used.
            _subscribers.Add(PluginContext.Notifications.OrderSplittedByCashRegisters
                .Subscribe(OnOrderSplitted));
        }
        /// <summary>
        /// Meant to be called with an operation service able to edit the order. It does nothing
        /// unless OnOrderSplitted queued the order's id.
        /// </summary>
        public static void DeleteExternalDataFromSplittedOrder(IOperationService operationService, IOrder order)
        {
            try
            {
                if(!_ordersWithSoldCertificateExternalDataToDelete.Contains(order.Id)) return;
                // Reloads the order through the given service so the delete acts on its current
                // version rather than on the passed-in snapshot.
                order = operationService.GetOrderById(order.Id);
                operationService.DeleteOrderExternalData("SellingCertificateData", order, LoyaltyProvider.Credentials);
                // The id leaves the set only after the delete succeeded. If the delete throws, the
                // catch logs it and the id stays queued for a later call.
                _ordersWithSoldCertificateExternalDataToDelete.Remove(order.Id);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Got error in DeleteExternalDataFromSplittedOrder", exception);
            }
        }

        private void OnOrderSplitted(
            (IOrder, Guid[], Resto.Front.Api.Data.Security.IUser) orderSplittedContext
        )
        {
            try
            {
                List<IOrder> splittedOrders = orderSplittedContext.Item2
                    .Select(id => PluginContext.Operations.GetOrderById(id))
                    .ToList();
                // In each of orders that were split by cash register we have key "SellingCertificateData", so data should be deleted
                if (splittedOrders.Any(o => String.IsNullOrEmpty(o.TryGetOrderExternalDataByKey("SellingCertificateData")))) return;

                // The check above makes sure each split order has the key, and the list is read
                // from the first one.
                string externalDataString = splittedOrders.FirstOrDefault().TryGetOrderExternalDataByKey("SellingCertificateData");
                List<SellingCertificate> soldCertificates = JsonConvert.DeserializeObject<List<SellingCertificate>>(externalDataString);
                
                // Any of orders with sold certificates can stay in current cash register
                // the rest should be removed from this cash register
                foreach (IOrder order in splittedOrders.Where(order => 
                    order.Items.Any(i => soldCertificates.Any(c => c.OrderItemId == i.Id))))
                {
                    // Only the first order holding a sold certificate item is taken out of the
                    // list, so it keeps its data. The break also stops enumerating the Where over
                    // the list right after the list was modified, which would otherwise throw.
                    // Example: a split into A, B and C, where B and C hold certificate items,
                    // keeps B and queues A and C.
                    splittedOrders.Remove(order);
                    break;
                }
                // Every remaining order id is queued for DeleteExternalDataFromSplittedOrder, and
                // the set ignores an id that is already queued.
                splittedOrders.ForEach(o =>
                        _ordersWithSoldCertificateExternalDataToDelete.Add(o.Id)
                    );
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Got error in OnOrderSplitted", exception);
            }
        }

        /// <summary>
        /// Drops list entries whose order items no longer count, and writes the list back only if
        /// something was dropped.
        /// </summary>
        private void OnOrderWithSellingCertificateChanged(IOrder order)
        {
            try
            {
                string externalDataString = order.TryGetOrderExternalDataByKey("SellingCertificateData");
                List<SellingCertificate> sellingCertificates = JsonConvert.DeserializeObject<List<SellingCertificate>>(externalDataString);
                
                // Remove removed items
                int removedItemsCount = sellingCertificates.RemoveAll(
                    certificate => 
                        order.Items.Any(i => i.Id == certificate.OrderItemId && i.Deleted)
                        || order.Items.All(i => i.Id != certificate.OrderItemId));
                // An entry goes if its item is marked deleted or if no item with its id is left.
                // Example: with entries for items X and Y, X deleted and Y missing, the count is 2
                // and both entries go. With a count of 0 the handler exits without writing.
                if (removedItemsCount == 0) return;

                // When the order is open on the current edit screen, it is changed through that
                // screen's edit session from TryEditCurrentOrder, using the session's order and
                // operation service.
                IOrderEditScreen orderEditScreen = PluginInstance.CurrentScreen as IOrderEditScreen;
                if (orderEditScreen != null && orderEditScreen.Order.Id == order.Id)
                {
                    PluginContext.Operations.TryEditCurrentOrder(tuple =>
                    {
                        // The false argument is sendToRMS, as named in AddSellingCertificateDish's
                        // call, and the pruned list replaces the stored value.
                        tuple.Item2.AddOrderExternalDataWithRetries(
                            "SellingCertificateData", 
                            JsonConvert.SerializeObject(sellingCertificates),
                            false,
                            tuple.Item1,
                            LoyaltyProvider.Credentials);
                    });
                    return;
                }
                // Otherwise the order is reloaded to its current version before the data is
                // written through the plugin-wide operations.
                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Operations.AddOrderExternalDataWithRetries(
                        "SellingCertificateData", 
                        JsonConvert.SerializeObject(sellingCertificates),
                        false,
                        order,
                        LoyaltyProvider.Credentials);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error("Got error in OnOrderWithSellingCertificateChanged", exception);
            }
        }

        /// <summary>
        /// Sells one certificate into the given order: it reads the number, checks with the loyalty
        /// API that the certificate can be sold, then adds the sale dish. Any exception, including
        /// those from the blocking API call and the dish step, goes to HandleExceptionHelper with
        /// the view manager.
        /// </summary>
        public void SellCertificate(IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            try
            {
                // The result is cast to IInputDialogResult, so a result of any other type becomes
                // null and falls to the default branch, ending the sale.
                IInputDialogResult inputResult = viewManager.ShowExtendedKeyboardDialog(
                    "PluginInstance",
                    string.Empty,
                    true,
                    Int32.MaxValue,
                    false,
                    false,
                    false,
                    true) as IInputDialogResult;

                string inputCertificateNumber = string.Empty;
                switch (inputResult) {
                    case BarcodeInputDialogResult barcodeInputDialogResult:
                        inputCertificateNumber = barcodeInputDialogResult.Barcode;
                        break;
                    case StringInputDialogResult stringInputDialogResult:
                        inputCertificateNumber = stringInputDialogResult.Result;
                        break;
                    default:
                        return;
                }

                GetCertificateRequest getCertificateRequest = new GetCertificateRequest(inputCertificateNumber, isForSale: true);
                // Blocks on the asynchronous post with Result until the loyalty API answers.
                GetCertificateResponse response = ApiClient.Instance
                    .PostRequestAsync<GetCertificateRequest, GetCertificateResponse>(
                        getCertificateRequest, 
                        "loyalty/certificate/get",
                        nameof(SellCertificate),
                        false,
                        false,
                        false).Result;
                // A certificate not flagged for sale is reported with its number, and nothing is
                // added to the order.
                if(!response.ForSale)
                {
                    viewManager.ShowErrorPopup(string.Format(Properties.Resource.CertificateSellServiceCerticateUnavailableForSell, inputCertificateNumber));
                    return;
                }
                AddSellingCertificateDish(response, inputCertificateNumber, viewManager, operationService, order);
            }
            catch (Exception exception)
            {
                HandleExceptionHelper.Handle(exception, nameof(SellCertificate), viewManager);
            }
        }
        private void AddSellingCertificateDish(
            GetCertificateResponse certificate,
            string inputCertificateNumber,
            IViewManager viewManager,
            IOperationService operationService,
            IOrder order)
        {
            // Guid.Parse throws on a malformed DishGuid setting, and that exception reaches
            // SellCertificate's catch.
            IProduct saleOfCertificateProduct = PluginContext.Operations.TryGetProductById(
                Guid.Parse(PluginInstance.CurrentPluginSettings.SaleOfCertificates.DishGuid));
            if (saleOfCertificateProduct == null)
            {
                viewManager.ShowErrorPopup(
                    String.Format(Properties.Resource.CertificateSellServiceProductForRefillNotFoundError, 
                    PluginInstance.CurrentPluginSettings.SaleOfCertificates.DishGuid));
                return;
            }
            // Adds one unit to the order's first guest, with the certificate nominal as the last
            // argument, which the log below reports as the sum. First throws if the order has no
            // guests.
            IOrderProductItem orderProductItem = operationService.AddOrderProductItem(
                1m,
                saleOfCertificateProduct,
                order,
                order.Guests.First(),
                null,
                LoyaltyProvider.Credentials,
                OrderItemCourse.EMPTYVALUE,
                certificate.Nominal);
            PluginContext.Log.Info($"Successfully added certificate sell product {orderProductItem.Product.Name}, sum {certificate.Nominal}, result sum {orderProductItem.ResultSum}");
            
            // Reloads the order after adding the item so that the comment, set to the certificate
            // number, is applied to its current version.
            order = PluginContext.Operations.GetOrderById(order.Id);
            operationService.ChangeOrderItemComment(
                inputCertificateNumber,
                order,
                orderProductItem,
                LoyaltyProvider.Credentials);
            
            string externalDataString = order.TryGetOrderExternalDataByKey("SellingCertificateData");
            // An order with no certificate data yet starts a new list; otherwise the new pair is
            // appended to the stored ones.
            var sellingCertificates = !String.IsNullOrEmpty(externalDataString) 
                ? JsonConvert.DeserializeObject<List<SellingCertificate>>(externalDataString)
                : new List<SellingCertificate>();
            sellingCertificates.Add(
                new SellingCertificate(
                    id: certificate.Id, 
                    orderItemId: orderProductItem.Id));
            // Reloads once more after the comment change before the whole list is written back.
            order = PluginContext.Operations.GetOrderById(order.Id);
            operationService.AddOrderExternalDataWithRetries(
                "SellingCertificateData",
                value: JsonConvert.SerializeObject(sellingCertificates),
                sendToRMS: false,
                order: order,
                credentials: LoyaltyProvider.Credentials);
        }
        /// <summary>
        /// Ends both subscriptions; the static set and its queued ids are kept.
        /// </summary>
        public void Dispose()
        {
            _subscribers?.Dispose();
        }
    }
}
