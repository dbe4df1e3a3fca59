/*
 * Integrates a point-of-sale host with an external reservation and loyalty service. The host
 * discovers it through the MEF export, then calls Init, ButtonPressed, UpdateConfig, BeforeReboot
 * and Dispose. Init reads configuration through the OnNeedConfigInstance event and fetches the
 * plugin settings. Depending on the Reserve and Loyalty flags, it then subscribes to host
 * notifications and registers payment systems, adding each disposable to one CompositeDisposable
 * that Dispose releases. Order and reserve notifications flow into Order.SetOrder and
 * Reserves.Update. Static caches persisted as JSON map orders to reserves and keep order
 * snapshots, so prepay and table changes can be detected. The RpcUpdateReserveActive flag lets
 * other code mute both handlers.
 */
using AustinHarris.JsonRpc;
using LormeDor.Front.Dordevio.Methods.GetStaffLogic;
using Data.Abstractions;
using Data.DTOs;
using Data.EventArguments;
using Microsoft.Owin.Hosting;
using Microsoft.Win32;
using Newtonsoft.Json;
using PluginInstance.Cache;
using PluginInstance.Exceptions;
using PluginInstance.Methods.PingLogic;
using PluginInstance.Methods.SetOrderLogic;
using PluginInstance.Methods.SetTablesLogic;
using PluginInstance.Methods.UpdateReserveLogic;
using PluginInstance.Properties;
using PluginInstance.PluginSettings;
using PluginInstance.PelveTo;
using PluginInstance.PelveTo.SplittedOrderLogic;
using PluginInstance.PelveTo.WaiterApi;
using PluginInstance.RpcMethods;
using PluginInstance.RpcMethods.UpdateReserveLogic;
using UpdateReserveDTO = PluginInstance.RpcMethods.UpdateReserveLogic.UpdateReserveDTO;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using Get.Common.Cache;
using static Resto.Front.Api.PluginContext;
using static PluginInstance.PelveTo.LoyaltyProvider;
using System.Collections.Concurrent;
using WebSocketSharp;
namespace PluginInstance;

[Export(typeof(IPluginInstance))]
[Serializable]
public class PluginInstance : IPluginInstance, IDisposable
{
    /// <summary>
    /// A static readonly initializer runs when the type is first touched, so
    /// PluginContext.Operations must already be usable at that moment.
    /// </summary>
    public static readonly String RestaurantCurrency =
        Resto.Front.Api.PluginContext.Operations.GetHostRestaurant().Currency.ShortNameForGui;

    public static readonly Object CallBackDataListLocker = new Object();
    public static readonly List<String> CallBackDataList = new List<String>();
    
    /// <summary>
    /// While true, OnOrderChanged and OnReserveChanged still record the latest entity and update
    /// the order maps, but return before any update is sent.
    /// </summary>
    public static Boolean RpcUpdateReserveActive = false;

    /// <summary>
    /// Persisted as JSON in the host's data storage directory. Entries are dropped when a deleted
    /// order cancels its reserve and when a guest arrives in SendUpdateByReserve.
    /// </summary>
    public static readonly SerializableCache<Guid, UpdateReserveDTO.ReserveObj> ReservesObjectCache =
        new SerializableCache<Guid, UpdateReserveDTO.ReserveObj>(
            Path.Combine(Resto.Front.Api.PluginContext.Integration.GetDataStorageDirectoryPath(),
                "ReservesObjectCache.json"), Formatting.None);
    /// <summary>
    /// Assigned in Init and null before it; ButtonPressed dereferences it for the WS buttons.
    /// </summary>
    public static PluginSettingsResponse CurrentPluginSettings;
    /// <summary>
    /// These captions are both the labels listed in ButtonsNames and the constants that
    /// ButtonPressed switches on.
    /// </summary>
    private const string RestartWsButtonCaption = "Restart WS";
    private const string SendStaffButtonCaption = "Send Staff";
    private const string SetTablesButtonCaption = "Set Tables";
    private const string StartWsButtonCaption = "Start WS";
    /// <summary>
    /// This initializer runs before the one for _rpcMethods further down, so the array holds null
    /// unless the field order changes.
    /// </summary>
    private static readonly object?[] services = { _rpcMethods };

    /// <summary>
    /// Each access builds a new processor, so the instance registered in Init is a fresh one.
    /// </summary>
    public static DordevioBonusesPaymentProcessor BonusesPaymentProcessor => new DordevioBonusesPaymentProcessor();

    public static PelveTo.DordevioCertificatePaymentProcessor CertificatePaymentProcessor =>
        new PelveTo.DordevioCertificatePaymentProcessor();

    /// <summary>
    /// Re-read from the host's terminal settings on every access.
    /// </summary>
    public static bool IsMainCashRegister => Operations.GetHostTerminalSettings().IsMainTerminal;
    public static ConfigService ConfigService { get; private set; }

