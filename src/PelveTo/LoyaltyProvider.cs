/*
 * Connects POS orders to a loyalty service. Guest check-in binds a client to the order and saves
 * the guest data as order external data. A discounts response from the service becomes added gift
 * products and selective flexible-sum discounts on order lines. Check-out reverses this: it
 * deletes the stored keys and the configured loyalty discount in one edit session, then removes
 * the order's clients. The order is fetched again by id before most changes, because each change
 * leaves an earlier copy stale. The remaining methods open the plugin's WPF dialogs on the UI
 * dispatcher and keep the last opened window in a static property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using LormeDor.Front.UI;
using Newtonsoft.Json;
using PluginInstance.Methods.SetOrderLogic.SetOrderDTO;
using PluginInstance.PelveTo.Dto.DiscountsAndGifts;
using PluginInstance.PelveTo.Dto.GetGuest;
using PluginInstance.PelveTo.Wpf;
using PluginInstance.PelveTo.Wpfs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo
{
    public static class LoyaltyProvider
    {
        /// <summary>
        /// UncheckinGuest deletes eight of these keys from the order's external data.
        /// SellingCertificateExternalDataKey, SplittedOrderExternalDataKey and PaymentAddedByPlugin
        /// are left in place.
        /// </summary>
        public const string ConfirmedTransactionKey = "ConfirmedTransaction";
        public const string TransactionId = "TransactionId";
        public const string AddedTransactionIdKey = "AddedTransactionId";
        public const string AddedBonuses = "AddedBonuses";
        public const string GuestInfoKey = "GuestInfo";
        public const string PromocodeExternalDataKey = "PromocodeData";
        public const string GiftsIdsInOrdersKey = "GiftsIdsInOrders";
        public const string AppliedCertificateExternalDataKey = "CertificateData";
        public const string SellingCertificateExternalDataKey = "SellingCertificateData";
        public const string SplittedOrderExternalDataKey = "SplittedOrder";
        public const string PaymentAddedByPlugin = "PaymentAddedByPlugin";
        public const string IconGeometryPath = "M57 328.5C57 344.24 44.2401 357 28.5 357C12.7599 357 0 344.24 0 328.5C0 312.76 12.7599 300 28.5 300C32.1886 300 35.7135 300.701 38.949 301.976L95.1116 242.462C93.1222 238.574 92 234.168 92 229.5C92 213.76 104.76 201 120.5 201C136.24 201 149 213.76 149 229.5C149 230.365 148.961 231.222 148.886 232.067L223.644 278.207C228.872 271.968 236.723 268 245.5 268C248.553 268 251.494 268.48 254.252 269.369L305.108 189.385C299.505 184.181 296 176.75 296 168.5C296 152.76 308.76 140 324.5 140C340.24 140 353 152.76 353 168.5C353 184.24 340.24 197 324.5 197C324.323 197 324.146 196.998 323.969 196.995L269.983 281.902C272.534 286.172 274 291.165 274 296.5C274 312.24 261.24 325 245.5 325C230.136 325 217.611 312.842 217.022 297.622L140.127 250.164C135.017 255.02 128.106 258 120.5 258C116.746 258 113.161 257.274 109.878 255.955L53.8044 315.375C55.8462 319.303 57 323.767 57 328.5Z M321.5 57C337.24 57 350 44.2401 350 28.5C350 12.7599 337.24 0 321.5 0C305.76 0 293 12.7599 293 28.5C293 35.5388 295.552 41.9816 299.78 46.9539L227.16 172.782C225.023 172.271 222.793 172 220.5 172C215.783 172 211.333 173.146 207.414 175.175L159.926 129.277C160.626 126.805 161 124.196 161 121.5C161 105.76 148.24 93 132.5 93C116.76 93 104 105.76 104 121.5C104 123.525 104.211 125.501 104.613 127.406L47.9477 160.666C42.8552 155.911 36.0175 153 28.5 153C12.7599 153 0 165.76 0 181.5C0 197.24 12.7599 210 28.5 210C44.2401 210 57 197.24 57 181.5C57 180.53 56.9516 179.572 56.857 178.628L115.373 144.281C120.141 147.872 126.072 150 132.5 150C138.178 150 143.467 148.34 147.911 145.478L193.99 190.016C192.706 193.261 192 196.798 192 200.5C192 216.24 204.76 229 220.5 229C236.24 229 249 216.24 249 200.5C249 194.363 247.061 188.68 243.761 184.029L317.256 56.6861C318.64 56.8929 320.058 57 321.5 57Z";
        public const int DefaultGuestId = 0;
        /// <summary>
        /// Prefix for log lines written by this class.
        /// </summary>
        public static readonly string Source = "[PelveTo.LoyaltyProvider]:";
        /// <summary>
        /// Evaluated once, when the class is first used. Every order change in this class runs
        /// under these credentials, those of the PIN in the LoyaltyPin setting.
        /// </summary>
        public static readonly ICredentials Credentials = PluginContext.Operations.AuthenticateByPin(PluginInstance.ConfigService.LoyaltyPin.Value);

        /// <summary>
        /// Each Show method below replaces the matching property with the window it opens, so the
        /// property holds the last one opened. Only this class can set it.
        /// </summary>
        public static GuestRegistrationForm GuestRegistrationWindow { get; private set; }
        public static ShowBalance ShowBalanceWindow { get; private set; }
        public static PromocodeItemsView PromocodeItemsWindow { get; private set; }
        public static CheckTransactionView CheckTransactionView { get; private set; }
        public static CertificateView CertificateView { get; private set; }

        /// <summary>
        /// Looked up again on every read from the DiscountId string in the loyalty settings.
        /// Guid.Parse throws if that string is not a GUID, and the lookup can return null when no
        /// discount type has that id.
        /// </summary>
        public static IDiscountType DordevioDiscountType
        {
            get { return PluginContext.Operations.TryGetDiscountTypeById(Guid.Parse(PluginInstance.CurrentPluginSettings.Loyalty.DiscountId)); }
        }

        /// <summary>
        /// Blocks on the async guest lookup with .Result, so the calling thread waits for the
        /// service. A failed lookup surfaces as an exception, which .Result wraps in an
        /// AggregateException. It goes to HandleExceptionHelper and no balance popup is shown.
        /// </summary>
        public static void BalanceCheck(Resto.Front.Api.Data.View.IInputDialogResult balanceCheckDialogResult, IViewManager viewManager)
        {
            try
            {
                var guestInfo = LoyaltyHelper.GetGuestInfoByInputResultAsync(balanceCheckDialogResult).Result;
                viewManager.ShowOkPopup("Pelveto", string.Format(Properties.Resource.LoyaltyProviderGuestBalanceMessage, guestInfo.Name, guestInfo.TotalBalance, PluginInstance.RestaurantCurrency));
            }
            catch (Exception e)
            {
                HandleExceptionHelper.Handle(e, nameof(BalanceCheck), viewManager);
            }
        }

        /// <summary>
        /// Finds the guest from the dialog input, then finds or creates the matching POS client
        /// through LoyaltyHelper. It binds that client to the order and saves the guest data as
        /// JSON under GuestInfoKey. When MakeDiscountAfterCheckin is on, it then requests discounts
        /// and gifts for the order and applies them through CheckLoyaltyResponse.
        /// </summary>
        public static void GuestCheckin(Resto.Front.Api.Data.View.IInputDialogResult checkinDialogResult, IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            try
            {
                var guestInfo = LoyaltyHelper.GetGuestInfoByInputResultAsync(checkinDialogResult).Result;
                var client = LoyaltyHelper.GetOrCreateOrChangeInfoClientByPhone(guestInfo, operationService);

                if (operationService.AddClientToOrder(order, client, Credentials))
                {
                    PluginContext.Log.Info($"{Source}Client {client.Name} {client.Surname} was successfully binding to order {order.Number}");
                    PluginContext.Operations.AddNotificationMessage(string.Format(Properties.Resource.LoyaltyProviderSuccessAddGuestMessage, client.Name, client.Surname, order.Number), "Pelveto");
                    
                    // Fetched again so that the external data write and the discount request see
                    // the order after the client was added.
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // Stored with sendToRMS false. UncheckinGuest later reads this entry to name
                    // the guest in its notification.
                    operationService.AddOrderExternalDataWithRetries(GuestInfoKey, JsonConvert.SerializeObject(guestInfo), false, order, Credentials);

                    if (!PluginInstance.CurrentPluginSettings.Loyalty.MakeDiscountAfterCheckin)
                        return;
                    // The request is made for the fetched order and the guest's loyalty id.
                    CheckLoyaltyResponse(LoyaltyHelper.GetDiscountsAndGiftsInfo(order, guestInfo.Id, null), operationService, order);
                    return;
                }
                // Reached when AddClientToOrder returns false. The user gets an error message, and
                // nothing further is written to the order.
                PluginContext.Log.Warn($"{Source}Failed binding client to order {order.Number}(");
                PluginContext.Operations.AddErrorMessage(string.Format(Properties.Resource.LoyaltyProviderErrorAddGuestMessage, order.Number), "Pelveto");
            }
            catch (Exception e)
            {
                HandleExceptionHelper.Handle(e, nameof(GuestCheckin), viewManager);
            }
        }

        /// <summary>
        /// Applies a discounts response in two steps. First, gift products missing from the order
        /// are added, and their new line ids are written back into the response items. Then the
        /// items' discounts are grouped by type and applied. A null response is only logged. Any
        /// other failure is shown to the user for three seconds.
        /// </summary>
        public static void CheckLoyaltyResponse(MakeDiscountsResponse makeDiscountsResponse, IOperationService operationService, IOrder order)
        {
            try
            {
                if (makeDiscountsResponse == null)
                {
                    PluginContext.Log.Warn($"Make discounts response is null, for order id: {order.Id} number: {order.Number}");
                    return;
                }

                // Must run first: it sets ItemId on newly added gift items, and
                // FillOrderItemsDiscountsDictionary uses ItemId to find those lines in the order.
                CheckAndAddGiftedProductFromResponse(order, operationService, makeDiscountsResponse.Order.Items);

                // Fetched again because gift lines may have been added, and the discount step must
                // see them.
                order = operationService.GetOrderById(order.Id);

                FillOrderItemsDiscountsDictionary(order, makeDiscountsResponse.Order.Items, operationService);
            }
            catch (Exception err)
            {
                // makeDiscountsResponse.Order is read again here and may be null.
                operationService.AddErrorMessage(
                    string.Format(Properties.Resource.LoyaltyProviderAddDiscountToOrderErrorMessage,
                    makeDiscountsResponse.Order?.DiscountSumStr,
                    err.InnerException != null ? err.InnerException.Message : err.Message),
                    "Pelveto",
                    TimeSpan.FromSeconds(3));
            }
        }

        /// <summary>
        /// Groups the response's discounts by POS discount type into (order item id, sum) pairs,
        /// then applies them. Skipped: response items with no discounts or no matching order line,
        /// unknown discount types, and types that are not both selective and flexible-sum. Example:
        /// item A with 10.005 and item B with 5 under type D give D -&gt; [(A, 10.01), (B, 5)].
        /// </summary>
        private static void FillOrderItemsDiscountsDictionary(IOrder order, IList<Item> orderItemsResponse, IOperationService operationService)
        {
            try
            {
                var discountItemsWithOrderIdAndSum = new Dictionary<IDiscountType, List<(Guid, decimal)>>();

                foreach (var responseItem in orderItemsResponse)
                {
                    if (responseItem.Discounts.Any())
                    {
                        // Guid.Parse throws when a response item that has discounts carries an
                        // empty or malformed ItemId. The catch below logs the exception and passes
                        // it on.
                        var foundOrderItem = order.Items.FirstOrDefault(i => i.Id.Equals(Guid.Parse(responseItem.ItemId)));

                        if (foundOrderItem != null)
                        {
                            foreach (var disc in responseItem.Discounts)
                            {
                                var discountType = operationService.TryGetDiscountTypeById(Guid.Parse(disc.DiscountId));

                                if (discountType == null)
                                {
                                    PluginContext.Log.Warn("Can't find discount type by id " + disc.DiscountId + "!");
                                    continue;
                                }

                                if (!discountType.CanApplySelectively || !discountType.DiscountByFlexibleSum) continue;
                                // AwayFromZero turns 2.345 into 2.35, where the default banker's
                                // rounding would give 2.34.
                                var itemSum = Math.Round(disc.DiscountSum, 2, MidpointRounding.AwayFromZero);
                                // The first item for a discount type creates that type's list.
                                // Later items append to it.
                                if (!discountItemsWithOrderIdAndSum.TryGetValue(discountType, out var itemsWithDiscount))
                                {
                                    discountItemsWithOrderIdAndSum.Add(discountType, new List<(Guid, decimal)> { (foundOrderItem.Id, itemSum) });
                                    continue;
                                }

                                itemsWithDiscount.Add((foundOrderItem.Id, itemSum));
                            }
                        }
                    }
                }

                // Called even when nothing was collected; an empty dictionary changes nothing.
                AddDiscountsToOrderItems(order, operationService, discountItemsWithOrderIdAndSum);
            }
            catch (Exception e)
            {
                // Logged here, then passed on, so CheckLoyaltyResponse tells the user.
                PluginContext.Log.Error($"Got {e.GetType()} in {nameof(FillOrderItemsDiscountsDictionary)}", e);
                throw;
            }
        }

        /// <summary>
        /// For each discount type, makes sure the order carries that discount, then sets the
        /// per-line sums with ChangeSelectiveDiscount. The order is fetched again before both
        /// calls, because the previous change makes the held copy stale.
        /// </summary>
        private static void AddDiscountsToOrderItems(IOrder order, IOperationService operationService, Dictionary<IDiscountType,List<(Guid,decimal)>> discountItemsWithOrderIdAndSum)
        {
            foreach (var keyValue in discountItemsWithOrderIdAndSum)
            {
                order = PluginContext.Operations.GetOrderById(order.Id);
                ApplyDiscountToOrderIfItNotContainHer(order, operationService, keyValue.Key);
                order = PluginContext.Operations.GetOrderById(order.Id);
                operationService.ChangeSelectiveDiscount(keyValue.Value, order, keyValue.Key, Credentials);
            }
        }

        /// <summary>
        /// Adds the discount with a flexible sum of 1 only when the order has no discount of this
        /// type. An existing one is left as it is, and the per-line sums are set afterwards in
        /// AddDiscountsToOrderItems.
        /// </summary>
        private static void ApplyDiscountToOrderIfItNotContainHer(IOrder order, IOperationService operationService, IDiscountType appliedDiscount)
        {
            if (!order.Discounts.Any(d => d.DiscountType.Id.Equals(appliedDiscount.Id)))
            {
                operationService.AddFlexibleSumDiscount(decimal.One, appliedDiscount, order, Credentials);
            }
        }

        /// <summary>
        /// Adds the response's gift products to the order. It saves, as JSON under
        /// GiftsIdsInOrdersKey, the list from LoyaltyHelper.GetGiftedOrderItemsIds with the new
        /// line ids appended. A failure on one item is logged and shown, and the loop goes on to
        /// the next item.
        /// </summary>
        private static void CheckAndAddGiftedProductFromResponse(IOrder order, IOperationService operationService, IList<Item> orderItemsResponse)
        {
            var giftedOrderItemIds = LoyaltyHelper.GetGiftedOrderItemsIds(order);
            foreach (var orderItem in orderItemsResponse)
            {
                try
                {
                    // Items with an ItemId refer to existing order lines, the same ids
                    // FillOrderItemsDiscountsDictionary matches. Only items without one are added
                    // here.
                    if (!string.IsNullOrEmpty(orderItem.ItemId))
                        continue;

                    // A null IsGiftItem is treated the same as false.
                    if (!orderItem.IsGiftItem.HasValue)
                        continue;

                    if (!orderItem.IsGiftItem.Value)
                        continue;

                    var giftedProduct = operationService.TryGetProductById(Guid.Parse(orderItem.ProductId));
                    if (giftedProduct == null)
                    {
                        operationService.AddErrorMessage(string.Format(Properties.Resource.LoyaltyProviderIncorrectGiftProductIdError, orderItem.ProductId), "Pelveto", TimeSpan.FromSeconds(3));
                        continue;
                    }
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // The gift goes to the order's first guest, in the count from the response. If
                    // the order has no guests, First() throws and the catch below reports it.
                    var addedOrderProduct = operationService.AddOrderProductItem(Convert.ToDecimal(orderItem.Count), giftedProduct, order, order.Guests.First(), credentials: Credentials);
                    giftedOrderItemIds.Add(addedOrderProduct.Id);
                    // Written back into the response item so its discounts can be matched to this
                    // new line in FillOrderItemsDiscountsDictionary.
                    orderItem.ItemId = addedOrderProduct.Id.ToString();
                    operationService.AddNotificationMessage(string.Format(Properties.Resource.LoyaltyProviderSuccessAddGiftProductMessage, order.Number, giftedProduct.Name), "Pelveto", TimeSpan.FromSeconds(3));
                }
                catch (Exception err)
                {
                    PluginContext.Log.Error($"Got {err.GetType()} in {nameof(CheckAndAddGiftedProductFromResponse)}", err);
                    operationService.AddErrorMessage(string.Format(Properties.Resource.LoyaltyProviderAddingGiftProductIdError, orderItem.ProductId, err.InnerException != null ? err.InnerException.Message : err.Message), "PelveTo", TimeSpan.FromSeconds(3));
                }
            }
            order = PluginContext.Operations.GetOrderById(order.Id);
            // Written even when no gift was added, and then it stores the list as it was read.
            operationService.AddOrderExternalDataWithRetries(GiftsIdsInOrdersKey, JsonConvert.SerializeObject(giftedOrderItemIds), false, order, Credentials);
        }

        /// <summary>
        /// Every external data deletion and the loyalty discount removal are sent in one edit
        /// session. Clients are removed only after that session succeeds. False when a change
        /// failed.
        /// </summary>
        public static bool UncheckinGuest(IOrder order, IOperationService operationService)
        {
            // Read before the edit session deletes it, so the success notification can still show
            // the guest's name.
            var orderExternalDataGuestInfo = order.TryGetOrderExternalDataByKey(GuestInfoKey);
            GuestRegistrationResponse registrationResponse = null;
            if (!string.IsNullOrEmpty(orderExternalDataGuestInfo))
            {
                registrationResponse = JsonConvert.DeserializeObject<GuestRegistrationResponse>(orderExternalDataGuestInfo);
            }

            var editSession = operationService.CreateEditSession();
            editSession.DeleteOrderExternalData(GuestInfoKey, order);
            editSession.DeleteOrderExternalData(ConfirmedTransactionKey, order);
            editSession.DeleteOrderExternalData(AddedBonuses, order);
            editSession.DeleteOrderExternalData(AddedTransactionIdKey, order);
            editSession.DeleteOrderExternalData(TransactionId, order);
            editSession.DeleteOrderExternalData(PromocodeExternalDataKey, order);
            editSession.DeleteOrderExternalData(GiftsIdsInOrdersKey, order);
            editSession.DeleteOrderExternalData(AppliedCertificateExternalDataKey, order);

            // Only the first discount of the configured loyalty type is deleted. Each use of
            // DordevioDiscountType runs a new settings lookup.
            if (order.Discounts.Any(d => d.DiscountType.Equals(DordevioDiscountType)))
            {
                editSession.DeleteDiscount(order.Discounts.First(d => d.DiscountType.Equals(DordevioDiscountType)), order);
            }

            try
            {
                // All queued deletions are applied together. If this throws, no client is removed
                // and the method returns false.
                operationService.SubmitChanges(editSession, Credentials);

                // Each removal is made on the order as it is now, since every change makes the
                // previous copy stale.
                order = operationService.GetOrderById(order.Id);
                if (order.CustomerIds.Any())
                    foreach (var clientId in order.CustomerIds)
                        operationService.RemoveOrderClient(operationService.GetOrderById(order.Id), operationService.GetClientById(clientId), Credentials);
            }
            catch (Exception e)
            {
                HandleExceptionHelper.Handle(e, nameof(UncheckinGuest));
                return false;
            }
            // The notification is shown only when the changes succeeded. Name and surname are null
            // when no guest data was stored.
            PluginContext.Operations.AddNotificationMessage(string.Format(Properties.Resource.LoyaltyProviderSuccessfullyChecoutGuestMessage, registrationResponse?.Name, registrationResponse?.Surname), "PelveTo");
            return true;
        }

        /// <summary>
        /// Repeats check-out in the background until UncheckinGuest reports success. It waits one
        /// second after a failed check-out or an EntityAlreadyInUseException. The current order is
        /// acted on only while the current screen is an order edit screen; on other screens the
        /// loop keeps checking.
        /// </summary>
        public static async Task TryUncheckinGuest()
        {
            try
            {
                // Runs in the background; a caller that does not await it returns at once.
                // Exceptions inside the task reach the catch below.
                await Task.Run(() =>
                {
                    // Set inside the TryEditCurrentOrder callback and tested by the loop
                    // condition.
                    var orderDataDeleted = false;

                    do
                    {
                        try
                        {
                            if (PluginInstance.CurrentScreen is IOrderEditScreen)
                            {
                                PluginContext.Operations.TryEditCurrentOrder(tuple =>
                                {
                                    orderDataDeleted = UncheckinGuest(tuple.Item1, tuple.Item2);
                                }); 
                                // A failed check-out is tried again after a second, as a locked
                                // order is.
                                if (!orderDataDeleted)
                                    Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                            }
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // The order is in use elsewhere; it is tried again after a second.
                            Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                        }
                    } while (!orderDataDeleted);
                });
            }
            catch (Exception e)
            {
                // Any exception other than EntityAlreadyInUseException leaves the loop and is only
                // logged here.
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(TryUncheckinGuest)}", e);
            }
        }

        public static void GuestRegistration(IViewManager viewManager)
        {
            Registration(viewManager);
        }

        public static void PromocodeHandler(IViewManager viewManager, IOrder order, IOperationService operationService)
        {
            ShowPromocode(viewManager, order, operationService);
        }

        /// <summary>
        /// Creates the registration form inside UiDispatcher.DispatcherCallback as a topmost window
        /// with no owner, and opens it modally. ShowDialog does not return until the form closes.
        /// </summary>
        private static void Registration(IViewManager vm)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                GuestRegistrationWindow = new GuestRegistrationForm(vm)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true
                };
                GuestRegistrationWindow.ShowDialog();
            });
        }

        /// <summary>
        /// The bonus withdrawal limit and the guest's registration data are passed straight to the
        /// balance window.
        /// </summary>
        public static void ShowBalance(IViewManager vm, GuestRegistrationResponse guestResponse, IOrder order, decimal withdrawBonusLimit)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                ShowBalanceWindow = new ShowBalance(vm, guestResponse, order, withdrawBonusLimit)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true
                };
                ShowBalanceWindow.ShowDialog();
            });
        }

        /// <summary>
        /// The promocode window gets the order and operation service, so changes to the order are
        /// made from that window.
        /// </summary>
        public static void ShowPromocode(IViewManager viewManager, IOrder order, IOperationService operationService)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                PromocodeItemsWindow = new PromocodeItemsView(viewManager, order, operationService)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true,
                };
                PromocodeItemsWindow.ShowDialog();
            });
        }

        /// <summary>
        /// Owner is not set here. A new WPF window's Owner is null by default, so this matches the
        /// other dialogs.
        /// </summary>
        public static void ShowCertificateView(IViewManager viewManager, IOrder order, IOperationService operationService)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                CertificateView = new CertificateView(viewManager, order, operationService)
                {
                    AllowsTransparency = true,
                    Topmost = true,
                };
                CertificateView.ShowDialog();
            });
        }

        /// <summary>
        /// Opens the transaction check dialog the same way as the other dialogs, holding only the
        /// view manager.
        /// </summary>
        public static void ShowCheckTransactionView(IViewManager vm)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                CheckTransactionView = new CheckTransactionView(vm)
                {
                    AllowsTransparency = true,
                    Owner = null,
                    Topmost = true,
                };
                CheckTransactionView.ShowDialog();
            });
        }
    }
}
