/*
 * Writes one order external data entry, with up to five attempts. Each attempt fetches the order
 * again, waits 200 ms, then adds the value. An EntityModifiedException counts as a failed attempt
 * and is logged; after the fifth failure it is rethrown to the caller. Any other exception leaves
 * the loop at once.
 */
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace PluginInstance.PelveTo
{
    public static class OperationsServiceExtensions
    {
        private const int MaxRetryCount = 5;
        public static void AddOrderExternalDataWithRetries(this IOperationService operationService, string key, string value,
            bool sendToRMS, IOrder order, ICredentials credentials)
        {
            var retryCount = 0;
            while (retryCount < MaxRetryCount)
            {
                try
                {
                    order = PluginContext.Operations.GetOrderById(order.Id);
                    // The pause comes after the fetch, so the order copy used for the write is at
                    // least 200 ms old.
                    Task.Delay(200).Wait();
                    operationService.AddOrderExternalData(key, value, sendToRMS, order, credentials);
                    break;
                }
                catch (EntityModifiedException)
                {
                    // Only a concurrent modification is retried. A successful write leaves the
                    // loop through the break above.
                    retryCount++;
                    PluginContext.Log.Warn(
                        $"Got entity modified exception, trying to rewrite external data with key {key}, retry count: {retryCount}");
                    if (retryCount >= MaxRetryCount)
                    {
                        PluginContext.Log.Warn(
                            $"Can't rewrite external data with key {key}, after {MaxRetryCount} retries!");
                        throw;
                    }
                }
            }
        }
    }
}
