/*
 * Adds extra text and a QR code to printed bill and cash cheques for orders that carry a
 * transaction in their "AddedTransactionId" external data. The constructor subscribes to both
 * printing notifications. Each handler loads the order, parses the JSON into a Transaction and
 * returns a cheque object holding markup built by GetChequeBody. Bill cheques get the markup after
 * the footer, and cash cheques get it after the cheque.
 */
using PluginInstance.PelveTo.Dto.Transaction;
using Resto.Front.Api;
using System;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo
{
    public class ChequePrintHandler: IDisposable
    {
        private readonly CompositeDisposable _subscribers;

        public ChequePrintHandler()
        {
            _subscribers = new CompositeDisposable();
            _subscribers.Add(PluginContext.Notifications.CashChequePrinting.Subscribe(CashChequePrinted));
            _subscribers.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinted));
        }

        /// <summary>
        /// Returns an empty BillCheque, with no extra markup, when the order has no transaction
        /// data or the parsed transaction has no cheque. Any exception is logged and null is
        /// returned instead.
        /// </summary>
        public BillCheque BillChequePrinted(Guid orderId)
        {
            try
            {
                BillCheque resultCheck = new BillCheque();
                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                string chequeExternalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "AddedTransactionId");
                if (string.IsNullOrEmpty(chequeExternalData))
                {
                    PluginContext.Log.Info($"Extended bill check information for order {order.Id} {order.Number} will not be printed, because external data is empty");
                    return resultCheck;
                }
                Transaction transaction = JsonConvert.DeserializeObject<Transaction>(chequeExternalData);
                if (transaction.Cheque == null)
                {
                    PluginContext.Log.Info($"Extended bill check information for order {order.Id} {order.Number} will not be printed, because get null while trying deserialize cheque data");
                    return resultCheck;
                }
                XElement chequeBody = GetChequeBody(transaction, order);
                // On bill cheques the markup goes after the footer.
                resultCheck.AfterFooter = chequeBody;
                return resultCheck;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in BillChequePrinted", e);
                return null;
            }
        }

        /// <summary>
        /// Same flow as BillChequePrinted, but it fills a CashCheque.
        /// </summary>
        public CashCheque CashChequePrinted(Guid orderId)
        {
            try
            {
                CashCheque resultCheck = new CashCheque();
                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                string chequeExternalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "AddedTransactionId");
                if (string.IsNullOrEmpty(chequeExternalData))
                {
                    PluginContext.Log.Info($"Extended cash check information for order {order.Id} {order.Number} will not be printed, because external data is empty");
                    return resultCheck;
                }
                Transaction transaction = JsonConvert.DeserializeObject<Transaction>(chequeExternalData);
                if (transaction.Cheque == null)
                {
                    PluginContext.Log.Info($"Extended cash check information for order {order.Id} {order.Number} will not be printed, because get null while trying deserialize cheque data");
                    return resultCheck;
                }
                XElement chequeBody = GetChequeBody(transaction, order);
                // On cash cheques the markup goes after the cheque itself.
                resultCheck.AfterCheque = chequeBody;
                return resultCheck;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in CashChequePrinted", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a doc element from an np element, one centered element per newline-separated row
        /// of the cheque text, another np element, then a small QR code when Qr is set. Example:
        /// text "A\nB" with a QR value gives np, center A, center B, np, qrcode. Empty text or an
        /// empty QR value skips its part, but both np elements are always added.
        /// </summary>
        private static XElement GetChequeBody(Transaction chequeData, IOrder order)
        {
            XElement chequeResultElement = new XElement("doc");

            chequeResultElement.Add(new XElement("np"));

            if(!string.IsNullOrEmpty(chequeData.Cheque.Text))
            {
                foreach (var row in chequeData.Cheque.Text.Split('\n'))
                {
                    chequeResultElement.Add(new XElement("center", row));
                }
            }

            chequeResultElement.Add(new XElement("np"));

            if(!string.IsNullOrEmpty(chequeData.Cheque.Qr))
            {
                chequeResultElement.Add(new XElement("qrcode", new XAttribute("size", "small"), chequeData.Cheque.Qr));
            }

            PluginContext.Log.Info($"Get check markup to order id: {order.Id} number: {order.Number}");
            // Logs the full markup for each printed cheque.
            PluginContext.Log.Info(chequeResultElement.ToString());

            return chequeResultElement;
        }

        /// <summary>
        /// Ends both printing subscriptions.
        /// </summary>
        public void Dispose()
        {
            _subscribers?.Dispose();
        }
    }
}
