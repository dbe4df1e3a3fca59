/*
 * Connects the front-office order and client API to an external loyalty server. It finds guests by
 * phone, card or dialog input and creates or updates the matching front client. It sends the
 * order's items, discounts, promo codes and certificates to get discounts and gifts or to make and
 * update transactions. It adds or adjusts the bonus and certificate payment items on the order.
 * State moves between these calls through order external data keys such as "GuestInfo",
 * "AddedTransactionId", "CertificateData", "PromocodeData" and "AddedBonuses", each stored as a
 * JSON or plain string and read back here. Most server calls go through ApiClient.Instance; the
 * synchronous methods block on the task's Result.
 */
using Newtonsoft.Json;
using PluginInstance.Methods.SetOrderLogic;
using SetOrderDTO = PluginInstance.Methods.SetOrderLogic.SetOrderDTO;
using PluginInstance.PluginSettings;
using PluginInstance.Properties;
using PluginInstance.PelveTo.Dto;
using PluginInstance.PelveTo.Dto.Certificate;
using PluginInstance.PelveTo.Dto.DiscountsAndGifts;
using PluginInstance.PelveTo.Dto.GetGuest;
using PluginInstance.PelveTo.Dto.TransportApi;
using PluginInstance.PelveTo.Dto.Transaction;
using PluginInstance.PelveTo.Models;
using PluginInstance.PelveTo.Wpfs.Certificates;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Resto.Front.Api.Data.Organization;
using System.Threading.Tasks;

namespace PluginInstance.PelveTo
{
    /// <summary>
    /// Stateless helpers; every method reads plugin settings, PluginContext and order external data
    /// directly, so callers need no instance or setup beyond the plugin being initialised.
    /// </summary>
    public static class LoyaltyHelper
    {
        /// <summary>
        /// Prefix put in front of the log messages written by GetOrCreateOrChangeInfoClientByPhone.
        /// </summary>
        private static readonly string Source = "[PelveTo.LoyaltyHelper]:";

