/*
 * Tracks the orders made when a guest order is split and keeps the linked table reservation in
 * step with them. OnOrderSplitted stores the old order's id and number together with the new
 * orders. When one of those orders changes, HandleOrder finds the stored entry that holds it and
 * ignores repeats that come within two seconds. It then cancels or deletes the reservation once
 * all the split orders are deleted or closed, and passes the entry and the reservation (or null)
 * to SetOrderForSplittedOrders. RepeatedRequests is static state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Methods = PluginInstance.Methods;
using PelveTo = PluginInstance.PelveTo;

namespace PluginInstance
{
    public class SplittedOrdersReserveObserver
    {
        public static void OnOrderSplitted((IOrder oldOrder, Guid[] newOrdersIds, IUser user) obj)
        {
            // Each new id is looked up through the front API, so the stored entry holds order
            // objects rather than bare ids.
            var orders = obj.newOrdersIds.Select(id => PluginContext.Operations.GetOrderById(id)).ToList();

            PelveTo.SplittedOrderLogic.SplittedOrdersBehavior.AddSplittedOrderInfoToDictionary(
                obj.oldOrder.Id, obj.oldOrder.Number, orders);

        }

        /// <summary>
        /// Keyed by order id, each entry holds the time the order was last handled and its status
        /// at that time.
        /// </summary>
        private static readonly Dictionary<Guid, (DateTime, OrderStatus)> RepeatedRequests =
            new();

        private static bool IsRepeatedRequest(IOrder order)
        {
            if (RepeatedRequests.TryGetValue(order.Id, out var value))
            {
                // Example: an order handled as Closed at time t and seen again as Closed at t+1s
                // is a repeat. At t+3s, or with a new status, the old entry is removed and
                // replaced with a fresh one.
                if (value.Item1.AddSeconds(2) > DateTime.Now && value.Item2 == order.Status)
                    return true;
                RepeatedRequests.Remove(order.Id);
            }

            RepeatedRequests.Add(order.Id, (DateTime.Now, order.Status));
            return false;
        }

        public static void HandleOrder(IOrder order)
        {
            if (IsRepeatedRequest(order))
                return;
            var splittedOrdersKeyPair = PelveTo
                .SplittedOrderLogic.SplittedOrdersBehavior.OrderIdBySplittedOrderInfo.KeyValuePair?.FirstOrDefault(
                    i => i.Value.Orders.Any(o => o.OrderId.Equals(order.Id)));
          

            // An order that never came from a split stops here.
            if (!splittedOrdersKeyPair.HasValue || splittedOrdersKeyPair.Value.Value == null)
                return;
            //получаем  basket id
            var basketId = splittedOrdersKeyPair.Value.Key;
            var reserve = PluginInstance.ReservesCache.TryGetReserveByOrderId(basketId);
            

            // если все ордеры закрыты - удаляем бронь
            if (PelveTo.SplittedOrderLogic.SplittedOrdersBehavior.IsAllOrdersIsClosed(order) && reserve != null)
            {
                PluginInstance.ReservesCache.DeleteReserve(basketId);
            }

            // если все ордеры удалены - удаляем бронь
            if (PelveTo.SplittedOrderLogic.SplittedOrdersBehavior.IsAllOrdersIsDeleted(order) && reserve != null)
            {
                Methods.UpdateReserveLogic.Reserves.Update(reserve, "cancel", DateTime.Now);
                if (PluginInstance.ReservesObjectCache.Contains(reserve.Id))
                    PluginInstance.ReservesObjectCache.Delete(reserve.Id);

            }

            if (reserve != null)
            {
                Methods.SetOrderLogic.Order.SetOrderForSplittedOrders((splittedOrdersKeyPair.Value.Key,
                    splittedOrdersKeyPair.Value.Value), reserve);
                return;
            }
            Methods.SetOrderLogic.Order.SetOrderForSplittedOrders(
                (splittedOrdersKeyPair.Value.Key, splittedOrdersKeyPair.Value.Value), null);
        }
    }
}
