/*
 * Names and paths shared by the config code. The connection config is stored in the front's
 * configs directory as LoyaltyPlugin.json.
 */
using Resto.Front.Api;
using System.IO;
using System.Reflection;

namespace PluginInstance.PluginSettings
{
    internal static class PluginConfigHelper
    {
        private const string ConfigName = "LoyaltyPlugin";

        internal static string InstanceName => Assembly.GetExecutingAssembly().GetName().Name;

        internal static string InstancePath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        internal static string Version => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        internal static string ConfigPath => Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), $"{ConfigName}.json");

        internal const string DefaultConfigToken = "YOUR_CONFIG_TOKEN";

        internal const string DefaultConfigServerUrl = "https://config.example/api/v2";

        /// <summary>
        /// Taken from nameof, so renaming the ConfigService fields changes both the keys in the
        /// file and the keys UpdateConfigFile accepts.
        /// </summary>
        internal const string ConfigServerUrlParameterName = nameof(ConfigService.ConfigUrl);

        internal const string ConfigTokenParameterName = nameof(ConfigService.ConfigToken);

        /// <summary>
        /// PINs of the front users whose rights the plugin's own changes run under: loyalty order
        /// changes, reserve activation, and reserves and orders made for the reservation service.
        /// </summary>
        internal const string DefaultLoyaltyPin = "PIN_PLACEHOLDER";

        internal const string DefaultReserveActivationPin = "YOUR_PIN";

        internal const string DefaultReserveServicePin = "YOUR_PIN_CODE";
    }
}
