/*
 * Remembers which reserve an order belongs to while the plugin runs. A link is made when the last
 * reserve notification carries the last changed order, and it stays after the reserve lets the
 * order go, until DeleteReserve drops it once the order is closed or deleted. The reserve itself is
 * read from the front again on each lookup, so callers see its current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace PluginInstance.Cache
{
    public class ReservesCache
    {
        private readonly object _locker = new object();

        /// <summary>
        /// Keyed by order id; each entry holds the reserve id and the time the link was made.
        /// </summary>
        private readonly Dictionary<Guid, (Guid ReserveId, DateTime LinkedAt)> _reservesByOrderId =
            new Dictionary<Guid, (Guid, DateTime)>();

        /// <summary>
        /// Links the order to the reserve when the reserve holds that order; an order already linked
        /// keeps its first link time.
        /// </summary>
        public void CheckAndAdd(IReserve lastReserve, IOrder lastOrder)
        {
            if (lastReserve?.Order == null || lastOrder == null || lastReserve.Order.Id != lastOrder.Id)
                return;

            lock (_locker)
            {
                if (_reservesByOrderId.TryGetValue(lastOrder.Id, out var link) && link.ReserveId == lastReserve.Id)
                    return;

                _reservesByOrderId[lastOrder.Id] = (lastReserve.Id, DateTime.Now);
            }
        }

        /// <summary>
        /// The reserve linked to the order, or null when there is no link or the front no longer
        /// knows the reserve.
        /// </summary>
        public IReserve TryGetReserveByOrderId(Guid orderId)
        {
            Guid reserveId;
            lock (_locker)
            {
                if (!_reservesByOrderId.TryGetValue(orderId, out var link))
                    return null;
                reserveId = link.ReserveId;
            }

            return PluginContext.Operations.TryGetReserveById(reserveId);
        }

        /// <summary>
        /// When the order was linked to its reserve, or null when it is not linked.
        /// </summary>
        public DateTime? GetTimeReserve(Guid orderId)
        {
            lock (_locker)
            {
                return _reservesByOrderId.TryGetValue(orderId, out var link) ? link.LinkedAt : (DateTime?)null;
            }
        }

        public void DeleteReserve(Guid orderId)
        {
            lock (_locker)
            {
                _reservesByOrderId.Remove(orderId);
            }
        }

        /// <summary>
        /// Whether some order is still linked to the reserve.
        /// </summary>
        public bool IsExistReserve(Guid reserveId)
        {
            lock (_locker)
            {
                return _reservesByOrderId.Values.Any(link => link.ReserveId == reserveId);
            }
        }
    }
}
