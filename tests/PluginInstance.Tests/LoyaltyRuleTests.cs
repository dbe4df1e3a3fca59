/*
 * Runs the plugin's edge rules through the front host and reaches its internals by reflection on
 * the plugin assembly the host loaded. Tests that change the plugin's settings reach the live
 * settings object and put the old values back in finally blocks, because every test of the
 * collection shares one plugin. The transport tests point a fresh client at a loopback
 * HttpListener whose replies a lambda picks by path, counting calls in locals it captures. Order
 * data and dialog answers go through the helpers of LoyaltyTestBase, and its Dispose cleans up
 * after each test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace PluginInstance.Tests
{
    /// <summary>
    /// Shares the fixture of its collection, so these tests and the other loyalty tests run one at
    /// a time against one front and one plugin; xUnit does not run tests of one collection in
    /// parallel.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class LoyaltyRuleTests : LoyaltyTestBase
    {
        /// <summary>
        /// A money certificate of nominal 1000, in the JSON shape the plugin reads from the order's
        /// CertificateData.
        /// </summary>
        private const string Cert100 = "{\"Id\":100,\"Number\":\"CERT-100\",\"Nominal\":1000,\"IsMoneyCertificate\":true}";

        public LoyaltyRuleTests(PluginFixture fixture)
            : base(fixture)
        {
        }

        [Theory]
        // 1000 over a 600 order: no certificate can be dropped, so no question.
        [InlineData("[" + Cert100 + "]", false)]
        // 1100 over a 600 order: the 100 one could be dropped, so the cashier is asked (and says no).
        [InlineData("[" + Cert100 + ",{\"Id\":101,\"Number\":\"CERT-X\",\"Nominal\":100,\"IsMoneyCertificate\":true}]", true)]
        public void CertificatePaymentIsCappedAtTheOrderSumAndAsksToReselectWhenOneIsNotNeeded(string certificates, bool asks)
        {
            var order = NewOrder("burger coffee");
            SetData(order, "CertificateData", certificates);
            // Queued in both cases; when no question comes the answer stays queued, and the answer
            // clear in the base class's Dispose drops it.
            Front.QueueAnswer("no");
            var output = Do("order payscreen " + order);

            Assert.Equal(asks, output.Contains("question \"Предупреждение!\""));
            // Either way the certificate payment is 600, the order sum, not the 1000 or 1100 the
            // certificates are worth.
            Assert.Equal(600m, Order(order).Payments.Single(p => p.Type.Id == CertificatePayment).Sum);
        }

        [Fact]
        public void ScannedCardChecksInOnlyWhenItMatchesTheAutoScanSetting()
        {
            var guest = NewGuest();
            var order = NewOrder("coffee");
            // The live AutoScan object of the plugin's current settings, so setting its properties
            // changes what the plugin does on the next card slide.
            var autoScan = AutoScanSettings();
            var typeProperty = autoScan.GetType().GetProperty("Type");
            var valueProperty = autoScan.GetType().GetProperty("Value");
            // Kept to be put back in finally, since the settings are shared with every later test
            // of the collection.
            var (oldType, oldValue) = (typeProperty.GetValue(autoScan), valueProperty.GetValue(autoScan));
            // Slides the same card on the same order each time and reports whether GuestInfo was
            // set; a false result leaves the order unbound, so an earlier call cannot make a later
            // one read true.
            bool ChecksIn(string type, string value)
            {
                // Type is set by the enum member's name, so Prefix and RegEx must name members of
                // the plugin's enum, or Enum.Parse throws.
                typeProperty.SetValue(autoScan, Enum.Parse(typeProperty.PropertyType, type));
                valueProperty.SetValue(autoScan, value);
                Do("order card " + order + " " + guest.Card);
                return Data(order, "GuestInfo") != null;
            }

            try
            {
                // For these three results the registered card has to be seven digits that do not
                // start with 2. The matching case comes last, because once GuestInfo is set every
                // later call would read true.
                Assert.False(ChecksIn("Prefix", "2000"));
                Assert.False(ChecksIn("RegEx", @"^2\d{6}$"));
                Assert.True(ChecksIn("RegEx", @"^\d{7}$"));
            }
            finally
            {
                typeProperty.SetValue(autoScan, oldType);
                valueProperty.SetValue(autoScan, oldValue);
            }
        }

        [Fact]
        public void UnknownGuestOrCertificateShowsItsOwnMessageAndChangesNothing()
        {
            var order = NewOrder("coffee");

            // A phone no guest is registered under; the balance popup must not follow the error.
            var balance = Press(order, BalanceCheck, "phone:+79990009999");
            Assert.Contains("error popup: Не найден гость", balance);
            Assert.DoesNotContain("Баланс гостя", balance);

            // An unknown card gives the same not-found popup and binds nothing to the order.
            Assert.Contains("error popup: Не найден гость", Press(order, Checkin, "card:9999999"));
            Assert.Null(Data(order, "GuestInfo"));

            Assert.Contains("error popup: Сертификат не найден по номеру", Press(order, CertificateSale, "NO-SUCH-CERT"));
            // Only the coffee is left: an unknown certificate adds no sale dish.
            Assert.Single(Order(order).Items);
        }

        [Theory]
        [InlineData(null, null)]
        [InlineData("{\"transaction_id\":0,\"check\":null}", null)]
        // Each line of the text is a centred row; an empty QR leaves the QR element out.
        [InlineData("{\"transaction_id\":0,\"check\":{\"text\":\"Line 1\\nLine 2\",\"qr\":\"\"}}",
            "<doc><np /><center>Line 1</center><center>Line 2</center><np /></doc>")]
        public void BillChequeMarkupComesFromTheStoredTransaction(string addedTransaction, string markup)
        {
            var order = NewOrder("coffee");
            // In the null case the key stays unset, so the bill prints no plugin markup at all.
            if (addedTransaction != null)
            {
                SetData(order, "AddedTransactionId", addedTransaction);
            }

            // ChequeMarkup gives null when no markup was added, so the first two cases compare
            // null with null; DisableFormatting keeps the element on one line to match the
            // expected text.
            Assert.Equal(markup, ChequeMarkup(Do("order bill " + order))?.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void AnyOtherInnerExceptionOfAnAggregateIsLoggedAsHandled()
        {
            // Calls the plugin's static Handle through the host's loaded assembly, with the
            // exception, a caller name and null as its third argument.
            Front.Launcher.Assembly.GetType("PluginInstance.PelveTo.HandleExceptionHelper", true).GetMethod("Handle")
                .Invoke(null, new object[] { new AggregateException(new InvalidOperationException("lost")), "RuleTest", null });

            // The log names the inner exception's full type and the caller name, not
            // AggregateException.
            Assert.True(Fixture.HasLog("Got System.InvalidOperationException in RuleTest"));
        }

        [Fact]
        public void TransportTokenIsRenewedOnceAndAnEmptyTokenReplyLeavesTheClientUsable()
        {
            // Counters that the answer lambda captures; the listener answers one request at a
            // time, so they are never updated concurrently.
            var tokens = 0;
            var lookups = 0;
            // A 401 without a description, then tokens that the lookup never accepts.
            using (var transport = new FakeTransport(path => path.EndsWith("access_token")
                       ? ++tokens == 1 ? (401, "{}") : (200, "{\"token\":\"t" + tokens + "\"}")
                       : (401, "{\"message\":\"" + ++lookups + "\"}")))
            {
                // Constructing the client fetches a token: the first access_token call gets the
                // 401 with an empty body and the second gives t2, so the client asked once more
                // after the failure.
                var client = NewTransportClient(transport);
                Assert.Equal("t2", client.GetType().GetField("_token", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client));

                var method = client.GetType().GetMethod("GetGuestInfo");
                // Arguments are built from the method's own parameters: the phone, value 0 of its
                // search-type enum (a phone search in the stub transport API) and each remaining
                // parameter's default.
                var lookup = (Task)method.Invoke(client, method.GetParameters()
                    .Select((p, i) => i == 0 ? "+79990000001" : i == 1 ? Enum.ToObject(p.ParameterType, 0) : p.DefaultValue).ToArray());
                // Every lookup answers 401, so the client takes a new token (t3) and asks once
                // more; after the second 401 the result is null, hence two lookups.
                Assert.True(lookup.Wait(TimeSpan.FromSeconds(20)));
                Assert.Null(lookup.GetType().GetProperty("Result").GetValue(lookup));
                Assert.Equal(2, lookups);
            }

            // Every request gets a 502 with an empty body; the test passes if constructing the
            // client does not throw, which Activator.CreateInstance would pass on as an exception.
            using (var transport = new FakeTransport(_ => (502, string.Empty)))
            {
                NewTransportClient(transport);
            }
        }

        // A client of its own on the fake server; the shared one is made first, on the settings' address.
        private object NewTransportClient(FakeTransport transport)
        {
            // Without this, the first use of the type below would run the static constructor while
            // ApiAddress points at the fake server.
            var type = Front.Launcher.Assembly.GetType("PluginInstance.PelveTo.TransportApiClient", true);
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            // dynamic reads and writes the nested TransportSettings without further reflection;
            // the object is the plugin's live settings, so the address is restored in finally.
            dynamic settings = Front.Launcher.Assembly.GetType("PluginInstance.PluginInstance").GetField("CurrentPluginSettings").GetValue(null);
            string address = settings.TransportSettings.ApiAddress;
            try
            {
                settings.TransportSettings.ApiAddress = transport.Address;
                // true lets Activator use a non-public parameterless constructor; the new instance
                // reads ApiAddress while it is still the fake one.
                return Activator.CreateInstance(type, true);
            }
            finally
            {
                settings.TransportSettings.ApiAddress = address;
            }
        }

        /// <summary>
        /// A transport API on a loopback port that answers each request by its path as the test says.
        /// </summary>
        private sealed class FakeTransport : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public FakeTransport(Func<string, (int Status, string Body)> answer)
            {
                // Binding port 0 lets the system pick a free loopback port, which is released
                // again for HttpListener to take; HttpListener prefixes must end with a slash.
                var port = new TcpListener(IPAddress.Loopback, 0);
                port.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
                port.Stop();
                _listener.Prefixes.Add(Address);
                _listener.Start();
                // The answer depends on the request path only; body and method are not looked at.
                // Dispose closes the listener, so the pending GetContextAsync fails and the loop's
                // task ends.
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        var context = await _listener.GetContextAsync();
                        var (status, body) = answer(context.Request.Url.AbsolutePath);
                        context.Response.StatusCode = status;
                        var bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Address { get; }

            public void Dispose() => _listener.Close();
        }

        private object AutoScanSettings()
        {
            // Follows CurrentPluginSettings, then Loyalty, then AutoScan by reflection; a missing
            // member gives a NullReferenceException here.
            var settings = Front.Launcher.Assembly.GetType("PluginInstance.PluginInstance").GetField("CurrentPluginSettings").GetValue(null);
            var loyalty = settings.GetType().GetProperty("Loyalty").GetValue(settings);
            return loyalty.GetType().GetProperty("AutoScan").GetValue(loyalty);
        }
    }
}
