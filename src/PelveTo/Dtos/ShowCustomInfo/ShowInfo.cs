/*
 * Groups an optional popup and an optional window for JSON; two instances are equal when both
 * parts match, and object.Equals counts two null parts as matching.
 */
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
namespace PluginInstance.PelveTo.Dtos.ShowCustomInfo
{
    public class ShowInfo
    {
        [JsonProperty("popup")]
        public Popup Popup { get; set; }

        [JsonProperty("windows")]
        public Windows Windows { get; set; }



        public override bool Equals(object obj)
        {
            ShowInfo other = obj as ShowInfo;
            if (other == null) return false;
            return object.Equals(other.Popup, this.Popup) && object.Equals(other.Windows, this.Windows);
        }
    }
}
