/*
 * Holds order requests until a matching callback entry appears in the shared
 * PluginInstance.CallBackDataList. The constructor creates the queue and immediately starts an
 * endless background loop, and Enqueue can be called from any thread. Every two seconds the loop
 * takes the current count and dequeues that many entries, dropping those whose callback was found
 * and removed and putting the rest back for the next pass.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;

namespace PluginInstance.Methods.SetOrderLogic
{
    public class OrderInQueue
    {
        public OrderInQueue(string requestId, IOrder order)
        {
            RequestId = requestId;
            Order = order;
        }
        
        public string RequestId { set; get; }
        public IOrder Order { set; get; }
    }

    public class OrderStateQueue
    {
        public OrderStateQueue()
        {
            _queue = new ConcurrentQueue<OrderInQueue>();
            // The queue must exist before StartProcessing runs, since the loop reads _queue.
            StartProcessing();
        }
        
        private ConcurrentQueue<OrderInQueue> _queue { set; get; }
        
        public void Enqueue(OrderInQueue orderInQueue)
        {
            _queue.Enqueue(orderInQueue);
        }
        
        private void StartProcessing()
        {
            Task.Factory.StartNew(async () =>
            {
                while (true)
                {
                    await Task.Delay(2000);
                    // Taking the count first keeps re-enqueued entries from being seen twice in
                    // one pass: with 3 unmatched entries, each is dequeued and re-enqueued once,
                    // then the loop waits again.
                    var queueCount = _queue.Count;
                    if (queueCount == 0)
                        continue;
                    for (var i = 0; i < queueCount; i++)
                    {
                        try
                        {
                            _queue.TryDequeue(out var orderInQueue);
                            if (orderInQueue is null)
                                continue;
                            if (TryUpdateTableStatus(orderInQueue))
                                continue;
                            // An unmatched entry goes to the back of the queue and stays queued
                            // until its callback arrives.
                            _queue.Enqueue(orderInQueue);
                            continue;
                        }
                        catch (Exception e)
                        {
                            Resto.Front.Api.PluginContext.Log.Error($"Got {e.GetType()} in {nameof(StartProcessing)}");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only when a callback string containing both the request id and the order id
        /// was found and removed.
        /// </summary>
        private bool TryUpdateTableStatus(OrderInQueue orderToQueue)
        {
            try
            {
                string positiveCallBackData;
                // Matching is by substring: the entry only needs to contain the RequestId text and
                // the order Id's string form somewhere.
                lock (PluginInstance.CallBackDataListLocker)
                    positiveCallBackData = PluginInstance.CallBackDataList.FirstOrDefault(c =>
                        c.Contains(orderToQueue.RequestId) && c.Contains($"{orderToQueue.Order.Id}"));
                if (!string.IsNullOrEmpty(positiveCallBackData))
                {
                    // The lock is released between lookup and removal, so Remove can fail if the
                    // entry was removed in between; the method then returns false and the order is
                    // retried.
                    lock (PluginInstance.CallBackDataListLocker)
                        if (PluginInstance.CallBackDataList.Remove(positiveCallBackData))
                            return true;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and fall through to false, so the entry is re-enqueued rather
                // than lost.
                Resto.Front.Api.PluginContext.Log.Error($"{nameof(TryUpdateTableStatus)} error \n{e}");
                
            }

            return false;
        }
    }
}
