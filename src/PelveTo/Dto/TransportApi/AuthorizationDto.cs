/*
 * Carries an API login together with token and error description fields. The constructor sets only
 * ApiLogin, so Token and ErrorDescription serialize as null.
 */
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.TransportApi
{
    public class AuthorizationDto
    {
        public AuthorizationDto(string apiLogin)
        {
            ApiLogin = apiLogin;
        }
        [JsonProperty("apiLogin")]
        public string ApiLogin { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("errorDescription")]
        public string ErrorDescription { get; set; }
    }
}
