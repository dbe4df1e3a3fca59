/*
 * Plugs a payment type with a fixed key and display name into the front payment pipeline but
 * refuses to collect payment data itself. CollectData always throws, and every other operation
 * (pay, silent pay, cancel, return, return without order, the add and delete hooks) has an empty
 * body. No state is kept, so calls in any order have no effect beyond the CollectData failure.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using PluginInstance.Properties;

namespace PluginInstance.PelveTo
{
	/// <summary>
	/// "Наш сертификат" платежный метод.
	/// </summary>
	public class DordevioCertificatePaymentProcessor : IPaymentProcessor
	{
		/// <summary>
		/// Returned as a constant literal, separate from the display name below.
		/// </summary>
		public string PaymentSystemKey => "Dordevio certificate";

		public string PaymentSystemName => "Dordevio certificate payment";

		public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Every data-collection request fails with a message taken from the resources, so this
			// payment cannot be started through this step.
			throw new PaymentActionFailedException(Resource.DordevioCertificatePaymentProcessorUseFromUIError, false);
		}
		/// <summary>
		/// Empty body with no external call, check or exception, so nothing is done here when a
		/// payment reaches this method. The silent, cancel and return variants below are empty in
		/// the same way.
		/// </summary>
		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
		}

		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
		}

		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
		}

		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
		}

		/// <summary>
		/// Returning false is the whole behaviour of this hook; the order and payment item are not
		/// inspected.
		/// </summary>
		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			return false;
		}

		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
		{

		}

		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
		}

		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{

		}

		public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{

		}

		public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
		}

		/// <summary>
		/// Always false whatever the sum, order or context, so this processor never reports that it
		/// can pay without UI.
		/// </summary>
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => false;
	}
}
