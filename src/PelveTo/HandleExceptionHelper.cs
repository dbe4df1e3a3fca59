/*
 * Reports exceptions from loyalty service calls to the cashier and to the log, and chooses the
 * reaction by exception type.
 */
using PluginInstance.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Linq;

namespace PluginInstance.PelveTo
{
    public static class HandleExceptionHelper
    {
        /// <summary>
        /// An ApiResponseException gets a popup only when it arrives wrapped in an
        /// AggregateException; on its own it falls to the default branch and is only logged.
        /// </summary>
        public static void Handle(Exception ex, string exceptionCallerName, IViewManager viewManager = null)
        {
            switch (ex)
            {
                case AggregateException agEx:
                    {
                        // Each inner ApiResponseException is marked handled, even when viewManager
                        // is null and no popup appears. Matching is by case-sensitive substring.
                        // The two known texts get localized popups and are not logged; any other
                        // message is shown as it is and logged.
                        agEx.Handle(agSubEx =>
                        {
                            if (agSubEx is ApiResponseException apiEx)
                            {
                                if (apiEx.Message.Contains("guest not found"))
                                {
                                    viewManager?.ShowErrorPopup(Resource.DordevioControllerGuestNotFrondError);
                                    return true;
                                }

                                if (apiEx.Message.Contains("Certificate not found"))
                                {
                                    viewManager?.ShowErrorPopup(Resource.HandleExceptionHelperCertificateNotFoundError);
                                    return true;
                                }

                                viewManager?.ShowErrorPopup(apiEx.Message);
                                PluginContext.Log.Error($"Failed to get a successful response from the server!\n{apiEx.Message}");
                                return true;
                            }

                            // Any other inner exception is logged with the caller's name, as the
                            // default branch does, and counts as handled.
                            PluginContext.Log.Error($"Got {agSubEx.GetType()} in {exceptionCallerName}", agSubEx);
                            return true;
                        });
                        break;
                    }

                case EntityModifiedException _:
                    {
                        // Shows a front error message under the PluginInstance source, then logs
                        // it with the caller's name.
                        PluginContext.Operations.AddErrorMessage(Resource.HandleExceptionHelperEntityModifiedError, "PluginInstance");
                        PluginContext.Log.Error($"Got EntityModifiedException in {exceptionCallerName}", ex);
                        break;
                    }

                default:
                    PluginContext.Log.Error($"Got {ex.GetType()} in {exceptionCallerName}",
                        ex);
                    break;
            }
        }
    }
}
