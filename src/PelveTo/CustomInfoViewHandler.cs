/*
 * Shows server-sent info for an order as a modal window, a popup message or both, skipping info
 * equal to what was last shown for that order. The last shown info is kept as JSON in custom data,
 * under a key built from the order id.
 */
using LormeDor.Front.UI;
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dtos.ShowCustomInfo;
using PluginInstance.PelveTo.Dtos.WindowContent;
using Resto.Front.Api;
using System;

namespace PluginInstance.PelveTo
{
    public static class CustomInfoViewHandler
    {
        public static void Handle(ShowInfo showInfo, Guid orderId)
        {
            string customDataKey = $"CustomInfoViewHandler{orderId}";
            string lastShowInfoJson = PluginContext.Operations.TryGetCustomData(customDataKey);
            // Equality uses ShowInfo's own Equals against the stored copy, so the same info
            // repeated for an order is not shown twice.
            if (!string.IsNullOrEmpty(lastShowInfoJson) && JsonConvert.DeserializeObject<ShowInfo>(lastShowInfoJson).Equals(showInfo)) return;

            ProcessShowInfo(showInfo);

            // The info is saved only after processing. If processing throws, nothing is stored,
            // and the same info is processed again next time.
            PluginContext.Operations.AddOrUpdateCustomData(customDataKey, JsonConvert.SerializeObject(showInfo));
        }

        private static void ProcessShowInfo(ShowInfo showInfo)
        {
            if (showInfo.Windows != null)
            {
                // The window, when present, is handled before the popup.
                ShowNotificationView(showInfo.Windows.Message, showInfo.Windows.Title);
            }
            if (showInfo.Popup != null)
            {
                switch (showInfo.Popup.Type)
                {
                    case PopupType.Info:
                        PluginContext.Operations.AddNotificationMessage(showInfo.Popup.Message, "PluginInstance");
                        break;
                    case PopupType.Warning:
                        PluginContext.Operations.AddWarningMessage(showInfo.Popup.Message, "PluginInstance");
                        break;
                    case PopupType.Error:
                        PluginContext.Operations.AddErrorMessage(showInfo.Popup.Message, "PluginInstance");
                        break;
                    default:
                        // An unlisted popup type throws out of Handle, after any window was
                        // already shown.
                        throw new ArgumentOutOfRangeException(nameof(showInfo.Popup.Type), showInfo.Popup.Type, $"Unknown popup type");
                }
            }
        }

        private static void ShowNotificationView(string message, string title)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                Wpf.NotificationWindowView notificationWindow = new Wpf.NotificationWindowView(message, title) 
                {
                    AllowsTransparency = true,
                    Topmost = true
                };
                notificationWindow.ShowDialog();
            });
        }
    }
}