        public static IClient GetOrCreateOrChangeInfoClientByPhone(GuestRegistrationResponse guestInfo, IOperationService operations)
        {
            // Only an exact phone match counts, and the first hit wins if several clients share
            // the phone; every later step depends on whether this is null.
            var client = operations.SearchClients(guestInfo.Phone, LoyaltyProvider.Credentials,SearchType.Exact, ClientFields.Phone).FirstOrDefault();
            if (client == null)
            {
                // With the transport integration enabled, the client is first looked up there so
                // the front client can reuse the transport guest's id instead of a random one.
                if (PluginInstance.CurrentPluginSettings.TransportSettings.Active)
                {
                    var requestTransport = TransportApiClient.GetInstance.GetGuestInfo(guestInfo.Phone, CustomerSearchType.Phone);
                    var responseTransport = requestTransport.Result;
                    // A response is treated as a valid guest only when it exists and carries
                    // neither a Message nor a Description; otherwise the code falls through to
                    // creating a client from the loyalty server data alone.
                    if (responseTransport != null && string.IsNullOrEmpty(responseTransport.Message) && string.IsNullOrEmpty(responseTransport.Description))
                    {
                        List<PhoneDto> phones = new List<PhoneDto>
                        {
                            new PhoneDto()
                            {
                                IsMain = true,
                                PhoneValue = responseTransport.Phone ?? guestInfo.Phone
                            }
                        };
                        // The first card of the guest, if any, is attached to the new client; with
                        // an empty card list no card is passed.
                        var cardInfo = guestInfo.Cards.Count > 0 ? guestInfo.Cards?.First() : null;
                        PluginContext.Log.Info($"{Source}Starting to create client in front, using data from iiko transport with id {responseTransport.Id}...");
                        // Guid.Parse throws if the transport id is not a GUID string, and that
                        // exception is not handled here.
                        return operations.CreateClient(
                                 Guid.Parse(responseTransport.Id),
                                 guestInfo.Name,
                                 phones,
                                 cardInfo,
                                 DateTime.Now,
                                 LoyaltyProvider.Credentials
                        );
                    }
                    else
                    {
                        PluginContext.Log.Info($"{Source}Starting to create client in front, using data from Dordevio server...");

                        List<PhoneDto> phones = new List<PhoneDto>
                        {
                            new PhoneDto()
                            {
                                IsMain = true,
                                PhoneValue = guestInfo.Phone
                            }
                        };
                        var cardInfo = guestInfo.Cards.Count > 0 ? guestInfo.Cards?.First() : null;
                        // Without a usable transport guest the front client gets a fresh random
                        // id, so it is not linked to any transport record.
                        return operations.CreateClient(
                                 Guid.NewGuid(),
                                 guestInfo.Name,
                                 phones,
                                 cardInfo,
                                 DateTime.Now,
                                 LoyaltyProvider.Credentials
                        );
                    }
                }
                else
                {
                    // Same creation path as the fallback above, used when the transport
                    // integration is switched off.
                    PluginContext.Log.Info($"{Source}Starting to create client in front, using data from Dordevio server...");

                    List<PhoneDto> phones = new List<PhoneDto>
                    {
                        new PhoneDto()
                        {
                            IsMain = true,
                            PhoneValue = guestInfo.Phone
                        }
                    };
                    var cardInfo = guestInfo.Cards.Count > 0 ? guestInfo.Cards?.First() : null;
                    return operations.CreateClient(
                             Guid.NewGuid(),
                             guestInfo.Name,
                             phones,
                             cardInfo,
                             DateTime.Now,
                             LoyaltyProvider.Credentials
                    );
                }
            }

            // Name comparison is ordinal and case-sensitive, so "anna" versus "Anna" triggers a
            // rename, while the surname check below ignores case.
            if (!client.Name.Equals(guestInfo.Name, StringComparison.Ordinal))
            {
                operations.ChangeClientName(guestInfo.Name, client, LoyaltyProvider.Credentials);
            }

            if (!string.Equals(client.Surname, guestInfo.Surname, StringComparison.OrdinalIgnoreCase))
            {
                operations.ChangeClientSurname(guestInfo.Surname, client, LoyaltyProvider.Credentials);
            }

            // A new email is added only when the client already has at least one email, none of
            // them equals the guest's email exactly, and the guest's email is non-empty; a client
            // with no emails gets none added here.
            if (client.Emails.Count > 0 && !client.Emails.Any(e => e.Value.Equals(guestInfo.Email, StringComparison.Ordinal)) && !string.IsNullOrEmpty(guestInfo.Email))
            {
                // Existing emails are copied with their comments and main flags so that the change
                // call, which takes the full list, keeps them alongside the new one.
                List<EmailDto> emails =
                   client.Emails.Select(e => new EmailDto
                   {
                       Comment = e.Comment,
                       EmailValue = e.Value,
                       IsMain = e.IsMain
                   }).ToList();

                emails.Add(new EmailDto
                {
                    Comment = "Dordevio Loyalty",
                    EmailValue = guestInfo.Email,
                    IsMain = false
                });

                operations.ChangeClientEmails(emails, client, LoyaltyProvider.Credentials);
            }

            // Returns the client as it was found; the name, surname and email changes made above
            // are not reflected in this object.
            return client;
        }

        public static GuestRegistrationResponse GetGuestInfo(string searchData)
        {
            GetGuestRequest getGuestBody = new GetGuestRequest();

            // Input that looks like a Russian mobile number is sent as a phone, for example "+7
            // (912) 345-67-89" or "89123456789"; anything else, such as "1234567890123", is sent
            // as a card number.
            if (new Regex(@"^(?:\+7|7|8)\s?\(?9\d{2}\)?[\s-]?\d{3}[\s-]?\d{2}[\s-]?\d{2}$").IsMatch(searchData))
            {
                // Each search mode can be disabled in settings; searching in a disabled mode
                // throws instead of calling the server.
                if (!PluginInstance.CurrentPluginSettings.Loyalty.SearchByPhone)
                {
                    throw new ApplicationException(Resource.SearchByCardExceptionMessage);
                }

                getGuestBody.Phone = searchData;
            }
            else
            {
                if (!PluginInstance.CurrentPluginSettings.Loyalty.SearchByCard)
                {
                    throw new ApplicationException(Resource.SearchByPhoneExceptionMessage);
                }

                getGuestBody.CardNumber = searchData;
            }

            // Blocks until the server replies and returns the deserialized guest from the guest
            // lookup endpoint.
            return ApiClient.Instance.PostRequestAsync<GetGuestRequest, GuestRegistrationResponse>(getGuestBody, "loyalty/guest/get", "GetGuestInfo").Result;
        }

