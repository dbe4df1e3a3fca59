/*
 * Describes a guest by name parts, phone and email lists, birthday, gender and loyalty cards.
 * Reservations both sent and received use this type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PluginInstance.RpcMethods
{
    public class Guest
    {
        /// <summary>
        /// The id is nullable, and any list stays null when the JSON omits it.
        /// </summary>
        [JsonProperty("guid")]
        public Guid? GuestId { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("middleName")]
        public string MiddleName { get; set; }

        [JsonProperty("phones")]
        public List<string> Phones { get; set; }

        [JsonProperty("emails")]
        public List<string> Emails { get; set; }

        /// <summary>
        /// Birthday and Gender are free text; this type neither parses nor checks their format.
        /// </summary>
        [JsonProperty("birthday")]
        public string Birthday { get; set; }

        [JsonProperty("gender")]
        public string Gender { get; set; }

        [JsonProperty("cards")]
        public List<Card> Cards { get; set; }
    }
}
