/*
 * Drives the plugin through fixture text commands and checks what it sent to the fake reservation
 * and loyalty services. Most tests read the last JSON body the reservation service stored for an
 * order or reserve id through SentOrder or SentReserve, which first wait in Answered until every
 * logged request for that id has a logged reply. Other checks read loyalty upload records, the
 * plugin's order change cache file, and the plugin's static reply list through reflection on the
 * loaded assembly. All tests share one PluginFixture, so a test that changes session, screen or
 * stop list state puts it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace PluginInstance.Tests
{
    /// <summary>
    /// Classes in this collection share the one PluginFixture and do not run in parallel, so state
    /// left by one test is seen by the next.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class OrderFlowTests
    {
        /// <summary>
        /// Compared with product guid fields in loyalty uploads and with product ids of order
        /// items.
        /// </summary>
        private const string Coffee = "0d0e0f00-0000-4000-8000-000000000101";
        /// <summary>
        /// Looked for in the text of the remaining amounts upload.
        /// </summary>
        private const string Dessert = "0d0e0f00-0000-4000-8000-000000000104";

        private readonly PluginFixture _fixture;

        public OrderFlowTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ReserveChangesSendUpdateReserve()
        {
            // NewReserve takes the last reserve in the front's list, so it relies on the command
            // appending the new reserve.
            var reserve = NewReserve("reserve new Pavel 2 in=90");
            Assert.Equal("other", (string)SentReserve(reserve)["status"]);

            _fixture.Run("reserve start " + reserve);
            Assert.Equal("come", (string)SentReserve(reserve)["status"]);

            var cancelled = NewReserve("reserve new Olga 4 in=120");
            _fixture.Run("reserve cancel " + cancelled);
            Assert.Equal("cancel", (string)SentReserve(cancelled)["status"]);
        }

        [Fact]
        public void OrderChangesSendSetOrderAndRepliesLeaveTheQueue()
        {
            var order = NewOrder("order new 3 burger");
            // SentOrder returns the last SetOrder body stored for the id, so each check below sees
            // the state after the latest command.
            var sent = SentOrder(order);
            Assert.Equal((int)OrderStatus.New, (int)sent["status"]);
            Assert.Equal("450", (string)sent["total"]);
            Assert.Equal("Burger", (string)sent["items"][0]["name"]);
            // The reply came back and the order queue took it off the reply list.
            Assert.True(PluginFixture.Eventually(() =>
                _fixture.Front.LogLines.Any(l => l.Contains("dordevio => IIKO") && l.Contains(order.ToString()))
                && !Replies().Any(r => r.Contains(order.ToString()))));

            _fixture.Run("order bill " + order);
            Assert.Equal((int)OrderStatus.Bill, (int)SentOrder(order)["status"]);

            _fixture.Run("order close " + order);
            sent = SentOrder(order);
            Assert.Equal((int)OrderStatus.Closed, (int)sent["status"]);
            // Only the presence of a close time is checked, not its value.
            Assert.NotNull((string)sent["closeTime"]);
        }

        [Fact]
        public void PrepayUpdatesAndDeletionCancelsTheReserveOfAnOrder()
        {
            var reserve = NewReserve("reserve new Pavel 1 in=30");
            _fixture.Run("reserve start " + reserve);
            // Starting the reserve creates an order tied to it, and that order's SetOrder body
            // carries the reserve id.
            var order = _fixture.Front.FindReserve(reserve).Order.Id;
            Assert.Equal(reserve.ToString(), (string)SentOrder(order)["reserveGUID"]);

            // A prepayment on the reserve's order is reported on the reserve as one Add deposit,
            // and the status stays "come".
            _fixture.Run($"order pay {order} Cash 100 prepay");
            var sent = SentReserve(reserve);
            Assert.Equal("come", (string)sent["status"]);
            var deposit = Assert.Single(sent["deposits"]);
            Assert.Equal(100m, (decimal)deposit["sum"]);
            Assert.Equal("Add", (string)deposit["action"]);

            // Deleting the order both marks it Deleted and cancels the reserve it belongs to.
            _fixture.Run("order delete " + order);
            Assert.Equal((int)OrderStatus.Deleted, (int)SentOrder(order)["status"]);
            Assert.Equal("cancel", (string)SentReserve(reserve)["status"]);
        }

        [Fact]
        public void SplitOrderIsSentAsOneGroupUnderTheSourceOrder()
        {
            var source = NewOrder("order new 4 coffee burger");
            // The number is read before the split, because the source order leaves the front's
            // list afterwards.
            var number = _fixture.Front.FindOrder(source).Number;
            var parts = Split(source);

            // Changes of one part within two seconds count as repeats.
            Thread.Sleep(2500);
            // The change to one part is sent under the source id and number, with the items of
            // both parts merged.
            _fixture.Run($"order add {parts[1].Id} salad");

            var sent = SentOrder(source);
            Assert.Equal(number.ToString(), (string)sent["number"]);
            Assert.Equal(new[] { "Burger", "Coffee", "Salad" }, sent["items"].Select(i => (string)i["name"]).OrderBy(n => n));
            Assert.Equal("900", (string)sent["total"]);
            Answered(_fixture, parts[1].Id);
            // The part's own id never gets a SetOrder record of its own.
            Assert.DoesNotContain(parts[1].Id.ToString(), _fixture.Services.Reservation.Orders.Keys);
        }

        [Fact]
        public void SessionChangesClearCachesHoldReserveUpdatesAndSendStaff()
        {
            // The plugin keeps a change cache file in the data directory, and a new order shows up
            // in it.
            var order = NewOrder("order new 2 salad").ToString();
            var cache = Path.Combine(_fixture.Front.DataDirectory, "OrdersChangeCache.json");
            Assert.Contains(order, File.ReadAllText(cache));
            var reserve = NewReserve("reserve new Olga 2 in=100 comment=before");
            // Baseline ping count, so each session change can be checked as exactly one more ping.
            var pings = _fixture.Services.Reservation.Pings;
            try
            {
                // Closing the session empties the cache, pings once and sends the staff list with
                // three entries.
                _fixture.Run("session close");
                Assert.DoesNotContain(order, File.ReadAllText(cache));
                Assert.Equal(pings + 1, _fixture.Services.Reservation.Pings);
                Assert.Equal(3, _fixture.Services.Reservation.Staff.Count);

                // While the session is closed, reserve changes are held back, so the stored
                // comment stays "before".
                _fixture.Run($"reserve change {reserve} comment=closed");
                Assert.Equal("before", (string)SentReserve(reserve)["comment"]);
            }
            finally
            {
                // Reopened in finally so later tests always find an open session.
                _fixture.Run("session open");
            }

            Assert.Equal(pings + 2, _fixture.Services.Reservation.Pings);
            _fixture.Run($"reserve change {reserve} comment=open");
            Assert.Equal("open", (string)SentReserve(reserve)["comment"]);

            try
            {
                // Opening one user's shift sends a staff list with only that user, shift status
                // "1".
                _fixture.Run("user Vera open");
                var staff = Assert.Single(_fixture.Services.Reservation.Staff);
                Assert.Equal("Vera", (string)staff["name"]);
                Assert.Equal("1", (string)staff["shiftStatus"]);
            }
            finally
            {
                // Closed again so no open shift is left for other tests.
                _fixture.Run("user Vera close");
            }
        }

        [Fact]
        public void DictionariesAreUploadedAtStart()
        {
            // Uploads are keyed by endpoint path, and LastBody holds the latest body posted there.
            var uploads = _fixture.Services.Loyalty.Uploads;
            var products = uploads["nomenclature/update"].LastBody;
            Assert.Contains(products, p => (string)p["guid"] == Coffee && p["modifiers"].Any());
            Assert.Contains(uploads["category/update"].LastBody, c => (string)c["guid"] == "0d0e0f00-0000-4000-8000-000000001502");
            Assert.Contains(uploads["discounts/update"].LastBody, d => (string)d["guid"] == "0d0e0f00-0000-4000-8000-000000000001");
            Assert.Contains(uploads["paymenttypes/update"].LastBody, t => (string)t["guid"] == "0d0e0f00-0000-4000-8000-000000000203");
        }

        [Fact]
        public void StopListChangeUploadsRemainingAmounts()
        {
            // Another test's plugin restart can leave the watcher unsubscribed, and then no upload
            // would ever come.
            OrderRuleTests.EnsureStopListWatcher(_fixture);
            try
            {
                _fixture.Run("stoplist dessert 0");
                // The upload is asynchronous, so this polls; the null checks cover the time before
                // any upload exists.
                Assert.True(PluginFixture.Eventually(() => RemainingUpload()?.LastBody?.ToString().Contains(Dessert) == true));
                var entry = Assert.Single(RemainingUpload().LastBody);
                Assert.False((bool)entry["allowedForSale"]);
            }
            finally
            {
                // Removes the entry so later stop list tests start from an empty stop list.
                _fixture.Run("stoplist dessert remove");
            }
        }

        [Fact]
        public void SoldCertificateDataFollowsTheSplitParts()
        {
            var source = NewOrder("order new 12 coffee \"Gift certificate\"");
            var item = _fixture.Front.FindOrder(source).Items.OfType<IOrderProductItem>().Single(i => i.Product.Name == "Gift certificate").Id;
            // Ties external data to the certificate item by its id, as the entry's "item_guid".
            _fixture.Front.AddOrderExternalData("SellingCertificateData", "[{\"id\":300,\"item_guid\":\"" + item + "\"}]", false,
                _fixture.Front.FindOrder(source), _fixture.Front.AuthenticateByPin("1111"));
            // Lets the plugin handle the external data change before the split.
            _fixture.Idle();

            var parts = Split(source);
            var coffeePart = parts.Single(p => p.Items.OfType<IOrderProductItem>().Any(i => i.Product.Id.ToString() == Coffee));
            var certificatePart = parts.Single(p => p != coffeePart);
            // After the split the part without the certificate keeps an empty array, and the
            // certificate part keeps the entry for its item.
            Assert.Equal("[]", SellingData(coffeePart.Id));
            Assert.Contains(item.ToString(), SellingData(certificatePart.Id));

            try
            {
                // Opening the payment screen of a part removes its selling data key altogether, so
                // the lookup returns null.
                _fixture.Run("order payscreen " + coffeePart.Id);
                Assert.Null(SellingData(coffeePart.Id));
            }
            finally
            {
                // Back to the order list so later Split calls start from it.
                _fixture.Run("screen main");
            }
        }

        private Guid NewOrder(string command)
        {
            _fixture.Run(command);
            // Relies on the command appending the new order at the end of the front's list.
            return _fixture.Front.Orders.Last().Id;
        }

        private Guid NewReserve(string command)
        {
            _fixture.Run(command);
            return _fixture.Front.Reserves.Last().Id;
        }

        private List<IOrder> Split(Guid source)
        {
            // Split from the order list: here the edit screen of the removed source order has no order.
            _fixture.Run("screen main");
            _fixture.Run("order split " + source);
            return _fixture.Front.Orders.Skip(_fixture.Front.Orders.Count - 2).ToList();
        }

        private JObject SentOrder(Guid order) => SentOrder(_fixture, order);

        private JObject SentReserve(Guid reserve)
        {
            Answered(_fixture, reserve);
            // Fails the test with a message when nothing was stored for the id, instead of
            // returning null.
            return _fixture.Services.Reservation.Reserves.TryGetValue(reserve.ToString(), out var sent) ? sent : throw new Xunit.Sdk.XunitException("no UpdateReserve for " + reserve);
        }

        /// <summary>
        /// Static and internal so OrderRuleTests can reuse it with its own fixture.
        /// </summary>
        internal static JObject SentOrder(PluginFixture fixture, Guid order)
        {
            Answered(fixture, order);
            return fixture.Services.Reservation.Orders.TryGetValue(order.ToString(), out var sent) ? sent : throw new Xunit.Sdk.XunitException("no SetOrder for " + order);
        }

        // The socket is asynchronous: wait until the service has answered every SetOrder or UpdateReserve the plugin logged for this id.
        private static void Answered(PluginFixture fixture, Guid id)
        {
            // Matches the JSON fragment "guid":"<id>". A reply counts only when that fragment
            // opens its result object; for example, two logged requests and one reply give 2 <= 1,
            // so polling goes on. The result of Eventually is ignored, so a timeout leaves the
            // caller to check whatever is stored.
            var key = "\"guid\":\"" + id + "\"";
            PluginFixture.Eventually(() =>
            {
                var lines = fixture.Front.LogLines;
                return lines.Count(l => l.Contains("IIKO => dordevio") && l.Contains(key))
                       <= lines.Count(l => l.Contains("dordevio => IIKO") && l.Contains("\"result\":{" + key));
            }, 10);
        }

        /// <summary>
        /// Null when the order has no data under this key.
        /// </summary>
        private string SellingData(Guid order) => _fixture.Front.FindOrder(order).TryGetOrderExternalDataByKey("SellingCertificateData");

        /// <summary>
        /// Null until the first remaining amounts upload has been recorded.
        /// </summary>
        private Services.Upload RemainingUpload() =>
            _fixture.Services.Loyalty.Uploads.TryGetValue("remaining-amounts/change", out var upload) ? upload : null;

        private List<string> Replies()
        {
            // The plugin type is looked up in the loaded assembly; passing true makes GetType
            // throw if it is absent.
            var type = _fixture.Front.Launcher.Assembly.GetType("PluginInstance.PluginInstance", true);
            // Locks the plugin's own locker object and copies the list inside the lock, so the
            // caller can enumerate it without holding the lock.
            lock (type.GetField("CallBackDataListLocker").GetValue(null))
            {
                return ((List<string>)type.GetField("CallBackDataList").GetValue(null)).ToList();
            }
        }
    }
}
