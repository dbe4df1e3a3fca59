/*
 * Puts one loyalty button on the order edit screen and handles its presses. Each press builds a
 * popup menu from the current plugin settings, shows it, and routes the chosen entry to the
 * LoyaltyProvider methods, to the certificate sell service, or to the custom button handler. The
 * custom button handler both adds its own entries to the menu and later handles them by index. The
 * composite holds the button registration and the certificate sell service, so both are released
 * together in Dispose.
 */
using System;
using System.Collections.Generic;
using static PluginInstance.PluginInstance;
using PluginInstance.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System.Reactive.Disposables;

namespace PluginInstance.PelveTo
{
    /// <summary>
    /// Кнопка лояльности
    /// </summary>
    public class LoyaltyButtons : IDisposable
    {
        /// <summary>
        /// Holds the button registration and the certificate sell service, so one Dispose call
        /// releases both.
        /// </summary>
        private readonly CompositeDisposable _subscribers;
        private readonly CertificateSellService _certificateSellService;
        private readonly CustomButtonWithViewHandler _customButtonWithViewHandler;
        /// <summary>
        /// Конструктор
        /// </summary>
        public LoyaltyButtons()
        {
            _subscribers = new CompositeDisposable();
            // The returned subscription is owned by the composite, so disposing this class removes
            // the button from the order edit screen. IconGeometryPath is the button's vector icon
            // path.
            _subscribers.Add(PluginContext.Operations.AddButtonToOrderEditScreen("DordeVio", OrderEditScreenButtonHandler,
                                                                         LoyaltyProvider.IconGeometryPath));
            _customButtonWithViewHandler = new CustomButtonWithViewHandler();
            _certificateSellService = new CertificateSellService();
            _subscribers.Add(_certificateSellService);
        }

