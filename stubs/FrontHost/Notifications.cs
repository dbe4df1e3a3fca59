// Stands in for the front's notifications (PluginContext.Notifications). A change notification reaches
// each subscriber on a thread of that subscription, in the order of the changes, so a handler that
// sleeps holds back only its own later notifications. The "before" notifications are called on the
// thread of the operation, and an exception from a subscriber aborts the operation; the Func-shaped
// ones are called there too and their results are used.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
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

namespace FrontHost
{
    internal interface IChannel
    {
        string Name { get; }

        int SubscriberCount { get; }

        void Clear();
    }

    internal sealed class NotificationService : INotificationService
    {
        private readonly List<IChannel> _channels = new List<IChannel>();
        private int _pending;

        public NotificationService(Front front)
        {
            Front = front;
            ReserveChanged = Add(new Channel<EntityChangedEventArgs<IReserve>>(this, nameof(ReserveChanged)));
            OrderChanged = Add(new Channel<EntityChangedEventArgs<IOrder>>(this, nameof(OrderChanged)));
            OrderSplittedByCashRegisters = Add(new Channel<(IOrder, Guid[], IUser)>(this, nameof(OrderSplittedByCashRegisters)));
            BeforeDeleteOrder = Add(new Channel<(IOrder, IUser, IViewManager)>(this, nameof(BeforeDeleteOrder)));
            UserSessionChanged = Add(new Channel<IReadOnlyList<IUser>>(this, nameof(UserSessionChanged)));
            CafeSessionClosing = Add(new Channel<IUser>(this, nameof(CafeSessionClosing)));
            CafeSessionOpening = Add(new Channel<IUser>(this, nameof(CafeSessionOpening)));
            ScreenChanged = Add(new Channel<IScreen>(this, nameof(ScreenChanged)));
            BeforeOrderBill = Add(new Channel<(IOrder, IUser, IOperationService, IViewManager)>(this, nameof(BeforeOrderBill)));
            NavigatingToPaymentScreen = Add(new Channel<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>(
                this, nameof(NavigatingToPaymentScreen)));
            OrderStorned = Add(new Channel<(IOrder, Guid, IUser)>(this, nameof(OrderStorned)));
            StopListProductsRemainingAmountsChanged = Add(new Channel<EventArgs>(this, nameof(StopListProductsRemainingAmountsChanged)));
            OrderEditCardSlided = Add(new FuncChannel<(CardInputDialogResult, IOrder, IOperationService, IViewManager), bool>(
                this, nameof(OrderEditCardSlided)));
            CashChequePrinting = Add(new FuncChannel<Guid, CashCheque>(this, nameof(CashChequePrinting)));
            BillChequePrinting = Add(new FuncChannel<Guid, BillCheque>(this, nameof(BillChequePrinting)));
        }

        public Front Front { get; }

        public Channel<EntityChangedEventArgs<IReserve>> ReserveChanged { get; }

        public Channel<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        public Channel<(IOrder, Guid[], IUser)> OrderSplittedByCashRegisters { get; }

        public Channel<(IOrder, IUser, IViewManager)> BeforeDeleteOrder { get; }

        public Channel<IReadOnlyList<IUser>> UserSessionChanged { get; }

        public Channel<IUser> CafeSessionClosing { get; }

        public Channel<IUser> CafeSessionOpening { get; }

        public Channel<IScreen> ScreenChanged { get; }

        public Channel<(IOrder, IUser, IOperationService, IViewManager)> BeforeOrderBill { get; }

        public Channel<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; }

        public Channel<(IOrder, Guid, IUser)> OrderStorned { get; }

        public Channel<EventArgs> StopListProductsRemainingAmountsChanged { get; }

        public FuncChannel<(CardInputDialogResult, IOrder, IOperationService, IViewManager), bool> OrderEditCardSlided { get; }

        public FuncChannel<Guid, CashCheque> CashChequePrinting { get; }

        public FuncChannel<Guid, BillCheque> BillChequePrinting { get; }

        IObservable<EntityChangedEventArgs<IReserve>> INotificationService.ReserveChanged => ReserveChanged;

        IObservable<EntityChangedEventArgs<IOrder>> INotificationService.OrderChanged => OrderChanged;

        IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> INotificationService.OrderSplittedByCashRegisters => OrderSplittedByCashRegisters;

        IObservable<(IOrder order, IUser user, IViewManager viewManager)> INotificationService.BeforeDeleteOrder => BeforeDeleteOrder;

        IObservable<IReadOnlyList<IUser>> INotificationService.UserSessionChanged => UserSessionChanged;

        IObservable<IUser> INotificationService.CafeSessionClosing => CafeSessionClosing;

        IObservable<IUser> INotificationService.CafeSessionOpening => CafeSessionOpening;

        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;

        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> INotificationService.BeforeOrderBill =>
            BeforeOrderBill;

        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager,
            INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;

        IObservable<(IOrder order, Guid createdOrderId, IUser user)> INotificationService.OrderStorned => OrderStorned;

        IObservable<EventArgs> INotificationService.StopListProductsRemainingAmountsChanged => StopListProductsRemainingAmountsChanged;

        INotificationWithResult<(CardInputDialogResult dialogResult, IOrder order, IOperationService operationService, IViewManager viewManager), bool>
            INotificationService.OrderEditCardSlided => OrderEditCardSlided;

