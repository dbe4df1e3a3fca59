using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.GetGuest
{
    /// <summary>
    /// Данные для запроса getGuest
    /// </summary>
    public class GetGuestRequest
    {
        /// <summary>
        /// Номер карты
        /// </summary>
        [JsonProperty("card")]
        public string CardNumber { get; set; }
        /// <summary>
        /// Телефон
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }
    }
}