        public static async Task<GuestRegistrationResponse> GetGuestInfoByInputResultAsync(IInputDialogResult balanceCheckDialogResult)
        {
            GetGuestRequest getGuestBody = new GetGuestRequest();
            // The dialog result type decides which field is filled: card track, barcode and free
            // text all go into CardNumber, and only a phone dialog fills Phone.
            switch (balanceCheckDialogResult)
            {
                case CardInputDialogResult cardInputDialogResult:
                    getGuestBody.CardNumber = cardInputDialogResult.Track2;
                    break;
                case PhoneInputDialogResult phoneInputDialogResult:
                    getGuestBody.Phone = phoneInputDialogResult.PhoneNumber;
                    break;
                case StringInputDialogResult stringInputDialogResult:
                    getGuestBody.CardNumber = stringInputDialogResult.Result;
                    break;
                case BarcodeInputDialogResult barcodeInputDialogResult:
                    getGuestBody.CardNumber = barcodeInputDialogResult.Barcode;
                    break;
                // A cancelled or empty dialog gives null without calling the server; a result of
                // any other type falls through and posts a request with no phone or card set.
                case null:
                    return null;
            }

            return await ApiClient.Instance.PostRequestAsync<GetGuestRequest, GuestRegistrationResponse>(getGuestBody, "loyalty/guest/get", "GetGuestInfoByInputResultAsync");
        }

        /// <summary>
        /// Builds the order snapshot with per-item discounts and certificate data, posts it to the
        /// order update endpoint and returns the server's discounts and gifts response.
        /// </summary>
        public static MakeDiscountsResponse GetDiscountsAndGiftsInfo(IOrder order, int guestId, List<string> promocodes = null)
        {
            ItemConverter itemConverter = new ItemConverter(order, true);
            // Discounts are filled into the converted items before they go into the request, so
            // the server sees what the front has already applied per item.
            FillDiscountsForItems(order, itemConverter.ResultList);

            OrderCertificatesInfo orderCertificatesInfo = GetCertificatesDataFromOrder(order);

            MakeDiscountsRequest makeDiscountsRequestBody = new MakeDiscountsRequest
            {
                GuestId = guestId,
                Order =
                new BaseOrder(order.Id, order.OpenTime, order.ResultSum, itemConverter.ResultList, promocodes ?? new List<string>(), orderCertificatesInfo)
            };

            MakeDiscountsResponse response = ApiClient.Instance.PostRequestAsync<MakeDiscountsRequest, MakeDiscountsResponse>(makeDiscountsRequestBody,
                "loyalty/order/update", "GetDiscountsAndGiftsInfo", false, false, false).Result;

            // Server-supplied windows or popups are shown only when the current screen is the edit
            // or payment screen of this same order, so calculating discounts for an order in the
            // background shows nothing.
            if ((PluginInstance.CurrentScreen is IOrderEditScreen screen && screen.Order.Id.Equals(order.Id))
                || (PluginInstance.CurrentScreen is IOrderPayScreen payScreen && payScreen.Order.Id.Equals(order.Id)))
            {
                if (response.ShowInfo.Windows != null || response.ShowInfo.Popup != null)
                {
                    CustomInfoViewHandler.Handle(response.ShowInfo, order.Id);
                }
            }

            return response;
        }

