// Stands in for the front's plugin SDK (written from the plugin's calls): the front's notifications.
// Most are observables; the three whose handlers return a value take a Func through Subscribe.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }

        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters { get; }

        IObservable<(IOrder order, IUser user, IViewManager viewManager)> BeforeDeleteOrder { get; }

        IObservable<IReadOnlyList<IUser>> UserSessionChanged { get; }

        // The user who closes or opens the cafe session.
        IObservable<IUser> CafeSessionClosing { get; }

        IObservable<IUser> CafeSessionOpening { get; }

        IObservable<IScreen> ScreenChanged { get; }

        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }

        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager,
            INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }

        IObservable<(IOrder order, Guid createdOrderId, IUser user)> OrderStorned { get; }

        // A signal only: the plugin reads the amounts again through GetStopListProductsRemainingAmounts.
        IObservable<EventArgs> StopListProductsRemainingAmountsChanged { get; }

        // The handler returns whether it has handled the slided card.
        INotificationWithResult<(CardInputDialogResult dialogResult, IOrder order, IOperationService operationService, IViewManager viewManager), bool>
            OrderEditCardSlided { get; }

        // The handler gets the order id and returns what to add to the cheque (null: nothing).
        INotificationWithResult<Guid, CashCheque> CashChequePrinting { get; }

        INotificationWithResult<Guid, BillCheque> BillChequePrinting { get; }
    }

    public interface INotificationWithResult<T, TResult>
    {
        IDisposable Subscribe(Func<T, TResult> handler);
    }
}
