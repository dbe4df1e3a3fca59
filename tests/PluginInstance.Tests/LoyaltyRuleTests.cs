using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PluginInstance.Tests
{
    [Collection(PluginCollection.Name)]
    public class LoyaltyRuleTests : LoyaltyTestBase
    {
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
            Front.QueueAnswer("no");
            var output = Do("order payscreen " + order);

            Assert.Equal(asks, output.Contains("question \"Предупреждение!\""));
            Assert.Equal(600m, Order(order).Payments.Single(p => p.Type.Id == CertificatePayment).Sum);
        }

        [Fact]
        public void ScannedCardChecksInOnlyWhenItMatchesTheAutoScanSetting()
        {
            var guest = NewGuest();
            var order = NewOrder("coffee");
            var autoScan = AutoScanSettings();
            var typeProperty = autoScan.GetType().GetProperty("Type");
            var valueProperty = autoScan.GetType().GetProperty("Value");
            var (oldType, oldValue) = (typeProperty.GetValue(autoScan), valueProperty.GetValue(autoScan));
            bool ChecksIn(string type, string value)
            {
                typeProperty.SetValue(autoScan, Enum.Parse(typeProperty.PropertyType, type));
                valueProperty.SetValue(autoScan, value);
                Do("order card " + order + " " + guest.Card);
                return Data(order, "GuestInfo") != null;
            }

            try
            {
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

            var balance = Press(order, BalanceCheck, "phone:+79990009999");
            Assert.Contains("error popup: Не найден гость", balance);
            Assert.DoesNotContain("Баланс гостя", balance);

            Assert.Contains("error popup: Не найден гость", Press(order, Checkin, "card:9999999"));
            Assert.Null(Data(order, "GuestInfo"));

            Assert.Contains("error popup: Сертификат не найден по номеру", Press(order, CertificateSale, "NO-SUCH-CERT"));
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
            if (addedTransaction != null)
            {
                SetData(order, "AddedTransactionId", addedTransaction);
            }

            Assert.Equal(markup, ChequeMarkup(Do("order bill " + order))?.ToString(SaveOptions.DisableFormatting));
        }

        private object AutoScanSettings()
        {
            var settings = Front.Launcher.Assembly.GetType("PluginInstance.PluginInstance").GetField("CurrentPluginSettings").GetValue(null);
            var loyalty = settings.GetType().GetProperty("Loyalty").GetValue(settings);
            return loyalty.GetType().GetProperty("AutoScan").GetValue(loyalty);
        }
    }
}
