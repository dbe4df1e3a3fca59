/*
 * Turns front-end orders into "SetOrder" RPC messages and pushes them over the shared
 * WebSocketLogic connection. SetOrder handles one order: it gathers items through ItemConverter,
 * table ids, times and guest data from an optional reserve, sends the JSON, then queues the
 * request id with the order in PluginInstance.OrdersStateQueue unless the order is flagged closed.
 * SetOrderForSplittedOrders merges the member orders of one split group into a single message.
 * SetOrderCache wraps a SerializableCache persisted to a JSON file in the plugin's data directory,
 * and ReserveController looks that cache up by a reserve's first table.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using System.Linq;
using Newtonsoft.Json;
using PluginInstance.PelveTo.SplittedOrderLogic.Models;
using PluginInstance.RpcMethods;
using PluginInstance.Methods.SetOrderLogic.SetOrderDTO;
using PluginInstance.Helpers;

namespace PluginInstance.Methods.SetOrderLogic
{
    static class Order
    {
        public static void SetOrder(IOrder order, IReserve reserve = null, bool isOrderClosed = false, bool cancelBecausePrePaysStorned = false)
        {
            // Guest data exists only when a reserve is passed; otherwise the guest field is sent
            // as null.
            Guest guest = reserve == null ? null : UpdateReserveLogic.Reserves.GetGuestInfo(reserve);

            ItemConverter itemConverter = new ItemConverter(order, false);
            var resultList = itemConverter.ResultList;
            List<string> tablesGuids = new List<string>();

            foreach (var table in order.Tables)
            {
                tablesGuids.Add(table.Id.ToString());
            }

            // A storned prepayment forces the Deleted status whatever the order's own status is.
            OrderStatus orderStatus = cancelBecausePrePaysStorned ? OrderStatus.Deleted : order.Status;

            // Times use a pattern ending in a zzzz offset such as "+03:00". While the order is
            // open, Date falls back to the current local time and CloseTime stays null.
            SetOrderObjToSend setOrderObjToSend = new SetOrderObjToSend()
            {
                OrderId = order.Id.ToString(),
                ReserveId = reserve?.Id,
                Status = orderStatus,
                OrderOpenTime = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                Date = order.CloseTime == null ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzzz") : ((DateTime)order.CloseTime).ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                CloseTime = order.CloseTime == null ? null : ((DateTime)order.CloseTime).ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                Number = order.Number.ToString(),
                Total = order.ResultSum.ToString(),
                Guest = guest,
                Items = resultList,
                TablesIds = tablesGuids
            };

            RpcRequestConstructor<SetOrderObjToSend> request = new RpcRequestConstructor<SetOrderObjToSend>("SetOrder", setOrderObjToSend);
            PluginContext.Log.Info("\n ************************************** \n IIKO => dordevio SetOrder: \n " + request.ReadyJson + " \n ************************************** \n ");
            WebSocketLogic.Instance.WebSocket.Send(request.ReadyJson);

            // Closed orders are sent but not queued, so only open orders get an entry in
            // OrdersStateQueue tied to this request's id.
            if (isOrderClosed)
            {
                return;
            }

            PluginInstance.OrdersStateQueue.Enqueue(new OrderInQueue(request.Id, order));
        }

        /// <summary>
        /// Item1 is the Guid of the whole split group and becomes the message's order id; Item2
        /// lists the member orders and carries the master number. Each member is fetched by id
        /// through PluginContext.Operations wherever it is needed below.
        /// </summary>
        public static void SetOrderForSplittedOrders((Guid, SplittedOrdersInfo) splittedOrderDictionary, IReserve reserve = null)
        {
            Guest guest = null;

            if (reserve != null)
            {
                guest = UpdateReserveLogic.Reserves.GetGuestInfo(reserve);
            }

            var ordersInfo = splittedOrderDictionary.Item2.Orders;

            List<SetOrderDTO.Item> resultList = new List<SetOrderDTO.Item>();

            // Items come only from members whose status is not Deleted, concatenated in the order
            // the group lists them.
            foreach (var item in ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).Where(o => !o.Status.Equals(OrderStatus.Deleted)).Select(order => new ItemConverter(order, false)))
            {
                resultList.AddRange(item.ResultList);
            }

            List<string> tablesGuids = new List<string>();

            // Tables are taken from every member, deleted ones included; a table id already
            // collected from an earlier member is skipped.
            foreach (var item in ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)))
            {
                tablesGuids.AddRange(item.Tables.Where(t => !tablesGuids.Any(id => id.Equals(t.Id.ToString()))).Select(tablesGuid => tablesGuid.Id.ToString()));            
            }


            // The group status is the lowest OrderStatus enum value among all members, found by
            // sorting on Status and taking the first.
            OrderStatus orderStatus = ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).OrderBy(s => s.Status).First().Status;

            // CloseTime and Date use the first member's close time only when every member has one;
            // if any member is still open, CloseTime is null and Date is now. Total sums ResultSum
            // over all members, deleted ones included.
            SetOrderObjToSend setOrderObjToSend = new SetOrderObjToSend()
            {
                OrderId = splittedOrderDictionary.Item1.ToString(),
                ReserveId = reserve?.Id,
                Status = orderStatus,
                OrderOpenTime = ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).First().OpenTime.ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                CloseTime = !ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).All(o => o.CloseTime != null) ? null : ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).First().CloseTime?.ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                Date = !ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).All(o => o.CloseTime != null) ? DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzzz") : ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).First().CloseTime?.ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                Number = splittedOrderDictionary.Item2.MasterOrderNumber.ToString(),
                Total = ordersInfo.Select(splittedOrder => PluginContext.Operations.GetOrderById(splittedOrder.OrderId)).Sum(o => o.ResultSum).ToString(),
                Guest = guest,
                Items = resultList,
                TablesIds = tablesGuids
            };

            RpcRequestConstructor<SetOrderObjToSend> request = new RpcRequestConstructor<SetOrderObjToSend>("SetOrder", setOrderObjToSend);
            PluginContext.Log.Info("\n ************************************** \n IIKO => dordevio SetOrder: \n " + request.ReadyJson + " \n ************************************** \n ");
            WebSocketLogic.Instance.WebSocket.Send(request.ReadyJson);
        }
    }

    class ReserveController
    {
        public IReserve Reserve { get; set; }

        public SetOrderCache SetOrderCache { get; set; }

        public ReserveController(IReserve Reserve, SetOrderCache SetOrderCache)
        {
            this.Reserve = Reserve;
            this.SetOrderCache = SetOrderCache;

            AddReserveInCache(Reserve);
        }

        /// <summary>
        /// First throws when the reserve has no tables. The cache is keyed by a table Guid, not by
        /// the reserve id.
        /// </summary>
        public void AddReserveInCache(IReserve reserve)
        {
            var tableGuid = reserve.Tables.First().Id;

            SetOrderCache.Cache.TryGetById(tableGuid, out var firstBookingData);
        }
    }

    class SetOrderCache
    {
        private const string _fileName = "setOrderCache.json";

        public Get.Common.Cache.SerializableCache<Guid, SetOrderCacheData> Cache { get; set; }

        /// <summary>
        /// Field initializers run before the constructor body, so this path is already set when the
        /// cache is built.
        /// </summary>
        string _cacheFilePath = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _fileName);

        public SetOrderCache()
        {
            Cache = new Get.Common.Cache.SerializableCache<Guid, SetOrderCacheData>(_cacheFilePath, Formatting.None);
        }
    }
}
