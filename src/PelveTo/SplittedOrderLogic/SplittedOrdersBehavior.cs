/*
 * Tracks orders split from one master order and keeps their states in a cache file named
 * SplittedOrders.json in the plugin's data storage directory, keyed by master order id.
 * AddSplittedOrderInfoToDictionary registers a group with every member in state Bill. ChangeState,
 * IsAllSplittedOrderNotClosedAndCancelBill and BeforeDeleteOrder then change member states in
 * place and pass the group back to the cache through UpdateOrderStateInCache. The Is... queries
 * find the group that contains a given order id and test its members' states. Separately, a bonus
 * total read from AddedBonuses external data is split between two orders by their result sums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Common.Cache;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using PluginInstance.PelveTo.SplittedOrderLogic.Models;

namespace PluginInstance.PelveTo.SplittedOrderLogic
{
    public static class SplittedOrdersBehavior
    {
        private static Wpf.NotificationWindowView NotificationWindowView { get; set; }

        public static IScreen CurrentScreen { get; set; }

        /// <summary>
        /// This holds the source order id and the id of the order split from it, until
        /// AddSourceSplittedOrderIdExternalData uses the entry.
        /// </summary>
        public static Dictionary<Guid, Guid> NewOrderIdsBySourceOrderId { get; } = new Dictionary<Guid, Guid>();

        /// <summary>
        /// Bonus share per split order id, filled by CalculateSplittedOrdersBonusSum;
        /// Dictionary.Add throws if the same order id is entered twice.
        /// </summary>
        public static readonly Dictionary<Guid, decimal> OrdersByBonusSum = new Dictionary<Guid, decimal>();

        /// <summary>
        /// Keyed by master order id, but every lookup below finds a group by a member order id
        /// through Items or KeyValuePair rather than by key.
        /// </summary>
        public static SerializableCache<Guid, SplittedOrdersInfo> OrderIdBySplittedOrderInfo = new SerializableCache<Guid, SplittedOrdersInfo>(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "SplittedOrders.json"), Formatting.None, null);

        /// <summary>
        /// Добавляет внешние данные к заказам при разделении и очищает словарь
        /// </summary>
        /// <param name="operationService">Операции</param>
        /// <param name="order">изначальный заказ</param>
        public static void AddSourceSplittedOrderIdExternalData(IOperationService operationService, IOrder order)
        {
            // With one or no point of sale in the host terminals group, nothing is written and any
            // pending entry for the order stays in the dictionary.
            var pointsOfSale = PluginContext.Operations.GetTerminalsGroupPointsOfSale(PluginContext.Operations.GetHostTerminalsGroup());
            if (pointsOfSale.Count <= 1)
            {
                return;
            }
            if (NewOrderIdsBySourceOrderId.TryGetValue(order.Id, out var newOrderId))
            {
                operationService.AddOrderExternalData("SplittedOrder", newOrderId.ToString(), false, order, LoyaltyProvider.Credentials);
                // Removing the entry after use means a later call for the same order writes
                // nothing.
                NewOrderIdsBySourceOrderId.Remove(order.Id);
            }
        }

        /// <summary>
        /// Распределяет бонусы по разделенному заказу
        /// </summary>
        /// <param name="splittedOrders"></param>
        public static void CalculateSplittedOrdersBonusSum(List<IOrder> splittedOrders)
        {
            // Every order must already carry AddedBonuses; if any lacks it, nothing is added to
            // OrdersByBonusSum.
            if (splittedOrders.Any(o => string.IsNullOrEmpty(o.TryGetOrderExternalDataByKey("AddedBonuses"))))
            {
                return;
            }

            // The master total is read from the first order as the list was given, before sorting;
            // Convert.ToDecimal parses the text with the current culture.
            var masterOrderBonusSum = Convert.ToDecimal(splittedOrders.First().TryGetOrderExternalDataByKey("AddedBonuses"));
            // Sorting by ResultSum puts the smaller order at index 0; only the first two are used,
            // so fewer than two orders makes the indexing throw.
            var orderedSplittedOrders = splittedOrders.OrderBy(s => s.ResultSum).ToList();
        
            //Получаем сумму заказов
            var firstSplittedOrderSum = orderedSplittedOrders[0].ResultSum;
            var secondSplittedOrderSum = orderedSplittedOrders[1].ResultSum;
            var splittedOrdersSum = firstSplittedOrderSum + secondSplittedOrderSum;

            //Находим долю бонусов для каждого заказа
            var firstSplittedOrderBonusesCoefficient = firstSplittedOrderSum / splittedOrdersSum;
            var secondSplittedOrderBonusesCoefficient = secondSplittedOrderSum / splittedOrdersSum;
        
            // Сумма бонусов на первом заказе
            var firstOrderBonusSum = Math.Round(masterOrderBonusSum * firstSplittedOrderBonusesCoefficient, MidpointRounding.AwayFromZero);
            // Сумма бонусов на втором заказе
            var secondOrderBonusSum = Math.Round(masterOrderBonusSum * secondSplittedOrderBonusesCoefficient, MidpointRounding.AwayFromZero);

            // Example: 101 bonuses over sums 300 and 700 give coefficients 0.3 and 0.7, so the
            // first order gets Math.Round(30.3) = 30.
            OrdersByBonusSum.Add(orderedSplittedOrders[0].Id, firstOrderBonusSum);
        
            //округляем бонусы до целых и распределяем между заказами
            secondOrderBonusSum = masterOrderBonusSum - firstOrderBonusSum;
            var differenceBecauseRounding = masterOrderBonusSum - (firstOrderBonusSum + secondOrderBonusSum);
            secondOrderBonusSum -= differenceBecauseRounding;
            OrdersByBonusSum.Add(orderedSplittedOrders[1].Id, secondOrderBonusSum);
        }

        /// <summary>
        /// Добавляет информацию о распределении общего заказа в кеш
        /// </summary>
        /// <param name="masterOrderId"></param>
        /// <param name="masterOrderNumber"></param>
        /// <param name="splittedOrders"></param>
        public static void AddSplittedOrderInfoToDictionary(Guid masterOrderId, int masterOrderNumber, List<IOrder> splittedOrders)
        {
                // Every split order starts in state Bill; AddOrUpdate writes the group under the
                // master id whether or not one is already there.
                OrderIdBySplittedOrderInfo.AddOrUpdate(masterOrderId, new SplittedOrdersInfo(splittedOrders.ConvertAll(o => new SplittedOrder(SplittedOrderState.Bill, o.Id)), masterOrderNumber));
        }
        
        /// <summary>
        /// Изменяет статус разделенного заказа
        /// </summary>
        /// <param name="order"></param>
        /// <param name="state"></param>
        public static void ChangeState(IOrder order, SplittedOrderState state)
        {
            // Finds the first group containing the order, then the order's own entry; a null Items
            // or no match gives null and nothing changes.
            var currentOrderInSplittedOrderInfo = OrderIdBySplittedOrderInfo.Items?.FirstOrDefault(i => i.Orders.Any(o => o.OrderId.Equals(order.Id)))?.Orders.FirstOrDefault(o => o.OrderId.Equals(order.Id));

            if (currentOrderInSplittedOrderInfo == null)
                return;

            // The entry is changed in place, so UpdateOrderStateInCache runs next to write the
            // changed group back under its key.
            currentOrderInSplittedOrderInfo.OrderState = state;
            UpdateOrderStateInCache(order);
        }

        /// <summary>
        /// Проверяет все ли заказы кроме текущего находятся в статусе "Счет" и отменяет счет
        /// </summary>
        /// <param name="order"></param>
        public static bool IsAllSplittedOrderNotClosedAndCancelBill(IOrder order)
        {
            // Looks in the order's group for another member still in state Bill; the current order
            // is excluded by id.
            var oldSplittedOrder = OrderIdBySplittedOrderInfo.Items?.FirstOrDefault(i => i.Orders.Any(o => o.OrderId.Equals(order.Id)))?.Orders?
                .FirstOrDefault(o => o.OrderState.Equals(SplittedOrderState.Bill) && !o.OrderId.Equals(order.Id));
            var currentOrderInSplittedOrderInfo = OrderIdBySplittedOrderInfo.Items?.FirstOrDefault(i => i.Orders.Any(o => o.OrderId.Equals(order.Id)))?.Orders?.FirstOrDefault(o => o.OrderId.Equals(order.Id));
            if (oldSplittedOrder != null && currentOrderInSplittedOrderInfo != null)
            {
                // The other order's bill is cancelled with the loyalty provider's credentials,
                // then both entries become BillCanceled whatever the current order's previous
                // state was.
                var orderToDelete = PluginContext.Operations.GetOrderById(oldSplittedOrder.OrderId);
                PluginContext.Operations.CancelBill(orderToDelete, LoyaltyProvider.Credentials);
                oldSplittedOrder.OrderState = SplittedOrderState.BillCanceled;
                currentOrderInSplittedOrderInfo.OrderState = SplittedOrderState.BillCanceled;
                UpdateOrderStateInCache(order);
                return true;
            }

            // False when no other member is in Bill or the order is in no group; no bill is
            // cancelled then.
            return false;
        }

        /// <summary>
        /// Проверяет все ли заказы были удалены
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsAllOrdersIsDeleted(IOrder order)
        {
            // The == true turns a missing group (null) into false; a found group holds the order,
            // so All never runs on an empty list.
            return OrderIdBySplittedOrderInfo.Items?.FirstOrDefault(i =>
                i.Orders.Any(o => o.OrderId.Equals(order.Id)))?.Orders?.All(o =>
                o.OrderState.Equals(SplittedOrderState.Deleted)) == true;
        }

        /// <summary>
        /// Проверяет все ли заказы были закрыты
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsAllOrdersIsClosed(IOrder order)
        {
            // Same lookup as IsAllOrdersIsDeleted; true only when every member of the order's
            // group is Closed.
            return OrderIdBySplittedOrderInfo.Items?.FirstOrDefault(i =>
                i.Orders.Any(o => o.OrderId.Equals(order.Id)))?.Orders?.All(o =>
                o.OrderState.Equals(SplittedOrderState.Closed)) == true;
        }

        /// <summary>
        /// Проверяет есть ли в заказе хоть один закрытый заказ
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsAnyOrdersIsClosed(IOrder order)
        {
            // True when at least one member of the order's group, the order itself included, is
            // Closed.
            return OrderIdBySplittedOrderInfo.Items?.FirstOrDefault(i =>
                i.Orders.Any(o => o.OrderId.Equals(order.Id)))?.Orders.Any(o =>
                o.OrderState.Equals(SplittedOrderState.Closed)) == true;
        }

        /// <summary>
        /// Заказ был разделён
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsSplittedOrder(IOrder order)
        {
            // Membership alone decides: an order id in any cached group counts, whatever its
            // state.
            return OrderIdBySplittedOrderInfo?.Items != null && OrderIdBySplittedOrderInfo.Items.Any(i =>
                i.Orders.Any(o =>
                    o.OrderId.Equals(order.Id)));
        }

        /// <summary>
        /// Добавляет внешние данные о бонусной системе в разделённый заказ
        /// </summary>
        /// <param name="operationService"></param>
        /// <param name="bonusSum"></param>
        /// <param name="order"></param>
        public static void AddBonusExternalDataToSplittedOrder(IOperationService operationService, decimal bonusSum,
            IOrder order)
        {
            // The sum is stored as text under AddedBonuses, the key
            // CalculateSplittedOrdersBonusSum reads back; ToString uses the current culture.
            operationService.AddOrderExternalData("AddedBonuses", bonusSum.ToString(), false, order,
                LoyaltyProvider.Credentials);
        }

        /// <summary>
        /// Обновляет статус заказа в кэше
        /// </summary>
        /// <param name="order"></param>
        private static void UpdateOrderStateInCache(IOrder order)
        {
            // Finds the master id of the group containing the order so the same group object can
            // be written back under that key.
            var pair = OrderIdBySplittedOrderInfo.KeyValuePair?.FirstOrDefault(i =>
                i.Value.Orders.Any(o =>
                    o.OrderId.Equals(order.Id)));

            if (pair != null)
            {
                OrderIdBySplittedOrderInfo.AddOrUpdate(pair.Value.Key, pair.Value.Value);
            }
        }
        
        /// <summary>
        /// Marks a split order Deleted before deletion; orders in no group are left alone.
        /// </summary>
        public static void BeforeDeleteOrder((IOrder order, IUser waiter, IViewManager viewManager) obj)
        {
            try
            {
                var order = obj.order;
                if (!IsSplittedOrder(obj.order))
                    return;

                ChangeState(order, SplittedOrderState.Deleted);
            }
            catch (Exception exception)
            {
                // Exceptions are logged, not rethrown, so a failure here does not leave this
                // handler.
                PluginContext.Log.Error($"Got {exception.GetType()} in {nameof(BeforeDeleteOrder)}", exception);
            }
        }
    }
}
