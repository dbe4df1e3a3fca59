using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using FrontHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Services;
using Xunit;

namespace PluginInstance.Tests
{
    /// <summary>
    /// What the loyalty tests share: orders of their own (those left open with a guest are deleted
    /// afterwards, so the order update timer leaves them alone), guests of their own registered at
    /// the loyalty service, and the plugin's captions. Commands run without waiting for the
    /// plugin's slow order handler; a test waits for what it needs itself, and the end of each
    /// test drains the notifications.
    /// </summary>
    public abstract class LoyaltyTestBase : IDisposable
    {
        /// <summary>
        /// Captions of the actions in the plugin's button chooser; tests pass one as the first
        /// queued answer of Press to pick that action.
        /// </summary>
        protected const string Register = "Зарегистрировать гостя";
        protected const string BalanceCheck = "Проверка баланса";
        protected const string Checkin = "Посетить заведение";
        protected const string Checkout = "Покинуть заведение";
        protected const string CertificateSale = "Продажа сертификатов";

        /// <summary>
        /// Fixed ids that the front host's catalog must share: the loyalty discount type, the
        /// dishes the orders use and the plugin's payment types.
        /// </summary>
        protected static readonly Guid LoyaltyDiscount = Guid.Parse("0d0e0f00-0000-4000-8000-000000000001");
        protected static readonly Guid Burger = Guid.Parse("0d0e0f00-0000-4000-8000-000000000102");
        protected static readonly Guid Coffee = Guid.Parse("0d0e0f00-0000-4000-8000-000000000101");
        protected static readonly Guid GiftDessert = Guid.Parse("0d0e0f00-0000-4000-8000-000000000104");
        protected static readonly Guid SaleDish = Guid.Parse("0d0e0f00-0000-4000-8000-000000000105");
        protected static readonly Guid BonusPayment = Guid.Parse("0d0e0f00-0000-4000-8000-000000000203");
        protected static readonly Guid CertificatePayment = Guid.Parse("0d0e0f00-0000-4000-8000-000000000204");

        /// <summary>
        /// One client for all tests, used synchronously by NewGuest.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Static, so every test instance draws from it and each registered guest gets a new phone;
        /// the first is +79997000001.
        /// </summary>
        private static int _lastGuest;
        /// <summary>
        /// Orders this test made, checked in Dispose.
        /// </summary>
        private readonly List<int> _orders = new List<int>();

        protected LoyaltyTestBase(PluginFixture fixture)
        {
            Fixture = fixture;
            // Drops dialog answers that a previous test queued but never used, so they cannot
            // answer this test's dialogs.
            Front.Execute("answer clear");
        }

        protected PluginFixture Fixture { get; }

        protected Front Front => Fixture.Front;

        protected LoyaltyService Loyalty => Fixture.Services.Loyalty;

        protected string Do(string command) => Front.Execute(command);

        /// <summary>
        /// A new order on table 4, opened on its edit screen; returns its number.
        /// </summary>
        protected int NewOrder(string items)
        {
            // Reads the number from the host's reply; if the reply has no "order N [New]", the
            // group is empty and int.Parse throws.
            var number = int.Parse(Regex.Match(Do("order new 4 " + items), @"order (\d+) \[New\]").Groups[1].Value);
            _orders.Add(number);
            return number;
        }

        protected IOrder Order(int number) => Front.FindOrder(number);

        protected string Data(int number, string key) => Order(number).TryGetOrderExternalDataByKey(key);

        /// <summary>
        /// Writes the key through the front API;
        /// ChangesOfTheClosedOrderWhileItIsConfirmedConfirmItOnce relies on each call being a
        /// change of the order.
        /// </summary>
        protected void SetData(int number, string key, string value) => Front.AddOrderExternalData(key, value, false, Order(number), null);

        /// <summary>
        /// Presses the order's "DordeVio" button with the dialog answers queued; returns what was shown.
        /// </summary>
        protected string Press(int number, params string[] answers)
        {
            // Queued before the press and used in order by the dialogs it opens: Checkin, then
            // "phone:+7…", first picks the action and then answers its search prompt.
            foreach (var answer in answers)
            {
                Front.QueueAnswer(answer);
            }

            return Do("order button " + number);
        }

