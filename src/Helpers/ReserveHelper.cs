/*
 * Activates a reserve or banquet the way the plugin's test menu does: an edit session activates it
 * and the front opens its order.
 */
using System;
using PluginInstance.RpcMethods;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace PluginInstance.Helpers
{
    public static class ReserveHelper
    {
        /// <summary>
        /// Activates the banquet; a banquet without an order gets its client as the order guest.
        /// False, with a null order, when the front refuses.
        /// </summary>
        public static bool TryStartBanquet(IReserve reserve, out IOrder order)
        {
            return TryActivate(reserve, reserve.Order == null ? reserve.Client?.Name : null, out order);
        }

        /// <summary>
        /// Activates the reserve and adds the guest (by the guest's name, else the client's) to the new
        /// order. False, with a null order, when the front refuses.
        /// </summary>
        public static bool TryStartReserve(IReserve reserve, Guest guest, out IOrder order)
        {
            return TryActivate(reserve, string.IsNullOrEmpty(guest?.Name) ? reserve.Client?.Name : guest.Name, out order);
        }

        private static bool TryActivate(IReserve reserve, string guestName, out IOrder order)
        {
            try
            {
                var credentials = PluginContext.Operations.AuthenticateByPin(PluginInstance.ConfigService.ReserveActivationPin.Value);
                var editSession = PluginContext.Operations.CreateEditSession();
                var stub = editSession.ActivateReserve(reserve);
                if (guestName != null)
                {
                    editSession.AddOrderGuest(guestName, stub);
                }

                order = PluginContext.Operations.SubmitChanges(editSession, credentials).Get(stub);
                return order != null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Can't activate reserve {reserve.Id}", e);
                order = null;
                return false;
            }
        }
    }
}
