/*
 * Re-applies loyalty results to open orders on a timer, but only on the main cash register. A
 * thread-pool timer calls HandleOrderUpdateByTimer, which picks new orders, optionally only those
 * with guest info, and passes each to HandleOrder. HandleOrder reads the guest id and saved promo
 * codes, fetches discounts and gifts, and applies them. It does this inside TryEditCurrentOrder
 * when the order is open in the editor, or directly through the operation service otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.UI;

namespace PluginInstance.PelveTo
{
	/// <summary>
	/// Сервис, с помощью которого сервер приложения узнает об изменениях в уже открытом заказе.
	/// </summary>
	public class OrderChangeService: IDisposable
	{
		/// <summary>
		/// Таймер для обновления заказа отдельным потоком.
		/// </summary>
		private readonly Timer _orderUpdateTimer;

		public OrderChangeService()
		{
			// On other registers the timer stays null, which is why Dispose uses a
			// null-conditional call.
			if (PluginInstance.IsMainCashRegister)
			{
				//timer работает отдельным потоком, по таймеру обновляет открытые заказы
				_orderUpdateTimer = new Timer(HandleOrderUpdateByTimer, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(PluginInstance.CurrentPluginSettings.Loyalty.OrderUpdateTime));
				PluginContext.Log.Warn("Is the main cash register, the order update timer started.");
			}
			else PluginContext.Log.Warn("This is not the main cash register, the order update timer will not start.");
		}
		private void HandleOrderUpdateByTimer(object state)
		{
			try
			{
				var orders = PluginContext.Operations.GetOrders(false, true).Where(o => o.Status.Equals(OrderStatus.New)).ToList();
				// When SendNotAuthorizedOrder is off, orders without a non-empty GuestInfo entry
				// are dropped.
				if (!PluginInstance.CurrentPluginSettings.Loyalty.SendNotAuthorizedOrder)
					orders = orders.Where(o => !string.IsNullOrEmpty(o.TryGetOrderExternalDataByKey("GuestInfo"))).ToList();
				if (!orders.Any()) return;
				foreach (var order in orders) HandleOrder(order);
			} catch (Exception e)
			{
				// Logging and swallowing here keeps an exception from escaping the timer callback,
				// where it would be unhandled on a thread-pool thread.
				PluginContext.Log.Error($"Got {e.GetType()} in {nameof(HandleOrderUpdateByTimer)}", e);
			}
		}
		private void HandleOrder(IOrder order)
		{
			// Checked per order, so switching to the pay screen mid-loop skips the orders that
			// remain.
			if (PluginInstance.CurrentScreen is IOrderPayScreen)
			{
				PluginContext.Log.Warn("Order update can't be handle in current moment, because current screen is pay screen");
				return;
			}
			var guestId = LoyaltyHelper.GetGuestIdFromOrder(order);
			var PromoCodes = order.TryGetOrderExternalDataByKey("PromocodeData");
			ICollection<string> currentCodes = new List<string>();
			// Promo codes are stored as a JSON string array; a missing or empty entry leaves an
			// empty list.
			if (!string.IsNullOrEmpty(PromoCodes)) currentCodes = JsonConvert.DeserializeObject<ObservableCollection<string>>(PromoCodes);
			// An order open in the editor is changed through TryEditCurrentOrder with its editing
			// operation service, so the changes land on the order being edited.
			if (PluginInstance.CurrentScreen is IOrderEditScreen orderEditScreen && orderEditScreen.Order.Id.Equals(order.Id))
			{
				PluginContext.Operations.TryEditCurrentOrder((tuple) =>
				{
					try
					{
						tuple.currentView.ChangeProgressBarMessage("");
						order = tuple.operationService.GetOrderById(order.Id);
						LoyaltyProvider.CheckLoyaltyResponse(LoyaltyHelper.GetDiscountsAndGiftsInfo(order, guestId, currentCodes.ToList()), tuple.operationService, tuple.order);
					} catch (Exception e)
					{
						PluginContext.Log.Error($"Got exception in TryEditCurrentOrder", e);
						// Logged, then rethrown so the failure is not hidden from
						// TryEditCurrentOrder.
						throw;
					}
				});
			} else
			{
				// Re-reads the order by id, so loyalty is computed on its latest state rather than
				// on the object from the timer query.
				order = PluginContext.Operations.GetOrderById(order.Id);
				LoyaltyProvider.CheckLoyaltyResponse(LoyaltyHelper.GetDiscountsAndGiftsInfo(order, guestId, currentCodes.ToList()), PluginContext.Operations, order);
			}
		}

		public void Dispose()
		{
			_orderUpdateTimer?.Dispose();
		}
	}
}
