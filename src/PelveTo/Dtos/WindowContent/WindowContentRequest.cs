/*
 * Builds the payload for a plugin window from BaseOrder's order fields plus the window size. It
 * also adds the order's reservation and first guest, both looked up from the order itself.
 */
using Newtonsoft.Json;
using PluginInstance.Methods.SetOrderLogic;
using SetOrderDTO = PluginInstance.Methods.SetOrderLogic.SetOrderDTO;
using PluginInstance.PelveTo.Dto.Certificate;
using PluginInstance.PelveTo.Dto.Transaction;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dtos.WindowContent
{
    public class WindowContentRequest : BaseOrder
    {
        public WindowContentRequest(
            Guid orderId, DateTime openDateTime, decimal resultSum, List<SetOrderDTO.Item> itemList, ICollection<string> promocodeList, OrderCertificatesInfo certificates, WindowSize windowSize) : base(orderId, openDateTime, resultSum, itemList, promocodeList, certificates)
        {
            WindowSize = windowSize;

            // Fetches the order again by id, so reserve and guest come from the order's state at
            // construction time.
            Resto.Front.Api.Data.Orders.IOrder order = PluginContext.Operations.GetOrderById(orderId);

            Reserve = order.Reserve == null
                ? null
                : new Reserve(order.Reserve);

            // Null or empty CustomerIds give no guest. With several customers only the first is
            // sent, paired with the guest id LoyaltyHelper takes from the order.
            Guest = order.CustomerIds == null ||
                           !order.CustomerIds.Any()
                ? null
                : new GuestInfo(PluginContext.Operations.GetClientById(order.CustomerIds.First()),
                    LoyaltyHelper.GetGuestIdFromOrder(order));
        }

        [JsonProperty("window")]
        public WindowSize WindowSize { get; set; }

        [JsonProperty("reserve")]
        public Reserve Reserve { get; set; }

        [JsonProperty("guest")]
        public GuestInfo Guest { get; set; }
    }
}
