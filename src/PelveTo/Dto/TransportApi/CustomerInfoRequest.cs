/*
 * Searches for a customer by phone or card number within the configured organization. Only the
 * field matching the search type is filled; the other stays null. An unmatched type value leaves
 * both null.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.TransportApi
{
    public class CustomerInfoRequest
    {
        public CustomerInfoRequest(CustomerSearchType customerSearchType, string phoneOrCardNumber)
        {
            Type = customerSearchType;
            switch (customerSearchType)
            {
                case CustomerSearchType.Phone:
                    Phone = phoneOrCardNumber;
                    break;
                case CustomerSearchType.CardNumber:
                    CardNumber = phoneOrCardNumber;
                    break;
            }
        }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("cardNumber")]
        public string CardNumber { get; set; }

        /// <summary>
        /// Has no StringEnumConverter, so the type is written as its numeric enum value.
        /// </summary>
        [JsonProperty("type")]
        public CustomerSearchType Type { get; set; }

        /// <summary>
        /// Read from the current plugin settings on each access, so serialization uses the
        /// organization configured at that moment. The settings and TransportSettings must be
        /// non-null by then.
        /// </summary>
        [JsonProperty("organizationId")]
        public string OrganizationId => PluginInstance.CurrentPluginSettings.TransportSettings.OrganizationId;
    }
}