        /// <summary>
        /// Rebuilds each item's Discounts list from the order's applied discounts, keeping only the
        /// sum each discount gives to that item.
        /// </summary>
        public static void FillDiscountsForItems(IOrder order, IList<SetOrderDTO.Item> items)
        {
            try
            {
                var orderAppliedDiscounts = order.AppliedDiscounts;

                foreach (SetOrderDTO.Item item in items)
                {
                    // The list is replaced rather than appended to, so calling this twice on the
                    // same items does not duplicate entries.
                    item.Discounts = new List<Discount>();

                    // Item ids are strings and are parsed to compare against the GUID keys; an id
                    // that is not a GUID throws and is caught below.
                    var appliedDiscounts = orderAppliedDiscounts.Where(d => d.DiscountSumByOrderItemId.Any(i => i.Key.Equals(Guid.Parse(item.ItemId)))).ToList();

                    if (appliedDiscounts.Any())
                    {
                        // Each matching discount becomes one entry with its discount type id as
                        // text and the amount for this item, for example a 10% discount giving 25
                        // on this item becomes ("typeId", 25).
                        foreach (Discount discount in appliedDiscounts.Select(discountOrderItem => new Discount(discountOrderItem.Discount.DiscountType.Id.ToString(), discountOrderItem.DiscountSumByOrderItemId.FirstOrDefault(d => d.Key.Equals(Guid.Parse(item.ItemId))).Value)))
                        {
                            item.Discounts.Add(discount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Got {e.GetType()} in {nameof(FillDiscountsForItems)}", e);
            }
        }

        /// <summary>
        /// Gift item ids are stored on the order as a JSON array of GUIDs under "GiftsIdsInOrders";
        /// an absent or empty value gives an empty list.
        /// </summary>
        public static List<Guid> GetGiftedOrderItemsIds(IOrder order)
        {
            var giftItemsOrderExternalData = order.TryGetOrderExternalDataByKey("GiftsIdsInOrders");
            if (!string.IsNullOrEmpty(giftItemsOrderExternalData))
            {
                return JsonConvert.DeserializeObject<List<Guid>>(giftItemsOrderExternalData);
            }

            return new List<Guid>();
        }

        public static IPaymentType GetDordevioPaymentType()
        {
            // Takes the first active payment type registered for the bonus payment system; returns
            // null when none is active.
            return PluginContext.Operations.GetActivePaymentTypes(PluginInstance.BonusesPaymentProcessor.PaymentSystemKey).FirstOrDefault();
        }

        /// <summary>
        /// Picks the active payment type for the bonus or certificate payment system; any other
        /// enum value throws.
        /// </summary>
        public static IPaymentType GetDordevioPaymentType(PaymentProcessorTypes paymentProcessorType)
        {
            IPaymentType paymentType;

            switch (paymentProcessorType)
            {
                case PaymentProcessorTypes.Bonuses:
                    paymentType = PluginContext.Operations.GetActivePaymentTypes(PluginInstance.BonusesPaymentProcessor.PaymentSystemKey).FirstOrDefault();
                    break;
                case PaymentProcessorTypes.Certificates:
                    paymentType = PluginContext.Operations.GetActivePaymentTypes(PluginInstance.CertificatePaymentProcessor.PaymentSystemKey).FirstOrDefault();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(paymentProcessorType), paymentProcessorType, null);
            }

            return paymentType;
        }

        /// <summary>
        /// Returns true and sets paymentItem to the first payment of the given loyalty type with a
        /// positive sum; zero-sum items of that type are ignored.
        /// </summary>
        public static bool GetPaymentItem(IOrder order, PaymentProcessorTypes paymentProcessorType, out IPaymentItem paymentItem)
        {
            try
            {
                var paymentType = GetDordevioPaymentType(paymentProcessorType);
                // Any exception here, including a null payment type when none is active, is logged
                // and rethrown to the caller.
                paymentItem = order.Payments.FirstOrDefault(x => x.Type.Id == paymentType.Id && x.Sum > 0);
                return paymentItem != null;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error($"[{nameof(GetPaymentItem)}] - error:\n{exc}");
                throw;
            }
        }

        /// <summary>
        /// Makes the order's bonus payment equal the amount stored under "AddedBonuses"; nothing
        /// happens when that value is absent or empty.
        /// </summary>
        public static void AddOrChangeBonusPaymentItem((IOrder order, IPointOfSale pos, IOperationService operations, IViewManager viewManager, INavigatingToPaymentScreenOperationContext navigatingToPaymentScreenContext) obj)
        {
            var addedBonuses = obj.order.TryGetOrderExternalDataByKey("AddedBonuses");

            if (!string.IsNullOrEmpty(addedBonuses))
            {
                // Convert.ToDecimal uses the current culture, so the stored string must match its
                // decimal separator.
                decimal addedBonusesDecimal = Convert.ToDecimal(addedBonuses);

                var paymentType = GetDordevioPaymentType(PaymentProcessorTypes.Bonuses);

                if (GetPaymentItem(obj.order, PaymentProcessorTypes.Bonuses, out var paymentItem))
                {
                    // With an existing bonus payment only its sum is changed; all three sum
                    // arguments get the same amount.
                    obj.operations.ChangePaymentItemSum(addedBonusesDecimal, addedBonusesDecimal, addedBonusesDecimal, paymentItem, obj.order, LoyaltyProvider.Credentials);
                    PluginContext.Operations.GetOrderById(obj.order.Id);
                }
                else
                {
                    // A new bonus payment is tagged with "PaymentAddedByPlugin" custom data, then
                    // the order is reloaded before its sum is set so the change call receives an
                    // order that already contains the new item.
                    paymentItem = obj.operations.AddPaymentItem(addedBonusesDecimal,
                        new ExternalPaymentItemAdditionalData { CustomData = "PaymentAddedByPlugin" }, paymentType, obj.order,
                        LoyaltyProvider.Credentials, null);
                    // The tuple is a value parameter, so this reassignment updates only this
                    // method's copy of the order.
                    obj.order = PluginContext.Operations.GetOrderById(obj.order.Id);
                    obj.operations.ChangePaymentItemSum(addedBonusesDecimal, addedBonusesDecimal, addedBonusesDecimal,
                        paymentItem, obj.order, LoyaltyProvider.Credentials);
                }
            }
        }

        /// <summary>
        /// Sets the certificate payment on the order to the total of its money certificates, capped
        /// at the order's result sum, and lets the cashier revise certificates first when they
        /// exceed the order total.
        /// </summary>
        public static void AddOrChangeCertificatePaymentItem((IOrder order, IPointOfSale pos, IOperationService operations, IViewManager viewManager, INavigatingToPaymentScreenOperationContext navigatingToPaymentScreenContext) navigateToPaymentScreenContext)
        {
            // The order is reloaded first so that certificate data written to it by earlier steps
            // is seen.
            navigateToPaymentScreenContext.order = PluginContext.Operations.GetOrderById(navigateToPaymentScreenContext.order.Id);
            var certificatesData = navigateToPaymentScreenContext.order.TryGetOrderExternalDataByKey("CertificateData");

            if (string.IsNullOrEmpty(certificatesData))
            {
                return;
            }

            // Only money certificates count toward the payment; product and discount certificates
            // are ignored here.
            List<CertificateModel> moneyCertificates = JsonConvert.DeserializeObject<List<CertificateModel>>(certificatesData).Where(c => c.IsMoneyCertificate).ToList();

            if (!moneyCertificates.Any())
            {
                return;
            }

            int? certificatesSum = moneyCertificates.Sum(c => c.Nominal);

            // Example: certificates of 2000 and 1000 total 3000 against a result sum of 2500, so
            // delta is 500; the prompt appears only if some certificate's nominal is at most 500,
            // meaning it could be removed without leaving the order underpaid.
            if (certificatesSum > navigateToPaymentScreenContext.order.ResultSum)
            {
                decimal? delta = certificatesSum - navigateToPaymentScreenContext.order.ResultSum;

                if (moneyCertificates.Any(c => delta >= c.Nominal))
                {
                    if (navigateToPaymentScreenContext.viewManager.ShowYesNoPopup(Resource.LoyaltyHelperCertificateDialogWindowWarningTitle,
                        string.Format(Resource.LoyaltyHelperCertificateDialogWindowMessage, navigateToPaymentScreenContext.order.ResultSum,
                        PluginInstance.RestaurantCurrency, certificatesSum, PluginInstance.RestaurantCurrency),
                        Resource.LoyaltyHelperCertificateDialogWindowWarningButtonYes, Resource.LoyaltyHelperCertificateDialogWindowWarningButtonNo))
                    {
                        // After the cashier edits certificates in the view, the method calls
                        // itself to recompute from the reloaded order; declining the prompt keeps
                        // all certificates and caps the payment instead.
                        LoyaltyProvider.ShowCertificateView(navigateToPaymentScreenContext.viewManager, navigateToPaymentScreenContext.order, navigateToPaymentScreenContext.operations);
                        AddOrChangeCertificatePaymentItem(navigateToPaymentScreenContext);
                        return;
                    }
                }
            }

            var paymentType = GetDordevioPaymentType(PaymentProcessorTypes.Certificates);

            // The payment is the smaller of the two totals: certificates of 3000 on a 2500 order
            // pay 2500, and on a 3500 order pay 3000.
            var paymentSum = navigateToPaymentScreenContext.order.ResultSum >= certificatesSum ? (decimal)certificatesSum : navigateToPaymentScreenContext.order.ResultSum;

            // Reloaded again so the payment lookup below sees the current payments of the order.
            navigateToPaymentScreenContext.order = PluginContext.Operations.GetOrderById(navigateToPaymentScreenContext.order.Id);

            if (GetPaymentItem(navigateToPaymentScreenContext.order, PaymentProcessorTypes.Certificates, out var paymentItem))
            {
                navigateToPaymentScreenContext.operations.ChangePaymentItemSum(paymentSum, paymentSum, paymentSum, paymentItem, navigateToPaymentScreenContext.order, LoyaltyProvider.Credentials);
                PluginContext.Operations.GetOrderById(navigateToPaymentScreenContext.order.Id);
            }
            else
            {
                // Same add, reload, then set-sum sequence as for bonuses, but without custom
                // payment data.
                paymentItem = navigateToPaymentScreenContext.operations.AddPaymentItem(paymentSum, null, paymentType, navigateToPaymentScreenContext.order, LoyaltyProvider.Credentials);
                navigateToPaymentScreenContext.order = PluginContext.Operations.GetOrderById(navigateToPaymentScreenContext.order.Id);
                navigateToPaymentScreenContext.operations.ChangePaymentItemSum(paymentSum, paymentSum, paymentSum, paymentItem, navigateToPaymentScreenContext.order, LoyaltyProvider.Credentials);
            }
        }

        /// <summary>
        /// Метод для определения отсканированного значения, подходит ли оно под нужный формат
        /// </summary>
        /// <param name="scannedCardValue">Считанное сканером значение</param>
        public static bool ParseScannedCard(string scannedCardValue)
        {
            // The check depends on the configured auto-scan mode and value; RegEx mode matches
            // anywhere in the string unless the pattern is anchored, and Prefix mode uses a
            // culture-invariant StartsWith.
            switch (PluginInstance.CurrentPluginSettings.Loyalty.AutoScan.Type)
            {
                case ScanType.RegEx:
                    return Regex.IsMatch(scannedCardValue, PluginInstance.CurrentPluginSettings.Loyalty.AutoScan.Value);
                case ScanType.Prefix:
                    return scannedCardValue.StartsWith(PluginInstance.CurrentPluginSettings.Loyalty.AutoScan.Value, StringComparison.InvariantCulture);
                default:
                    throw new ArgumentException("Unknown card scan type!", "ScanType");
            }
        }

        /// <summary>
        /// Builds a make-or-update transaction body from the order's items with their discounts,
        /// its promo codes and certificates, plus the guest, an optional existing transaction id
        /// and an optional bonus amount to withdraw.
        /// </summary>
        public static MakeOrUpdateTransactionRequest CreateTransactionRequest(IOrder order, int guestId, int? transactionId = null, decimal? withdrawBonuses = null)
        {
            var codeData = order.TryGetOrderExternalDataByKey("PromocodeData");
            ICollection<string> codes = new List<string>();

            // Promo codes are stored as a JSON array of strings under "PromocodeData"; without it
            // the request gets an empty list.
            if (!string.IsNullOrEmpty(codeData))
            {
                codes = JsonConvert.DeserializeObject<ObservableCollection<string>>(codeData);
            }

            // The split-order value is passed through as stored and is null when the order has
            // none.
            var splittedOrderId = order.TryGetOrderExternalDataByKey("SplittedOrder");

            ItemConverter itemConverter = new ItemConverter(order, true);
            FillDiscountsForItems(order, itemConverter.ResultList);

            var orderCertificates = GetCertificatesDataFromOrder(order);

            return new MakeOrUpdateTransactionRequest(guestId,
                new BaseOrder(order.Id, order.OpenTime, order.ResultSum, itemConverter.ResultList, codes, orderCertificates),
                transactionId, withdrawBonuses, splittedOrderId);
        }

        public static int GetGuestIdFromOrder(IOrder order)
        {
            // The stored value is a serialized guest, and only its Id is used.
            var guestInfo = order.TryGetOrderExternalDataByKey("GuestInfo");
            // Returns the default guest id when no guest data is stored on the order.
            return guestInfo != null ? JsonConvert.DeserializeObject<GuestRegistrationResponse>(guestInfo).Id : LoyaltyProvider.DefaultGuestId;
        }

        /// <summary>
        /// Collects certificates applied to the order and certificates being sold in it, both read
        /// from external data; an absent key gives an empty list.
        /// </summary>
        public static OrderCertificatesInfo GetCertificatesDataFromOrder(IOrder order)
        {
            var certificatesData = order.TryGetOrderExternalDataByKey("CertificateData");
            var sellingCertificatesData = order.TryGetOrderExternalDataByKey("SellingCertificateData");

            List<AppliedCertificate> appliedCertificates = new List<AppliedCertificate>();
            List<SellingCertificate> sellingCertificates = new List<SellingCertificate>();

            if (!string.IsNullOrEmpty(certificatesData))
            {
                // Product certificates, meaning neither money nor discount, carry the product ids
                // of their selected dishes; money and discount certificates are sent with their id
                // only.
                appliedCertificates = JsonConvert.DeserializeObject<List<CertificateModel>>(certificatesData).Select(c => !c.IsMoneyCertificate && !c.IsDiscountCertificate
                    ? new AppliedCertificate(c.Id, c.Dishes.Where(d => d.IsSelected).Select(d => d.ProductId).ToList())
                    : new AppliedCertificate(c.Id)).ToList();
            }

            if (!string.IsNullOrEmpty(sellingCertificatesData))
            {
                sellingCertificates = JsonConvert.DeserializeObject<List<SellingCertificate>>(sellingCertificatesData);
            }

            return new OrderCertificatesInfo(appliedCertificates, sellingCertificates);
        }

        /// <summary>
        /// Создает транзакцию при оплате в Iiko Waiter в том случае если в заказе содержаться применённые гостевые бонусы, сертификаты и т.д.
        /// Если транзакция уже была создана ранее (например если гость авторизовался при помощи карты Dordevio в Iiko Waiter, то будет возвращён Transaction id ранее созданной транзакции)
        /// </summary>
        /// <param name="order">Заказ из плагина</param>
        public static async Task<int?> CreateTransactionIfOrderClosedFromIikoWaiterAsync(IOrder order)
        {
            try
            {
                PluginContext.Log.Info("Trying to create transactions from Iiko Waiter...");
                // The three stored values read here decide whether a transaction still has to be
                // created.
                var guestInfo = order.TryGetOrderExternalDataByKey("GuestInfo");

                var transactionFromIikoWaiter = order.TryGetOrderExternalDataByKey("AddedTransactionId");
                Transaction transaction = null;
                if (!string.IsNullOrEmpty(transactionFromIikoWaiter))
                {
                    transaction = JsonConvert.DeserializeObject<Transaction>(transactionFromIikoWaiter);
                }

                // The bonus amount already paid on the order is sent as the amount to withdraw, or
                // 0 when there is no positive bonus payment.
                var existedBonus = GetPaymentItem(order, PaymentProcessorTypes.Bonuses, out var paymentBonus) ? paymentBonus.Sum : 0;

                PluginContext.Log.Info($"Existed bonus payment sum: {existedBonus} added from iiko waiter");

                bool canSendUnauthorizedOrders = PluginInstance.CurrentPluginSettings.Loyalty.SendNotAuthorizedOrder;
                // A stored transaction without a TransactionId counts as not created.
                bool isTransactionNotCreatedEarly = transaction == null || transaction.TransactionId == null;

                bool isOrderNotContainsDordevioGuest = string.IsNullOrEmpty(guestInfo);

                PluginContext.Log.Info($"canSendUnauthorizedOrders : {canSendUnauthorizedOrders} isTransactionNotCreatedEarly: {isTransactionNotCreatedEarly}" +
                                       $" isOrderNotContainsDordevioGuest: {isOrderNotContainsDordevioGuest}");

                // A transaction is made when none exists yet and either the order has a guest, or
                // it has none and sending unauthorized orders is enabled; in every other case null
                // is returned.
                if ((isOrderNotContainsDordevioGuest && isTransactionNotCreatedEarly && canSendUnauthorizedOrders) || (!isOrderNotContainsDordevioGuest && isTransactionNotCreatedEarly))
                {
                    // For an order without a guest, GetGuestIdFromOrder supplies the default guest
                    // id.
                    var response = await ApiClient.Instance.PostRequestAsync<MakeOrUpdateTransactionRequest, Transaction>(
                        CreateTransactionRequest(order, LoyaltyHelper.GetGuestIdFromOrder(order), null, existedBonus),
                        "loyalty/transaction/makeorupdate", nameof(CreateTransactionIfOrderClosedFromIikoWaiterAsync));

                    // Returns the new transaction's id, or null if the server response is null.
                    return response?.TransactionId;
                }

                return default;
            }
            catch (Exception exc)
            {
                // Any failure is logged and the method returns null, so callers cannot tell an
                // error from a transaction that was not needed.
                PluginContext.Log.Error(exc);
            }
            return default;
        }

        /// <summary>
        /// Sends a transaction update when the bonus amount stored in the given external data
        /// differs from the order's current bonus payment, or when there is no bonus payment at
        /// all.
        /// </summary>
        public static async Task SendUpdateTransactionIfBonusSumChangedAsync(string appliedBonusesExternalData, IOrder order)
        {
            if (!string.IsNullOrEmpty(appliedBonusesExternalData))
            {
                // Empty or null data means nothing to compare, and the method returns without a
                // request.
                decimal newBonusSum = Convert.ToDecimal(appliedBonusesExternalData);
                // Unlike GetPaymentItem, this matches a bonus payment of any sum, including zero.
                var bonusPayment = order.Payments.FirstOrDefault(p => p.Type.Id.Equals(GetDordevioPaymentType().Id));
                decimal oldBonusSum = bonusPayment?.Sum ?? 0;

                // Example: stored "150" with a bonus payment of 100 sends an update; stored "100"
                // with a payment of 100 sends nothing.
                if (newBonusSum != oldBonusSum || bonusPayment == null)
                {
                    // Requires both "AddedTransactionId" and "GuestInfo" to be stored on the
                    // order; the update targets that transaction for that guest.
                    var addedTransactionId = JsonConvert.DeserializeObject<Transaction>(order.TryGetOrderExternalDataByKey("AddedTransactionId")).TransactionId;
                    var guestInfo = JsonConvert.DeserializeObject<GuestRegistrationResponse>(order.TryGetOrderExternalDataByKey("GuestInfo"));
                    ItemConverter itemConverter = new ItemConverter(order, true);
                    FillDiscountsForItems(order, itemConverter.ResultList);
                    // The withdraw amount sent is the current payment sum, not the stored new sum;
                    // with no bonus payment it is 0.
                    var transactionRequestBody = CreateTransactionRequest(order, guestInfo.Id, addedTransactionId, oldBonusSum);

                    await ApiClient.Instance.PostRequestAsync<MakeOrUpdateTransactionRequest, Transaction>(transactionRequestBody,
                        "loyalty/transaction/makeorupdate", nameof(SendUpdateTransactionIfBonusSumChangedAsync));
                }
            }
        }

        /// <summary>
        /// Returns the sum of the first positive bonus payment, or 0 when there is none; exceptions
        /// from GetPaymentItem still propagate.
        /// </summary>
        public static decimal TryGetBonusesPaymentSumFromOrder(IOrder order)
        {
            if (GetPaymentItem(order, PaymentProcessorTypes.Bonuses, out var paymentItem))
            {
                return paymentItem.Sum;
            }

            return 0;
        }
    }
}
