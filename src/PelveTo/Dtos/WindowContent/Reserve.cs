/*
 * Converts a front reservation into the window content's reserve object. It carries the id, start
 * time text, guest, duration, kind, guest count, status, table ids and reminder flag.
 * GetReserveStatus collapses the reservation's state into three status strings.
 */
using Newtonsoft.Json;
using PluginInstance.Methods.UpdateReserveLogic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization.Sections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dtos.WindowContent
{
    public class Reserve
    {
        public Reserve(IReserve reserve)
        {
            Guid = reserve.Id;
            // Uses the same year-month-day hours:minutes:seconds format as BaseOrder.CreatedAt, on
            // a 24-hour clock with no time zone.
            RegisterTime = reserve.EstimatedStartTime.ToString("yyyy-MM-dd HH:mm:ss");
            Guest = Reserves.GetGuestInfo(reserve);
            // The cast drops fractional minutes, so 90.5 minutes becomes 90.
            Duration = (int)reserve.Duration.TotalMinutes;
            // Only two kinds are sent: "banquet" when IsBanquet is set, "reserve" otherwise.
            Type = reserve.IsBanquet ? "banquet" : "reserve";
            GuestCount = reserve.GuestsCount;
            Status = GetReserveStatus(reserve);
            TablesGUIDs = reserve.Tables.Select(t => t.Id.ToString()).ToList();
            IsRemind = reserve.ShouldRemind;
        }

        [JsonProperty("guid")]
        public Guid Guid { get; set; }

        [JsonProperty("registerTime")]
        public string RegisterTime { get; set; }

        [JsonProperty("guest")]
        public RpcMethods.Guest Guest { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("type")] // reserve banquet
        public string Type { get; set; }

        [JsonProperty("guestCount")]
        public int GuestCount { get; set; }


        [JsonProperty("status")] // come cancel other
        public string Status { get; set; }

        [JsonProperty("tablesGUIDs")]
        public List<string> TablesGUIDs { get; set; }

        [JsonProperty("isRemind")]
        public bool IsRemind { get; set; } // ShouldRemind

        /// <summary>
        /// Only Closed reservations are told apart: with a guests' coming time they are "come",
        /// without one "cancel". Every other status maps to "other".
        /// </summary>
        private string GetReserveStatus(IReserve reserve)
        {
            return reserve.Status switch
            {
                ReserveStatus.Closed
                when reserve.GuestsComingTime != null => "come",
                ReserveStatus.Closed
                when reserve.GuestsComingTime == null => "cancel",
                _ => "other"
            };
        }

    }
}
