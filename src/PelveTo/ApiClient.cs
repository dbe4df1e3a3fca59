/*
 * Sends JSON POST and GET requests to the loyalty service and turns the replies into typed
 * results. One shared instance holds a single HttpClient, plus a fallback URL and token read from
 * config when the instance is first created. POST takes its base address and token from the
 * current plugin settings when they are set; GET always uses the config values. Both paths tag
 * each request with a fresh X-Request-Id and log the request. They then pass the reply to
 * ProcessResponseAsync, which returns the body as a string or a deserialized object, or throws
 * ApiResponseException on a non-success status.
 */
using System.Net.Http;
using System;
using Resto.Front.Api;
using PluginInstance.Properties;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dto;

namespace PluginInstance.PelveTo
{
    public class ApiClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private static ApiClient _instance;
        private readonly string _defaultRequestUri;
        private readonly string _defaultToken;

        /// <summary>
        /// Creates the client on first access, so ConfigUrl and ConfigToken are read only once;
        /// later config changes do not reach this instance.
        /// </summary>
        public static ApiClient Instance => _instance ?? (_instance = new ApiClient());

        private ApiClient()
        {
            _defaultRequestUri = PluginInstance.ConfigService.ConfigManager.GetParameter<string>("ConfigUrl").Value;
            _defaultToken = PluginInstance.ConfigService.ConfigManager.GetParameter<string>("ConfigToken").Value;

            HttpClientHandler httpHandler = new HttpClientHandler();

            // One-minute timeout: a slower reply cancels the send, and PostRequestAsync then
            // reports it as ApiResponseException.
            _httpClient = new HttpClient(httpHandler)
            {
                Timeout = TimeSpan.FromMinutes(1)
            };
        }

        /// <summary>
        /// Picks the target URL, serializes the body with default Newtonsoft settings, sends it
        /// with the settings token and returns the processed reply. Every failure reaches the
        /// caller as ApiResponseException. Those raised by ProcessResponseAsync pass the filter
        /// unchanged; anything else (a bad URI, a timeout, a network or JSON error) is logged and
        /// wrapped with its message.
        /// </summary>
        public async Task<TResponse> PostRequestAsync<TRequest, TResponse>(TRequest requestBody, string endpoint, string source, bool isIikoDataRequest = default, bool isCustomWindowRequest = default, bool configureAwait = true)
        {
            try
            {
                // Address and endpoint are joined with one slash, e.g. address A and endpoint
                // guests/find give A/guests/find; with no configured address the config URL is the
                // base. Both candidate URIs are built before the choice, so a malformed address
                // throws even when it is not the one used.
                var defaultRequestUri = PluginInstance.CurrentPluginSettings?.Loyalty?.Address != null
                    ? new Uri(string.Join("/", PluginInstance.CurrentPluginSettings.Loyalty.Address, endpoint))
                    : new Uri(string.Join("/", _defaultRequestUri, endpoint));

                var loyaltyDataRequestUri = PluginInstance.CurrentPluginSettings?.Loyalty?.LoyaltyDataAddress != null
                    ? new Uri(string.Join("/", PluginInstance.CurrentPluginSettings.Loyalty.LoyaltyDataAddress, endpoint))
                    : new Uri(string.Join("/", _defaultRequestUri, endpoint));

                // A custom-window request treats endpoint as a complete absolute URI and takes
                // precedence over isIikoDataRequest.
                var url = isCustomWindowRequest ? new Uri(endpoint) : isIikoDataRequest ? loyaltyDataRequestUri : defaultRequestUri;

                var bodyString = JsonConvert.SerializeObject(requestBody);

                PluginContext.Log.Info($"==> POST REQUEST FROM SOURCE: [{source}] TO URL: {url}");
                PluginContext.Log.Info($"=== BODY ===");
                PluginContext.Log.Info($"{bodyString}");
                PluginContext.Log.Info($"=== END OF BODY ===");

                var body = new StringContent(bodyString, Encoding.UTF8, "application/json");

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = body;
                    // The token comes from the plugin settings, not from the config token that GET
                    // uses.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", PluginInstance.CurrentPluginSettings?.Loyalty?.Token);

                    // A new id for each request, logged so that a request can be matched with the
                    // service's records of it.
                    var correlationId = Guid.NewGuid().ToString();
                    request.Headers.Add("X-Request-Id", correlationId);
                    PluginContext.Log.Info($"=== X-Request-Id: {correlationId} ===");

                    // configureAwait applies only to the send; the awaits that read and process
                    // the reply still resume on the captured context.
                    using (var httpResponse = await _httpClient.SendAsync(request).ConfigureAwait(configureAwait))
                    {
                        return await ProcessResponseAsync<TResponse>(httpResponse, source);
                    }
                }
            }
            catch (Exception ex) when (!(ex is ApiResponseException))
            {
                PluginContext.Log.Error($"Got exception in PostRequestAsync", ex);
                throw new ApiResponseException($"Unexpected error while sending request {ex.Message}");
            }
        }

        /// <summary>
        /// Uses only the config URL and config token and ignores the plugin settings. With no
        /// catch, network, timeout and URI errors reach the caller as their own types rather than
        /// as ApiResponseException.
        /// </summary>
        public async Task<TResponse> GetRequestAsync<TResponse>(string endpoint, string source = null)
        {
            var url = new Uri(string.Join("/", _defaultRequestUri, endpoint));

            PluginContext.Log.Info($"==> GET REQUEST FROM SOURCE: [{source}] TO URL: {url}");

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _defaultToken);

                var correlationId = Guid.NewGuid().ToString();
                request.Headers.Add("X-Request-Id", correlationId);
                PluginContext.Log.Info($"=== X-Request-Id: {correlationId} ===");

                using (var httpResponse = await _httpClient.SendAsync(request))
                {
                    return await ProcessResponseAsync<TResponse>(httpResponse, source);
                }
            }
        }

        /// <summary>
        /// Reads and logs the whole reply before checking its status. On success the body is
        /// returned as raw text or deserialized; otherwise it is read as UnsuccessfulResponse, and
        /// its Message (the body itself when it is empty or not JSON) fills the resource text of
        /// the thrown ApiResponseException.
        /// </summary>
        private static async Task<TResponse> ProcessResponseAsync<TResponse>(HttpResponseMessage httpResponse, string source)
        {
            var responseString = await httpResponse.Content.ReadAsStringAsync();

            PluginContext.Log.Info($"<== RESPONSE FROM SOURCE: [{source}]: STATUS CODE {httpResponse.StatusCode} REASON: {httpResponse.ReasonPhrase}");
            PluginContext.Log.Info($"=== JSON RESPONSE === ");
            PluginContext.Log.Info(responseString);
            PluginContext.Log.Info($"=== END OF RESPONSE ==== ");

            if (httpResponse.IsSuccessStatusCode)
            {
                // The cast goes through object because string cannot be converted to an open
                // TResponse directly; this path skips JSON parsing, so plain-text bodies come back
                // intact.
                if (typeof(TResponse) == typeof (string))
                {
                    return (TResponse) (object) responseString;
                }

                return JsonConvert.DeserializeObject<TResponse>(responseString);
            }

            UnsuccessfulResponse unsuccessfulResponse = null;
            try
            {
                unsuccessfulResponse = JsonConvert.DeserializeObject<UnsuccessfulResponse>(responseString);
            }
            catch (JsonException)
            {
            }

            throw new ApiResponseException(string.Format(Resource.ApiClientUnsuccessfullResponseError, unsuccessfulResponse?.Message ?? responseString));
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
