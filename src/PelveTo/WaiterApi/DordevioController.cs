/*
 * Serves the waiter app's loyalty actions for one order, whose id comes in the route. Checkin
 * resolves a guest from the request value, binds a front client to the order and writes the guest
 * as JSON into the order's external data under GuestInfoKey. Checkout and Loyalty read that entry
 * back, so they depend on an earlier Checkin. PaymentLimits passes on the order's bonus withdrawal
 * limit. Each action catches its own exceptions, logs them and answers BadRequest with a resource
 * text.
 */
using System;
using System.Linq;
using System.Web.Http;
using Newtonsoft.Json;
using PluginInstance.PelveTo.Dto.GetGuest;
using PluginInstance.PelveTo.WaiterApi.Models;
using PluginInstance.Properties;
using Resto.Front.Api;

namespace PluginInstance.PelveTo.WaiterApi
{
    /// <summary>
    /// Web API of the waiter app, routed by WebServer as {controller}/{action}/{id}: id is the order
    /// id. Every failure answers the matching error text.
    /// </summary>
    public class DordevioController : ApiController
    {
        /// <summary>
        /// Finds the guest by phone or card, binds the front client to the order and stores the
        /// guest on the order, as the check-in from the order edit screen does.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Checkin(Guid id, [FromBody] CheckinRequest request)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(id);
                var guestInfo = LoyaltyHelper.GetGuestInfo(request.Value);
                var client = LoyaltyHelper.GetOrCreateOrChangeInfoClientByPhone(guestInfo, PluginContext.Operations);

                // A refused binding stops before anything is stored, so no guest entry is left on
                // the order without its client.
                if (!PluginContext.Operations.AddClientToOrder(order, client, LoyaltyProvider.Credentials))
                    return BadRequest(Resource.DordevioControllerCheckinError);

                // The order is read again after the binding, so the guest entry is written on the
                // order as it now stands with the client.
                order = PluginContext.Operations.GetOrderById(id);
                // Loyalty later reads this same entry back as a GuestRegistrationResponse, so the
                // stored guest info must deserialize as that type.
                PluginContext.Operations.AddOrderExternalDataWithRetries(LoyaltyProvider.GuestInfoKey, JsonConvert.SerializeObject(guestInfo), false, order, LoyaltyProvider.Credentials);
                return Ok(new CheckinResponse
                {
                    WaiterMessage = Resource.DordevioControllerSuccessCheckinMessage,
                    Client = new Client { Id = client.Id, Name = client.Name }
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(Checkin)}", e);
                return BadRequest(Resource.DordevioControllerCheckinError);
            }
        }

        /// <summary>
        /// Removes the checked-in guest from the order through UncheckinGuest and answers an empty
        /// Ok.
        /// </summary>
        [HttpPost]
        public IHttpActionResult Checkout(Guid id)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(id);
                // Without the entry written by Checkin there is no guest to remove, so the action
                // stops with the guest-not-found text.
                if (string.IsNullOrEmpty(order.TryGetOrderExternalDataByKey(LoyaltyProvider.GuestInfoKey)))
                    return BadRequest(Resource.DordevioControllerGuestNotFoundInOrderError);

                LoyaltyProvider.UncheckinGuest(order, PluginContext.Operations);
                return Ok();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(Checkout)}", e);
                return BadRequest(Resource.DordevioControllerCheckoutError);
            }
        }

        /// <summary>
        /// The accounts of the guest stored on the order, as wallets.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Loyalty(Guid id)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(id);
                // Without a stored guest this read fails, and the catch answers the loyalty error
                // text.
                var guestInfo = JsonConvert.DeserializeObject<GuestRegistrationResponse>(order.TryGetOrderExternalDataByKey(LoyaltyProvider.GuestInfoKey));
                // The message fills the resource's three placeholders with the guest's name, total
                // balance and the restaurant currency. An account id that is not a Guid, such as
                // "A-1", becomes Guid.Empty rather than failing the whole response.
                return Ok(new LoyaltyResponse
                {
                    WaiterMessage = string.Format(Resource.LoyaltyProviderGuestBalanceMessage, guestInfo.Name, guestInfo.TotalBalance, PluginInstance.RestaurantCurrency),
                    UserWallets = guestInfo.Accounts.Select(a => new UserWallet
                    {
                        Id = Guid.TryParse(a.AccountId, out var walletId) ? walletId : Guid.Empty,
                        Name = a.AccountName,
                        Balance = a.BonusesBalance
                    }).ToList()
                });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(Loyalty)}", e);
                return BadRequest(Resource.DordevioControllerGetloyaltyError);
            }
        }

        /// <summary>
        /// Answers the bonus amount the guest may withdraw on this order, as the
        /// discounts-and-gifts info reports it.
        /// </summary>
        [HttpGet]
        public IHttpActionResult PaymentLimits(Guid id)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(id);
                var response = LoyaltyHelper.GetDiscountsAndGiftsInfo(order, LoyaltyHelper.GetGuestIdFromOrder(order));
                // Only WithdrawBonusLimit of that response is passed on to the waiter app.
                return Ok(new PaymentLimitsResponse(response.WithdrawBonusLimit));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(PaymentLimits)}", e);
                // This failure answers the same error text as Loyalty.
                return BadRequest(Resource.DordevioControllerGetloyaltyError);
            }
        }
    }
}
