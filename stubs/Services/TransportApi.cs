/*
 * Stand-in for the guest transport API that TransportApiClient calls (base address: settings
 * transport_settings.api_address, here {host}/transport/):
 *   access_token: apiLogin must equal the settings' api_key; answers a new token, else 401 with
 *     an errorDescription.
 *   loyalty/iiko/customer/info: Bearer token from access_token (else 401); answers the customer
 *     with that phone (type 0) or card number (type 1) from the loyalty service's guests, else 404.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public sealed class TransportApi
    {
        private const int PhoneSearch = 0;
        private const int CardSearch = 1;

        private readonly object _lock = new object();
        private readonly ConfigServer _config;
        private readonly LoyaltyService _loyalty;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private int _lookups;

        public TransportApi(ConfigServer config, LoyaltyService loyalty)
        {
            _config = config;
            _loyalty = loyalty;
        }

        public int TokensIssued
        {
            get { lock (_lock) return _tokens.Count; }
        }

        public int Lookups
        {
            get { lock (_lock) return _lookups; }
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/transport/access_token", async context =>
            {
                AuthorizationBody body = await Wire.ReadAsync<AuthorizationBody>(context.Request);
                if (body?.ApiLogin != _config.TransportApiKey)
                {
                    await Wire.Json(new AuthorizationBody { ErrorDescription = $"Login {body?.ApiLogin} is not authorized" }, 401).ExecuteAsync(context);
                    return;
                }

                string token = Guid.NewGuid().ToString("N");
                lock (_lock)
                {
                    // Tokens stay valid for the life of the stub, so the client here gets a 401
                    // only for a token the stub never issued; the transport API's tokens lapse
                    // after a time.
                    _tokens.Add(token);
                }

                await Wire.Json(new AuthorizationBody { Token = token }).ExecuteAsync(context);
            });

            app.MapPost("/transport/loyalty/iiko/customer/info", async context =>
            {
                string token = Wire.Bearer(context.Request);
                bool known;
                lock (_lock)
                {
                    known = token != null && _tokens.Contains(token);
                }

                if (!known)
                {
                    await Wire.Json(new JObject { ["errorDescription"] = "token is missing or unknown" }, 401).ExecuteAsync(context);
                    return;
                }

                CustomerInfoRequest request = await Wire.ReadAsync<CustomerInfoRequest>(context.Request) ?? new CustomerInfoRequest();
                LoyaltyGuest guest = request.Type == PhoneSearch ? _loyalty.FindGuest(request.Phone, null)
                    : request.Type == CardSearch ? _loyalty.FindGuest(null, request.CardNumber)
                    : null;
                lock (_lock)
                {
                    _lookups++;
                }

                if (guest == null)
                {
                    string wanted = request.Type == CardSearch ? $"card {request.CardNumber}" : $"phone {request.Phone}";
                    await Wire.Json(new JObject { ["message"] = $"customer with {wanted} not found" }, 404).ExecuteAsync(context);
                    return;
                }

                await Wire.Json(new CustomerInfo
                {
                    Id = guest.CustomerId,
                    Name = guest.Name,
                    Surname = guest.Surname,
                    MiddleName = guest.MiddleName,
                    Sex = guest.Sex,
                    Phone = guest.Phone,
                    Birthday = guest.Birthday
                }).ExecuteAsync(context);
            });
        }

        public JObject Snapshot()
        {
            lock (_lock)
            {
                return new JObject
                {
                    ["tokens_issued"] = _tokens.Count,
                    ["lookups"] = _lookups
                };
            }
        }

        private class AuthorizationBody
        {
            [JsonProperty("apiLogin", NullValueHandling = NullValueHandling.Ignore)]
            public string ApiLogin { get; set; }

            [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
            public string Token { get; set; }

            [JsonProperty("errorDescription", NullValueHandling = NullValueHandling.Ignore)]
            public string ErrorDescription { get; set; }
        }

        private class CustomerInfoRequest
        {
            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("cardNumber")]
            public string CardNumber { get; set; }

            /// <summary>
            /// 0 phone, 1 card number.
            /// </summary>
            [JsonProperty("type")]
            public int Type { get; set; }

            /// <summary>
            /// Read but never used: the lookup searches all guests of the loyalty service whatever
            /// organization is named, whereas the transport API looks customers up within the
            /// organization given.
            /// </summary>
            [JsonProperty("organizationId")]
            public string OrganizationId { get; set; }
        }

        private class CustomerInfo
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("surname")]
            public string Surname { get; set; }

            [JsonProperty("middleName")]
            public string MiddleName { get; set; }

            [JsonProperty("sex")]
            public int Sex { get; set; }

            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("birthday")]
            public string Birthday { get; set; }
        }
    }
}