        /// <summary>
        /// A guest registered at the loyalty service, as it answers (the shape the plugin keeps as GuestInfo).
        /// </summary>
        protected Guest NewGuest()
        {
            // The phone comes from the shared counter and doubles as the surname so guests can be
            // told apart; the call is synchronous, so the guest exists before the test goes on.
            var phone = "+79997" + Interlocked.Increment(ref _lastGuest).ToString("000000");
            using var request = new HttpRequestMessage(HttpMethod.Post, Fixture.Services.BaseUrl + "/loyalty/guest/register")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { phone, name = "Guest", surname = phone }), Encoding.UTF8, "application/json")
            };
            // Authorized with the loyalty service's own token from its config.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Fixture.Services.Config.LoyaltyToken);
            using var response = Http.Send(request);
            // EnsureSuccessStatusCode throws on a failed registration, so the test fails here.
            var json = response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var guest = JObject.Parse(json);
            // Keeps the first card the service issued and the raw reply, which tests store as
            // GuestInfo.
            return new Guest((int)guest["id"], phone, (string)guest["cards"][0], json);
        }

        /// <summary>
        /// Asked of the service by phone, so it reflects the accruals and rollbacks the plugin
        /// sent.
        /// </summary>
        protected int Balance(Guest guest) => Loyalty.FindGuest(guest.Phone, null).Balance;

        protected LoyaltyTransaction TransactionOf(int number)
        {
            var id = Order(number).Id.ToString();
            // The last transaction for the order's Guid, compared case-insensitively; null while
            // the plugin has sent none, which the tests poll on.
            return Loyalty.Transactions.LastOrDefault(t => string.Equals(t.OrderId, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Single throws if the id is unknown or appears twice.
        /// </summary>
        protected LoyaltyTransaction Transaction(int id) => Loyalty.Transactions.Single(t => t.Id == id);

        protected static int TransactionIdIn(string addedTransaction) => (int)JObject.Parse(addedTransaction)["transaction_id"];

        protected static int GuestIdIn(string guestInfo) => (int)JObject.Parse(guestInfo)["id"];

        protected IOrderProductItem Item(int number, Guid product) => Order(number).Items.OfType<IOrderProductItem>().Single(i => i.Product.Id == product);

        protected decimal LoyaltyDiscountOn(int number, Guid product)
        {
            var order = Order(number);
            var item = Item(number, product);
            // Adds up the part of each loyalty-type discount that falls on the item; gives 0 when
            // none does, and 5% on the 150 coffee gives 7.5.
            return order.AppliedDiscounts.Where(d => d.Discount.DiscountType.Id == LoyaltyDiscount)
                .Sum(d => d.DiscountSumByOrderItemId.TryGetValue(item.Id, out var sum) ? sum : 0m);
        }

        /// <summary>
        /// The markup the plugin added to the cheque printed by the command, or null.
        /// </summary>
        protected static XElement ChequeMarkup(string output)
        {
            // The marker the host prints before plugin markup; the markup runs from the first
            // <doc> after it to the first </doc> after that.
            var at = output.IndexOf("[cheque] markup added by a plugin:", StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }

            var start = output.IndexOf("<doc>", at, StringComparison.Ordinal);
            var end = output.IndexOf("</doc>", start, StringComparison.Ordinal) + "</doc>".Length;
            return XElement.Parse(output.Substring(start, end - start));
        }

        public void Dispose()
        {
            Front.Execute("answer clear");
            // Closed orders and orders without a guest are left as they are; deleting an order
            // with a transaction makes the plugin roll it back.
            foreach (var number in _orders.Where(n => Order(n).Status == OrderStatus.New && Data(n, "GuestInfo") != null))
            {
                Do("order delete " + number);
            }

            // Back to the main screen, so no order of this test stays on the edit screen, where a
            // later storno's check-out would reach it.
            Do("screen main");
            Fixture.Idle();
        }

        /// <summary>
        /// Id and first card as the loyalty service answered; Json is its whole reply, in the shape
        /// GuestInfo takes.
        /// </summary>
        protected sealed record Guest(int Id, string Phone, string Card, string Json);
    }

    /// <summary>
    /// In the same collection as LoyaltyRuleTests, sharing its fixture and plugin.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public class LoyaltyTests : LoyaltyTestBase
    {
        public LoyaltyTests(PluginFixture fixture)
            : base(fixture)
        {
        }

        [Fact]
        public void DordeVioButtonOffersTheActionsTheSettingsTurnOn()
        {
            var order = NewOrder("coffee");
            // With no guest bound, the chooser lists all eight actions in this order.
            Assert.Contains("chooser \"DordeVio\": 0) " + Register + "  1) " + BalanceCheck + "  2) " + Checkin
                + "  3) Активированные промокоды  4) Активированные сертификаты  5) " + CertificateSale + "  6) Order summary  7) Guest card",
                Press(order));

            // With GuestInfo set, slot 2 offers check-out in place of check-in.
            SetData(order, "GuestInfo", NewGuest().Json);
            Assert.Contains("1) " + BalanceCheck + "  2) " + Checkout + "  3) Активированные промокоды", Press(order));
        }

        [Fact]
        public void BalanceCheckShowsTheGuestsBalance()
        {
            var order = NewOrder("coffee");
            // A guest the service already has; the expected text uses his balance as the service
            // reports it.
            var balance = Loyalty.FindGuest("+79990000001", null).Balance;
            Assert.Contains("popup \"Pelveto\": Баланс гостя Ivan : " + balance + ".", Press(order, BalanceCheck, "phone:+79990000001"));
        }

        [Fact]
        public void CheckinBindsTheGuestAndAppliesDiscountsAndTheGift()
        {
            var guest = NewGuest();
            var order = NewOrder("burger*2 coffee");
            // Checkin picks the action, and the phone answers its search prompt.
            Press(order, Checkin, "phone:" + guest.Phone);

            Assert.Equal(guest.Id, GuestIdIn(Data(order, "GuestInfo")));
            var client = Front.Clients.Single(c => c.Id == Order(order).CustomerIds.Single());
            Assert.Equal("Guest", client.Name);
            // 5% of each line; the order reached 1000, so the free dessert comes as a gift.
            Assert.Equal(45m, LoyaltyDiscountOn(order, Burger));
            Assert.Equal(7.5m, LoyaltyDiscountOn(order, Coffee));
            Assert.Equal(200m, LoyaltyDiscountOn(order, GiftDessert));
            // GiftsIdsInOrders holds the order item id of the gift the plugin added.
            Assert.Equal(new[] { Item(order, GiftDessert).Id }, JsonConvert.DeserializeObject<Guid[]>(Data(order, "GiftsIdsInOrders")));
            Assert.Equal(997.5m, Order(order).ResultSum);
        }

        [Fact]
        public void CheckoutRemovesTheGuestTheDataAndTheDiscount()
        {
            var guest = NewGuest();
            var order = NewOrder("coffee");
            Press(order, Checkin, "phone:" + guest.Phone);
            // 142.5 is the 150 coffee less its 5%.
            Assert.Equal(142.5m, Order(order).ResultSum);

            Assert.Contains("Гость успешно выписан!", Press(order, Checkout));
            Assert.Null(Data(order, "GuestInfo"));
            Assert.Null(Data(order, "GiftsIdsInOrders"));
            Assert.Empty(Order(order).CustomerIds);
            Assert.Empty(Order(order).Discounts);
            // With the discount gone the sum is back to 150.
            Assert.Equal(150m, Order(order).ResultSum);
        }

        [Fact]
        public void CertificateSaleAddsTheDishAndSellsTheCertificateWithTheOrder()
        {
            var guest = NewGuest();
            var order = NewOrder("salad");
            // A certificate the service offers for sale, given at the prompt by its code.
            Press(order, CertificateSale, "CERT-SALE-1");

            var item = Item(order, SaleDish);
            // The sale dish is priced at 2000 and carries the certificate code as its comment.
            Assert.Equal(2000m, item.ResultSum);
            Assert.Equal("CERT-SALE-1", item.Comment.Comment);
            var selling = JArray.Parse(Data(order, "SellingCertificateData")).Single();
            // 300 is the service's id for CERT-SALE-1, and item_guid ties it to the added dish.
            Assert.Equal(300, (int)selling["id"]);
            Assert.Equal(item.Id, (Guid)selling["item_guid"]);

            // The guest is bound through the data only, after the sale and before closing.
            SetData(order, "GuestInfo", guest.Json);
            Do("order close " + order);
            // The plugin handles the close later, so the service's state is polled.
            Assert.True(PluginFixture.Eventually(() => !Loyalty.Certificates.Single(c => c.Code == "CERT-SALE-1").ForSale));
            Assert.Equal(new[] { 300 }, TransactionOf(order).CertificatesForSale);
        }

        [Fact]
        public void BillSendsTheOrderAndKeepsTheTransaction()
        {
            var guest = NewGuest();
            var order = NewOrder("burger coffee");
            // Bound by data alone, without the check-in button.
            SetData(order, "GuestInfo", guest.Json);
            Do("order bill " + order);

            var transaction = TransactionOf(order);
            // Billing opens the transaction; only closing confirms it.
            Assert.Equal("open", transaction.Status);
            Assert.Equal(guest.Id, transaction.GuestId);
            Assert.Equal(Order(order).ResultSum, transaction.OrderSum);
            // Items are sent in the order of the order's lines.
            Assert.Equal(new[] { Burger, Coffee }, transaction.Items.Select(i => Guid.Parse(i.ProductId)));
            Assert.Equal(transaction.Id, TransactionIdIn(Data(order, "AddedTransactionId")));
        }

        [Fact]
        public void PaymentScreenAddsCertificateAndBonusPaymentsAndUpdatesTheTransaction()
        {
            var order = NewOrder("burger*2 salad");
            // Billed before the guest comes, so the bill sends nothing and the payment screen opens the transaction.
            Do("order bill " + order);
            // The service's own guest with id 1; the certificate and bonus amount are set straight
            // in the order's data.
            SetData(order, "GuestInfo", "{\"id\":1,\"phone\":\"+79990000001\",\"name\":\"Ivan\",\"surname\":\"Petrov\",\"cards\":[\"1000001\"]}");
            SetData(order, "CertificateData", "[{\"Id\":100,\"Number\":\"CERT-100\",\"Nominal\":1000,\"IsMoneyCertificate\":true}]");
            SetData(order, "AddedBonuses", "50");
            Do("order payscreen " + order);

            var payments = Order(order).Payments;
            // 1200 is two burgers at 450 and the salad at 300; the 1000 certificate and 50 bonuses
            // become payments, leaving 150 to be paid otherwise.
            Assert.Equal(1000m, payments.Single(p => p.Type.Id == CertificatePayment).Sum);
            Assert.Equal(50m, payments.Single(p => p.Type.Id == BonusPayment).Sum);
            var transaction = TransactionOf(order);
            Assert.Equal(50m, transaction.Withdraw);
            Assert.Equal(new[] { 100 }, transaction.CertificatesForUse);
            Assert.Equal(1200m, transaction.OrderSum);
            Assert.Equal(transaction.Id, TransactionIdIn(Data(order, "AddedTransactionId")));
        }

        [Fact]
        public void BonusPaymentIsRefusedOutsideThePaymentScreenAndWithoutCheckin()
        {
            var order = NewOrder("salad");
            // Outside the payment screen this refusal comes first; on the payment screen the
            // missing check-in is refused next.
            Assert.Contains("payment refused by Dordevio payment: PaymentActionFailedException: Вы можете списывать бонусами в плагине лояльности только со страницы оплаты",
                Do("order pay " + order + " Dordevio"));

            Do("order payscreen " + order);
            Assert.Contains("payment refused by Dordevio payment: PaymentActionFailedException: Вы не можете списать бонусы со счета гостя, так как он не посетил заведение (Dordevio)",
                Do("order pay " + order + " Dordevio"));
            // Neither attempt leaves a payment.
            Assert.Empty(Order(order).Payments);
        }

        [Fact]
        public void CertificatePaymentCannotBeAddedByTheCashier()
        {
            var order = NewOrder("salad");
            Do("order payscreen " + order);
            // A cashier adding the certificate payment type by hand is refused with this message.
            Assert.Contains("payment refused by Dordevio certificate payment: PaymentActionFailedException: Вы не можете использовать данное поле для оплаты сертификатами.",
                Do("order pay " + order + " \"Dordevio certificate\""));
            Assert.Empty(Order(order).Payments);
        }

        [Fact]
        public void ClosedOrderConfirmsTheTransactionAndAccruesBonuses()
        {
            var guest = NewGuest();
            var order = NewOrder("burger");
            SetData(order, "GuestInfo", guest.Json);
            // Closing with GuestInfo set is enough; the plugin makes and confirms the transaction
            // later.
            Do("order close " + order);

            Assert.True(PluginFixture.Eventually(() => TransactionOf(order)?.Status == "confirmed"));
            var transaction = TransactionOf(order);
            // The payments sent on confirmation add up to what the order came to.
            Assert.Equal(Order(order).ResultSum, transaction.Payments.Sum(p => p.Sum));
            Assert.True(transaction.Accrued > 0);
            // A new guest starts at 0, so the balance equals this transaction's accrual.
            Assert.Equal(transaction.Accrued, Balance(guest));
        }

        [Fact]
        public void OrderClosedWithoutATransactionGetsOneCreatedAndConfirmed()
        {
            var guest = NewGuest();
            var order = NewOrder("burger");
            Do("order bill " + order);
            Do("order payscreen " + order);
            // The guest arrives as from the waiter app: no bill or payment screen of the front saw it.
            SetData(order, "GuestInfo", guest.Json);
            // Neither the bill nor the payment screen had a guest, so there is no transaction
            // before the close.
            Assert.Null(TransactionOf(order));
            Do("order close " + order);

            Assert.True(PluginFixture.Eventually(() => TransactionOf(order)?.Status == "confirmed"));
            Assert.Equal(guest.Id, TransactionOf(order).GuestId);
            Assert.True(Balance(guest) > 0);
        }

        [Fact]
        public void ChangesOfTheClosedOrderWhileItIsConfirmedConfirmItOnce()
        {
            var order = NewOrder("burger");
            SetData(order, "GuestInfo", NewGuest().Json);
            // Counts host log lines of the confirmation requests the plugin sent.
            int Confirms() => Front.LogLines.Count(l => l.Contains("[OrderClosed] TO URL"));
            var confirms = Confirms();
            Do("order close " + order);
            // Five changes of the closed order while its confirmation may still be under way.
            for (var i = 0; i < 5; i++)
            {
                SetData(order, "Note", i.ToString());
            }

            Assert.True(PluginFixture.Eventually(() => TransactionOf(order)?.Status == "confirmed"));
            // Waiting for idle after the confirmation lets any late duplicate request be logged
            // before counting.
            Fixture.Idle();
            Assert.Equal(confirms + 1, Confirms());
        }

        [Fact]
        public void StornoRollsBackTheTransactionAndChecksOutTheEditedOrder()
        {
            var guest = NewGuest();
            var order = NewOrder("burger");
            SetData(order, "GuestInfo", guest.Json);
            Do("order close " + order);
            Assert.True(PluginFixture.Eventually(() => TransactionOf(order)?.Status == "confirmed"));
            // Kept by id because the rollback is checked by id.
            var id = TransactionOf(order).Id;
            Assert.True(Balance(guest) > 0);

            // The check-out after a storno goes to whichever order is open on the edit screen.
            var edited = NewOrder("coffee");
            // A second guest on the order now on the edit screen; the storno's check-out clears
            // its GuestInfo.
            SetData(edited, "GuestInfo", NewGuest().Json);
            // The storno is of the first order, which is no longer the one on the edit screen.
            Do("order storno " + order);

            Assert.True(PluginFixture.Eventually(() => Transaction(id).Status == "rolled_back"));
            Assert.True(PluginFixture.Eventually(() => Fixture.HasMessage("Транзакция " + id + " успешно возвращена к счету гостя!")));
            // The rollback takes the accrual back, so the new guest returns to 0.
            Assert.Equal(0, Balance(guest));
            Assert.True(PluginFixture.Eventually(() => Data(edited, "GuestInfo") == null));
        }

        [Fact]
        public void DeletingAnOrderRollsBackItsTransaction()
        {
            var order = NewOrder("coffee");
            SetData(order, "GuestInfo", NewGuest().Json);
            // Billing opens a transaction, which deleting the order must cancel.
            Do("order bill " + order);
            var id = TransactionOf(order).Id;
            Do("order delete " + order);

            Assert.True(PluginFixture.Eventually(() => Transaction(id).Status == "rolled_back"));
            // Deletion gets its own message, not the storno's.
            Assert.True(PluginFixture.Eventually(() => Fixture.HasMessage("Транзакция " + id + " успешно отменена!")));
        }

        [Fact]
        public void CardSlideChecksTheGuestIn()
        {
            var guest = NewGuest();
            var order = NewOrder("coffee");
            // The card number alone checks the guest in and brings the same 5% discount as the
            // button.
            Do("order card " + order + " " + guest.Card);

            Assert.Equal(guest.Id, GuestIdIn(Data(order, "GuestInfo")));
            Assert.Single(Order(order).CustomerIds);
            Assert.Equal(7.5m, LoyaltyDiscountOn(order, Coffee));
        }

        [Fact]
        public void CashChequeGetsTheLoyaltyTextAndQr()
        {
            var guest = NewGuest();
            var order = NewOrder("coffee");
            SetData(order, "GuestInfo", guest.Json);
            // The markup of the cheque printed on close.
            var markup = ChequeMarkup(Do("order close " + order));

            // The cheque text and QR come from the transaction kept in AddedTransactionId.
            var cheque = JObject.Parse(Data(order, "AddedTransactionId"))["check"];
            var rows = ((string)cheque["text"]).Split('\n');
            Assert.Contains("Transaction: " + TransactionIdIn(Data(order, "AddedTransactionId")), rows);
            // One np, one centre element per text line, another np, then a small QR code carrying
            // the transaction's qr.
            var expected = new XElement("doc", new XElement("np"), rows.Select(r => new XElement("center", r)), new XElement("np"),
                new XElement("qrcode", new XAttribute("size", "small"), (string)cheque["qr"]));
            // Compared as strings, so element order, attributes and text must all match.
            Assert.Equal(expected.ToString(), markup.ToString());
        }

        [Fact]
        public void UpdateTimerAppliesDiscountsAndGiftsToOpenOrders()
        {
            var order = NewOrder("burger*2 coffee");
            // No check-in press, so only the timer can apply discounts. The poll waits until the
            // gift is in the order and also covered by a discount, since the two may come
            // separately, and its wait has to outlast a tick.
            SetData(order, "GuestInfo", NewGuest().Json);

            // The timer ticks every 60 s (settings order_update_time).
            Assert.True(PluginFixture.Eventually(() => Order(order).Items.OfType<IOrderProductItem>().Any(i => i.Product.Id == GiftDessert)
                && Order(order).AppliedDiscounts.Any(d => d.DiscountSumByOrderItemId.ContainsKey(Item(order, GiftDessert).Id)), 100));
            // Once both are seen, the same amounts as at check-in apply: 45, 7.5 and the whole
            // 200.
            Assert.Equal(45m, LoyaltyDiscountOn(order, Burger));
            Assert.Equal(7.5m, LoyaltyDiscountOn(order, Coffee));
            Assert.Equal(200m, LoyaltyDiscountOn(order, GiftDessert));
        }
    }
}
