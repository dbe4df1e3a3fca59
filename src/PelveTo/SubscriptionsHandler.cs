/*
 * Connects front-office order notifications to a loyalty service, using order external data as the
 * state shared between handlers: "GuestInfo" holds the checked-in guest, "AddedTransactionId" the
 * serialized service transaction, "AddedBonuses" the bonuses chosen for write-off and
 * "ConfirmedTransaction" whether the write-off was confirmed. Billing posts loyalty/order/bill and
 * stores the returned transaction. Entering payment posts loyalty/transaction/makeorupdate with
 * that transaction's id and the bonus sum, and a closed order is confirmed with its payments. Bill
 * cancellation, storno and deletion post loyalty/transaction/rollback. The three static handlers
 * are not subscribed by the constructor, but they take the same tuples and read and write the same
 * keys.
 */
using Newtonsoft.Json;
using PluginInstance.Methods.SetOrderLogic;
using PluginInstance.Properties;
using PluginInstance.PelveTo.Dto.GetGuest;
using PluginInstance.PelveTo.Dto.Transaction;
using PluginInstance.PelveTo.Dto.Transaction.CheckTransaction;
using PluginInstance.PelveTo.Models;
using PluginInstance.PelveTo.SplittedOrderLogic;
using PluginInstance.PelveTo.SplittedOrderLogic.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace PluginInstance.PelveTo
{
	/// <summary>
	/// Holds the notification subscriptions for the lifetime of one instance; Dispose ends all of
	/// them together.
	/// </summary>
	public class SubscriptionsHandler : IDisposable
	{
		/// <summary>
		/// Orders whose OriginName equals this value never trigger the first-opening window.
		/// </summary>
		private const string IikoWaiterOrderOriginName = "Waiter";

		/// <summary>
		/// Collects every subscription made in the constructor, so that a single Dispose call
		/// unsubscribes all of them.
		/// </summary>
		private readonly CompositeDisposable _subscribers;

		/// <summary>
		/// Lets the cashier choose bonuses to write off at bill time. It fetches the withdraw
		/// limit, opens the balance window and then reads BonusesToWriteOff, which the window
		/// leaves behind. The chosen amount is stored under "AddedBonuses". When transaction
		/// checking is off, a bonus payment item is added at once. When checking is on, that item
		/// is added only after confirmation in OnNavigateToPaymentScreenCheckTransaction.
		/// </summary>
		public static void BeforeOrderBillWriteOffHandler((IOrder order, IUser user, IOperationService operationService, IViewManager viewManager) obj)
		{
			try
			{
				if (PluginInstance.CurrentScreen is IOrderPayScreen)
				{
					return;
				}
				// A stored transaction means the bill was already sent to the service, so
				// write-off is not offered a second time for this order.
				if (!string.IsNullOrEmpty(obj.order.TryGetOrderExternalDataByKey("AddedTransactionId")))
				{
					PluginContext.Log.Info($"{LoyaltyProvider.Source}Return from before order bill handler, because transaction for this order was send early");
					return;
				}
				string guestRegistrationResponseString = obj.order.TryGetOrderExternalDataByKey("GuestInfo");
				// Only a null value stops here; the guest id from this JSON is needed for the
				// limit request.
				if (guestRegistrationResponseString == null)
				{
					PluginContext.Log.Info($"{LoyaltyProvider.Source}Return from before order bill handler, because guest external data equals null");
					return;
				}
				IOrder order = obj.order;
				GuestRegistrationResponse guestRegistrationResponse = JsonConvert.DeserializeObject<GuestRegistrationResponse>(guestRegistrationResponseString);
				// The service's withdraw limit for this guest and order is passed to the balance
				// window together with the guest and the order.
				decimal result = LoyaltyHelper.GetDiscountsAndGiftsInfo(order, guestRegistrationResponse.Id).WithdrawBonusLimit;
				LoyaltyProvider.ShowBalance(obj.viewManager, guestRegistrationResponse, obj.order, result);
				IPaymentType dordevioPaymentType = LoyaltyHelper.GetDordevioPaymentType();
				PluginContext.Log.Info(dordevioPaymentType == null ? "Get dordevio payment type equals null" : $"Get dordevio payment type {JsonConvert.SerializeObject(dordevioPaymentType)}");
				// Zero or fewer bonuses means nothing was chosen, so neither "AddedBonuses" nor a
				// payment item is written.
				if (LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff > 0m)
				{
					// Write-off is capped at the order total, rounded down to whole bonuses. For
					// example, 500 bonuses on a 320.60 order become 320.
					if (LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff > obj.order.ResultSum)
					{
						LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff = Convert.ToInt32(Math.Floor(obj.order.ResultSum));
					}
					// Stored as a decimal string; OnNavigateToPaymentScreen later reads it back
					// with Convert.ToDecimal as the bonus sum it sends.
					obj.operationService.AddOrderExternalDataWithRetries("AddedBonuses", LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff.ToString(), sendToRMS: false, order, LoyaltyProvider.Credentials);
					if (!PluginInstance.CurrentPluginSettings.Loyalty.EnableCheckTransaction)
					{
						// The order is fetched again after the external-data edit, so the payment
						// item is added to the order's current state.
						order = PluginContext.Operations.GetOrderById(order.Id);
						obj.operationService.AddPaymentItem(Convert.ToDecimal(LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff), null, dordevioPaymentType, order, LoyaltyProvider.Credentials);
						PluginContext.Log.Info($"{LoyaltyProvider.Source}Payment item for the amount {LoyaltyProvider.ShowBalanceWindow.BonusesToWriteOff} was added to order {order.Number}");
					}
				}
				string promocodeDataString = order.TryGetOrderExternalDataByKey("PromocodeData");
				if (!string.IsNullOrEmpty(promocodeDataString))
				{
					JsonConvert.DeserializeObject<ObservableCollection<string>>(promocodeDataString);
				}
				string certificateDataString = order.TryGetOrderExternalDataByKey("CertificateData");
				if (!string.IsNullOrEmpty(certificateDataString))
				{
					Certificate certificate = JsonConvert.DeserializeObject<Certificate>(certificateDataString);
					List<int> list = new List<int>();
					list.Add(Convert.ToInt32(certificate.Id));
				}
				// Discounts are filled into the converted items after the write-off steps, so they
				// are based on the order as it stands now.
				ItemConverter itemConverter = new ItemConverter(order, true);
				LoyaltyHelper.FillDiscountsForItems(order, itemConverter.ResultList);
			}
			catch (AggregateException ex)
			{
				// The API calls block on .Result, so service failures arrive wrapped in an
				// AggregateException. Each ApiResponseException inside is shown as an error
				// message and marked handled. Any other inner exception is thrown out of Handle
				// and leaves this handler, because a throw inside a catch block is not caught by
				// the sibling catch below.
				ex.Handle(delegate(Exception innerException)
				{
					ApiResponseException customEx;
					if ((customEx = innerException as ApiResponseException) == null)
					{
						throw innerException;
					}
					PluginContext.Operations.AddErrorMessage("Не удалось получить успешный ответ от сервера Dordevio!" + Environment.NewLine + customEx.Message + "\"", "PelveTo");
					return true;
				});
			}
			catch (Exception ex)
			{
				// Any other failure is logged with the source prefix and the handler name, and is
				// then swallowed.
				PluginContext.Log.Error(string.Format("{0}[{1}] - error:\n{2}", LoyaltyProvider.Source, "BeforeOrderBillWriteOffHandler", ex));
			}
		}

		/// <summary>
		/// Handles a cancelled bill. If no transaction was stored, nothing is done. Otherwise the
		/// transaction data is removed from the order currently being edited, and the stored
		/// transaction is rolled back on the service. For a split order, the rollback is sent only
		/// when SplittedOrdersBehavior.IsAllSplittedOrderNotClosedAndCancelBill returns true for
		/// it.
		/// </summary>
		public static void OrderBillCancelled((IOrder orderInfo, IUser user) obj)
		{
			try
			{
				string transactionData = obj.orderInfo.TryGetOrderExternalDataByKey("AddedTransactionId");
				if (string.IsNullOrEmpty(transactionData))
				{
					PluginContext.Log.Info(LoyaltyProvider.Source + "Return from before order bill cancelled handler, because he didn't send in dordevio");
					return;
				}
				// Strip the stored transaction, bonus sum and confirmation from the order being
				// edited, so that the next bill or payment screen starts and checks a new
				// transaction instead of reusing a cancelled one.
				PluginContext.Operations.TryEditCurrentOrder(delegate((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
				{
					// All three deletions go through one edit session, so a single SubmitChanges
					// applies them together.
					IEditSession editSession = tuple.operationService.CreateEditSession();
					editSession.DeleteOrderExternalData("AddedTransactionId", tuple.order);
					editSession.DeleteOrderExternalData("AddedBonuses", tuple.order);
					editSession.DeleteOrderExternalData("ConfirmedTransaction", tuple.order);
					tuple.operationService.SubmitChanges(editSession, LoyaltyProvider.Credentials);
					PluginContext.Operations.AddNotificationMessage("Данные предварительной транзакции успешно удалены из заказа!", "PelveTo");
				});
				if (!SplittedOrdersBehavior.IsSplittedOrder(obj.orderInfo) || SplittedOrdersBehavior.IsAllSplittedOrderNotClosedAndCancelBill(obj.orderInfo))
				{
					// The rollback request carries only the stored transaction id and no payments.
					Transaction transaction = new Transaction(JsonConvert.DeserializeObject<Transaction>(transactionData).TransactionId, null);
					Transaction rolledBackTransaction = ApiClient.Instance.PostRequestAsync<Transaction, Transaction>(transaction, "loyalty/transaction/rollback", "OrderBillCancelled").Result;
					if (!string.IsNullOrEmpty(rolledBackTransaction.TransactionId.ToString()))
					{
						PluginContext.Log.Info($"Return request completed successfully for transaction id {rolledBackTransaction.TransactionId}!");
					}
				}
			}
			catch (AggregateException ex)
			{
				ex.Handle(delegate(Exception innerException)
				{
					ApiResponseException customEx;
					if ((customEx = innerException as ApiResponseException) == null)
					{
						throw innerException;
					}
					PluginContext.Operations.AddErrorMessage("Не удалось получить успешный ответ от сервера Dordevio!" + Environment.NewLine + customEx.Message + "\"", "PelveTo");
					return true;
				});
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(string.Format("{0}[{1}] - error:\n{2}", LoyaltyProvider.Source, "OrderBillCancelled", ex));
			}
		}

		/// <summary>
		/// Adds bonus and certificate payment items on the way to the payment screen. When
		/// transaction checking is on, the bonus item is added only once the service confirms the
		/// transaction. Any pending bonus sum for a split order is applied first and then removed
		/// from OrdersByBonusSum, so it is applied only once. Without transaction checking, the
		/// bonus item is added directly.
		/// </summary>
		public static void OnNavigateToPaymentScreenCheckTransaction((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) obj)
		{
			try
			{
				if (SplittedOrdersBehavior.OrdersByBonusSum.TryGetValue(obj.order.Id, out decimal value))
				{
					SplittedOrdersBehavior.AddBonusExternalDataToSplittedOrder(obj.operationService, value, obj.order);
					SplittedOrdersBehavior.OrdersByBonusSum.Remove(obj.order.Id);
				}
				if (SplittedOrdersBehavior.IsSplittedOrder(obj.order))
				{
					SplittedOrdersBehavior.ChangeState(obj.order, SplittedOrderState.Bill);
				}
				LoyaltyHelper.AddOrChangeCertificatePaymentItem(obj);
				if (PluginInstance.CurrentPluginSettings.Loyalty.EnableCheckTransaction)
				{
					bool result = false;
					// The stored value is written only from bool.ToString, so it is "True" or
					// "False". A missing value is initialised to "False", and the service check
					// below then runs.
					string SendTransactionConfirmationExternalData = obj.order.TryGetOrderExternalDataByKey("ConfirmedTransaction");
					if (!string.IsNullOrEmpty(SendTransactionConfirmationExternalData))
					{
						result = bool.Parse(SendTransactionConfirmationExternalData);
					}
					else
					{
						obj.operationService.AddOrderExternalDataWithRetries("ConfirmedTransaction", false.ToString(), sendToRMS: false, obj.order, LoyaltyProvider.Credentials);
					}
					// A transaction that is already confirmed only refreshes the bonus payment
					// item; the service is not asked again.
					if (result)
					{
						LoyaltyHelper.AddOrChangeBonusPaymentItem(obj);
						return;
					}
					string transactionData = obj.order.TryGetOrderExternalDataByKey("AddedTransactionId");
					if (string.IsNullOrEmpty(transactionData))
					{
						PluginContext.Log.Warn(LoyaltyProvider.Source + "Transaction external data is empty!");
						return;
					}
					int? transactionId = JsonConvert.DeserializeObject<Transaction>(transactionData).TransactionId;
					// Value throws when the stored transaction has no id. The outer catch then
					// logs that exception and rethrows it.
					CheckTransactionRequest checkTransactionRequest = new CheckTransactionRequest(transactionId.Value);
					CheckTransactionResponse checkTransactionResponse = ApiClient.Instance.PostRequestAsync<CheckTransactionRequest, CheckTransactionResponse>(checkTransactionRequest, "loyalty/transaction/check", "OnNavigateToPaymentScreen").Result;
					if (checkTransactionResponse == null)
					{
						return;
					}
					// Ok adds the bonus item and marks the order confirmed. View asks for a
					// confirmation code and checks again with it. A null response or any other
					// status adds no bonus item and leaves "ConfirmedTransaction" as "False", so
					// the next entry to the payment screen checks again.
					switch (checkTransactionResponse.CheckTransactionStatus)
					{
					case CheckTransactionStatus.Ok:
						LoyaltyHelper.AddOrChangeBonusPaymentItem(obj);
						obj.operationService.AddOrderExternalDataWithRetries("ConfirmedTransaction", true.ToString(), sendToRMS: false, obj.order, LoyaltyProvider.Credentials);
						break;
					case CheckTransactionStatus.View:
					{
						LoyaltyProvider.ShowCheckTransactionView(obj.viewManager);
						// If the cashier closes the view without entering a code, nothing is added
						// or marked, and the next entry to the payment screen asks again.
						if (!LoyaltyProvider.CheckTransactionView.ConfirmationCodeEntered)
						{
							break;
						}
						checkTransactionRequest = new CheckTransactionRequest(transactionId.Value, LoyaltyProvider.CheckTransactionView.ConfirmationCode);
						CheckTransactionResponse codeCheckTransactionResponse = ApiClient.Instance.PostRequestAsync<CheckTransactionRequest, CheckTransactionResponse>(checkTransactionRequest, "loyalty/transaction/check", "OnNavigateToPaymentScreen").Result;
						if (codeCheckTransactionResponse != null && codeCheckTransactionResponse.CheckTransactionStatus == CheckTransactionStatus.Ok)
						{
							// The order is fetched again before and after the payment-item edit,
							// so that both the helper and the external-data write act on the
							// latest order revision.
							obj.order = obj.operationService.GetOrderById(obj.order.Id);
							LoyaltyHelper.AddOrChangeBonusPaymentItem(obj);
							obj.order = obj.operationService.GetOrderById(obj.order.Id);
							obj.operationService.AddOrderExternalDataWithRetries("ConfirmedTransaction", true.ToString(), sendToRMS: false, obj.order, LoyaltyProvider.Credentials);
						}
						else if (codeCheckTransactionResponse != null && codeCheckTransactionResponse.CheckTransactionStatus == CheckTransactionStatus.Error)
						{
							obj.viewManager.ShowErrorPopup("Код подтверждения не верен или просрочен!", null);
						}
						break;
					}
					}
				}
				else
				{
					LoyaltyHelper.AddOrChangeBonusPaymentItem(obj);
				}
			}
			catch (AggregateException ex)
			{
				ex.Handle(delegate(Exception innerException)
				{
					ApiResponseException customEx;
					if ((customEx = innerException as ApiResponseException) == null)
					{
						throw innerException;
					}
					PluginContext.Operations.AddErrorMessage("Не удалось получить успешный ответ от сервера Dordevio!" + Environment.NewLine + customEx.Message + "\"", "PelveTo");
					return true;
				});
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(LoyaltyProvider.Source + "Got exception in OnNavigateToPaymentScreen", ex);
				// Unlike the other handlers, this one logs the failure and rethrows it, so the
				// failure reaches the code that raised the notification.
				throw;
			}
		}

		/// <summary>
		/// Subscribes the always-on handlers and then the handlers that the settings enable. The
		/// settings are read only here, so a later change to ShowOnFirstOpening or AutoScan takes
		/// effect only in a new instance.
		/// </summary>
		public SubscriptionsHandler()
		{
			CompositeDisposable subscribers = new CompositeDisposable();
			subscribers.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(BeforeOrderBillHandler));
			subscribers.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OnNavigateToPaymentScreen));
			subscribers.Add(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OnOrderSplitted));
			subscribers.Add(PluginContext.Notifications.OrderStorned.Subscribe(OnOrderStorned));
			// Closing is handled only on the main cash register, and only for change events that
			// are not removals and leave the order Closed. OrderChanged can fire many times for
			// one closed order, so OrderClosed also skips orders already in ClosedOrdersCache.
			subscribers.Add(PluginContext.Notifications.OrderChanged.Where((EntityChangedEventArgs<IOrder> _) => PluginInstance.IsMainCashRegister).Where((EntityChangedEventArgs<IOrder> e) => e.EventType != EntityEventType.Removed && e.Entity.Status == OrderStatus.Closed).Subscribe(OrderClosed));
			subscribers.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(OnBeforeDeleteOrder));
			_subscribers = subscribers;
			if (PluginInstance.CurrentPluginSettings.ShowPages.ShowOnFirstOpening.Active)
			{
				// Shows the configured window once for a newly created order. The order must have
				// a non-empty origin other than the waiter origin, must still be in status New,
				// and must not be a delivery order.
				_subscribers.Add((from e in PluginContext.Notifications.OrderChanged
					where e.EventType == EntityEventType.New
					select e.Entity into o
					where !string.IsNullOrEmpty(o.OriginName) && !string.Equals(o.OriginName, IikoWaiterOrderOriginName)
					where o.Status == OrderStatus.New
					where !(o is IDeliveryOrder)
					select o).Subscribe(OnCreateOrderWithCustomWindow));
			}
			if (PluginInstance.CurrentPluginSettings.Loyalty.AutoScan.Active)
			{
				// The card-swipe check-in is subscribed only when AutoScan is active.
				_subscribers.Add(PluginContext.Notifications.OrderEditCardSlided.Subscribe(OnOrderEditCardSlided));
			}
		}

		/// <summary>
		/// Sends the order to loyalty/order/bill whenever a bill is printed for an order with a
		/// guest, then stores the returned transaction under "AddedTransactionId". If an earlier
		/// transaction with an id is already stored, that id is passed to ChangeTransactionId
		/// before the transaction is stored again. Failures are logged and never shown to the
		/// cashier.
		/// </summary>
		public void BeforeOrderBillHandler((IOrder order, IUser user, IOperationService operationService, IViewManager viewManager) obj)
		{
			try
			{
				IOrder order = obj.order;
				string guestDataString = obj.order.TryGetOrderExternalDataByKey("GuestInfo");
				if (guestDataString == null)
				{
					PluginContext.Log.Info(LoyaltyProvider.Source + "Order not contains info about guest, external data is null");
					return;
				}
				GuestRegistrationResponse guestInfo = JsonConvert.DeserializeObject<GuestRegistrationResponse>(guestDataString);
				// Item discounts are filled before the request is built, so the request includes
				// them.
				ItemConverter itemConverter = new ItemConverter(order, true);
				LoyaltyHelper.FillDiscountsForItems(order, itemConverter.ResultList);
				MakeOrUpdateTransactionRequest request = LoyaltyHelper.CreateTransactionRequest(order, guestInfo.Id);
				Transaction transaction = ApiClient.Instance.PostRequestAsync<MakeOrUpdateTransactionRequest, Transaction>(request, "loyalty/order/bill", "BeforeOrderBillHandler").Result;
				if ((transaction.ShowInfo.Windows != null) || (transaction.ShowInfo.Popup != null))
				{
					CustomInfoViewHandler.Handle(transaction.ShowInfo, order.Id);
				}
				// The order is fetched again after any info windows have been shown, so the
				// external data is written to its current revision.
				order = PluginContext.Operations.GetOrderById(order.Id);
				string addedTransactionInfo = order.TryGetOrderExternalDataByKey("AddedTransactionId");
				if (!string.IsNullOrEmpty(addedTransactionInfo))
				{
					int? transactionId = JsonConvert.DeserializeObject<Transaction>(addedTransactionInfo).TransactionId;
					if (transactionId.HasValue)
					{
						transaction.ChangeTransactionId(transactionId.Value);
					}
				}
				obj.operationService.AddOrderExternalDataWithRetries("AddedTransactionId", JsonConvert.SerializeObject(transaction), sendToRMS: false, order, LoyaltyProvider.Credentials);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error("Got exception in BeforeOrderBillHandler", ex);
			}
		}

		/// <summary>
		/// Adds the certificate and bonus payment items and records split-order data on the order.
		/// It then sends the order with its guest, its stored transaction id and its bonus sum to
		/// loyalty/transaction/makeorupdate, and stores the result. Failures go to
		/// HandleExceptionHelper with the view manager.
		/// </summary>
		public void OnNavigateToPaymentScreen((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) navigateToPaymentScreenContext)
		{
			try
			{
				LoyaltyHelper.AddOrChangeCertificatePaymentItem(navigateToPaymentScreenContext);
				LoyaltyHelper.AddOrChangeBonusPaymentItem(navigateToPaymentScreenContext);
				SplittedOrdersBehavior.AddSourceSplittedOrderIdExternalData(navigateToPaymentScreenContext.operationService, navigateToPaymentScreenContext.order);
				CertificateSellService.DeleteExternalDataFromSplittedOrder(navigateToPaymentScreenContext.operationService, navigateToPaymentScreenContext.order);
				string transactionInfo = navigateToPaymentScreenContext.order.TryGetOrderExternalDataByKey("AddedTransactionId");
				// Without a stored transaction the id is null, and the request is sent with no
				// transaction id.
				int? transactionId = ((!string.IsNullOrEmpty(transactionInfo)) ? JsonConvert.DeserializeObject<Transaction>(transactionInfo).TransactionId : null);
				IOrder order = navigateToPaymentScreenContext.order;
				int guestIdFromOrder = LoyaltyHelper.GetGuestIdFromOrder(order);
				// The default guest id means the order has no guest. Such orders are sent only when
				// the settings allow orders without a guest.
				if (!PluginInstance.CurrentPluginSettings.Loyalty.SendNotAuthorizedOrder && guestIdFromOrder == LoyaltyProvider.DefaultGuestId)
				{
					PluginContext.Log.Info(string.Format("{0}Order id:{1} number:{2} not contains info about guest(external data is null) and current plugin settings prohibit sending orders without a guest", LoyaltyProvider.Source, order.Id, order.Number));
					return;
				}
				string addedBonusesInfo = navigateToPaymentScreenContext.order.TryGetOrderExternalDataByKey("AddedBonuses");
				// The amount from the write-off step comes first: an "AddedBonuses" value of "150"
				// gives 150. When that value is missing or empty, the bonus payments already on
				// the order supply the sum.
				decimal bonusSum = (string.IsNullOrEmpty(addedBonusesInfo) ? LoyaltyHelper.TryGetBonusesPaymentSumFromOrder(order) : Convert.ToDecimal(addedBonusesInfo));
				ItemConverter itemConverter = new ItemConverter(order, true);
				LoyaltyHelper.FillDiscountsForItems(order, itemConverter.ResultList);
				MakeOrUpdateTransactionRequest request = LoyaltyHelper.CreateTransactionRequest(order, guestIdFromOrder, transactionId, bonusSum);
				Transaction transaction = ApiClient.Instance.PostRequestAsync<MakeOrUpdateTransactionRequest, Transaction>(request, "loyalty/transaction/makeorupdate", "OnNavigateToPaymentScreen").Result;
				// A null response stores nothing, so any earlier "AddedTransactionId" value stays
				// in place.
				if (transaction != null)
				{
					if ((transaction.ShowInfo.Windows != null) || (transaction.ShowInfo.Popup != null))
					{
						CustomInfoViewHandler.Handle(transaction.ShowInfo, order.Id);
					}
					order = PluginContext.Operations.GetOrderById(order.Id);
					navigateToPaymentScreenContext.operationService.AddOrderExternalDataWithRetries("AddedTransactionId", JsonConvert.SerializeObject(transaction), sendToRMS: false, order, LoyaltyProvider.Credentials);
				}
			}
			catch (Exception e)
			{
				HandleExceptionHelper.Handle(e, "OnNavigateToPaymentScreen", navigateToPaymentScreenContext.viewManager);
			}
		}

		/// <summary>
		/// Confirms the transaction of a closed order with its payments. Being async void, it must
		/// handle all of its own exceptions. It first sends an update if the bonus sum has changed.
		/// It then takes the stored transaction id, or for orders closed from the waiter app
		/// creates a transaction, and finally posts loyalty/transaction/confirm.
		/// </summary>
		public async void OrderClosed(EntityChangedEventArgs<IOrder> obj)
		{
			Transaction transaction = null;
			try
			{
				IOrder order = obj.Entity;
				if (ClosedOrdersCache.TryGet(order))
				{
					return;
				}
				// Cached before the first await, so the change events that arrive while the
				// service answers skip the order. Every path that confirms nothing removes it
				// again, so a later change event can retry.
				ClosedOrdersCache.AddOrUpdate(order);
				await LoyaltyHelper.SendUpdateTransactionIfBonusSumChangedAsync(order.TryGetOrderExternalDataByKey("AddedBonuses"), order);
				string transactionInfo = order.TryGetOrderExternalDataByKey("AddedTransactionId");
				Transaction savedTransaction = null;
				if (!string.IsNullOrEmpty(transactionInfo))
				{
					savedTransaction = JsonConvert.DeserializeObject<Transaction>(transactionInfo);
				}
				// The stored id is used when present; the helper that creates a transaction runs
				// only when no id is stored.
				int? transactionId = savedTransaction?.TransactionId ?? await LoyaltyHelper.CreateTransactionIfOrderClosedFromIikoWaiterAsync(order);
				if (!transactionId.HasValue)
				{
					ClosedOrdersCache.Remove(order);
					PluginContext.Log.Warn($"Confirmation transaction will be not send for order number: {order.Number} id: {order.Id}, because transaction id is null!");
					return;
				}
				// The confirm request carries the order's payments as they are at closing.
				Transaction request = new Transaction(transactionId, order.Payments);
				transaction = await ApiClient.Instance.PostRequestAsync<Transaction, Transaction>(request, "loyalty/transaction/confirm", "OrderClosed");
				if (transaction == null)
				{
					ClosedOrdersCache.Remove(order);
					return;
				}
				if ((transaction.ShowInfo.Windows != null) || (transaction.ShowInfo.Popup != null))
				{
					CustomInfoViewHandler.Handle(transaction.ShowInfo, order.Id);
				}
			}
			catch (Exception e)
			{
				// A non-null transaction means the confirm succeeded, so the order stays cached
				// even if showing the info fails, and it is not confirmed a second time.
				if (transaction == null)
				{
					ClosedOrdersCache.Remove(obj.Entity);
				}
				HandleExceptionHelper.Handle(e, "OrderClosed");
			}
		}

		/// <summary>
		/// Records each new order produced by a split against the id of the source order, so that
		/// SplittedOrdersBehavior can later trace a part back to where it came from.
		/// </summary>
		public void OnOrderSplitted((IOrder order, Guid[] newOrderIds, IUser courier) obj)
		{
			try
			{
				obj.newOrderIds.ToList().ForEach(delegate(Guid i)
				{
					SplittedOrdersBehavior.NewOrderIdsBySourceOrderId.Add(i, obj.order.Id);
				});
			}
			catch (Exception e)
			{
				HandleExceptionHelper.Handle(e, "OnOrderSplitted");
			}
		}

		/// <summary>
		/// Rolls back the transaction stored on the order created by the storno, which is looked up
		/// by createdOrderId. It then removes that order from ClosedOrdersCache, shows a
		/// notification and tries to check the guest out.
		/// </summary>
		public void OnOrderStorned((IOrder order, Guid createdOrderId, IUser courier) obj)
		{
			try
			{
				IOrder order = PluginContext.Operations.TryGetOrderById(obj.createdOrderId);
				string transactionData = order.TryGetOrderExternalDataByKey("AddedTransactionId");
				if (string.IsNullOrEmpty(transactionData))
				{
					return;
				}
				Transaction storedTransaction = JsonConvert.DeserializeObject<Transaction>(transactionData);
				// Convert.ToInt32 turns a null TransactionId into 0, so a stored transaction
				// without an id is sent as id 0.
				Transaction transaction = new Transaction(Convert.ToInt32(storedTransaction.TransactionId), null);
				Transaction rolledBackTransaction = ApiClient.Instance.PostRequestAsync<Transaction, Transaction>(transaction, "loyalty/transaction/rollback", "OnOrderStorned").Result;
				ClosedOrdersCache.Remove(order);
				if (!string.IsNullOrEmpty(rolledBackTransaction.TransactionId.ToString()))
				{
					PluginContext.Operations.AddNotificationMessage(string.Format(Resource.SubscriptionsHandlerSuccessReturnTransactionMessage, storedTransaction.TransactionId), "PluginInstance");
					LoyaltyProvider.TryUncheckinGuest();
				}
			}
			catch (Exception e)
			{
				HandleExceptionHelper.Handle(e, "OnOrderStorned");
			}
		}

		/// <summary>
		/// Checks in a guest from a swiped card when ParseScannedCard accepts its Track2. Every
		/// path returns false, including failures, which are logged.
		/// </summary>
		public bool OnOrderEditCardSlided((CardInputDialogResult dialogResult, IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
		{
			try
			{
				string track = tuple.dialogResult.Track2;
				PluginContext.Log.Info("Starting scanned card with track: " + track);
				if (LoyaltyHelper.ParseScannedCard(track))
				{
					LoyaltyProvider.GuestCheckin(tuple.dialogResult, tuple.viewManager, tuple.operationService, tuple.order);
				}
				PluginContext.Log.Warn("Invalid card format, card parser return false");
				return false;
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error("Got exception in OnOrderEditCardSlided", ex);
				return false;
			}
		}

		/// <summary>
		/// Rolls back the stored transaction before an order is deleted. Because the method is
		/// async void, the notification does not wait for the rollback, and exceptions are handled
		/// inside.
		/// </summary>
		public async void OnBeforeDeleteOrder((IOrder order, IUser user, IViewManager viewManager) obj)
		{
			try
			{
				string transactionData = obj.order.TryGetOrderExternalDataByKey("AddedTransactionId");
				if (string.IsNullOrEmpty(transactionData))
				{
					return;
				}
				Transaction transaction = JsonConvert.DeserializeObject<Transaction>(transactionData);
				// Only the id is sent; Convert.ToInt32 maps a null id to 0.
				Transaction request = new Transaction(Convert.ToInt32(transaction.TransactionId), null);
				if (!string.IsNullOrEmpty((await ApiClient.Instance.PostRequestAsync<Transaction, Transaction>(request, "loyalty/transaction/rollback", "OnBeforeDeleteOrder")).TransactionId.ToString()))
				{
					PluginContext.Operations.AddNotificationMessage(string.Format(Resource.SubscriptionsHandlerSuccessRemoveTransactionMessage, transaction.TransactionId), "PluginInstance");
				}
			}
			catch (Exception e)
			{
				HandleExceptionHelper.Handle(e, "OnBeforeDeleteOrder");
			}
		}

		/// <summary>
		/// Builds HTML for the new order from the configured URL and shows it in a browser view
		/// with the configured title. Failures go to HandleExceptionHelper.
		/// </summary>
		private void OnCreateOrderWithCustomWindow(IOrder order)
		{
			try
			{
				CustomButtonWithViewHandler.ShowWebBrowserView(CustomButtonWithViewHandler.GetHtmlContentForOrder(order, PluginInstance.CurrentPluginSettings.ShowPages.ShowOnFirstOpening.Url), PluginInstance.CurrentPluginSettings.ShowPages.ShowOnFirstOpening.WindowTitle);
			}
			catch (Exception e)
			{
				HandleExceptionHelper.Handle(e, "OnCreateOrderWithCustomWindow");
			}
		}

		public void Dispose()
		{
			// Disposing the CompositeDisposable ends every subscription, including those added
			// later on the settings paths.
			_subscribers?.Dispose();
		}
	}
}
