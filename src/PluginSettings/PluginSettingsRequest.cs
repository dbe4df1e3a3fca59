/*
 * Request body whose token is read from the current config every time it is serialized.
 */
using Newtonsoft.Json;

namespace PluginInstance.PluginSettings
{
    public class PluginSettingsRequest
    {
        [JsonProperty("token")]
        public string Token => PluginInstance.ConfigService.ConfigManager.GetParameter<string>(PluginConfigHelper.ConfigTokenParameterName).Value;
    }
}
