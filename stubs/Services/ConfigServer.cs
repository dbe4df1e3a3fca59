/*
 * Stand-in for the config server: GET {ConfigUrl}/cashbox/config/load with the launcher's config
 * token as Bearer answers the plugin settings (PluginSettingsResponse shape) from data/config.json.
 * "{host}" in any settings value becomes the host:port the request came to, so every address the
 * settings hand out points back at this app, whatever port it runs on. A wrong token answers 401
 * with an UnsuccessfulResponse body.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Services
{
    public sealed class ConfigServer
    {
        private const string HostPlaceholder = "{host}";

        /// <summary>
        /// The data file: { "token": ..., "settings": { ... } }.
        /// </summary>
        private readonly JObject _data;

        private int _loads;

        public ConfigServer(string dataDirectory)
        {
            _data = Wire.ParseObject(File.ReadAllText(Path.Combine(dataDirectory, "config.json")));
        }

        /// <summary>
        /// The Bearer token the plugin must send (the launcher's ConfigToken).
        /// </summary>
        public string Token => (string)_data["token"];

        /// <summary>
        /// How many times the settings were handed out.
        /// </summary>
        public int Loads => _loads;

        /// <summary>
        /// The settings as written in the data file, "{host}" left in place.
        /// </summary>
        public JObject RawSettings => (JObject)_data["settings"].DeepClone();

        public string LoyaltyToken => (string)_data["settings"]["loyalty"]["token"];

        public string DiscountId => (string)_data["settings"]["loyalty"]["discount_id"];

        public string TransportApiKey => (string)_data["settings"]["transport_settings"]["api_key"];

        public string CertificateSaleDishId => (string)_data["settings"]["sale_of_certificates"]["dish_guid"];

        /// <summary>
        /// The settings as answered to a request that came to hostAndPort, e.g. "127.0.0.1:5080".
        /// </summary>
        public JObject SettingsFor(string hostAndPort)
        {
            JObject settings = RawSettings;
            foreach (JValue value in settings.Descendants().OfType<JValue>().ToList())
            {
                if (value.Type == JTokenType.String && ((string)value).Contains(HostPlaceholder))
                {
                    value.Value = ((string)value).Replace(HostPlaceholder, hostAndPort);
                }
            }

            return settings;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/config/cashbox/config/load", (HttpRequest request) =>
            {
                if (Wire.Bearer(request) != Token)
                {
                    return Wire.Error(401, "invalid config token");
                }

                Interlocked.Increment(ref _loads);
                return Wire.Json(SettingsFor(Wire.Host(request)));
            });
        }

        public JObject Snapshot()
        {
            return new JObject
            {
                ["loads"] = Loads
            };
        }
    }
}
