/*
 * Carries a popup message and its type for JSON, writing the type as its enum name rather than a
 * number; two popups are equal only when both message and type match.
 */
using JsonConverterAttribute = Newtonsoft.Json.JsonConverterAttribute;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
namespace PluginInstance.PelveTo.Dtos.ShowCustomInfo
{
    public class Popup
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("type"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PopupType Type { get; set; }
        public override bool Equals(object obj)
        {
            Popup other = obj as Popup;
            // Null or non-Popup arguments are never equal.
            if (other == null) return false;
            return string.Equals(other.Message, Message)
                   && other.Type.Equals(Type);
        }
    }
}