    /// <summary>
    /// SetOrderCache, ReservesCache and OrdersStateQueue are created near the end of Init, after
    /// the notification subscriptions are added.
    /// </summary>
    private static SetOrderCache SetOrderCache { get; set; }
    public static OrderStateQueue OrdersStateQueue;
    public static ReservesCache ReservesCache;

    /// <summary>
    /// Owns every subscription, payment registration, handler and the waiter web server started by
    /// Init; Dispose releases them together.
    /// </summary>
    private CompositeDisposable _subscriptions;

    /// <summary>
    /// In-memory record of the last status seen per order. The first sighting of an order is sent
    /// as new, and a change to Bill or Closed is sent once. The entry is removed when the order is
    /// deleted or closed.
    /// </summary>
    private static readonly Dictionary<Guid, OrderStatus> _ordersByStatus = new();

    private IDisposable? _waiterWebServer;

    /// <summary>
    /// Set by StartWs or RestartWs and handed to SetTables; it stays null until one of them runs.
    /// </summary>
    private static WebSocketLogic _webSocket;
    /// <summary>
    /// Persisted map from order id to reserve id. It is filled from both change handlers and
    /// cleared when the cafe session closes. TryGetReserveByOrderId reads it.
    /// </summary>
    private static readonly SerializableCache<Guid, Guid> _ordersReservesMap =
        new SerializableCache<Guid, Guid>(
            Path.Combine(Resto.Front.Api.PluginContext.Integration.GetDataStorageDirectoryPath(), "OrdersMapCache.json"), Formatting.None);

