/*
 * Adds configured page buttons to the order edit screen. When one is chosen, it posts the order's
 * data to the page's URL and shows the returned HTML in a modal browser window.
 * AddCustomButtonsToOrderEditScreen appends the button titles to the action list, and
 * HandleCustomButton maps the chosen index back to its page settings by title.
 */
using LormeDor.Front.UI;
using Newtonsoft.Json;
using PluginInstance.PluginSettings;
using PluginInstance.PelveTo.Dtos.WindowContent;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PluginInstance.Methods.SetOrderLogic;
using PluginInstance.PelveTo.Wpfs.WebBrowser;

namespace PluginInstance.PelveTo
{
    public class CustomButtonWithViewHandler
    {
        /// <summary>
        /// dialogResult is an index into actionsList. If several pages share a title, the first one
        /// wins, and a title with no page shows an error and logs a warning.
        /// </summary>
        public void HandleCustomButton(IOrder order, List<string> actionsList, int dialogResult)
        {
            PageSettings pageSettings = PluginInstance.CurrentPluginSettings.ShowPages.PagesList.FirstOrDefault(page => 
                page.ButtonTitle == actionsList[dialogResult]);

            if (pageSettings != null)
            {
                OnCustomButtonClick(order, pageSettings);
            }
            else
            {
                PluginContext.Operations.AddErrorMessage(string.Format(Properties.Resource.CustomButtonWithViewHandlerPageSettingsNotFoundError, actionsList[dialogResult]), "PluginInstance");
                PluginContext.Log.Warn("Unknown button action: " + actionsList[dialogResult]);
            }
        }

        public void AddCustomButtonsToOrderEditScreen(List<string> actionsList)
        {
            // When page buttons are inactive in settings, the list is left unchanged.
            if (!PluginInstance.CurrentPluginSettings.ShowPages.Active)
            {
                PluginContext.Log.Info("Custom buttons to order edit screen not be added, because is not active by current settings");
                return;
            }
            actionsList.AddRange(PluginInstance.CurrentPluginSettings.ShowPages.PagesList.Select(page => page.ButtonTitle));
        }

        /// <summary>
        /// Any failure while fetching or showing the page becomes a generic error message plus a
        /// logged exception.
        /// </summary>
        private void OnCustomButtonClick(IOrder order, PageSettings pageSettings)
        {
            try
            {
                string htmlContent = GetHtmlContentForOrder(order, pageSettings.Url);
                ShowWebBrowserView(htmlContent, pageSettings.WindowTitle);
            }
            catch (Exception e)
            {
                PluginContext.Operations.AddErrorMessage(Properties.Resource.CustomButtonWithViewHandlerUnexpectedFormLoadError, "PluginInstance");
                PluginContext.Log.Error("Got error in OnCustomButtonClick", e);
            }
        }

        public static string GetHtmlContentForOrder(IOrder order, string url)
        {
            // Promo codes are stored as a JSON array of strings, and absent data leaves an empty
            // list.
            var promocodeExternalData = order.TryGetOrderExternalDataByKey("PromocodeData");

            ICollection<string> promocodes = new List<string>();
            if (!string.IsNullOrEmpty(promocodeExternalData))
            {
                promocodes = JsonConvert.DeserializeObject<ObservableCollection<string>>(promocodeExternalData);
            }

            // The default window size is converted from logical units to pixels, and the pair is
            // sent as width, then height.
            var defaultWidthAndHeight =
                DpiHelper.ConvertLogicalToPixels(CustomWindowSettings.DefaultWindowWidth, CustomWindowSettings.DefaultWindowHeight);
            
            WindowContentRequest windowContentRequest = new WindowContentRequest(
                orderId: order.Id,
                openDateTime: order.OpenTime,
                resultSum: order.ResultSum,
                itemList: new ItemConverter(order, true).ResultList,
                promocodeList: promocodes,
                certificates: LoyaltyHelper.GetCertificatesDataFromOrder(order),
                windowSize: new WindowSize(width: defaultWidthAndHeight.Item1, height: defaultWidthAndHeight.Item2)
                );

            // Blocks on the post with Result and returns the string result as the HTML to show.
            return ApiClient.Instance.PostRequestAsync<WindowContentRequest, string>(windowContentRequest, url,"GetHtmlContentForOrder", false, true, true).Result;
        }

        public static void ShowWebBrowserView(string htmlContent, string title)
        {
            // The window is created and shown on the UI dispatcher, as a modal dialog on top of
            // other windows.
            UiDispatcher.DispatcherCallback(() =>
            {
                WebBrowserView webBrowserView = new WebBrowserView(htmlContent, title)
                {
                    AllowsTransparency = false,
                    Topmost = true
                };
                webBrowserView.ShowDialog();
            });
        }
    }
}
