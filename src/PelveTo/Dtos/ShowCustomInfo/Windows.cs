/*
 * Holds a window title and message for JSON and compares two windows by both strings ordinally,
 * with two nulls counting as equal.
 */
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
namespace PluginInstance.PelveTo.Dtos.ShowCustomInfo
{
    public class Windows
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        public override bool Equals(object obj)
        {
            Windows other = obj as Windows;
            // Any non-Windows argument is unequal.
            if (other == null) return false;
            return string.Equals(other.Title, this.Title)
                   && string.Equals(other.Message, this.Message);
        }
    }
}