    /// <summary>
    /// Snapshots of orders used to compare prepays and tables. ReferenceLoopHandling.Ignore makes
    /// Json.NET skip self-referencing members rather than throw while serialising an order.
    /// </summary>
    private static readonly SerializableCache<Guid, IOrder> _ordersChangeCache =
        new SerializableCache<Guid, IOrder>(
            Path.Combine(Resto.Front.Api.PluginContext.Integration.GetDataStorageDirectoryPath(), "OrdersChangeCache.json"),
            Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });

    private static RPCMethods _rpcMethods = new RPCMethods();
    /// <summary>
    /// The most recent reserve and order from the notifications. Both handlers pass them together
    /// to ReservesCache.CheckAndAdd, and either may be null until its first notification.
    /// </summary>
    private static IReserve _lastReserve;
    private static IOrder _lastOrder;
    public event EventHandler<bool> OnRequestRebootFromInstance;
    public event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
    /// <summary>
    /// Raised in Init with an empty args object; a subscriber is expected to fill Config, which is
    /// then written to the config file.
    /// </summary>
    public event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

    public string Name => Assembly.GetExecutingAssembly().GetName().Name;
    public string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString();

    public string InstancePath => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    public string FullName => Name + "[" + Version + "]";
    public bool IsInitialized { get; private set; }
    public bool IsStoped { get; }
    public event EventHandler OnInstanceDisposed;
    /// <summary>
    /// The host displays these names and returns the pressed one to ButtonPressed.
    /// </summary>
    public List<string> ButtonsNames { get; } = new()
    {
        SendStaffButtonCaption,
        RestartWsButtonCaption,
        SetTablesButtonCaption,
        StartWsButtonCaption,
        Resource.DordevioPluginSettingsButtonCaption
    };

    /// <summary>
    /// Set by BeforeReboot and cleared again by Init.
    /// </summary>
    public bool IsStopped { get; private set; }
    /// <summary>
    /// True between CafeSessionClosing and CafeSessionOpening. While set, order deletion does not
    /// send a cancel, and SendUpdateByReserve sends no plain or arrival update for closed reserves.
    /// </summary>
    public static bool CafeSessionClosed { get; private set; }

    public void Init()
    {
        // A DordevioSettingsException shuts the plugin down. Any other exception is only logged
        // and leaves IsInitialized false.
        try
        {
            _subscriptions = new CompositeDisposable();
            // The registry value is written first, before any UI that hosts a browser control is
            // created.
            SetBrowserEmulationMode();

            ConfigService = new ConfigService();
            var configInstanceEventArgs = new ConfigInstanceEventArgs();
            OnNeedConfigInstance?.Invoke(this, configInstanceEventArgs);
            // Writes the configuration supplied by the event subscriber before the plugin settings
            // are requested.
            ConfigService.UpdateConfigFile(configInstanceEventArgs.Config);
            // .Result blocks this thread until the settings request completes. A null result
            // throws the settings exception, which the catch below turns into a plugin shutdown.
            CurrentPluginSettings = PluginSettingsHelper.GetPluginSettingsAsync().Result
                                    ?? throw new DordevioSettingsException("Error retrieving plugin settings.");
            // Set before the subscriptions are made; if anything later throws a general exception,
            // the catch resets it to false.
            IsInitialized = true;
            IsStopped = false;
            // All reserve tracking depends on this flag: order and reserve handlers, split-order
            // handling, session events and the web socket.
            if (CurrentPluginSettings.Reserve.Active)
            {
                _subscriptions.Add(PluginContext.Notifications.ReserveChanged.Subscribe(OnReserveChanged));
                _subscriptions.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnOrderChanged));

                _subscriptions.Add(PluginContext.Notifications.OrderSplittedByCashRegisters
                    .Subscribe(SplittedOrdersReserveObserver.OnOrderSplitted));
                _subscriptions.Add(PluginContext.Notifications.BeforeDeleteOrder
                    .Subscribe(SplittedOrdersBehavior.BeforeDeleteOrder));

                _subscriptions.Add(PluginContext.Notifications.UserSessionChanged
                    .Subscribe(OnUserSessionChanged));

                // Closing the session empties the order snapshots, the order-to-reserve map and
                // the split-order index, then resends staff.
                _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing
                    .Subscribe(_ =>
                    {
                        CafeSessionClosed = true;
                        _ordersChangeCache.Clear();
                        _ordersReservesMap.Clear();
                        SplittedOrdersBehavior.OrderIdBySplittedOrderInfo.Clear();
                        SendStaff();
                    }));

                _subscriptions.Add(PluginContext.Notifications.CafeSessionOpening
                    .Subscribe(_ =>
                    {
                        CafeSessionClosed = false;
                        SendStaff();
                    }));

                StartWs();
            }

            // Runs whether or not reserves are active, so staff is sent at every successful start.
            SendStaff();
            if (CurrentPluginSettings.Loyalty.Active)
            {
                // FillDiscountsTypes can shut the plugin down when no discount type is configured.
                FillPaymentsTypes();
                FillDiscountsTypes();
                UploadDataService.SendDictionariesAsync();

                var stopListChangeNotifier = StopListChangeNotifier.Initialize();

                _subscriptions.Add(stopListChangeNotifier);

                InitializeWaiterWebServer();
                // The payment systems stay registered only as long as _subscriptions; disposing
                // them unregisters both processors.
                if (CurrentPluginSettings.Loyalty.BonusWriteOff)
                {
                    _subscriptions.Add(new SubscriptionsHandler());
                    _subscriptions.Add(
                        Operations.RegisterPaymentSystem(BonusesPaymentProcessor)
                    );
                    _subscriptions.Add(
                        Operations.RegisterPaymentSystem(CertificatePaymentProcessor)
                    );
                    _subscriptions.Add(
                        new ChequePrintHandler()
                    );
                }

                _subscriptions.Add(PluginContext.Notifications.ScreenChanged
                    .Subscribe(SetCurrentScreen));
                _subscriptions.Add(new OrderChangeService());
            }
            _subscriptions.Add((new LoyaltyButtons()));
            PluginContext.Operations.AddNotificationMessage(Resource.DordevioPluginStartedSuccessfully,
                "DordevioPlugin");

            // These caches are built after the subscriptions above, at the end of a successful
            // Init.
            SetOrderCache = new SetOrderCache();
            ReservesCache = new ReservesCache();
            OrdersStateQueue = new OrderStateQueue();

                            // Registers a test menu item that activates a chosen New reserve; it
                            // authenticates with the PIN of the ReserveActivationPin setting.
                            _subscriptions.Add(Resto.Front.Api.PluginContext.Operations.AddButtonToPluginsMenu(
                    "Dordevio TEST: StartReserve", this.TryStartReserve));
        }
        catch (DordevioSettingsException exception)
        {
            // Shows a user-facing error in the host UI, then shuts the plugin down with the
            // exception's message as the reason.
            PluginContext.Operations.AddErrorMessage(
                "Не удалось запустить плагин Dordevio. Обратитесь в техническую поддержку.",
                "DordevioPlugin");
            PluginContext.Shutdown(exception.Message);
        }
        catch (Exception exception)
        {
            IsInitialized = false;
            // Initialization stops at the failing step; disposables already added to
            // _subscriptions remain there for Dispose.
            PluginContext.Log.Error("Got " + exception.GetType().Name + " in plugin ctor", exception);
        }
    }

    /// <summary>
    /// Writes a DWORD under the current user's FEATURE_BROWSER_EMULATION key, named after the host
    /// process's executable file. CreateSubKey opens the key if it exists. Any failure is
    /// swallowed, so startup never depends on registry access.
    /// </summary>
    private void SetBrowserEmulationMode()
    {
        try
        {
            var processName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION"))
            {
                key?.SetValue(processName, 11001, RegistryValueKind.DWord);
            }
        }
        catch { }
    }

    /// <summary>
    /// WS buttons act only when reserves are active; otherwise control falls through to the
    /// settings check, which does not match them. The settings caption comes from a resource, not a
    /// constant, so it cannot be a case label and is compared case-insensitively after the switch.
    /// </summary>
    public void ButtonPressed(string buttonName, (IViewManager, IReceiptPrinter) tuple)
    {
        switch (buttonName)
        {
            case RestartWsButtonCaption:
                if (CurrentPluginSettings.Reserve.Active)
                {
                    RestartWsButtonHandler(tuple);
                    return;
                }

                break;
            case SendStaffButtonCaption:
                SendStaff();
                return;
            case SetTablesButtonCaption:
                SetTables(tuple.Item1, tuple.Item2);
                return;
            case StartWsButtonCaption:
                if (CurrentPluginSettings.Reserve.Active)
                {
                    StartWsButtonHandler(tuple.Item1, tuple.Item2);
                    return;
                }

                break;
        }
        
        if (string.Equals(Resource.DordevioPluginSettingsButtonCaption, buttonName, StringComparison.OrdinalIgnoreCase))
        {
            PluginSettingsButtonCallback(tuple);
        }
    }

    public void BeforeReboot(string sender)
    {
        IsStopped = true;
    }

    public void UpdateConfig(InstanceConfigurations newConfig)
    {
        ConfigService.UpdateConfigFile(newConfig);
    }

    /// <summary>
    /// Lists New reserves sorted by order number and lets the user pick one. It then authenticates
    /// with the configured PIN and, in one edit session, activates the reserve and adds a guest
    /// named after the client. After submitting, it re-reads the reserve and logs GuestsComingTime.
    /// Errors are logged and shown in a popup.
    /// </summary>
    private void TryStartReserve((IViewManager ViewManager, IReceiptPrinter ReceiptPrinter) tuple)
    {
        try
        {
            var reserves = Operations.GetReserves().Where(r => r.Status == ReserveStatus.New)
                .OrderBy(r => r.Order.Number).ToList();
            var reserveChooseIndex = tuple.ViewManager.ShowChooserPopup(
                "Выберите резерв",
                reserves.Select(r => r.Order.Number.ToString()).ToList());

            // The chooser returns -1 when the user cancels.
            if (reserveChooseIndex == -1)
                return;

            // The index is valid because the popup was filled from this same list in the same
            // order.
            var chosenReserve = reserves[reserveChooseIndex];
            var authResult = Operations.AuthenticateByPin(ConfigService.ReserveActivationPin.Value);

            var editSession = Operations.CreateEditSession();

            var stub = editSession.ActivateReserve(chosenReserve);

            editSession.AddOrderGuest(chosenReserve.Client.Name, stub);

            // Get(stub) resolves the stub against the submit result, so the submit must succeed
            // first.
            Operations.SubmitChanges(editSession, authResult).Get(stub);

            // Re-read so the log shows the state after activation, not the stale object from
            // before the submit.
            chosenReserve = Operations.GetReserveById(chosenReserve.Id);

            PluginContext.Log.Info($"GuestsComingTime: {chosenReserve.GuestsComingTime}");
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error($"{ex}");
            tuple.ViewManager.ShowErrorPopup(ex.Message);
        }
    }

    private void InitializeWaiterWebServer()
    {
        try
        {
            // Starts an OWIN host for WebServer on every host name at the configured port.
            // Disposing the returned handle stops it, which happens through _subscriptions.
            _waiterWebServer = WebApp.Start<PelveTo.WaiterApi.WebServer>(
                $"http://*:{CurrentPluginSettings.Loyalty.IikoWaiterSettings.Port}/");

            _subscriptions.Add(_waiterWebServer);
            PluginContext.Log.Info(
                $"Waiter web server started successfully on {CurrentPluginSettings.Loyalty.IikoWaiterSettings.Port}!");
        }
        catch (Exception e)
        {
            PluginContext.Log.Error($"Error while initialize waiter web server:\n{e}");
            // A failure does not stop Init. The message prefers the inner exception, which usually
            // carries the listener error.
            PluginContext.Operations.AddErrorMessage(
                string.Format(Resource.DordevioPluginIikoWaiterServerStartingError,
                    e.InnerException != null ? e.InnerException.Message : e.Message), "DordevioPlugin");
        }
    }
    
    private void SetCurrentScreen(IScreen screen)
    {
        // Stores the screen from each ScreenChanged notification in the static CurrentScreen.
        CurrentScreen = screen;
    }

    public static IScreen CurrentScreen;

    /// <summary>
    /// Only logs the id and name of each enabled payment type in one info entry.
    /// </summary>
    private void FillPaymentsTypes()
    {
        var paymentTypesInfo = $"=========== Available payments types =========== ";

        foreach (var paymentType in PluginContext.Operations.GetPaymentTypes()
                     .Where(x => x.IsEnabled))
        {
            paymentTypesInfo += $"\n{paymentType.Id} : {paymentType.Name}";
        }

        PluginContext.Log.Info(paymentTypesInfo);
    }

    /// <summary>
    /// Logs active, non-deleted flexible-sum discount types and marks the configured one with "==
    /// USED == ". DordevioDiscountType is a static member brought in by the using static
    /// directives. When it is null, the plugin logs the configured DiscountId, shows an error and
    /// shuts down.
    /// </summary>
    private void FillDiscountsTypes()
    {
        var discountTypesInfo = $"=========== Available flexible sum discounts types =========== ";

        foreach (var discountType in Resto.Front.Api.PluginContext.Operations.GetDiscountTypes().Where(x =>
                     x.DiscountByFlexibleSum && x.IsActive && !x.Deleted))
        {
            discountTypesInfo +=
                $"\n{(DordevioDiscountType != null ? DordevioDiscountType.Id == discountType.Id ? "== USED == " : string.Empty : string.Empty)}{discountType.Id} : {discountType.Name}";
        }

        PluginContext.Log.Info(discountTypesInfo);

        if (DordevioDiscountType == null)
        {
            PluginContext.Log.Info(
                $"Failed to configure discount, please check configuration DiscountId in config is '{CurrentPluginSettings.Loyalty.DiscountId}'");
            PluginContext.Operations.AddErrorMessage(Resource.DordevioPluginDiscountConfigurationError,
                "DordevioPlugin");
            PluginContext.Shutdown();
        }
    }


    /// <summary>
    /// Sends staff only after Ping.PingMethod reports the service reachable. Exceptions are logged,
    /// never rethrown, so callers in Init and the session handlers go on.
    /// </summary>
    private void SendStaff()
    {
        try
        {
            if (Ping.PingMethod())
            {
                // The bitwise test keeps users whose Type includes the Waiter flag, even when
                // other flags are combined with it.
                GetStaff.GetStaffMethod(PluginContext.Operations.GetUsers()
                    .Where(u => (u.Type & UserType.Waiter) == UserType.Waiter).ToList());
            }
            else
            {
                PluginContext.Log.Error("Unable to get response from Dordevio. No staff will be sent.");
            }
        }
        catch(Exception e)
        {
            PluginContext.Log.Error($"{e.GetType().Name} in SendStaff", e);
        }
    }

    /// <summary>
    /// Works only for orders that already have a snapshot. Each current prepay is matched against
    /// the cached prepays by id, sum and status. For example, a cached prepay A of 500 and a
    /// current prepay A of 700 do not match, so the linked reserve gets an update.
    /// </summary>
    private void CheckForChangePrepay(IOrder order)
    {
        if (!_ordersChangeCache.TryGetById(order.Id, out var cacheOrder))
        {
            return;
        }

        foreach (var prepay in order.Payments.Where(p => p.IsPrepay))
        {
            // A prepay counts as changed when the cached order had no payments or no cached
            // prepay has its id with the same sum and status.
            if (cacheOrder.Payments.Count == 0 ||
                !cacheOrder.Payments.Where(p => p.IsPrepay).Any(p => p.Id == prepay.Id &&
                                                                     p.Sum == prepay.Sum &&
                                                                     p.Status == prepay.Status))
            {
                // The reserve is found through the order-to-reserve map; without a mapping that
                // prepay is skipped.
                var reserve = TryGetReserveByOrderId(order.Id);
                if (reserve == null)
                {
                    continue;
                }

                if (!reserve.CancelReason.HasValue)
                {
                    // Started or Closed reserves are reported as "come"; any other status is sent
                    // with a null status. The snapshot is then refreshed so the same prepay is not
                    // reported again.
                    var status = reserve.Status == ReserveStatus.Started ||
                                 reserve.Status == ReserveStatus.Closed
                        ? "come"
                        : null;
                    Reserves.Update(reserve, status);
                    _ordersChangeCache.AddOrUpdate(order.Id, order);
                }
                else
                {
                    if (reserve.Status == ReserveStatus.Closed)
                    {
                        if (reserve.CancelReason != null)
                        {
                            // The loop only runs for an order with at least one prepay, so All
                            // here never passes on an empty payment list.
                            if (order.Payments.All(p => p.Status == PaymentStatus.Cancelled))
                            {
                                Reserves.Update(reserve, "cancel");
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up the reserve id in the persisted map, then asks the host for that reserve. Returns
    /// null when there is no mapping, and logs and returns null when the lookup throws.
    /// </summary>
    private IReserve TryGetReserveByOrderId(Guid orderId)
    {
        try
        {
            return _ordersReservesMap.TryGetById(orderId, out var reserveId)
                ? Operations.GetReserveById(reserveId)
                : null;
        }
        catch (Exception exception)
        {
            PluginContext.Log.Error("Can't get reserve id, from _ordersReservesMap cache!", exception);
            return null;
        }
    }

    /// <summary>
    /// Scans every reserve in the host for one bound to the given order id; reserves without an
    /// order are skipped by the null-conditional.
    /// </summary>
    private static IReserve TryGetReserveByBindingOrderId(Guid bindingOrderId)
    {
        return Operations.GetReserves()
            .FirstOrDefault(r => r.Order?.Id == bindingOrderId);
    }


    /// <summary>
    /// Split orders go to SplittedOrdersReserveObserver and skip all the logic below. Other orders
    /// update the order-to-reserve map and the snapshot cache first, even while RPC updates are
    /// active. Then the order's status history decides which SetOrder calls go out.
    /// </summary>
    private void OnOrderChanged(EntityChangedEventArgs<IOrder> obj)
    {
        if (SplittedOrdersBehavior.IsSplittedOrder(obj.Entity))
        {
            SplittedOrdersReserveObserver.HandleOrder(obj.Entity);
            return;
        }

        _lastOrder = obj.Entity;
        var reserveByLink = TryGetReserveByBindingOrderId(_lastOrder.Id);

        // Only the first mapping is kept; a later link of the same order to another reserve does
        // not overwrite it.
        if (reserveByLink != null && !_ordersReservesMap.Contains(_lastOrder.Id))
        {
            _ordersReservesMap.AddOrUpdate(_lastOrder.Id, reserveByLink.Id);
        }

        // The snapshot is taken only on first sight, so later events compare against the earlier
        // state.
        if (!_ordersChangeCache.Contains(obj.Entity.Id))
        {
            _ordersChangeCache.AddOrUpdate(obj.Entity.Id, obj.Entity);
        }

        if (RpcUpdateReserveActive)
            return;

        // Together with the sleep below, this blocks the notification thread for five seconds
        // before the order is processed.
        Thread.Sleep(3000);

        var order = obj.Entity;

        try
        {
            Thread.Sleep(2000);
            ReservesCache.CheckAndAdd(_lastReserve, _lastOrder);

            CheckForChangePrepay(order);

            // Falls back to ReservesCache when the host order has no reserve attached.
            var reserve = order.Reserve ?? ReservesCache.TryGetReserveByOrderId(order.Id);

            if (!_ordersByStatus.ContainsKey(order.Id))
            {
                // First sighting: the order is recorded as New and sent once, whatever its real
                // status.
                _ordersByStatus.Add(order.Id, OrderStatus.New);
                Order.SetOrder(order, reserve, false, false);
            }
            else
            {
                var statusCancelOrder = false;
                // A transition to Bill or Closed is sent once, because the stored status is
                // updated immediately. Every non-Bill transition with or without a reserve sends
                // the closing flag and sets statusCancelOrder.
                if (order.Status == OrderStatus.Bill || order.Status == OrderStatus.Closed)
                {
                    if (_ordersByStatus[order.Id] != order.Status)
                    {
                        _ordersByStatus[order.Id] = order.Status;
                        if (reserve != null && order.Status == OrderStatus.Bill)
                        {
                            Order.SetOrder(order, reserve, false, false);
                        }
                        else if (reserve != null && order.Status == OrderStatus.Closed)
                        {
                            Order.SetOrder(order, reserve, true, false);
                            statusCancelOrder = true;
                        }
                        else
                        {
                            Order.SetOrder(order, reserve, true, false);
                            statusCancelOrder = true;
                        }
                    }
                }

                // Deleted or closed orders leave the snapshot and status caches. With a reserve,
                // and no closing send in this call, the order is sent again and the reserve
                // dropped from ReservesCache. A deletion while the session is open also cancels
                // the reserve.
                if (order.Status == OrderStatus.Deleted || order.Status == OrderStatus.Closed)
                {
                    if (_ordersChangeCache.Contains(order.Id))
                    {
                        _ordersChangeCache.Delete(order.Id);
                    }

                    _ordersByStatus.Remove(order.Id);

                    if (reserve != null && statusCancelOrder == false)
                    {
                        ReservesCache.GetTimeReserve(order.Id);
                        Order.SetOrder(order, reserve);
                        if (order.Status == OrderStatus.Deleted && !CafeSessionClosed)
                        {
                            Reserves.Update(reserve, "cancel", DateTime.Now);
                            if (ReservesObjectCache.Contains(reserve.Id))
                            {
                                ReservesObjectCache.Delete(reserve.Id);
                            }
                        }

                        ReservesCache.DeleteReserve(order.Id);
                    }
                    else if (statusCancelOrder && order.Status == OrderStatus.Closed && order.WasPrepaid &&
                             order.Payments.Count == 0)
                    {
                        Order.SetOrder(order, reserve, false, true);
                        return;
                    }
                }

                // Reached for every known order that did not return above, so a status transition
                // results in a further send here.
                Order.SetOrder(order, reserve);
            }

            // compareOrder becomes true when any current table id differs from a cached table id.
            // For example, cached [T1] and current [T2] gives true, while cached [T1] and current
            // [T1] gives false. The snapshot is refreshed only when a reserve exists.
            if (_ordersChangeCache.TryGetById(order.Id, out var orderInCache))
            {
                var compareOrder = false;

                foreach (var table in orderInCache.Tables)
                {
                    if (order.Tables.Any(t => t.Id != table.Id))
                    {
                        compareOrder = true;
                    }
                }

                if (compareOrder && reserve != null)
                {
                    _ordersChangeCache.AddOrUpdate(order.Id, order);
                }
            }
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error($"Got {ex.GetType()} in {nameof(OnOrderChanged)}", ex);
        }
    }

    private void OnReserveChanged(EntityChangedEventArgs<IReserve> obj)
    {
        // Stored before the RPC check, so ReservesCache.CheckAndAdd always sees the latest
        // reserve.
        _lastReserve = obj.Entity;
        var reserve = obj.Entity;

        if (RpcUpdateReserveActive)
            return;

        var reserveStartedFromWaiter = ReserveStartedFromWaiter(reserve);

        SendUpdateByReserve(reserve, reserveStartedFromWaiter);
    }

    /// <summary>
    /// Sleeps two seconds, updates the caches and the order map, then looks for evidence in the
    /// waiter plugin's log. The evidence is a line containing this reserve id with its activate
    /// endpoint, while the last reserve is Closed. Any exception returns false.
    /// </summary>
    private Boolean ReserveStartedFromWaiter(IReserve reserve)
    {
        try
        {
            var reserveStartedFromWaiter = false;
            Thread.Sleep(2000);
            ReservesCache.CheckAndAdd(_lastReserve, _lastOrder);

            if (reserve.Order != null && !_ordersReservesMap.Contains(reserve.Order.Id))
            {
                _ordersReservesMap.AddOrUpdate(reserve.Order.Id, reserve.Id);
            }

            var path = Environment.CurrentDirectory + "\\Plugins";

            PluginContext.Log.Info($"Path to plugin - {path}");
            // && binds tighter than ||, so the EndsWith(".dll") test applies only to the
            // waiter.shared.dll branch.
            var directoriesWaiterServer = Directory.GetFiles(path ?? "", "*.*",
                SearchOption.AllDirectories).Where(d =>
                d.ToLower().Contains("waiterserver.dll") ||
                d.ToLower().Contains("waiter.shared.dll") && d.ToLower().EndsWith(".dll")).ToArray();
            if (directoriesWaiterServer.Length != 0)
            {
                PluginContext.Log.Info($"Path to Waiter - {directoriesWaiterServer[0]}");

                var splitWaiter = directoriesWaiterServer[0].Split('\\');

                // The folder that holds the first matched DLL gives the plugin name used in the
                // log file name.
                var dynamicNamePlugin = splitWaiter[splitWaiter.Length - 2];

                var configPath = PluginContext.Integration.GetConfigsDirectoryPath().Split('\\');

                var newPathLogWaiter = "";

                // Drops the last two path segments. For example, "C:\Data\Cfg\Plugin" splits into
                // four parts, and the loop keeps "C:\Data\".
                for (int i = 0; i < configPath.Length - 2; i++)
                {
                    newPathLogWaiter += configPath[i] + "\\";
                }
                PluginContext.Log.Info($"Path to log Waiter :: {newPathLogWaiter}");
                var filesWaiterLog = Directory.GetFiles(newPathLogWaiter ?? "", $"plugin-{dynamicNamePlugin}.log",
                    SearchOption.AllDirectories);
                System.IO.FileInfo file = new System.IO.FileInfo(filesWaiterLog[0] ?? "");

                Thread.Sleep(1000);
                if (filesWaiterLog.Length != 0)
                {
                    // FileShare.ReadWrite lets the file be read while its writer keeps it open.
                    using (var stream = new StreamReader(file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        var logs = stream.ReadToEnd().Split('\n');
                        PluginContext.Log.Info($"Start Check Log file Waiter :: {newPathLogWaiter}");
                        var matchedRows = logs.Where(row => row.Contains($"{reserve.Id}")).ToList();
                        reserveStartedFromWaiter = matchedRows.Any(s =>
                            s.Contains($"/api/v1/reserves/{reserve.Id}/activate") &&
                            _lastReserve.Status == ReserveStatus.Closed);
                        foreach (var r in matchedRows)
                        {
                            PluginContext.Log.Info(r ?? "");
                        }
                    }
                }

                PluginContext.Log.Info($"Result parse log - {reserveStartedFromWaiter}");
            }

            PluginContext.Log.Info($"Status is cancel, result find info about guest come = {reserveStartedFromWaiter}");

            return reserveStartedFromWaiter;
        }
        catch (Exception e)
        {
            PluginContext.Log.Error(e.Message ?? "");
            return false;
        }
    }

    /// <summary>
    /// A closed reserve with a cancel reason, not activated through the waiter, runs
    /// ReserveController and sends a cancel only if ReservesCache does not hold it. Otherwise, a
    /// started reserve with an order, a waiter activation, or a closed uncancelled reserve during
    /// an open session counts as arrival. Any other change is sent as a plain update unless the
    /// session is closed.
    /// </summary>
    private void SendUpdateByReserve(IReserve reserve, bool reserveStartedFromWaiter)
    {
        try
        {
            if (reserve.Status == ReserveStatus.Closed && !reserveStartedFromWaiter)
            {
                if (reserve.CancelReason != null)
                {
                    // The controller is constructed only for the side effects of its constructor;
                    // the instance is not kept.
                    new ReserveController(reserve, SetOrderCache);
                    Thread.Sleep(500);
                    if (!ReservesCache.IsExistReserve(reserve.Id))
                        Reserves.Update(reserve, "cancel", DateTime.Now);
                    return;
                }
            }

            if (reserve.Status == ReserveStatus.Started && reserve.Order != null ||
                reserveStartedFromWaiter || reserve.Status == ReserveStatus.Closed && reserve.CancelReason == null &&
                !CafeSessionClosed)
            {
                Reserves.Update(reserve, "come");
                if (reserve.Order != null)
                {
                    // Arrival removes the object cache entry stored under the order's id.
                    if (ReservesObjectCache.Contains(reserve.Order.Id))
                        ReservesObjectCache.Delete(reserve.Order.Id);
                }
            }
            else if (!CafeSessionClosed)
                Reserves.Update(reserve);
        }
        catch (Exception e)
        {
            PluginContext.Log.Error($"error in OnReserveChanged {e}");
        }
    }

    public void PluginSettingsButtonCallback((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
    {
        try
        {
            // Both values are asked one after the other, prefilled with the saved ones; a cancelled
            // dialog leaves the settings as they are.
            var configUrl = ConfigService.ConfigManager.GetParameter<string>(PluginConfigHelper.ConfigServerUrlParameterName);
            var configToken = ConfigService.ConfigManager.GetParameter<string>(PluginConfigHelper.ConfigTokenParameterName);
            // Any result other than StringInputDialogResult, such as a cancelled dialog, makes the
            // pattern fail and the method returns without saving.
            if (!(tuple.viewManager.ShowExtendedKeyboardDialog(PluginConfigHelper.ConfigServerUrlParameterName, configUrl.Value,
                    false, int.MaxValue, false, false, false, false) is StringInputDialogResult newUrl) ||
                !(tuple.viewManager.ShowExtendedKeyboardDialog(PluginConfigHelper.ConfigTokenParameterName, configToken.Value,
                    false, int.MaxValue, false, false, false, false) is StringInputDialogResult newToken))
                return;

            configUrl.Value = newUrl.Result;
            configToken.Value = newToken.Result;
            // The values are saved locally, the new URL and token are reported to the host, and a
            // reboot is requested so the new connection settings take effect.
            ConfigService.ConfigManager.SaveParametersToJson();
            OnConfigChangedFromInstance?.Invoke(this, new InstanceConfigurations
            {
                Main = new Dictionary<string, object>
                {
                    { PluginConfigHelper.ConfigServerUrlParameterName, newUrl.Result },
                    { PluginConfigHelper.ConfigTokenParameterName, newToken.Result }
                }
            });
            OnRequestRebootFromInstance?.Invoke(this, true);
        }
        catch (Exception e)
        {
            PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(PluginSettingsButtonCallback)}", e);
            tuple.viewManager.ShowErrorPopup(Resource.DordevioPluginSettingsInternalErrorMessage);
        }
    }

    public static void StartWsButtonHandler(IViewManager viewManager, IReceiptPrinter receiptPrinter)
    {
        StartWs();
    }

    /// <summary>
    /// Stores the result of WebSocketLogic.GetInstance in _webSocket; RestartWs uses GetNewInstance
    /// instead.
    /// </summary>
    private static void StartWs()
    {
        _webSocket = WebSocketLogic.GetInstance();
    }

    private static void RestartWsButtonHandler((IViewManager, IReceiptPrinter) obj)
    {
        RestartWs();
    }

    public static void RestartWs()
    {
        _webSocket = WebSocketLogic.GetNewInstance();
    }   

    /// <summary>
    /// Passes the session's user list straight to GetStaffMethod, without the waiter filter and
    /// ping check used in SendStaff.
    /// </summary>
    private void OnUserSessionChanged(IReadOnlyList<IUser> list)
    {
        GetStaff.GetStaffMethod(list);
    }

    public static void SetTables(IViewManager viewManager, IReceiptPrinter receiptPrinter)
    {
        // Passes _webSocket as it currently stands, which is null if neither StartWs nor RestartWs
        // has run.
        SetTables setTables = new SetTables(_webSocket);
        setTables.SetTablesMethod();
    }

    /// <summary>
    /// Disposing the composite unregisters every notification, payment system, handler and the
    /// waiter web server; a remoting exception during teardown is swallowed. The launcher is told
    /// once everything is disposed.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _subscriptions?.Dispose();
        }
        catch (System.Runtime.Remoting.RemotingException ex)
        {
        }

        // Raised after disposal, even when the teardown hit a remoting exception.
        OnInstanceDisposed?.Invoke(this, EventArgs.Empty);
    }
}