        /// <summary>
        /// Builds the menu on every press, so settings changed between presses show up on the next
        /// one. Any exception is logged instead of being thrown to the host.
        /// </summary>
        private void OrderEditScreenButtonHandler((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            try
            {
                var popupMenu = new List<string>();

                if (CurrentPluginSettings.Loyalty.AddGuest)
                {
                    popupMenu.Add(Resource.LoyaltyButtonRegisterNewGuest);
                }

                if (CurrentPluginSettings.Loyalty.BalanceCheck)
                {
                    popupMenu.Add(Resource.LoyaltyButtonBalanceCheck);
                }

                // When check-in is enabled, the menu shows exactly one of check-in or check-out.
                // An empty or missing GuestInfo value on the order offers check-in, and any other
                // value offers check-out.
                if (CurrentPluginSettings.Loyalty.Checkin && string.IsNullOrEmpty(obj.order.TryGetOrderExternalDataByKey("GuestInfo")))
                {
                    popupMenu.Add(Resource.LoyaltyButtonGuestCheckin);
                }
                else if (CurrentPluginSettings.Loyalty.Checkin && !string.IsNullOrEmpty(obj.order.TryGetOrderExternalDataByKey("GuestInfo")))
                {
                    popupMenu.Add(Resource.LoyaltyButtonCheckoutGuest);
                }

                if (CurrentPluginSettings.Loyalty.EnablePromo)
                {
                    popupMenu.Add(Resource.LoyaltyButtonPromocodes);
                }

                if (CurrentPluginSettings.Loyalty.EnableCertificate)
                {
                    popupMenu.Add(Resource.LoyaltyButtonApliedCertificates);
                }

                if (CurrentPluginSettings.SaleOfCertificates.Active)
                {
                    popupMenu.Add(Resource.LoyaltyButtonCertificatesForSell);
                }

                // The custom entries are appended after the built-in ones. For example, with only
                // AddGuest and BalanceCheck enabled, the menu is [register, balance, custom...],
                // so index 2 is the first custom entry.
                _customButtonWithViewHandler.AddCustomButtonsToOrderEditScreen(popupMenu);

                var result = obj.viewManager.ShowChooserPopup(
                    "DordeVio",
                    popupMenu);

                // A negative index is taken as no choice, so nothing is run.
                if (result < 0)
                    return;

                // These settings are built before the action is known, but only guest check-in and
                // balance check use them. A search tab that is turned off gets an empty title.
                ExtendedInputDialogSettings extendedInputDialogSettings = new ExtendedInputDialogSettings
                {
                    EnableBarcode = CurrentPluginSettings.Loyalty.SearchByCard,
                    TabTitleBarcode = CurrentPluginSettings.Loyalty.SearchByCard ? Resource.LoyaltyButtonsCardOrQrCodeMessage : string.Empty,
                    EnablePhone = CurrentPluginSettings.Loyalty.SearchByPhone,
                    TabTitlePhone = CurrentPluginSettings.Loyalty.SearchByPhone ? Resource.LoyaltyButtonsInputPhoneMessage : string.Empty
                };

                // The choice is matched by comparing its text with the resource strings, ignoring
                // case, not by its position. This works even though the number of built-in entries
                // changes with the settings.
                if (string.Equals(popupMenu[result], Resource.LoyaltyButtonGuestCheckin, StringComparison.OrdinalIgnoreCase))
                {
                    // The value entered in the card/phone dialog is passed straight to
                    // GuestCheckin, along with the order it is checked into.
                    LoyaltyProvider.GuestCheckin(
                        obj.viewManager.ShowExtendedInputDialog(
                            "Pelveto",
                            Resource.LoyaltyButtonsCardOrQrCodeMessage,
                            extendedInputDialogSettings),
                        obj.viewManager,
                        obj.operationService,
                        obj.order);
                }
                else if (string.Equals(popupMenu[result], Resource.LoyaltyButtonCheckoutGuest, StringComparison.OrdinalIgnoreCase))
                {
                    // Check-out needs no input. It is offered only when the order already carries
                    // GuestInfo.
                    LoyaltyProvider.UncheckinGuest(obj.order, obj.operationService);
                }
                else if (string.Equals(popupMenu[result], Resource.LoyaltyButtonBalanceCheck, StringComparison.OrdinalIgnoreCase))
                {
                    LoyaltyProvider.BalanceCheck(
                        obj.viewManager.ShowExtendedInputDialog(
                            "Pelveto",
                            Resource.LoyaltyButtonsCardOrQrCodeMessage,
                            extendedInputDialogSettings),
                        obj.viewManager);
                }
                else if (string.Equals(popupMenu[result], Resource.LoyaltyButtonRegisterNewGuest, StringComparison.OrdinalIgnoreCase))
                {
                    if (CurrentPluginSettings.Loyalty.AddGuest)
                    {
                        LoyaltyProvider.GuestRegistration(obj.viewManager);
                    }
                }
                else if (string.Equals(popupMenu[result], Resource.LoyaltyButtonPromocodes, StringComparison.OrdinalIgnoreCase))
                {
                    LoyaltyProvider.PromocodeHandler(obj.viewManager, obj.order, obj.operationService);
                }
                else if (string.Equals(popupMenu[result], Resource.LoyaltyButtonApliedCertificates, StringComparison.OrdinalIgnoreCase))
                {
                    LoyaltyProvider.ShowCertificateView(obj.viewManager, obj.order, obj.operationService);
                }
                else if (string.Equals(popupMenu[result], Resource.LoyaltyButtonCertificatesForSell, StringComparison.OrdinalIgnoreCase))
                {
                    _certificateSellService.SellCertificate(obj.viewManager, obj.operationService, obj.order);
                }
                else
                {
                    // Reached only when the chosen text matches no built-in entry. The full menu
                    // and the raw index are passed so the handler can find its own entry.
                    _customButtonWithViewHandler.HandleCustomButton(obj.order, popupMenu, result);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Got exception in OrderEditScreenButtonHandler", ex);
            }
        }

        public void Dispose()
        {
            // Releases the button registration and the certificate sell service held in the
            // composite.
            _subscribers?.Dispose();
        }
    }
}
