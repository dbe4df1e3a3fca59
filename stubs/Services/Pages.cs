/*
 * Stand-in for the custom pages the plugin shows in its browser window (settings show_pages urls,
 * here {host}/pages/{name}): POST with the plugin's WindowContentRequest (order guid, open time,
 * sum, items, promo codes, certificates, window size, reserve, guest) answers an HTML page built
 * from it. data/pages.json names the pages, their titles, text and sections; the "balance"
 * section reads the guest's balance from the loyalty service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public sealed class Pages
    {
        private readonly object _lock = new object();
        private readonly LoyaltyService _loyalty;
        private readonly List<PageSettings> _pages;
        private readonly List<PageVisit> _served = new List<PageVisit>();

        public Pages(string dataDirectory, LoyaltyService loyalty)
        {
            _loyalty = loyalty;
            _pages = Wire.ParseObject(File.ReadAllText(Path.Combine(dataDirectory, "pages.json")))["pages"].ToObject<List<PageSettings>>();
        }

        /// <summary>
        /// Every page answered, oldest first.
        /// </summary>
        public IReadOnlyList<PageVisit> Served
        {
            get { lock (_lock) return _served.ToList(); }
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/pages/{name}", async (string name, HttpRequest request) =>
            {
                PageSettings page = _pages.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new BadRequest($"page {name} not found", 404);
                JObject content = await Wire.ReadAsync<JObject>(request) ?? new JObject();

                lock (_lock)
                {
                    _served.Add(new PageVisit { Page = page.Name, OrderId = (string)content["guid"], At = DateTime.Now });
                }

                return Results.Content(Render(page, content), "text/html", Encoding.UTF8);
            });
        }

        private string Render(PageSettings page, JObject content)
        {
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(Encode(page.Title)).Append("</title></head><body>");
            html.Append("<h1>").Append(Encode(page.Title)).Append("</h1>");
            if (!string.IsNullOrEmpty(page.Text))
            {
                html.Append("<p>").Append(Encode(page.Text)).Append("</p>");
            }

            JObject guest = content["guest"] as JObject;
            foreach (string section in page.Sections)
            {
                switch (section)
                {
                    case "order":
                        html.Append("<h2>Order</h2><p>Order ").Append(Encode((string)content["guid"]))
                            .Append(", opened ").Append(Encode((string)content["created_at"]))
                            .Append(", sum ").Append(Money(content["sum"])).Append("</p>");
                        break;

                    case "items":
                        html.Append("<h2>Items</h2><table><tr><th>Name</th><th>Count</th><th>Price</th><th>Cost</th></tr>");
                        foreach (JToken item in content["items"] as JArray ?? new JArray())
                        {
                            html.Append("<tr><td>").Append(Encode((string)item["name"]))
                                .Append((bool?)item["gift"] == true ? " (gift)" : string.Empty)
                                .Append("</td><td>").Append(Encode(item["count"]?.ToString()))
                                .Append("</td><td>").Append(Money(item["price"]))
                                .Append("</td><td>").Append(Money(item["cost"])).Append("</td></tr>");
                        }

                        html.Append("</table>");
                        JArray promocodes = content["promocodes"] as JArray;
                        if (promocodes != null && promocodes.Count > 0)
                        {
                            html.Append("<p>Promo codes: ").Append(Encode(string.Join(", ", promocodes.Select(p => (string)p)))).Append("</p>");
                        }

                        break;

                    case "certificates":
                        JArray forUse = content["certificates"]?["for_use"] as JArray ?? new JArray();
                        JArray forSale = content["certificates"]?["for_sale"] as JArray ?? new JArray();
                        html.Append("<h2>Certificates</h2><p>Applied: ").Append(forUse.Count)
                            .Append(", sold: ").Append(forSale.Count).Append("</p>");
                        break;

                    case "guest":
                        html.Append("<h2>Guest</h2>");
                        html.Append(guest == null
                            ? "<p>No guest in the order.</p>"
                            : $"<p>{Encode($"{guest["name"]} {guest["surname"]}".Trim())}, phone {Encode((string)guest["phone"])}, " +
                              $"card {Encode(string.Join(", ", (guest["cards"] as JArray ?? new JArray()).Select(c => (string)c)))}</p>");
                        break;

                    case "balance":
                        int guestId = (int?)guest?["id"] ?? 0;
                        LoyaltyGuest loyaltyGuest = _loyalty.Guests.FirstOrDefault(g => g.Id == guestId);
                        html.Append("<h2>Bonuses</h2>");
                        html.Append(loyaltyGuest == null
                            ? "<p>The guest has not checked in.</p>"
                            : $"<p>Balance: {loyaltyGuest.Balance}</p>");
                        break;

                    case "reserve":
                        JObject reserve = content["reserve"] as JObject;
                        html.Append("<h2>Reserve</h2>");
                        html.Append(reserve == null
                            ? "<p>No reserve.</p>"
                            : $"<p>{Encode((string)reserve["type"])} at {Encode((string)reserve["registerTime"])}, " +
                              $"{reserve["guestCount"]} guests, {reserve["duration"]} min, status {Encode((string)reserve["status"])}</p>");
                        break;
                }
            }

            JToken window = content["window"];
            if (window != null)
            {
                html.Append("<footer>Window ").Append(Encode(window["width"]?.ToString())).Append(" x ")
                    .Append(Encode(window["height"]?.ToString())).Append("</footer>");
            }

            html.Append("</body></html>");
            return html.ToString();
        }

        private static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);

        private static string Money(JToken value)
        {
            return value is JValue number && (number.Type == JTokenType.Integer || number.Type == JTokenType.Float)
                ? ((decimal)number).ToString("0.00", CultureInfo.InvariantCulture)
                : Encode(value?.ToString());
        }

        public JObject Snapshot()
        {
            lock (_lock)
            {
                return new JObject
                {
                    ["served"] = JArray.FromObject(_served)
                };
            }
        }

        private class PageSettings
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("text")]
            public string Text { get; set; }

            /// <summary>
            /// Any of order, items, certificates, guest, balance, reserve, in the order shown.
            /// </summary>
            [JsonProperty("sections")]
            public List<string> Sections { get; set; } = new List<string>();
        }
    }

    public class PageVisit
    {
        [JsonProperty("page")]
        public string Page { get; set; }

        [JsonProperty("order_guid")]
        public string OrderId { get; set; }

        [JsonProperty("at")]
        public DateTime At { get; set; }
    }
}
