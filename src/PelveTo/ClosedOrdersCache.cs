/*
 * Marks orders in the plugin's custom data store under their id, storing the status as text;
 * TryGet reports only whether a non-empty mark exists, not which status was stored.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;

namespace PluginInstance.PelveTo
{
    public static class ClosedOrdersCache
    {
        public static void AddOrUpdate(IOrder order)
        {
            PluginContext.Operations.AddOrUpdateCustomData(order.Id.ToString(), order.Status.ToString());
        }

        public static bool TryGet(IOrder order)
        {
            return !string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(order.Id.ToString()));
        }

        public static void Remove(IOrder order)
        {
            PluginContext.Operations.TryRemoveCustomData(order.Id.ToString());
        }
    }
}
