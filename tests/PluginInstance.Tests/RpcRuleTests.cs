/*
 * Checks the rules the plugin applies to the reservation service's RPC calls and to the reserve
 * changes it reports back. It reuses the shared fixture and the static helpers of
 * ReservationTests. Each test makes its own reserves through UpdateReserve or front commands and
 * waits with Idle. It then reads the front's reserve, or with Sent the last copy the service
 * received. Covered are start time and duration adjustment, cancel statuses, optional fields,
 * error codes, the come and cancel mapping of closed reserves, and Add, Update and Delete marks on
 * dish and deposit lines.
 */
using System;
using System.Linq;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Xunit;
using static PluginInstance.Tests.ReservationTests;

namespace PluginInstance.Tests
{
    [Collection(PluginCollection.Name)]
    public class RpcRuleTests
    {
        private readonly PluginFixture _fixture;

        public RpcRuleTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        private Front Front => _fixture.Front;

        /// <summary>
        /// Each row is: minutes from now to the start, requested duration, whether the start is
        /// moved, and expected duration. With -30/60 the start moves three minutes ahead and 27
        /// minutes remain to the original end (60−30−3). With -5/10 only 2 would remain, and it
        /// becomes 15. With -120/10, long past its end, the duration stays 10.
        /// </summary>
        [Theory]
        [InlineData(60, 10, false, 10)]
        [InlineData(-30, 60, true, 27)]
        [InlineData(-5, 10, true, 15)]
        [InlineData(-120, 10, true, 10)]
        public void UpdateReserve_MovesPastStartAndFloorsRunningDuration(int minutes, int duration, bool moved, int expectedDuration)
        {
            var date = DateTime.Now.AddMinutes(minutes);
            var called = DateTime.Now;

            var reply = Call(_fixture, "UpdateReserve", ReserveParams(null, date, duration, "other", TableId(Front, 2)))["result"];
            _fixture.Idle();

            var reserve = Front.FindReserve((Guid)reply["guid"]);
            Assert.Equal(expectedDuration, (int)reply["duration"]);
            Assert.Equal(TimeSpan.FromMinutes(expectedDuration), reserve.Duration);
            // A start in the past becomes three minutes from the call.
            var expectedStart = moved ? called.AddMinutes(3) : date;
            // A moved start is measured from when the call was made here, not from when the plugin
            // handled it, so it gets a 30-second window instead of 2.
            Assert.True(Math.Abs((reserve.EstimatedStartTime - expectedStart).TotalSeconds) < (moved ? 30 : 2), reserve.EstimatedStartTime.ToString("O"));
        }

        /// <summary>
        /// Each cancel status maps to a cancel reason on the front.
        /// </summary>
        [Theory]
        [InlineData("cancel", ReserveCancelReason.ClientRefused)]
        [InlineData("not_come", ReserveCancelReason.ClientNotAppeared)]
        public void UpdateReserve_CancelsWithReasonAndNothingElse(string status, ReserveCancelReason reason)
        {
            var id = NewReserve(_fixture, 600, 60, TableId(Front, 2));
            // The update also asks for another time, duration, table and comment. Only the cancel
            // may be applied, so the reserve keeps its empty comment and 60 minutes.
            var parameters = ReserveParams(id, DateTime.Now.AddMinutes(900), 30, status, TableId(Front, 3));
            parameters["comment"] = "not applied";

            var reply = Call(_fixture, "UpdateReserve", parameters);
            _fixture.Idle();

            Assert.Equal(id, (Guid)reply["result"]["guid"]);
            var reserve = Front.FindReserve(id);
            Assert.Equal(ReserveStatus.Closed, reserve.Status);
            Assert.Equal(reason, reserve.CancelReason);
            Assert.Equal(string.Empty, reserve.Comment);
            Assert.Equal(TimeSpan.FromMinutes(60), reserve.Duration);
        }

        [Theory]
        [InlineData("comment")]
        [InlineData("isRemind")]
        public void UpdateReserve_WithoutCommentOrRemindUpdatesTheReserve(string left)
        {
            var id = NewReserve(_fixture, 800, 60, TableId(Front, 2));
            var parameters = ReserveParams(id, DateTime.Now.AddMinutes(800), 45, "other", TableId(Front, 2));
            // Each row leaves one optional field out. The update must still apply the 45-minute
            // duration.
            parameters.Remove(left);

            var reply = Call(_fixture, "UpdateReserve", parameters);
            _fixture.Idle();

            Assert.Equal(id, (Guid)reply["result"]["guid"]);
            Assert.Equal(TimeSpan.FromMinutes(45), Front.FindReserve(id).Duration);
        }

