/*
 * Carries a reservation in the service's JSON shape, with its times held as preformatted strings.
 * The constructors take DateTime values and format them with an ISO-like pattern that ends in the
 * UTC offset. The parameterless constructor lets the JSON serializer create and fill instances.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PluginInstance.RpcMethods.UpdateReserveLogic.UpdateReserveDTO
{
    public class ReserveObj
    {
        [JsonProperty("guid")]
        public Guid? ReserveId { get; set; }

        /// <summary>
        /// The constructors fill this as text, e.g. a local 19:30 at UTC+3 ends in T19:30:00+03:00;
        /// the run of z letters prints the offset as signed hours and minutes.
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("registerTime")]
        public string RegisterTime { get; set; }

        /// <summary>
        /// Null when the constructor receives no coming time, unlike Date and RegisterTime, which
        /// every constructor call fills.
        /// </summary>
        [JsonProperty("comingTime")]
        public string ComingTime { get; set; }

        [JsonProperty("closingTime")]
        public string ClosingTime { get; set; }

        [JsonProperty("guest")]
        public Guest Guest { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("guestCount")]
        public int GuestCount { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Table ids are plain strings here, unlike the Guid ids used for the reservation and the
        /// guest.
        /// </summary>
        [JsonProperty("tablesGUIDs")]
        public List<string> TablesIds { get; set; }

        [JsonProperty("isRemind")]
        public bool? IsRemind { get; set; }

        [JsonProperty("cancelReason")]
        public string CancelReason { get; set; }

        /// <summary>
        /// Only the longer constructor fills this; the shorter one leaves Dishes and Deposits null.
        /// </summary>
        [JsonProperty("dishes")]
        public List<Dish> Dishes { get; set; }

        [JsonProperty("deposits")]
        public List<Deposits> Deposits { get; set; }

        [JsonProperty("isBanquet")]
        public bool? IsBanquet { get; set; }

        public ReserveObj() { }
        /// <summary>
        /// Builds a reservation without dishes or deposits. Each argument goes to its property
        /// unchanged, except the four times, which are formatted to strings.
        /// </summary>
        public ReserveObj(Guid? guid, DateTime date, DateTime registerTime, string number, DateTime? comingTime,
            DateTime? closingTime, Guest guest, int duration, string type, int guestCount, string status,
            string comment, List<string> tablesGUIDs, bool? isRemind, string cancelReason, bool? isBanquet)
        {
            ReserveId = guid;
            Date = date.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            RegisterTime = registerTime.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            ComingTime = comingTime?.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            ClosingTime = closingTime?.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            Guest = guest;
            Duration = duration;
            Number = number;
            Type = type;
            GuestCount = guestCount;
            Status = status;
            Comment = comment;
            TablesIds = tablesGUIDs;
            IsRemind = isRemind;
            CancelReason = cancelReason;
            IsBanquet = isBanquet;
        }
        /// <summary>
        /// Same as the shorter constructor, plus the dish and deposit lists. These are stored as
        /// the given references, so later changes to those lists show up in this object.
        /// </summary>
        public ReserveObj(Guid? guid, DateTime date, DateTime registerTime, string number, DateTime? comingTime,
            DateTime? closingTime, Guest guest, int duration, string type, int guestCount, string status,
            string comment, List<string> tablesGUIDs, bool? isRemind, string cancelReason, List<Dish> dishes, List<Deposits> deposits, bool? isBanquet)
        {
            ReserveId = guid;
            Date = date.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            RegisterTime = registerTime.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            ComingTime = comingTime?.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            ClosingTime = closingTime?.ToString("yyyy-MM-ddTHH:mm:sszzzz");
            Guest = guest;
            Duration = duration;
            Number = number;
            Type = type;
            GuestCount = guestCount;
            Status = status;
            Comment = comment;
            TablesIds = tablesGUIDs;
            IsRemind = isRemind;
            CancelReason = cancelReason;
            Dishes = dishes;
            Deposits = deposits;
            IsBanquet = isBanquet;
        }
    }
}
