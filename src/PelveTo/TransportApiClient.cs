using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using PluginInstance.Properties;
using PluginInstance.PelveTo.Dto.TransportApi;
using Resto.Front.Api;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo
{
    /// <summary>
    /// Клиент для работы с информацией о гостях в iiko Transport
    /// </summary>
    public class TransportApiClient : IDisposable
    {
        /// <summary>
        /// The single instance is built when the type is first touched. The constructor fetches a
        /// token synchronously, so that first access blocks on the network. If it throws, the
        /// failure surfaces as a TypeInitializationException and the type stays unusable for the
        /// process.
        /// </summary>
        private static readonly TransportApiClient _instance = new TransportApiClient();
        private const string Source = "[PelveTo.TransportApiClient]:";
        private readonly HttpClient _httpClient;
        private string _token;

        private TransportApiClient()
        {
            try
            {
                var httpHandler = new HttpClientHandler();
                _httpClient = new HttpClient(httpHandler)
                {
                    Timeout = TimeSpan.FromMinutes(1),
                    BaseAddress = new Uri(PluginInstance.CurrentPluginSettings.TransportSettings.ApiAddress ?? "https://api-ru.iiko.services/api/1/"),
                };
                // The token has to be fetched before the header is set, because the header reads
                // _token.
                GetToken().GetAwaiter().GetResult();
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
                throw;
            }
        }

        /// <summary>
        /// Экземпляр клиента
        /// </summary>
        public static TransportApiClient GetInstance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Сериализует переданый объект в json и упаковывает его в контент для отправки в теле запроса
        /// </summary>
        /// <param name="requestBody">Тело запроса</param>
        private static StringContent RequestToJsonStringContent<T>(T requestBody)
        {
            // Every request body is sent as UTF-8 JSON, both for the token request and for the
            // guest lookup.
            return new StringContent(JsonConvert.SerializeObject(requestBody),
                Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Получает токен для авторизации.
        /// </summary>
        private async Task GetToken(bool renewOnUnauthorized = true)
        {
            try
            {
                // The API key is read from the current plugin settings on every call, so a changed
                // key is picked up on the next token renewal.
                var auth = new AuthorizationDto(PluginInstance.CurrentPluginSettings.TransportSettings.ApiKey);
                var tokenResponse =
                    await _httpClient.PostAsync("access_token", RequestToJsonStringContent(auth));
                var token =
                    JsonConvert.DeserializeObject<AuthorizationDto>(
                        await tokenResponse.Content.ReadAsStringAsync());
                
                // A 401 that carries no error description leads to one more token request, whose
                // result is kept. A 401 that does carry one falls through to the exception below.
                // An empty body gives no token object.
                if (tokenResponse.StatusCode == HttpStatusCode.Unauthorized &&
                    string.IsNullOrEmpty(token?.ErrorDescription) && renewOnUnauthorized)
                {
                    await GetToken(false);
                    return;
                }

                if (!string.IsNullOrEmpty(token?.ErrorDescription))
                    throw new ApplicationException(
                        $"{token.ErrorDescription}{Resource.TransportApiClintIncorrectTokenError}");

                if (token != null)
                {
                    PluginContext.Log.Info($"{Source}Get token from iiko transport success");
                    // This only stores the token. Callers must copy it into the Authorization
                    // header themselves.
                    _token = token.Token;
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{Source}Got exception in GetToken", e);
                throw;
            }
        }

        /// <summary>
        /// Получает информацию о гостях
        /// </summary>
        public async Task<TransportCustomerInfoResponse> GetGuestInfo(string guestSearchData,
            CustomerSearchType requestSearchType, bool renewOnUnauthorized = true)
        {
            try
            {
                var requestBodyContent =
                    new CustomerInfoRequest(requestSearchType, guestSearchData);
                var httpResponseMessage = await _httpClient.PostAsync("loyalty/iiko/customer/info",
                    RequestToJsonStringContent(requestBodyContent));
                // The body is deserialized before the status is checked. If an error body cannot
                // be parsed, the exception is caught below and the method returns null.
                var customerInfo =
                    JsonConvert.DeserializeObject<TransportCustomerInfoResponse>(
                        await httpResponseMessage.Content.ReadAsStringAsync());
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    PluginContext.Log.Info(
                        $"{Source}Get info about guest {guestSearchData}:\n" +
                        $"{JsonConvert.SerializeObject(customerInfo)}"
                    );
                    return customerInfo;
                }

                // On a 401 the token is renewed and the shared default header is replaced, which
                // affects every later request. The same lookup is then retried once; a second 401
                // gives null.
                if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized && renewOnUnauthorized)
                {
                    await GetToken();
                    _httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", _token);
                    return await GetGuestInfo(guestSearchData, requestSearchType, false);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown. The caller gets null, the same as for
                // any other non-success status.
                PluginContext.Log.Error($"{Source}Got exception in GetGuestInfo", e);
            }

            return null;
        }

        /// <summary>
        /// This disposes the client of the only instance, and that instance is never recreated.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