        [Fact]
        public void Rpc_ErrorsOfFailingAndUnknownMethods()
        {
            // A random table guid is unknown to the front. The plugin reports its own code,
            // -27000, with a message saying the table could not be found.
            var failed = Call(_fixture, "UpdateReserve", ReserveParams(null, DateTime.Now.AddHours(1), 60, "other", Guid.NewGuid()));
            Assert.Equal(-27000, (int)failed["error"]["code"]);
            Assert.Contains("Не удалось найти стол", (string)failed["error"]["message"]);

            // -32601 and -32603 are the JSON-RPC codes for an unknown method and an internal
            // error.
            Assert.Equal(-32601, (int)Call(_fixture, "NoSuchMethod", new JObject())["error"]["code"]);
            // GetReserve catches nothing itself, so its failure is an internal error, not -27000.
            Assert.Equal(-32603, (int)Call(_fixture, "GetReserve", new JObject { ["guid"] = Guid.NewGuid() })["error"]["code"]);
            // Neither failure may drop the link.
            Assert.True(_fixture.Services.Reservation.IsConnected);
        }

        [Fact]
        public void ReserveChanges_ClosedWithoutReasonIsComeAndLinkedCancelIsNotSent()
        {
            var reserve = NewFrontReserve("reserve new Pavel 13 in=1500");
            _fixture.Run("reserve start " + reserve.Id);
            // Copy the service holds after the start, to show the close sends the reserve again.
            var started = Sent(_fixture, reserve.Id);

            // Closed without a cancel reason while the cafe session is open: the guests came.
            _fixture.Run("reserve close " + reserve.Id);
            var closed = Sent(_fixture, reserve.Id);
            Assert.NotEqual((string)started["registerTime"], (string)closed["registerTime"]);
            Assert.Equal("come", (string)closed["status"]);
            // A guest who came has a coming time and no closing time.
            Assert.NotEqual(JTokenType.Null, closed["comingTime"].Type);
            Assert.Equal(JTokenType.Null, closed["closingTime"].Type);

            // A cancelled reserve whose order is still linked to it is not reported as cancelled.
            var linked = NewFrontReserve("reserve new Pavel 13 in=1600");
            _fixture.Run("reserve start " + linked.Id);
            var before = Sent(_fixture, linked.Id);
            _fixture.Run("reserve cancel " + linked.Id);
            Assert.Equal(ReserveStatus.Closed, Front.FindReserve(linked.Id).Status);
            // The full message is compared before and after the cancel. If they are equal, nothing
            // about the cancel reached the service.
            Assert.Equal(before.ToString(), Sent(_fixture, linked.Id).ToString());
        }

        [Fact]
        public void ReserveUpdates_MarkDishesAndDepositsAddUpdateDelete()
        {
            var banquet = NewFrontReserve("banquet new Ivan 12 in=1700 burger");
            var burger = banquet.Order.Items.Single().Id;
            var sent = Sent(_fixture, banquet.Id);
            // A banquet is sent with type "banquet" and isBanquet true.
            Assert.Equal(("banquet", true), ((string)sent["type"], (bool)sent["isBanquet"]));
            Assert.Equal(new[] { burger + " Add" }, Marks(sent["dishes"], "itemId"));
            Assert.Empty(sent["deposits"]);

            // A cash prepayment of 300 on the banquet's order. On the next send the burger already
            // known to the service is marked Update and the new payment Add.
            _fixture.Run("order pay " + banquet.Order.Number + " Cash 300 prepay");
            var prepay = Front.FindReserve(banquet.Id).Order.Payments.Single().Id;
            sent = Sent(_fixture, banquet.Id);
            Assert.Equal(new[] { burger + " Update" }, Marks(sent["dishes"], "itemId"));
            Assert.Equal(new[] { prepay + " Add" }, Marks(sent["deposits"], "guid"));
            Assert.Equal(300, (decimal)sent["deposits"][0]["sum"]);

            // The service names a dish line and a deposit that the front does not have.
            var ghostDish = Guid.NewGuid();
            var ghostDeposit = Guid.NewGuid();
            var update = ReserveParams(banquet.Id, banquet.EstimatedStartTime, (int)banquet.Duration.TotalMinutes, "other", TableId(Front, 12));
            update["dishes"] = new JArray(Dish(Salad, 1, "Update", ghostDish));
            update["deposits"] = new JArray(new JObject { ["guid"] = ghostDeposit, ["paymentTypeId"] = Cash, ["sum"] = 100, ["action"] = "Update" });
            Assert.NotNull(Call(_fixture, "UpdateReserve", update)["result"]);
            _fixture.Idle();
            // The marks are checked on the send after the second of two front changes. The unknown
            // lines must still be reported as Delete on that later send.
            _fixture.Run("reserve change " + banquet.Id + " comment=first");
            _fixture.Run("reserve change " + banquet.Id + " comment=second");

            sent = Sent(_fixture, banquet.Id);
            Assert.Equal(new[] { burger + " Update", ghostDish + " Delete" }.OrderBy(m => m), Marks(sent["dishes"], "itemId").OrderBy(m => m));
            Assert.Equal(new[] { prepay + " Update", ghostDeposit + " Delete" }.OrderBy(m => m), Marks(sent["deposits"], "guid").OrderBy(m => m));
        }

