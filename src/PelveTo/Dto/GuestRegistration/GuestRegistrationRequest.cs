/*
 * Carries the data for registering a guest. Optional fields become null when given empty, and
 * their JsonProperty settings then leave them out of the JSON. Phone and name are copied as given
 * and have no such setting.
 */
using Newtonsoft.Json;
namespace PluginInstance.PelveTo.Dto.GuestRegistration
{
    public class GuestRegistrationRequest
    {
        public GuestRegistrationRequest(string phone, string name, string surname, string patronymic, string email, string birthday, string gender)
        {
            Phone = phone;
            Name = name;
            // Turns "" into null so that an empty surname, patronymic, email, birthday or gender
            // is omitted rather than sent as an empty string. For example, email "" is left out
            // entirely.
            Surname = string.IsNullOrEmpty(surname) ? null : surname;
            Patronymic = string.IsNullOrEmpty(patronymic) ? null : patronymic;
            Email = string.IsNullOrEmpty(email) ? null : email;
            Birthday = string.IsNullOrEmpty(birthday) ? null : birthday;
            Gender = string.IsNullOrEmpty(gender) ? null : gender;
        }

        [JsonProperty("surname", NullValueHandling = NullValueHandling.Ignore)]
        public string Surname { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("patronymic", NullValueHandling = NullValueHandling.Ignore)]
        public string Patronymic { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty("birthday", NullValueHandling = NullValueHandling.Ignore)]
        public string Birthday { get; set; }

        [JsonProperty("gender", NullValueHandling = NullValueHandling.Ignore)]
        public string Gender { get; set; }
    }
}
