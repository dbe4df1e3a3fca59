/*
 * Checks that plugin startup has logged its success message, connected the reservation service,
 * and registered a payment system key and an order edit button.
 */
using System.Linq;
using Xunit;

namespace PluginInstance.Tests
{
    [Collection(PluginCollection.Name)]
    public class StartTests
    {
        private readonly PluginFixture _fixture;

        public StartTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The test itself starts nothing; it reads state already left in the shared fixture.
        /// </summary>
        [Fact]
        public void StartLoadsSettingsConnectsAndReportsStarted()
        {
            Assert.True(_fixture.HasMessage("Плагин был успешно запущен"));
            Assert.True(_fixture.Services.Reservation.IsConnected);
            Assert.Contains("Dordevio", _fixture.Front.PaymentSystemKeys);
            // Contains compares strings exactly, so this key's capitalisation must match as
            // written.
            Assert.Contains("DordeVio", _fixture.Front.OrderEditButtons);
        }
    }
}
