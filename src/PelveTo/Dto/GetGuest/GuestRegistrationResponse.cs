using System.Collections.Generic;
using PluginInstance.PelveTo.Dto.GuestRegistration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PluginInstance.PelveTo.Dto.GetGuest
{
    /// <summary>
    /// Ответ на запрос регистрации или получения гостя
    /// </summary>
    public class GuestRegistrationResponse : IGuestInfo
    {
        /// <summary>
        /// Идентификатор гостя
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
        /// <summary>
        /// Номер телефона 
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }
        /// <summary>
        /// Email
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }
        /// <summary>
        /// Фамилия
        /// </summary>
        [JsonProperty("surname")]
        public string Surname { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// Массив карт
        /// </summary>
        [JsonProperty("cards")]
        public List<string> Cards { get; set; }
        /// <summary>
        /// Массив счетов гостя
        /// </summary>
        [JsonProperty("accounts")]
        public List<Account> Accounts { get; set; }
        /// <summary>
        /// Общий баланс
        /// </summary>
        [JsonProperty("total_balance")]
        public int TotalBalance { get; set; }
        /// <summary>
        /// Статус
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public GuestRegistrationStatus GuestRegistrationStatus { get; set; }
    }

    /// <summary>
    /// Счет гостя
    /// </summary>
    public class Account
    {
        /// <summary>
        /// id счета гостя
        /// </summary>
        [JsonProperty("account_id")]
        public string AccountId { get; set; }
        /// <summary>
        /// Имя счета гостя
        /// </summary>
        [JsonProperty("account_name")]
        public string AccountName { get; set; }
        /// <summary>
        /// Баланс по счету
        /// </summary>
        [JsonProperty("bonuses_balance")]
        public int BonusesBalance { get; set; }
    }
}