        [Fact]
        public void UpdateReserve_LeavesOutADepositOfAnUnknownPaymentType()
        {
            var banquet = NewFrontReserve("banquet new Ivan 12 in=2100 burger");
            _fixture.Run("order pay " + banquet.Order.Number + " Cash 200 prepay");
            var update = ReserveParams(banquet.Id, banquet.EstimatedStartTime, 100, "other", TableId(Front, 12));
            // A deposit whose payment type the front does not have. It is left out, the rest of
            // the update (duration 100) still applies, and only the 200 prepayment stays on the
            // order.
            update["deposits"] = new JArray(new JObject { ["paymentTypeId"] = Guid.NewGuid(), ["sum"] = 50, ["action"] = "Add" });

            Assert.NotNull(Call(_fixture, "UpdateReserve", update)["result"]);
            _fixture.Idle();

            var reserve = Front.FindReserve(banquet.Id);
            Assert.Equal(TimeSpan.FromMinutes(100), reserve.Duration);
            Assert.Equal(200, Assert.Single(reserve.Order.Payments).Sum);
        }

        [Fact]
        public void UpdateReserve_UpdateOfADishAddedInTheFrontDoesNotFail()
        {
            var banquet = NewFrontReserve("banquet new Ivan 13 in=2000 burger");
            _fixture.Run("order add " + banquet.Order.Number + " salad");
            var update = ReserveParams(banquet.Id, banquet.EstimatedStartTime, 90, "other", TableId(Front, 13));
            // The salad line was added from the front. Updating it by its item id must not fail
            // the call, shown by the 90-minute duration being applied.
            update["dishes"] = new JArray(Dish(Salad, 2, "Update", Front.FindReserve(banquet.Id).Order.Items.Last().Id));

            Assert.NotNull(Call(_fixture, "UpdateReserve", update)["result"]);
            _fixture.Idle();

            Assert.Equal(TimeSpan.FromMinutes(90), Front.FindReserve(banquet.Id).Duration);
        }

        [Fact]
        public void UpdateReserve_AddedTableReachesTheOrder()
        {
            var banquet = NewFrontReserve("banquet new Ivan 12 in=1900 burger");
            var update = ReserveParams(banquet.Id, banquet.EstimatedStartTime, 120, "other", TableId(Front, 12));
            ((JArray)update["tablesGUIDs"]).Add(TableId(Front, 13).ToString());

            Assert.NotNull(Call(_fixture, "UpdateReserve", update)["result"]);
            _fixture.Idle();

            // The reserve's new second table must also appear on its order.
            Assert.Equal(new[] { 12, 13 }, Front.FindReserve(banquet.Id).Order.Tables.Select(t => t.Number).OrderBy(n => n));
        }

        [Fact]
        public void ReserveUpdates_DishDeletedByTheServiceIsSentAsDeleted()
        {
            var banquet = NewFrontReserve("banquet new Ivan 13 in=2200 burger salad");
            var salad = banquet.Order.Items.Last().Id;
            var update = ReserveParams(banquet.Id, banquet.EstimatedStartTime, 120, "other", TableId(Front, 13));
            // The service deletes the salad line by its item id. After a later front change, the
            // plugin must report that line as Delete.
            update["dishes"] = new JArray(Dish(Salad, 1, "Delete", salad));
            Assert.NotNull(Call(_fixture, "UpdateReserve", update)["result"]);
            _fixture.Idle();

            _fixture.Run("reserve change " + banquet.Id + " comment=after");

            Assert.Contains(salad + " Delete", Marks(Sent(_fixture, banquet.Id)["dishes"], "itemId"));
        }

        [Fact]
        public void ReserveUpdates_GuestWithoutPhoneIsSent()
        {
            var guest = NewGuest();
            guest["phones"] = new JArray();
            // A guest with an empty phone list.
            var id = (Guid)Call(_fixture, "UpdateReserve", ReserveParams(null, DateTime.Now.AddMinutes(2300), 60, "other", TableId(Front, 4), guest))["result"]["guid"];
            _fixture.Idle();

            _fixture.Run("reserve change " + id + " comment=nophone");

            // The reserve is still sent after a front change, carrying the new comment.
            Assert.Equal("nophone", (string)Sent(_fixture, id)["comment"]);
        }

        private IReserve NewFrontReserve(string command)
        {
            _fixture.Run(command);
            return Front.Reserves.Last();
        }

        /// <summary>
        /// Builds "id action" strings from a dish or deposit array, using itemId for dish lines and
        /// guid for deposits.
        /// </summary>
        private static string[] Marks(JToken lines, string idName) => lines.Select(l => l[idName] + " " + l["action"]).ToArray();
    }
}
