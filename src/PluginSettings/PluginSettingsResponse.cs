/*
 * Typed shape of the settings JSON from the server's config load and of the copy cached on disk,
 * split into reserve, loyalty, transport, certificate-sale and page sections. Each JsonProperty
 * name is the snake_case key in that JSON. A missing key leaves the property at its default
 * (false, 0 or null), so a section absent from the response is null and callers must check it
 * before reading its fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System.Collections.Generic;

namespace PluginInstance.PluginSettings
{
    public class PluginSettingsResponse
    {
        [JsonProperty("reserve")]
        public Reserve Reserve { get; set; }

        [JsonProperty("loyalty")]
        public Loyalty Loyalty { get; set; }

        [JsonProperty("transport_settings")]
        public TransportSettings TransportSettings { get; set; }

        [JsonProperty("sale_of_certificates")]
        public SaleOfCertificates SaleOfCertificates { get; set; }

        [JsonProperty("show_pages")]
        public ShowPages ShowPages { get; set; }
    }

    public class TransportSettings
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("api_key")]
        public string ApiKey { get; set; }

        [JsonProperty("organization_id")]
        public string OrganizationId { get; set; }

        [JsonProperty("api_address")]
        public string ApiAddress { get; set; }
    }

    /// <summary>
    /// Loyalty switches plus connection data. Every bool here is false when the server leaves its
    /// key out.
    /// </summary>
    public class Loyalty
    {
        [JsonProperty("make_discount_after_checkin")]
        public bool MakeDiscountAfterCheckin { get; set; }

        [JsonProperty("enable_promo")]
        public bool EnablePromo { get; set; }

        [JsonProperty("enable_check_transaction")]
        public bool EnableCheckTransaction { get; set; }

        [JsonProperty("bonus_write_off")]
        public bool BonusWriteOff { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("checkin")]
        public bool Checkin { get; set; }

        [JsonProperty("balance_check")]
        public bool BalanceCheck { get; set; }

        [JsonProperty("add_guest")]
        public bool AddGuest { get; set; }

        [JsonProperty("search_by_card")]
        public bool SearchByCard { get; set; }

        [JsonProperty("search_by_phone")]
        public bool SearchByPhone { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("loyalty_data_address")]
        public string LoyaltyDataAddress { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("discount_id")]
        public string DiscountId { get; set; }

        [JsonProperty("iiko_waiter_settings")]
        public IikoWaiterSettings IikoWaiterSettings { get; set; }

        [JsonProperty("enable_certificate")]
        public bool EnableCertificate { get; set; }

        [JsonProperty("order_update_time")]
        public int OrderUpdateTime { get; set; }

        [JsonProperty("auto_scan")]
        public AutoScan AutoScan { get; set; }

        [JsonProperty("send_not_authorized_order")]
        public bool SendNotAuthorizedOrder { get; set; }

        /// <summary>
        /// Filled from the "round_up" key, not from a key matching the property name.
        /// </summary>
        [JsonProperty("round_up")]
        public RoundUpBonusesPolicy RoundUpBonusesPolicy { get; set; }

    }

    public class IikoWaiterSettings
    {
        [JsonProperty("port")]
        public int Port { get; set; }
    }

    public class AutoScan
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        /// <summary>
        /// StringEnumConverter reads the value as a ScanType member name given as text. A name that
        /// matches no member makes deserialization throw.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public ScanType Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class Reserve
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("ws_address")]
        public string WsAddress { get; set; }

        [JsonProperty("reconnect_time")]
        public int ReconnectTime { get; set; }

        [JsonProperty("enable_dishes_exchange")]
        public bool EnableDishesExchange { get; set; }
    }

    public class SaleOfCertificates
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("dish_guid")]
        public string DishGuid { get; set; }
    }

    /// <summary>
    /// Its "name" key fills WindowTitle, not a property called Name.
    /// </summary>
    public class ShowOnFirstOpening
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("name")]
        public string WindowTitle { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }

    /// <summary>
    /// PagesList is null, not empty, when "pages_list" is missing.
    /// </summary>
    public class ShowPages
    {
        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("show_on_first_opening")]
        public ShowOnFirstOpening ShowOnFirstOpening { get; set; }

        [JsonProperty("pages_list")]
        public List<PageSettings> PagesList { get; set; }
    }

    /// <summary>
    /// One page entry. "name" fills WindowTitle and "button" fills ButtonTitle, so the JSON keys
    /// and property names differ.
    /// </summary>
    public class PageSettings
    {
        [JsonProperty("name")]
        public string WindowTitle { get; set; }

        [JsonProperty("button")]
        public string ButtonTitle { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