        INotificationWithResult<Guid, CashCheque> INotificationService.CashChequePrinting => CashChequePrinting;

        INotificationWithResult<Guid, BillCheque> INotificationService.BillChequePrinting => BillChequePrinting;

        // Notifications queued or being handled.
        public int Pending => Volatile.Read(ref _pending);

        public IEnumerable<IChannel> Channels => _channels;

        // Drops every subscription (the plugin is unloaded).
        public void Clear()
        {
            foreach (var channel in _channels)
            {
                channel.Clear();
            }
        }

        public bool WaitIdle(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Pending > 0)
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }

        internal void Queued() => Interlocked.Increment(ref _pending);

        internal void Done() => Interlocked.Decrement(ref _pending);

        private T Add<T>(T channel) where T : IChannel
        {
            _channels.Add(channel);
            return channel;
        }
    }

    // One notification: Publish queues the value for every subscriber, Raise calls them here and now.
    internal sealed class Channel<T> : IObservable<T>, IChannel
    {
        private readonly NotificationService _service;
        private readonly object _sync = new object();
        private readonly List<Subscriber> _subscribers = new List<Subscriber>();
        private int _pending;

        public Channel(NotificationService service, string name)
        {
            _service = service;
            Name = name;
        }

        public string Name { get; }

        public int SubscriberCount
        {
            get
            {
                lock (_sync)
                {
                    return _subscribers.Count;
                }
            }
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var subscriber = new Subscriber(this, observer);
            lock (_sync)
            {
                _subscribers.Add(subscriber);
            }

            return subscriber;
        }

        public void Publish(T value)
        {
            lock (_sync)
            {
                foreach (var subscriber in _subscribers)
                {
                    subscriber.Enqueue(value);
                }
            }
        }

        // Waits until the subscribers have handled what was published.
        public bool WaitDelivered(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Volatile.Read(ref _pending) > 0)
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }

                Thread.Sleep(10);
            }

            return true;
        }

        // Calls every subscriber on this thread; the first exception stops the calls and is thrown.
        public void Raise(T value)
        {
            foreach (var subscriber in Snapshot())
            {
                subscriber.Observer.OnNext(value);
            }
        }

        public void Clear()
        {
            foreach (var subscriber in Snapshot())
            {
                subscriber.Dispose();
            }
        }

        private List<Subscriber> Snapshot()
        {
            lock (_sync)
            {
                return _subscribers.ToList();
            }
        }

        private sealed class Subscriber : IDisposable
        {
            private readonly Channel<T> _channel;
            private readonly BlockingCollection<T> _queue = new BlockingCollection<T>();
            private Thread _thread;
            private volatile bool _disposed;

            public Subscriber(Channel<T> channel, IObserver<T> observer)
            {
                _channel = channel;
                Observer = observer;
            }

            public IObserver<T> Observer { get; }

            public void Enqueue(T value)
            {
                if (_disposed)
                {
                    return;
                }

                if (_thread == null)
                {
                    _thread = new Thread(Deliver) { IsBackground = true, Name = _channel.Name };
                    _thread.Start();
                }

                _channel._service.Queued();
                Interlocked.Increment(ref _channel._pending);
                _queue.Add(value);
            }

            public void Dispose()
            {
                lock (_channel._sync)
                {
                    _channel._subscribers.Remove(this);
                }

                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _queue.CompleteAdding();
                if (_thread == null)
                {
                    _queue.Dispose();
                }
            }

            private void Deliver()
            {
                foreach (var value in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        if (!_disposed)
                        {
                            Observer.OnNext(value);
                        }
                    }
                    catch (Exception exception)
                    {
                        _channel._service.Front.Report("[front] a subscriber of " + _channel.Name + " failed: " + exception);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _channel._pending);
                        _channel._service.Done();
                    }
                }
            }
        }
    }

    // A notification whose subscribers return a value (card slide, cheque printing).
    internal sealed class FuncChannel<T, TResult> : INotificationWithResult<T, TResult>, IChannel
    {
        private readonly NotificationService _service;
        private readonly List<Func<T, TResult>> _handlers = new List<Func<T, TResult>>();

        public FuncChannel(NotificationService service, string name)
        {
            _service = service;
            Name = name;
        }

        public string Name { get; }

        public int SubscriberCount
        {
            get
            {
                lock (_handlers)
                {
                    return _handlers.Count;
                }
            }
        }

        public IDisposable Subscribe(Func<T, TResult> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }

            return new Unsubscriber(() =>
            {
                lock (_handlers)
                {
                    _handlers.Remove(handler);
                }
            });
        }

        // Calls every subscriber here and now; one that throws is reported and gives no result.
        public List<TResult> Invoke(T value)
        {
            List<Func<T, TResult>> handlers;
            lock (_handlers)
            {
                handlers = _handlers.ToList();
            }

            var results = new List<TResult>();
            foreach (var handler in handlers)
            {
                try
                {
                    results.Add(handler(value));
                }
                catch (Exception exception)
                {
                    _service.Front.Report("[front] a subscriber of " + Name + " failed: " + exception);
                }
            }

            return results;
        }

        public void Clear()
        {
            lock (_handlers)
            {
                _handlers.Clear();
            }
        }
    }

    internal sealed class Unsubscriber : IDisposable
    {
        private Action _action;

        public Unsubscriber(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _action, null)?.Invoke();
        }
    }
}
