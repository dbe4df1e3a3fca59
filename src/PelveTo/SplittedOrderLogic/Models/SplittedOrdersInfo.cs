/*
 * Holds one master order's number and the orders split from it, each with its own state;
 * SplittedOrdersBehavior stores one such object per master order id in its cache and changes
 * member states in place.
 */
using System;
using System.Collections.Generic;

namespace PluginInstance.PelveTo.SplittedOrderLogic.Models
{
    public class SplittedOrder
    {
        public SplittedOrder(SplittedOrderState orderState, Guid orderId)
        {
            OrderId = orderId;
            OrderState = orderState;
        }

        public Guid OrderId { get; set; }

        public SplittedOrderState OrderState { get; set; }
    }

    public class SplittedOrdersInfo
    {
        public SplittedOrdersInfo(List<SplittedOrder> orders, int masterOrderNumber)
        {
            Orders = orders;
            MasterOrderNumber = masterOrderNumber;
        }

        public int MasterOrderNumber { get; set; }

        public List<SplittedOrder> Orders { get; set; }
    }
}
