/*
 * Checks item conversion, stop list upload rules and settings loading against the fixture's fake
 * services, using reflection on the loaded plugin assembly where no public surface exists. Stop
 * list tests count remaining amounts uploads before and after a stoplist command. Settings tests
 * call the plugin's static settings loader inside WithConfig, which swaps one config parameter and
 * clears the cached ApiClient singleton, then restores both. StartPluginAfresh stops the plugin,
 * disposes its subscriptions and clears the stop list watcher singleton before starting it again;
 * EnsureStopListWatcher, also used by OrderFlowTests, calls it when the watcher is unsubscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PluginInstance.Tests
{
    [Collection(PluginCollection.Name)]
    public class OrderRuleTests
    {
        private const string Burger = "0d0e0f00-0000-4000-8000-000000000102";
        /// <summary>
        /// Counted in the front's messages to prove that one more start took place.
        /// </summary>
        private const string Started = "Плагин был успешно запущен";

        private readonly PluginFixture _fixture;

        public OrderRuleTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ItemConverterSendsPlainModifierAndCompoundItemsInBothForms()
        {
            // The "+" attaches the modifier to the item before it, and the sent list is flat:
            // coffee, its syrup modifier, then pizza.
            _fixture.Run("order new 1 coffee+syrup pizza");
            var order = _fixture.Front.Orders.Last();

            var items = OrderFlowTests.SentOrder(_fixture, order.Id)["items"];
            Assert.Equal(new[] { "Coffee", "Syrup", "Pizza" }, items.Select(i => (string)i["name"]));
            // Counts are sent as JSON strings, not numbers.
            Assert.Equal(JTokenType.String, items[0]["count"].Type);
            Assert.Equal("30", (string)items[1]["cost"]);
            Assert.Null(items[0]["product_guid"]);
            // Only main items carry a guest rank; the modifier entry has none.
            Assert.NotNull(items[0]["guest_rank"]);
            Assert.Null(items[1]["guest_rank"]);
            Assert.Null(items[0]["discount"]);
            // A one-part compound item keeps its whole amount and sends its tax percent as an empty discount.
            Assert.Equal("1", (string)items[2]["count"]);
            Assert.Equal(string.Empty, (string)items[2]["discount"]);

            // The guest data a check-in leaves on the order makes the bill go to the loyalty service.
            _fixture.Front.AddOrderExternalData("GuestInfo", "{\"id\":2}", false, order, _fixture.Front.AuthenticateByPin("1111"));
            // Idle lets the plugin see the guest data before the bill command.
            _fixture.Idle();
            _fixture.Run("order bill " + order.Id);
            // The last loyalty transaction for this order is the one the bill produced.
            var loyaltyItems = _fixture.Services.Loyalty.Transactions.Last(t => t.OrderId == order.Id.ToString()).Items;
            Assert.Equal(new[] { "0d0e0f00-0000-4000-8000-000000000101", "0d0e0f00-0000-4000-8000-000000000106", "0d0e0f00-0000-4000-8000-000000000107" },
                loyaltyItems.Select(i => i.ProductId));
            // The modifier is sent with no gift flag, and both main items with false.
            Assert.Equal(new bool?[] { false, null, false }, loyaltyItems.Select(i => i.Gift));
        }

        /// <summary>
        /// Each row gives the amount set first (null for none), the next stoplist change, and the
        /// expected allowedForSale flag (null when no upload is expected). For example "5" then "1"
        /// expects one upload with false, and "5" then "remove" expects one with true.
        /// </summary>
        [Theory]
        [InlineData(null, "3", null)]
        [InlineData("5", "1", false)]
        [InlineData("1", "2", true)]
        [InlineData("5", "remove", true)]
        public void StopListRulesForAddedChangedAndRemovedProducts(string before, string after, bool? allowed)
        {
            EnsureStopListWatcher(_fixture);
            try
            {
                if (before != null)
                {
                    // The uploads from this first change are not checked; only the change after it
                    // is counted.
                    StopListUploads(before);
                }

                Assert.Equal(allowed == null ? 0 : 1, StopListUploads(after));
                if (allowed != null)
                {
                    var entry = Assert.Single(_fixture.Services.Loyalty.Uploads["remaining-amounts/change"].LastBody);
                    Assert.Equal(Burger, (string)entry["guid"]);
                    Assert.Equal(allowed, (bool)entry["allowedForSale"]);
                }
            }
            finally
            {
                // Cleans up only when the burger is still on the stop list, so a row that already
                // removed it does no second removal.
                if (_fixture.Front.GetStopListProductsRemainingAmounts().Keys.Any(k => k.Product.Id.ToString() == Burger))
                {
                    StopListUploads("remove");
                }
            }
        }

        [Fact]
        public void SettingsComeFromTheCachedCopyWhenTheConfigServerIsDown()
        {
            // Port 0 takes a free port, and stopping the listener frees it, so nothing answers at
            // that address.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var warnings = Messages("will use the local config");

            // With no config server, the settings come from the cached copy and one warning is
            // added.
            var settings = WithConfig("ConfigUrl", $"http://127.0.0.1:{closedPort}/config", LoadSettings);

            Assert.NotNull(settings);
            Assert.Equal("0d0e0f00-0000-4000-8000-000000000001", (string)JObject.FromObject(settings)["loyalty"]["discount_id"]);
            Assert.Equal(warnings + 1, Messages("will use the local config"));
            // A failed config request alone leaves the plugin loaded.
            Assert.True(_fixture.Front.Launcher.IsLoaded);
        }

        [Fact]
        public void AnErrorAnswerFromTheConfigServerShutsThePluginDown()
        {
            // The instance is kept, because a restart after the unload must dispose this
            // instance's subscriptions.
            var instance = _fixture.Front.Launcher.Instance;
            var starts = Messages(Started);
            var errors = Messages("Ошибка при получении настроек плагина");
            object settings;
            bool unloaded;
            try
            {
                settings = WithConfig("ConfigToken", "wrong-token", LoadSettings);
                // The unload happens asynchronously, so this polls.
                unloaded = PluginFixture.Eventually(() => !_fixture.Front.Launcher.IsLoaded, 10);
            }
            finally
            {
                // Restarts in finally so later tests find a loaded plugin even when an assert
                // above fails.
                if (!_fixture.Front.Launcher.IsLoaded)
                {
                    StartPluginAfresh(_fixture, instance);
                }
            }

            Assert.Null(settings);
            Assert.True(unloaded);
            Assert.Equal(errors + 1, Messages("Ошибка при получении настроек плагина"));

            Assert.True(_fixture.Front.Launcher.IsLoaded);
            Assert.Equal(starts + 1, Messages(Started));
            // After the restart the button is back and a menu command reaches the reservation
            // service again.
            Assert.Contains("DordeVio", _fixture.Front.OrderEditButtons);
            var pings = _fixture.Services.Reservation.Pings;
            _fixture.Run("menu Send Staff");
            Assert.True(PluginFixture.Eventually(() => _fixture.Services.Reservation.Pings > pings));
        }

        // A plugin restart in this process (the settings button asks for one) leaves the stop list watcher unsubscribed.
        internal static void EnsureStopListWatcher(PluginFixture fixture)
        {
            // The "show systems" output names the events that have subscribers.
            if (!fixture.Front.Execute("show systems").Contains("StopListProductsRemainingAmountsChanged"))
            {
                StartPluginAfresh(fixture, fixture.Front.Launcher.Instance);
            }
        }

        // Dispose cannot run here (it names a .NET Framework type), so what it would dispose is disposed here, and the
        // stop list watcher, a static singleton that a new process would not keep, is dropped before the new start.
        private static void StartPluginAfresh(PluginFixture fixture, object instance)
        {
            // Stopping is skipped when the plugin is already unloaded.
            if (fixture.Front.Launcher.IsLoaded)
            {
                fixture.Run("plugin stop");
            }

            ((IDisposable)instance.GetType().GetField("_subscriptions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(instance)).Dispose();
            // Clearing the singleton makes the next start create and subscribe a new watcher.
            fixture.Front.Launcher.Assembly.GetType("PluginInstance.PelveTo.StopListChangeNotifier", true)
                .GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            fixture.Run("plugin start");
        }

        private int StopListUploads(string change)
        {
            var count = UploadCount();
            _fixture.Run("stoplist burger " + change);
            // Eventually's result is ignored, so with no new upload the method returns 0 and the
            // test does not fail here, which the row expecting no upload relies on.
            PluginFixture.Eventually(() => UploadCount() > count, 2);
            return UploadCount() - count;
        }

        private int UploadCount() =>
            _fixture.Services.Loyalty.Uploads.TryGetValue("remaining-amounts/change", out var upload) ? upload.Count : 0;

        private int Messages(string text) => _fixture.Front.Messages.Count(m => m.Text.Contains(text));

        private Type PluginType(string name) => _fixture.Front.Launcher.Assembly.GetType(name, true);

        private object LoadSettings()
        {
            // The loader returns a generic task of a plugin type, so its Result is read through
            // reflection after Wait.
            var task = (Task)PluginType("PluginInstance.PluginSettings.PluginSettingsHelper").GetMethod("GetPluginSettingsAsync").Invoke(null, null);
            // Wait rethrows a loader failure as an AggregateException.
            task.Wait();
            return task.GetType().GetProperty("Result").GetValue(task);
        }

        // The plugin's ApiClient reads the config address and token once, so it is dropped for the call and put back after.
        private object WithConfig(string name, string value, Func<object> load)
        {
            var client = PluginType("PluginInstance.PelveTo.ApiClient").GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
            var saved = client.GetValue(null);
            // dynamic reaches ConfigManager without a compile-time reference to the plugin's
            // types.
            dynamic configService = PluginType("PluginInstance.PluginInstance").GetProperty("ConfigService").GetValue(null);
            var parameter = configService.ConfigManager.GetParameter<string>(name);
            string old = parameter.Value;
            try
            {
                parameter.Value = value;
                // Clearing the singleton makes the loader build a new client that reads the
                // changed value.
                client.SetValue(null, null);
                return load();
            }
            finally
            {
                // Both values are restored even when the load throws, so later tests use the real
                // config address and token.
                parameter.Value = old;
                client.SetValue(null, saved);
            }
        }
    }
}
