/*
 * Flattens an order's client into the guest object sent with window content. It carries the
 * client's Guid, a separately supplied numeric id, the main phone and email, the names and the
 * card number.
 */
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dto.GetGuest;
using Resto.Front.Api.Data.Brd;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dtos.WindowContent
{
    public class GuestInfo : IGuestInfo
    {
        public GuestInfo(IClient orderClient, int dordevioGuestId)
        {
            IikoGuid = orderClient.Id;
            Id = dordevioGuestId;

            // Takes the first contact marked main; phones [non-main, main] give the second. With
            // none marked main the value is an empty string, not null.
            Phone = orderClient.Phones.FirstOrDefault(p => p.IsMain)?.Value ?? string.Empty;
            Email = orderClient.Emails.FirstOrDefault(p => p.IsMain)?.Value ?? string.Empty;

            Surname = orderClient.Surname;

            Name = orderClient.Name;

            // Always a one-element list, so a client without a card number gives [null].
            Cards = new List<string>()
            {
                orderClient.CardNumber
            };
        }

        [JsonProperty("guid")]
        public Guid IikoGuid { get; set; }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("cards")]
        public List<string> Cards { get; set; }
    }
}
