/*
 * Tests the plugin's reservation link from both ends. Front commands and menu items run through
 * the shared fixture, and the reservation service calls the plugin's RPC methods. Results are
 * checked on the front (reserves, orders, tables) and on the service (pings, staff, tables,
 * received reserves and orders). Calls go through the static Call helper, which blocks for a
 * reply. After any step that makes the front raise notifications, a test waits with Idle before
 * reading state. All tests share one front and one plugin, so they measure counts as deltas and
 * give each reserve its own start offset instead of assuming empty state. The static helpers here
 * are also used by RpcRuleTests through a static import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Services;
using Xunit;

namespace PluginInstance.Tests
{
    /// <summary>
    /// Being in the shared collection gives every test the one PluginFixture, and xUnit does not
    /// run tests of one collection in parallel, so tests here never overlap with RpcRuleTests.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class ReservationTests
    {
        /// <summary>
        /// Product and payment type ids of the front's data. Cash is sent as a deposit's
        /// paymentTypeId, Coffee, Burger and Salad as dish product guids, and Syrup as a modifier
        /// guid. They are internal so RpcRuleTests can reach them.
        /// </summary>
        internal const string Cash = "0d0e0f00-0000-4000-8000-000000000201";
        internal const string Coffee = "0d0e0f00-0000-4000-8000-000000000101";
        internal const string Burger = "0d0e0f00-0000-4000-8000-000000000102";
        internal const string Salad = "0d0e0f00-0000-4000-8000-000000000103";
        internal const string Syrup = "0d0e0f00-0000-4000-8000-000000000106";

        private readonly PluginFixture _fixture;

        public ReservationTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        private Front Front => _fixture.Front;

        private ReservationService Service => _fixture.Services.Reservation;

        [Fact]
        public void SendStaffPingsThenSendsWaiters()
        {
            // Counts are taken before the command because earlier tests in the shared process may
            // already have pinged or sent staff, so only a rise of exactly one is asserted.
            var pings = Service.Pings;
            var staffSends = Front.LogLines.Count(l => l.Contains("IIKO => dordevio GetStaff"));

            _fixture.Run("menu Send Staff");

            Assert.Equal(pings + 1, Service.Pings);
            Assert.Equal(staffSends + 1, Front.LogLines.Count(l => l.Contains("IIKO => dordevio GetStaff")));
            // The staff list held by the service, keyed by name with its shiftStatus: Anna and
            // Boris must come out as "1" and Vera as "0".
            var staff = Service.Staff.ToDictionary(s => (string)s["name"], s => (string)s["shiftStatus"]);
            Assert.Equal(new Dictionary<string, string> { ["Anna"] = "1", ["Boris"] = "1", ["Vera"] = "0" }, staff);
        }

        [Fact]
        public void RestartWsOpensNewLinkAndStartWsKeepsIt()
        {
            // Start WS while a link is already open must not open another. Restart WS must add
            // exactly one.
            var before = Connections();

            _fixture.Run("menu Start WS");
            Assert.Equal(before, Connections());

            _fixture.Run("menu Restart WS");
            // The new link comes up on the plugin's own thread, so the test polls. The
            // GetCurrentTime call then shows the new link answers RPC.
            Assert.True(PluginFixture.Eventually(() => Connections() == before + 1 && Service.IsConnected));
            Assert.NotNull(Call(_fixture, "GetCurrentTime", new JObject())["result"]);
        }

        [Fact]
        public void PluginSettingsStoresValuesAndRestarts()
        {
            var file = Path.Combine(Front.ConfigsDirectory, "LoyaltyPlugin.json");
            // Parsed copy of the plugin's settings file, used at the end to check the file is
            // restored exactly.
            var original = JObject.Parse(File.ReadAllText(file));
            // Emptying the answer queue makes the settings dialog meet a cancelled first prompt.
            // Neither the file nor the instance configuration may change, and no restart may be
            // asked for.
            Front.Execute("answer clear");

            // No answer queued: the first dialog is cancelled.
            var output = Front.Execute("menu Настройки плагина");
            Assert.DoesNotContain("asks for a restart", output);
            Assert.True(JToken.DeepEquals(original, JObject.Parse(File.ReadAllText(file))));
            Assert.Equal(original["ConfigToken"].ToString(), Front.InstanceConfiguration["ConfigToken"]);

            // New values must reach both the settings file and the configuration the front gives
            // the plugin instance.
            ChangeSettings("http://127.0.0.1:9/config", "changed-token");
            var changed = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("http://127.0.0.1:9/config", (string)changed["ConfigUrl"]);
            Assert.Equal("changed-token", (string)changed["ConfigToken"]);
            Assert.Equal("changed-token", Front.InstanceConfiguration["ConfigToken"]);

            // Restores the original URL and token so later tests keep reaching the service. The
            // Send Staff ping afterwards shows the restarted plugin talks to the service again.
            ChangeSettings((string)original["ConfigUrl"], (string)original["ConfigToken"]);
            Assert.True(JToken.DeepEquals(original, JObject.Parse(File.ReadAllText(file))));
            Assert.Equal(original["ConfigUrl"].ToString(), Front.InstanceConfiguration["ConfigUrl"]);
            Assert.True(Front.Launcher.IsLoaded);
            var pings = Service.Pings;
            _fixture.Run("menu Send Staff");
            Assert.Equal(pings + 1, Service.Pings);
        }

        [Fact]
        public void StartReserveMenuActivatesChosenReserve()
        {
            // A banquet created with a burger, so it has an order whose number the menu can list.
            var banquet = FrontReserve("banquet new Ivan 12 in=700 burger");
            // The menu lists the New reserves by their order number, so every New reserve must have an order.
            foreach (var reserve in Front.Reserves.Where(r => r.Status == ReserveStatus.New && r.Order == null).ToList())
                _fixture.Run("reserve cancel " + reserve.Id + " refused");

            // The queued answer is the banquet's order number, which the menu's choice dialog
            // takes as the reserve to start.
            Front.QueueAnswer(banquet.Order.Number.ToString());
            _fixture.Run("menu Dordevio TEST: StartReserve");

            var started = Front.FindReserve(banquet.Id);
            Assert.Equal(ReserveStatus.Started, started.Status);
            Assert.NotNull(started.GuestsComingTime);
            Assert.Equal(banquet.Order.Id, started.Order.Id);
        }

        [Fact]
        public void SetTablesSendsAllTables()
        {
            // Each table as "id/number/sectionId", sorted so the order in which the plugin sends
            // them does not matter.
            var expected = Front.GetRestaurantSections()
                .SelectMany(s => s.Tables.Select(t => t.Id + "/" + t.Number + "/" + s.Id)).OrderBy(t => t).ToList();

            _fixture.Run("menu Set Tables");

            // The service receives the tables asynchronously, so the count is awaited before
            // contents are compared.
            Assert.True(PluginFixture.Eventually(() => Service.Tables.Count == expected.Count));
            Assert.Equal(expected, Service.Tables.Select(t => t["guid"] + "/" + t["name"] + "/" + t["hallGuid"]).OrderBy(t => t));
        }

        [Fact]
        public void GetHalls()
        {
            var halls = (JArray)Call(_fixture, "GetHalls", new JObject())["result"];

            // Halls are compared in front order, so the plugin must keep the sections' order.
            Assert.Equal(Front.GetRestaurantSections().Select(s => s.Id + " " + s.Name),
                halls.Select(h => h["guid"] + " " + h["name"]));
        }

        [Fact]
        public void GetTables()
        {
            var tables = (JArray)Call(_fixture, "GetTables", new JObject())["result"];

            // The front's data has seven tables. Table 12 must carry its own id and the id of its
            // section.
            Assert.Equal(7, tables.Count);
            var table = tables.Single(t => (int)t["name"] == 12);
            Assert.Equal(TableId(Front, 12).ToString(), (string)table["guid"]);
            Assert.Equal("0d0e0f00-0000-4000-8000-000000001002", (string)table["hallGuid"]);
        }

        [Fact]
        public void GetTableStatusTellsBusyReservedAndFree()
        {
            var busy = OpenOrderTables();
            // Ordering by "has an open order" puts tables without one first (false sorts before
            // true), so the reserve lands on a free table when one exists. Table 13 is left out
            // because the next step opens an order on it.
            var table = Front.GetTables().Where(t => t.Number != 13).OrderBy(t => busy.Contains(t.Id)).First();
            NewReserve(_fixture, 3000, 60, table.Id);
            _fixture.Run("order new 13");

            var statuses = (JArray)Call(_fixture, "GetTableStatus", new JObject())["result"];

            // Open orders are read again after the call, since the new order on 13 and earlier
            // tests have changed them.
            var open = OpenOrderTables();
            Assert.Equal("busy", (string)statuses.Single(s => (Guid)s["guid"] == TableId(Front, 13))["status"]);
            foreach (var t in Front.GetTables())
            {
                // An open order wins over a reserve; any reserve, whatever its status, marks the table.
                var last = Front.Reserves.LastOrDefault(r => r.Tables.Any(x => x.Id == t.Id));
                var expected = open.Contains(t.Id) ? "busy" : last != null ? "reserved" : "free";
                var status = statuses.Single(s => (Guid)s["guid"] == t.Id);
                Assert.Equal(expected, (string)status["status"]);
                // A reserved table must report the last reserve the front lists for it. Busy and
                // free rows carry a null reserveGUID.
                Assert.Equal(expected == "reserved" ? last.Id : (Guid?)null, (Guid?)status["reserveGUID"]);
            }
        }

        [Fact]
        public void GetPaymentTypes()
        {
            var types = (JArray)Call(_fixture, "GetPaymentTypes", new JObject())["result"];

            // Payment types are compared in front order, id and name together.
            Assert.Equal(Front.GetPaymentTypes().Select(p => p.Id + " " + p.Name), types.Select(t => t["guid"] + " " + t["name"]));
        }

        [Fact]
        public void GetReserve()
        {
            var guest = NewGuest();
            var parameters = ReserveParams(null, DateTime.Now.AddHours(5), 60, "other", TableId(Front, 1), guest);
            parameters["comment"] = "Window table";
            // The reserve is made through the plugin's UpdateReserve. Idle then lets the front's
            // notifications about it finish before GetReserve reads it.
            var id = (Guid)Call(_fixture, "UpdateReserve", parameters)["result"]["guid"];
            _fixture.Idle();

            var reserve = Call(_fixture, "GetReserve", new JObject { ["guid"] = id })["result"];

            Assert.Equal(id.ToString(), (string)reserve["guid"]);
            Assert.Equal("other", (string)reserve["status"]);
            Assert.Equal("Window table", (string)reserve["comment"]);
            // Counts and flags come back as strings: "2" from ReserveParams' default guest count,
            // "1" from its isRemind true.
            Assert.Equal("2", (string)reserve["guestCount"]);
            Assert.Equal("1", (string)reserve["isRemind"]);
            Assert.Equal(new[] { TableId(Front, 1).ToString() }, reserve["tablesGUIDs"].Values<string>());
            Assert.Equal((string)guest["name"], (string)reserve["guest"]["name"]);
            Assert.Equal(guest["phones"].Values<string>(), reserve["guest"]["phones"].Values<string>());
        }

        [Fact]
        public void GetCurrentTime()
        {
            var text = (string)Call(_fixture, "GetCurrentTime", new JObject())["result"]["CurrentTime"];

            // Local time to the second with a numeric offset. The pattern rejects fractional
            // seconds and a "Z" suffix.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d$", text);
            var time = DateTimeOffset.ParseExact(text, "yyyy-MM-ddTHH:mm:sszzz", null);
            // The time must be within a minute of now and carry this machine's current offset.
            Assert.True(Math.Abs((time - DateTimeOffset.Now).TotalMinutes) < 1, text);
            Assert.Equal(DateTimeOffset.Now.Offset, time.Offset);
        }

        [Fact]
        public void GetAllReservesAfterSendsLaterReserves()
        {
            // Four reserves on table 13. The earlier one starts before the cutoff used below and
            // the rest after it. One is started, one is started then closed, and one is cancelled.
            var earlier = FrontReserve("reserve new Pavel 13 in=499000");
            var started = FrontReserve("reserve new Pavel 13 in=500000");
            _fixture.Run("reserve start " + started.Id);
            var came = FrontReserve("reserve new Pavel 13 in=500010");
            _fixture.Run("reserve start " + came.Id);
            _fixture.Run("reserve close " + came.Id);
            var cancelled = FrontReserve("reserve new Pavel 13 in=500020");
            _fixture.Run("reserve cancel " + cancelled.Id);
            // The registerTime the service last received for each reserve, to tell afterwards
            // which were sent again.
            var sentBefore = new[] { earlier, started, came, cancelled }.Select(r => (string)Sent(r.Id)["registerTime"]).ToList();
            // Waits past a second so a resend's registerTime, written to whole seconds, differs
            // from the first one.
            Thread.Sleep(1100);

            // DateFrom is 499500 minutes ahead, between the earlier reserve's 499000 and the
            // others' 500000 and above.
            var reply = Call(_fixture, "GetAllReservesAfter", new JObject { ["DateFrom"] = Time(DateTime.Now.AddMinutes(499500)) });

            Assert.Equal("ok", (string)reply["result"]);
            // The reserve before the cutoff is not resent. Those after it are, with statuses
            // mapped as below.
            Assert.Equal(sentBefore[0], (string)Sent(earlier.Id)["registerTime"]);
            Assert.NotEqual(sentBefore[1], (string)Sent(started.Id)["registerTime"]);
            // Here a started reserve counts as "other"; only a closed one with a coming time is "come".
            Assert.Equal("other", (string)Sent(started.Id)["status"]);
            Assert.Equal("come", (string)Sent(came.Id)["status"]);
            Assert.Equal("cancel", (string)Sent(cancelled.Id)["status"]);
            Assert.NotEqual(sentBefore[3], (string)Sent(cancelled.Id)["registerTime"]);
        }

        [Fact]
        public void UpdateReserveCreatesAndUpdatesBanquet()
        {
            var guest = NewGuest();
            var parameters = ReserveParams(null, DateTime.Now.AddHours(2), 90, "other", TableId(Front, 12), guest);
            parameters["isBanquet"] = true;
            parameters["isRemind"] = true;
            parameters["comment"] = "Birthday";
            parameters["guestCount"] = 3;
            // Two coffees with one syrup modifier and one burger, both Add. The reply's dishes
            // array is read below in this same order to find each line's item id.
            parameters["dishes"] = new JArray(
                Dish(Coffee, 2, "Add", null, new JObject { ["guid"] = Syrup, ["count"] = 1 }),
                Dish(Burger, 1, "Add", null));
            // A cash deposit of 500, which must become a prepayment on the banquet's order.
            parameters["deposits"] = new JArray(new JObject { ["paymentTypeId"] = Cash, ["sum"] = 500, ["action"] = "Add" });

            var created = Call(_fixture, "UpdateReserve", parameters)["result"];
            _fixture.Idle();

            var id = (Guid)created["guid"];
            var reserve = Front.FindReserve(id);
            Assert.True(reserve.IsBanquet);
            Assert.Equal(ReserveStatus.New, reserve.Status);
            Assert.Equal((Guid)guest["guid"], reserve.Client.Id);
            Assert.Equal(TimeSpan.FromMinutes(90), reserve.Duration);
            Assert.Equal(3, reserve.GuestsCount);
            Assert.True(reserve.ShouldRemind);
            var coffee = (IOrderProductItem)reserve.Order.Items.Single(i => i.Id == (Guid)created["dishes"][0]["itemId"]);
            Assert.Equal(2, coffee.Amount);
            Assert.Equal(Guid.Parse(Syrup), coffee.AssignedModifiers.Single().Product.Id);
            var prepay = reserve.Order.Payments.Single(p => p.IsPrepay);
            Assert.Equal(500, prepay.Sum);
            Assert.True(reserve.Order.WasPrepaid);

            var burgerItem = (Guid)created["dishes"][1]["itemId"];
            // The update moves the banquet to table 13 and a longer slot. It sets the burger line
            // to 3 through its item id and changes the prepayment to 700 through its payment id.
            var update = ReserveParams(id, DateTime.Now.AddHours(3), 120, "other", TableId(Front, 13), guest);
            update["comment"] = "Birthday, moved";
            update["guestCount"] = 4;
            update["dishes"] = new JArray(Dish(Burger, 3, "Update", burgerItem));
            update["deposits"] = new JArray(new JObject { ["guid"] = prepay.Id, ["paymentTypeId"] = Cash, ["sum"] = 700, ["action"] = "Update" });
            Assert.Equal(id, (Guid)Call(_fixture, "UpdateReserve", update)["result"]["guid"]);
            _fixture.Idle();

            reserve = Front.FindReserve(id);
            Assert.Equal("Birthday, moved", reserve.Comment);
            Assert.Equal(4, reserve.GuestsCount);
            Assert.Equal(TimeSpan.FromMinutes(120), reserve.Duration);
            Assert.Equal(13, reserve.Tables.Single().Number);
            // The table change must reach the reserve's order as well as the reserve.
            Assert.Equal(13, reserve.Order.Tables.Single().Number);
            Assert.Equal(3, ((IOrderProductItem)reserve.Order.Items.Single(i => i.Id == burgerItem)).Amount);
            Assert.Equal(700, reserve.Order.Payments.Single(p => p.Id == prepay.Id).Sum);
        }

        [Fact]
        public void GuestComeReserveStartsReserveAndSendsOrder()
        {
            var reserve = FrontReserve("reserve new Pavel 13 in=30");

            var reply = Call(_fixture, "GuestComeReserve", new JObject
            {
                ["guid"] = reserve.Id, ["status"] = "come", ["isBanquet"] = false, ["guest"] = new JObject { ["name"] = "Arrived guest" }
            });

            var started = Front.FindReserve(reserve.Id);
            Assert.NotNull(reply["result"]);
            Assert.Equal(ReserveStatus.Started, started.Status);
            Assert.NotEmpty(started.Order.Guests);
            // The service keeps received orders keyed by order id. The started reserve's order
            // must name the reserve it came from.
            Assert.Equal(reserve.Id, (Guid)Service.Orders[started.Order.Id.ToString()]["reserveGUID"]);
            // Waits at the end so this test's notifications are handled before the next test
            // starts.
            _fixture.Idle();
        }

        [Fact]
        public void GuestComeBanquetStartsBanquet()
        {
            var banquet = FrontReserve("banquet new Ivan 12 in=30 salad");

            var reply = Call(_fixture, "GuestComeBanquet", new JObject { ["guid"] = banquet.Id, ["status"] = "come", ["isBanquet"] = true });
            _fixture.Idle();

            Assert.NotNull(reply["result"]);
            var started = Front.FindReserve(banquet.Id);
            Assert.Equal(ReserveStatus.Started, started.Status);
            Assert.NotNull(started.GuestsComingTime);
            // Starting the banquet keeps its existing order instead of creating another.
            Assert.Equal(banquet.Order.Id, started.Order.Id);
        }

        private List<Guid> OpenOrderTables() => Front.GetOrders(false, false).SelectMany(o => o.Tables).Select(t => t.Id).ToList();

        /// <summary>
        /// Number of links the service has accepted so far, taken from its snapshot.
        /// </summary>
        private int Connections() => (int)Service.Snapshot()["connections"];

        /// <summary>
        /// Two queued text answers feed the URL prompt and then the token prompt. The restart that
        /// follows finishes on its own, so the test waits for the launcher to report loaded and for
        /// one more start message than before.
        /// </summary>
        private void ChangeSettings(string url, string token)
        {
            var started = Front.Messages.Count(m => m.Text.Contains("Плагин был успешно запущен"));
            Front.QueueAnswer("text:" + url);
            Front.QueueAnswer("text:" + token);
            Front.Execute("menu Настройки плагина");
            Assert.True(PluginFixture.Eventually(() =>
                Front.Launcher.IsLoaded && Front.Messages.Count(m => m.Text.Contains("Плагин был успешно запущен")) == started + 1));
            _fixture.Idle();
        }

        private IReserve FrontReserve(string command)
        {
            _fixture.Run(command);
            // The new reserve is taken as the last one the front lists.
            return Front.Reserves.Last();
        }

        private JObject Sent(Guid reserveId) => Sent(_fixture, reserveId);

        internal static JObject Sent(PluginFixture fixture, Guid reserveId)
        {
            // A round trip on the same link: the service has read everything the plugin sent before.
            Call(fixture, "GetCurrentTime", new JObject());
            // A reserve the service never received gives an empty object, whose fields index as
            // null instead of throwing.
            return fixture.Services.Reservation.Reserves.TryGetValue(reserveId.ToString(), out var sent) ? sent : new JObject();
        }

        internal static JObject Call(PluginFixture fixture, string method, JObject parameters)
        {
            // Blocks up to 60 seconds and returns the whole reply, carrying either "result" or
            // "error".
            return fixture.Services.Reservation.CallAsync(method, parameters, TimeSpan.FromSeconds(60)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Local time with its offset to the second, e.g. 14:05:09 at +03:00 ends in
        /// "T14:05:09+03:00".
        /// </summary>
        internal static string Time(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:sszzz");

        /// <summary>
        /// Single throws when no table, or more than one, has the number.
        /// </summary>
        internal static Guid TableId(Front front, int number) => front.GetTables().Single(t => t.Number == number).Id;

        /// <summary>
        /// Each call makes a new guest id. The name is "Guest " plus the id's first six hex digits,
        /// and the phone is "+7998" followed by a random seven-digit number from 1000000 to
        /// 9999999.
        /// </summary>
        internal static JObject NewGuest()
        {
            var id = Guid.NewGuid();
            return new JObject
            {
                ["guid"] = id,
                ["name"] = "Guest " + id.ToString("N").Substring(0, 6),
                ["surname"] = "Test",
                ["phones"] = new JArray("+7998" + Random.Shared.Next(1000000, 10000000)),
                ["emails"] = new JArray(),
                ["cards"] = new JArray()
            };
        }

        /// <summary>
        /// Full UpdateReserve parameters with defaults: two guests, remind on, no dishes or
        /// deposits, not a banquet. A null id leaves out "guid", which these tests use to create a
        /// reserve. A given id makes the call update that reserve.
        /// </summary>
        internal static JObject ReserveParams(Guid? id, DateTime date, int duration, string status, Guid table, JObject guest = null)
        {
            var parameters = new JObject
            {
                ["date"] = Time(date),
                ["registerTime"] = Time(DateTime.Now),
                ["number"] = "1",
                ["guest"] = guest ?? NewGuest(),
                ["duration"] = duration,
                ["type"] = "reserve",
                ["guestCount"] = 2,
                ["status"] = status,
                ["comment"] = "",
                ["tablesGUIDs"] = new JArray(table.ToString()),
                ["isRemind"] = true,
                ["dishes"] = new JArray(),
                ["deposits"] = new JArray(),
                ["isBanquet"] = false
            };
            if (id.HasValue)
            {
                parameters["guid"] = id.Value;
            }

            return parameters;
        }

        /// <summary>
        /// A dish line with its product guid, count and action. itemId is added only when the line
        /// refers to an item already in the order.
        /// </summary>
        internal static JObject Dish(string product, int count, string action, Guid? itemId, params JObject[] modifiers)
        {
            var dish = new JObject
            {
                ["guid"] = product, ["count"] = count, ["comment"] = "", ["action"] = action, ["modifiers"] = new JArray(modifiers)
            };
            if (itemId.HasValue)
            {
                dish["itemId"] = itemId.Value;
            }

            return dish;
        }

        /// <summary>
        /// Creates a reserve starting the given minutes from now, waits for the front's
        /// notifications, and returns the id from the reply.
        /// </summary>
        internal static Guid NewReserve(PluginFixture fixture, int minutes, int duration, Guid table)
        {
            var parameters = ReserveParams(null, DateTime.Now.AddMinutes(minutes), duration, "other", table);
            var id = (Guid)Call(fixture, "UpdateReserve", parameters)["result"]["guid"];
            fixture.Idle();
            return id;
        }
    }
}
