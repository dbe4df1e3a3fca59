// Stands in for the front (the cashier program) as the plugin sees it: the restaurant read from the
// data file, its state in memory, and the SDK's IOperationService working on that state, with the
// log, messages, integration directories and PluginContext set up for the plugin. Every change of an
// order or a reserve is a new snapshot, published as OrderChanged/ReserveChanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class FrontMessage
    {
        public DateTime Time { get; set; }

        // "notification", "warning" or "error".
        public string Kind { get; set; }

        public string Text { get; set; }

        public string Source { get; set; }

        public override string ToString() => Time.ToString("HH:mm:ss") + " " + Kind + " [" + Source + "] " + Text;
    }

    public sealed partial class Front : IOperationService, IDisposable
    {
        private readonly object _sync = new object();
        private readonly object _outputSync = new object();
        private readonly Dictionary<Guid, Order> _orders = new Dictionary<Guid, Order>();
        private readonly List<Guid> _orderIds = new List<Guid>();
        private readonly Dictionary<Guid, Reserve> _reserves = new Dictionary<Guid, Reserve>();
        private readonly List<Guid> _reserveIds = new List<Guid>();
        private readonly List<Client> _clients = new List<Client>();
        private readonly Dictionary<Product, decimal> _stopList = new Dictionary<Product, decimal>();
        private readonly Dictionary<string, string> _customData = new Dictionary<string, string>();
        private readonly List<FrontMessage> _messages = new List<FrontMessage>();
        private readonly List<string> _logLines = new List<string>();
        private readonly List<StringBuilder> _captures = new List<StringBuilder>();
        private readonly List<IPaymentProcessor> _paymentSystems = new List<IPaymentProcessor>();
        private readonly List<(string caption, Action<(IViewManager, IReceiptPrinter)> callback)> _pluginMenuButtons =
            new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        private readonly List<(string caption, Action<(IOrder, IOperationService, IViewManager)> callback)> _orderEditButtons =
            new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();

        private HostRestaurant _restaurant;
        private TerminalSettings _terminal;
        private TerminalsGroup _terminalsGroup;
        private List<Section> _sections;
        private List<Table> _tables;
        private List<ProductGroup> _productGroups;
        private List<Product> _products;
        private List<PaymentType> _paymentTypes;
        private List<DiscountType> _discountTypes;
        private List<User> _users;
        private User _cashier;
        private IScreen _screen = new MainScreen();
        private int _nextOrderNumber = 1;
        private StreamWriter _logFile;

        // runFolder: where the plugin's data and configs directories and the log file go (default: run
        // beside the program); dataFile: the restaurant (default: front.json beside the program);
        // pluginPath: PluginInstance.dll (default: the data file's pluginPath, else the plugin's build
        // output found above the current or the program's directory).
        public Front(string runFolder = null, string dataFile = null, string pluginPath = null)
        {
            RunFolder = Path.GetFullPath(runFolder ?? Path.Combine(AppContext.BaseDirectory, "run"));
            DataFile = Path.GetFullPath(dataFile ?? Path.Combine(AppContext.BaseDirectory, "front.json"));
            PluginPath = pluginPath;
            Notifications = new NotificationService(this);
            View = new ViewManager(this);
            Printer = new ReceiptPrinter();
            Launcher = new Launcher(this);
        }

        public string RunFolder { get; }

        public string DataFile { get; }

        public string PluginPath { get; private set; }

        public string DataDirectory { get; private set; }

        public string ConfigsDirectory { get; private set; }

        public string LogFile => Path.Combine(RunFolder, "front.log");

        // Print to the console too (the tests may turn it off; Execute returns the text either way).
        public bool Echo { get; set; } = true;

        public Launcher Launcher { get; }

        // What the launcher hands to the plugin on OnNeedConfigInstance (ConfigUrl, ConfigToken).
        public Dictionary<string, object> InstanceConfiguration { get; private set; } = new Dictionary<string, object>();

        public IScreen CurrentScreen => _screen;

        public IReadOnlyList<IOrder> Orders
        {
            get
            {
                lock (_sync)
                {
                    return _orderIds.Where(_orders.ContainsKey).Select(id => (IOrder)_orders[id]).ToList();
                }
            }
        }

        public IReadOnlyList<IReserve> Reserves
        {
            get
            {
                lock (_sync)
                {
                    return _reserveIds.Select(id => (IReserve)_reserves[id]).ToList();
                }
            }
        }

        public IReadOnlyList<IClient> Clients
        {
            get
            {
                lock (_sync)
                {
                    return _clients.ToList();
                }
            }
        }

        public IReadOnlyList<FrontMessage> Messages
        {
            get
            {
                lock (_outputSync)
                {
                    return _messages.ToList();
                }
            }
        }

        public IReadOnlyList<string> LogLines
        {
            get
            {
                lock (_outputSync)
                {
                    return _logLines.ToList();
                }
            }
        }

        public IReadOnlyList<string> PaymentSystemKeys
        {
            get
            {
                lock (_sync)
                {
                    return _paymentSystems.Select(p => p.PaymentSystemKey).ToList();
                }
            }
        }

        public IReadOnlyList<string> OrderEditButtons
        {
            get
            {
                lock (_sync)
                {
                    return _orderEditButtons.Select(b => b.caption).ToList();
                }
            }
        }

        internal IReadOnlyList<string> PluginMenuButtons
        {
            get
            {
                lock (_sync)
                {
                    return _pluginMenuButtons.Select(b => b.caption).ToList();
                }
            }
        }

        internal NotificationService Notifications { get; }

        internal ViewManager View { get; }

        internal ReceiptPrinter Printer { get; }

        internal User Cashier => _cashier;

        // Reads the data file, prepares the run folder and PluginContext, loads the plugin and calls Init.
        public void Start()
        {
            Load();
            Directory.CreateDirectory(RunFolder);
            DataDirectory = Path.Combine(RunFolder, DataDirectory);
            ConfigsDirectory = Path.Combine(RunFolder, ConfigsDirectory);
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(ConfigsDirectory);
            _logFile = new StreamWriter(LogFile, true, new UTF8Encoding(false)) { AutoFlush = true };
            PluginContext.Initialize(this, Notifications, new PluginLog(this), new Integration(this), reason => Launcher.RequestShutdown(reason));
            Print("[front] " + _restaurant.Name + ", " + _terminal.Name + "; run folder " + RunFolder);
            Print("[front] log file " + LogFile);
            PluginPath = Path.GetFullPath(PluginPath ?? FindPlugin());
            Launcher.Load(PluginPath);
            Launcher.Start();
        }

        public bool WaitIdle(TimeSpan timeout) => Notifications.WaitIdle(timeout);

        public void QueueAnswer(string answer) => View.QueueAnswer(answer);

        public IOrder FindOrder(Guid id)
        {
            lock (_sync)
            {
                return _orders.TryGetValue(id, out var order) ? order : null;
            }
        }

        public IOrder FindOrder(int number)
        {
            lock (_sync)
            {
                return _orderIds.Where(_orders.ContainsKey).Select(id => _orders[id]).LastOrDefault(o => o.Number == number);
            }
        }

        public IReserve FindReserve(Guid id)
        {
            lock (_sync)
            {
                return _reserves.TryGetValue(id, out var reserve) ? reserve : null;
            }
        }

        public void Dispose()
        {
            Launcher.Unload("the front closes");
            _logFile?.Dispose();
            _logFile = null;
        }

        // Writes a line to the console (when Echo), the log file and the output of the running commands.
        public void Print(string text)
        {
            lock (_outputSync)
            {
                foreach (var capture in _captures)
                {
                    capture.AppendLine(text);
                }

                if (Echo)
                {
                    Console.WriteLine(text);
                }

                _logFile?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
            }
        }

        // What the front itself reports (failures of subscribers, of the plugin's calls, of the launcher).
        internal void Report(string text)
        {
            lock (_outputSync)
            {
                _logLines.Add(text);
            }

            Print(text);
        }

        internal void AddLog(string level, string text)
        {
            var line = "[log " + level + "] " + text;
            lock (_outputSync)
            {
                _logLines.Add(line);
            }

            Print(line);
        }

        // Runs a change under the state lock; its copies become the current state and are published.
        internal T Edit<T>(Func<Change, T> apply)
        {
            lock (_sync)
            {
                var change = new Change(this);
                var result = apply(change);
                Commit(change);
                return result;
            }
        }

        internal void Edit(Action<Change> apply)
        {
            Edit(change =>
            {
                apply(change);
                return 0;
            });
        }

        internal Order NewOrder(Guid id, IEnumerable<ITable> tables)
        {
            return new Order(this)
            {
                Id = id,
                Number = _nextOrderNumber++,
                Status = OrderStatus.New,
                OpenTime = DateTime.Now,
                TableList = TablesOf(tables)
            };
        }

        internal List<Table> TablesOf(IEnumerable<ITable> tables)
        {
            return tables.Select(t => _tables.FirstOrDefault(x => x.Id == t.Id) ?? throw new InvalidOperationException("Table " + t.Id + " not found."))
                .ToList();
        }

        internal Product ProductOf(IProduct product)
        {
            return _products.FirstOrDefault(p => p.Id == product?.Id) ?? throw new InvalidOperationException("Product " + product?.Id + " not found.");
        }

        internal PaymentType PaymentTypeOf(IPaymentType paymentType)
        {
            return _paymentTypes.FirstOrDefault(p => p.Id == paymentType?.Id)
                ?? throw new InvalidOperationException("Payment type " + paymentType?.Id + " not found.");
        }

        internal DiscountType DiscountTypeOf(IDiscountType discountType)
        {
            return _discountTypes.FirstOrDefault(d => d.Id == discountType?.Id)
                ?? throw new InvalidOperationException("Discount type " + discountType?.Id + " not found.");
        }

        internal IPaymentProcessor PaymentSystemOf(IPaymentType paymentType)
        {
            var key = (paymentType as PaymentType)?.PaymentSystemKey;
            lock (_sync)
            {
                return key == null ? null : _paymentSystems.LastOrDefault(p => p.PaymentSystemKey == key);
            }
        }

        internal void SetScreen(IScreen screen)
        {
            _screen = screen;
            Print("[front] screen: " + screen);
            Notifications.ScreenChanged.Publish(screen);

            // A cashier acts on a screen only once it shows: the next command waits for its subscribers.
            Notifications.ScreenChanged.WaitDelivered(TimeSpan.FromSeconds(5));
        }

        // Drops what the plugin registered (its notifications, payment systems and buttons).
        internal void DropRegistrations()
        {
            Notifications.Clear();
            lock (_sync)
            {
                _paymentSystems.Clear();
                _pluginMenuButtons.Clear();
                _orderEditButtons.Clear();
            }
        }

        internal Action<(IViewManager, IReceiptPrinter)> PluginMenuButton(string caption)
        {
            lock (_sync)
            {
                return _pluginMenuButtons.LastOrDefault(b => b.caption == caption).callback;
            }
        }

        internal List<(string caption, Action<(IOrder, IOperationService, IViewManager)> callback)> OrderEditButtonList()
        {
            lock (_sync)
            {
                return _orderEditButtons.ToList();
            }
        }

        private void Commit(Change change)
        {
            foreach (var pair in change.Orders)
            {
                pair.Value.Recalculate();
                if (change.RemovedOrders.Contains(pair.Key))
                {
                    _orders.Remove(pair.Key);
                    continue;
                }

                if (!_orders.ContainsKey(pair.Key) && !_orderIds.Contains(pair.Key))
                {
                    _orderIds.Add(pair.Key);
                }

                _orders[pair.Key] = pair.Value;
            }

            foreach (var pair in change.Reserves)
            {
                if (!_reserves.ContainsKey(pair.Key))
                {
                    _reserveIds.Add(pair.Key);
                }

                _reserves[pair.Key] = pair.Value;
            }

            foreach (var pair in change.Orders)
            {
                var eventType = change.RemovedOrders.Contains(pair.Key) ? EntityEventType.Removed
                    : change.NewOrders.Contains(pair.Key) ? EntityEventType.New : EntityEventType.Changed;
                Notifications.OrderChanged.Publish(new EntityChangedEventArgs<IOrder>(pair.Value, eventType));
            }

            foreach (var pair in change.Reserves)
            {
                var eventType = change.NewReserves.Contains(pair.Key) ? EntityEventType.New : EntityEventType.Changed;
                Notifications.ReserveChanged.Publish(new EntityChangedEventArgs<IReserve>(pair.Value, eventType));
            }
        }

        private string FindPlugin()
        {
            var relative = Path.Combine("src", "bin", "Debug", "net48", "PluginInstance.dll");
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var directory = new DirectoryInfo(start); directory != null; directory = directory.Parent)
                {
                    var candidate = Path.Combine(directory.FullName, relative);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            throw new FileNotFoundException("The plugin's build output (" + relative + ") was not found above the current directory or the program; "
                + "build src/PluginInstance.csproj or pass --plugin PATH.");
        }

        // ---- The restaurant from the data file ----

        private void Load()
        {
            var data = JObject.Parse(File.ReadAllText(DataFile)).ToObject<FrontData>();
            _restaurant = new HostRestaurant { Name = data.Restaurant.Name, ShortNameForGui = data.Restaurant.Currency };
            _terminal = new TerminalSettings { Name = data.Terminal.Name, IsMainTerminal = data.Terminal.IsMainTerminal };
            _terminalsGroup = new TerminalsGroup { Name = data.TerminalsGroup.Name, PriceCategory = new PriceCategory { Name = data.TerminalsGroup.PriceCategory } };
            _terminalsGroup.PointsOfSale.AddRange(data.TerminalsGroup.PointsOfSale.Select(p => new PointOfSale { Id = p.Id, Name = p.Name }));
            _sections = new List<Section>();
            _tables = new List<Table>();
            foreach (var sectionData in data.Sections)
            {
                var section = new Section { Id = sectionData.Id, Name = sectionData.Name };
                foreach (var tableData in sectionData.Tables)
                {
                    var table = new Table { Id = tableData.Id, Number = tableData.Number, Section = section };
                    section.TableList.Add(table);
                    _tables.Add(table);
                }

                _sections.Add(section);
            }

            _productGroups = data.ProductGroups.Select(g => new ProductGroup { Id = g.Id, Name = g.Name }).ToList();
            foreach (var groupData in data.ProductGroups.Where(g => g.Parent.HasValue))
            {
                _productGroups.First(g => g.Id == groupData.Id).Parent = _productGroups.First(g => g.Id == groupData.Parent);
            }

            _products = data.Products.Select(p => new Product
            {
                Id = p.Id,
                Name = p.Name,
                Price = p.Price,
                Description = p.Description,
                IsCompound = p.Compound,
                Group = _productGroups.FirstOrDefault(g => g.Id == p.Group),
                PointOfSale = _terminalsGroup.PointsOfSale.FirstOrDefault(s => s.Id == p.PointOfSale) ?? _terminalsGroup.PointsOfSale.FirstOrDefault()
            }).ToList();
            foreach (var productData in data.Products)
            {
                _products.First(p => p.Id == productData.Id).SimpleModifiers.AddRange(productData.SimpleModifiers.Select(m => new SimpleModifier
                {
                    Product = _products.First(p => p.Id == m.Product),
                    MinimumAmount = m.Min,
                    MaximumAmount = m.Max,
                    DefaultAmount = m.Default
                }));
            }

            _paymentTypes = data.PaymentTypes.Select(p => new PaymentType
            {
                Id = p.Id,
                Name = p.Name,
                PaymentSystemKey = p.PaymentSystemKey,
                IsEnabled = p.IsEnabled,
                CanBeExternalProcessed = p.CanBeExternalProcessed,
                CanDisplayChange = p.CanDisplayChange,
                OpenCashDrawerOnPay = p.OpenCashDrawerOnPay,
                PrintCheque = p.PrintCheque
            }).ToList();
            _discountTypes = data.DiscountTypes.Select(d => new DiscountType
            {
                Id = d.Id,
                Name = d.Name,
                IsActive = d.IsActive,
                DiscountByFlexibleSum = d.DiscountByFlexibleSum,
                CanApplySelectively = d.CanApplySelectively,
                CanApplyManually = d.CanApplyManually
            }).ToList();
            _users = data.Users.Select(u => new User
            {
                Id = u.Id,
                FirstName = u.FirstName,
                LastName = u.LastName,
                Pin = u.Pin,
                Type = u.Waiter ? UserType.Waiter : 0,
                IsSessionOpen = u.SessionOpen
            }).ToList();
            _cashier = _users.FirstOrDefault(u => u.Id == data.Cashier) ?? _users.First();
            _clients.AddRange(data.Clients.Select(c => new Client
            {
                Id = c.Id,
                Name = c.Name,
                Surname = c.Surname,
                CardNumber = c.Card,
                PhoneList = c.Phone == null ? new List<Phone>() : new List<Phone> { new Phone { Value = c.Phone, IsMain = true } },
                EmailList = c.Email == null ? new List<Email>() : new List<Email> { new Email { Value = c.Email, IsMain = true } },
                BirthDate = c.BirthDate,
                Gender = c.Gender
            }));
            foreach (var reserveData in data.Reserves)
            {
                Edit(change =>
                {
                    var reserve = change.AddReserve(new Reserve(this)
                    {
                        Id = reserveData.Id,
                        ClientEntity = _clients.First(c => c.Id == reserveData.Client),
                        TableList = reserveData.Tables.Select(TableByNumber).ToList(),
                        EstimatedStartTime = DateTime.Now.AddMinutes(reserveData.StartInMinutes),
                        Duration = TimeSpan.FromMinutes(reserveData.DurationMinutes),
                        GuestsCount = reserveData.Guests,
                        Comment = reserveData.Comment ?? string.Empty,
                        ShouldRemind = reserveData.Remind,
                        IsBanquet = reserveData.Banquet
                    });
                    if (reserveData.Items.Count > 0)
                    {
                        var order = change.CreateOrder(Guid.NewGuid(), reserve.TableList);
                        order.ReserveId = reserve.Id;
                        order.IsBanquetOrder = reserve.IsBanquet;
                        order.Customers.Add(reserve.ClientEntity.Id);
                        Change.AddGuest(order, reserve.ClientEntity.Name);
                        foreach (var item in reserveData.Items)
                        {
                            change.AddProductItem(order, Guid.NewGuid(), _products.First(p => p.Id == item.Product), item.Amount, null, null);
                        }

                        reserve.OrderId = order.Id;
                    }
                });
            }

            foreach (var entry in data.StopList)
            {
                _stopList[_products.First(p => p.Id == entry.Product)] = entry.Amount;
            }

            DataDirectory = data.Directories.Data;
            ConfigsDirectory = data.Directories.Configs;
            InstanceConfiguration = data.InstanceConfiguration;
            PluginPath ??= data.PluginPath == null ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(DataFile), data.PluginPath));
        }

        internal Table TableByNumber(int number)
        {
            return _tables.FirstOrDefault(t => t.Number == number) ?? throw new InvalidOperationException("No table number " + number + ".");
        }

        // ---- IOperationService: host, terminal, authentication and edits ----

        public IHostRestaurant GetHostRestaurant() => _restaurant;

        public ITerminalSettings GetHostTerminalSettings() => _terminal;

        public ITerminalsGroup GetHostTerminalsGroup() => _terminalsGroup;

        /// <summary>
        /// The terminalsGroup argument is ignored here and the host group's points of sale always
        /// come back, unlike the SDK, where the points of sale of the group passed in are returned.
        /// </summary>
        public IReadOnlyList<IPointOfSale> GetTerminalsGroupPointsOfSale(ITerminalsGroup terminalsGroup) => _terminalsGroup.PointsOfSale;

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = _users.FirstOrDefault(u => u.Pin == pin) ?? throw new InvalidOperationException("No user has the pin \"" + pin + "\".");
            return new Credentials { User = user };
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            return ((EditSession)editSession).Submit();
        }

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager currentView)> editor)
        {
            var order = (_screen as OrderEditScreen)?.Order;
            if (order != null)
            {
                editor((order, this, View));
            }
        }

        // ---- Reserves ----

        public IReadOnlyList<IReserve> GetReserves() => Reserves;

        public IReserve GetReserveById(Guid reserveId)
        {
            return FindReserve(reserveId) ?? throw new InvalidOperationException("Reserve " + reserveId + " not found.");
        }

        public IReserve TryGetReserveById(Guid reserveId) => FindReserve(reserveId);

        public IReserve CreateBanquet(DateTime estimatedStartTime, string comment, IClient client, IEnumerable<ITable> tables, ICredentials credentials)
        {
            return NewReserve(estimatedStartTime, comment, client, tables, true);
        }

        public IReserve CreateReserve(DateTime estimatedStartTime, string comment, IClient client, IEnumerable<ITable> tables, ICredentials credentials)
        {
            return NewReserve(estimatedStartTime, comment, client, tables, false);
        }

        public void CancelReserve(IReserve reserve, ReserveCancelReason cancelReason, ICredentials credentials)
        {
            Edit(change =>
            {
                var entity = change.Reserve(reserve);
                entity.Status = ReserveStatus.Closed;
                entity.CancelReason = cancelReason;
            });
        }

        internal IReserve NewReserve(DateTime estimatedStartTime, string comment, IClient client, IEnumerable<ITable> tables, bool isBanquet)
        {
            var tableList = tables.ToList();
            return Edit(change => change.AddReserve(new Reserve(this)
            {
                Id = Guid.NewGuid(),
                ClientEntity = _clients.FirstOrDefault(c => c.Id == client?.Id),
                TableList = TablesOf(tableList),
                EstimatedStartTime = estimatedStartTime,
                Duration = TimeSpan.FromHours(2),
                GuestsCount = 1,
                Comment = comment ?? string.Empty,
                IsBanquet = isBanquet
            }));
        }

        // ---- Orders, external data, custom data ----

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            return Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeClosed || o.Status != OrderStatus.Closed)).ToList();
        }

        public IOrder GetOrderById(Guid orderId)
        {
            return FindOrder(orderId) ?? throw new InvalidOperationException("Order " + orderId + " not found.");
        }

        public IOrder TryGetOrderById(Guid orderId) => FindOrder(orderId);

        public void CancelBill(IOrder order, ICredentials credentials)
        {
            Edit(change =>
            {
                var entity = change.Order(order);
                if (entity.Status != OrderStatus.Bill)
                {
                    throw new InvalidOperationException("Order " + entity.Number + " is not billed.");
                }

                entity.Status = OrderStatus.New;
            });
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            return FindOrder(order.Id)?.TryGetOrderExternalDataByKey(key);
        }

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
        {
            // In this stub the isPublic flag is dropped and only the key and value are stored,
            // whereas the SDK keeps whether the external data is public.
            Edit(change => change.Order(order).ExternalData[key] = value);
        }

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials)
        {
            Edit(change => change.Order(order).ExternalData.Remove(key));
        }

        public void AddOrUpdateCustomData(string key, string value)
        {
            lock (_sync)
            {
                _customData[key] = value;
            }
        }

        public string TryGetCustomData(string key)
        {
            lock (_sync)
            {
                return _customData.TryGetValue(key, out var value) ? value : null;
            }
        }

        public void TryRemoveCustomData(string key)
        {
            lock (_sync)
            {
                _customData.Remove(key);
            }
        }

        // ---- Payments ----

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => _paymentTypes;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey)
        {
            return _paymentTypes.Where(p => p.IsEnabled && p.PaymentSystemKey == paymentSystemKey).ToList();
        }

        public IPaymentType TryGetPaymentTypeById(Guid paymentTypeId) => _paymentTypes.FirstOrDefault(p => p.Id == paymentTypeId);

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            lock (_sync)
            {
                _paymentSystems.Add(paymentProcessor);
            }

            Print("[front] payment system registered: " + paymentProcessor.PaymentSystemKey + " (" + paymentProcessor.PaymentSystemName + ")");
            return new Unsubscriber(() =>
            {
                lock (_sync)
                {
                    _paymentSystems.Remove(paymentProcessor);
                }
            });
        }

        /// <summary>
        /// The pointOfSale argument is not used by this stub when it adds the item, unlike the SDK,
        /// which takes it into account for the payment.
        /// </summary>
        public IPaymentItem AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order,
            ICredentials credentials, IPointOfSale pointOfSale = null)
        {
            var item = new PaymentItem
            {
                Id = Guid.NewGuid(),
                TypeEntity = PaymentTypeOf(paymentType),
                Sum = sum,
                CustomData = additionalData?.CustomData
            };
            Edit(change => change.Order(order).PaymentList.Add(item));
            return Payment(order.Id, item.Id);
        }

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Edit(change => Payment(change.Order(order), paymentItem).Sum = sum);
        }

        public void ChangePreliminaryPaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Edit(change => Payment(change.Order(order), paymentItem).Sum = sum);
        }

        /// <summary>
        /// Here pointOfSale and context are ignored: PayExternally always uses the group's first
        /// point of sale and a new PaymentDataContext, unlike the SDK, which uses the ones passed
        /// in.
        /// </summary>
        public void ProcessPrepay(IOrder order, IPaymentItem paymentItem, ICredentials credentials, IPointOfSale pointOfSale = null,
            IPaymentDataContext context = null)
        {
            if (paymentItem == null)
            {
                throw new ArgumentNullException(nameof(paymentItem));
            }

            PayExternally(GetOrderById(order.Id), paymentItem);
            Edit(change =>
            {
                var item = Payment(change.Order(order), paymentItem);
                item.IsPrepay = true;
                item.Processed = true;
            });
            Print("[front] prepay " + paymentItem.Sum + " (" + paymentItem.Type.Name + ") processed for order " + order.Number);
        }

        internal IPaymentItem Payment(Guid orderId, Guid paymentId)
        {
            return (FindOrder(orderId) as Order)?.PaymentList.FirstOrDefault(p => p.Id == paymentId);
        }

        private static PaymentItem Payment(Order order, IPaymentItem paymentItem)
        {
            return order.PaymentList.FirstOrDefault(p => p.Id == paymentItem?.Id) ?? throw new InvalidOperationException("Payment item not found.");
        }

        // Lets the plugin's payment system of the item's type pay it (its exception stops the payment).
        internal void PayExternally(IOrder order, IPaymentItem item)
        {
            var processor = PaymentSystemOf(item.Type);
            if (processor == null)
            {
                return;
            }

            Print("[front] " + processor.PaymentSystemKey + ": Pay " + item.Sum);
            processor.Pay(item.Sum, order, item, Guid.NewGuid(), PointOfSaleOf(order), _cashier, this, Printer, View, new PaymentDataContext());
        }

        internal IPointOfSale PointOfSaleOf(IOrder order) => _terminalsGroup.PointsOfSale.FirstOrDefault();

        // ---- Discounts ----

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _discountTypes;

        public IDiscountType TryGetDiscountTypeById(Guid discountTypeId) => _discountTypes.FirstOrDefault(d => d.Id == discountTypeId);

        public void AddFlexibleSumDiscount(decimal discountSum, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            var type = DiscountTypeOf(discountType);
            Edit(change =>
            {
                var entity = change.Order(order);
                var discount = entity.DiscountList.FirstOrDefault(d => d.Type == type);
                if (discount == null)
                {
                    entity.DiscountList.Add(new OrderDiscount { Type = type, Sum = discountSum });
                }
                else
                {
                    discount.Sum = discountSum;
                    discount.ItemSums = null;
                }
            });
        }

        public void ChangeSelectiveDiscount(IEnumerable<(Guid orderItemId, decimal discountSum)> discountSums, IOrder order, IDiscountType discountType,
            ICredentials credentials)
        {
            var type = DiscountTypeOf(discountType);
            var sums = discountSums.ToList();
            Edit(change =>
            {
                var entity = change.Order(order);
                var discount = entity.DiscountList.FirstOrDefault(d => d.Type == type);
                if (discount == null)
                {
                    discount = new OrderDiscount { Type = type };
                    entity.DiscountList.Add(discount);
                }

                discount.ItemSums = sums.GroupBy(s => s.orderItemId).ToDictionary(g => g.Key, g => g.Sum(s => s.discountSum));
                discount.Sum = discount.ItemSums.Values.Sum();
            });
        }

        // ---- Messages and buttons ----

        public void AddNotificationMessage(string message, string source) => AddMessage("notification", message, source);

        /// <summary>
        /// Both timeout overloads in this stub drop the timeout and record the message just as the
        /// overloads without one do, whereas the front shows such a message only for the given
        /// time.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan timeout) => AddMessage("notification", message, source);

        public void AddErrorMessage(string message, string source) => AddMessage("error", message, source);

        public void AddErrorMessage(string message, string source, TimeSpan timeout) => AddMessage("error", message, source);

        public void AddWarningMessage(string message, string source) => AddMessage("warning", message, source);

        private void AddMessage(string kind, string message, string source)
        {
            lock (_outputSync)
            {
                _messages.Add(new FrontMessage { Time = DateTime.Now, Kind = kind, Text = message, Source = source });
            }

            Print("[message " + kind + "] " + source + ": " + message);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback)
        {
            var entry = (caption, callback);
            lock (_sync)
            {
                _pluginMenuButtons.Add(entry);
            }

            return new Unsubscriber(() =>
            {
                lock (_sync)
                {
                    _pluginMenuButtons.Remove(entry);
                }
            });
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback,
            string iconGeometryPath)
        {
            var entry = (caption, callback);
            lock (_sync)
            {
                _orderEditButtons.Add(entry);
            }

            return new Unsubscriber(() =>
            {
                lock (_sync)
                {
                    _orderEditButtons.Remove(entry);
                }
            });
        }

        // ---- Staff, halls and tables ----

        public IReadOnlyList<IUser> GetUsers() => _users;

        public UserFullName GetUserFullName(IUser user)
        {
            var entity = _users.FirstOrDefault(u => u.Id == user?.Id) ?? throw new InvalidOperationException("User not found.");
            return new UserFullName(entity.FirstName, entity.LastName);
        }

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => _sections;

        public IReadOnlyList<ITable> GetTables() => _tables;

        public ITable TryGetTableById(Guid tableId) => _tables.FirstOrDefault(t => t.Id == tableId);

        internal IReadOnlyList<User> Users => _users;

        // ---- Products and the stop list ----

        public IProduct GetProductById(Guid productId)
        {
            return TryGetProductById(productId) ?? throw new InvalidOperationException("Product " + productId + " not found.");
        }

        public IProduct TryGetProductById(Guid productId) => _products.FirstOrDefault(p => p.Id == productId);

        public IReadOnlyList<IProduct> GetActiveProducts() => _products;

        /// <summary>
        /// Whatever scale is passed, this stub returns an empty list, unlike the SDK, which returns
        /// the sizes of that scale.
        /// </summary>
        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) => Array.Empty<IProductSize>();

        public IReadOnlyList<IProductGroup> GetProductGroups() => _productGroups;

        public IProductGroup TryGetProductGroupById(Guid productGroupId) => _productGroups.FirstOrDefault(g => g.Id == productGroupId);

        public IProductGroup TryGetParentByProductGroup(IProductGroup productGroup)
        {
            return _productGroups.FirstOrDefault(g => g.Id == productGroup?.Id)?.Parent;
        }

        public Dictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts()
        {
            lock (_sync)
            {
                return _stopList.ToDictionary(p => new ProductAndSize(p.Key, null), p => p.Value);
            }
        }

        internal IReadOnlyList<Product> Products => _products;

        internal void ChangeStopList(Product product, decimal? amount)
        {
            lock (_sync)
            {
                if (amount.HasValue)
                {
                    _stopList[product] = amount.Value;
                }
                else
                {
                    _stopList.Remove(product);
                }
            }

            Notifications.StopListProductsRemainingAmountsChanged.Publish(EventArgs.Empty);
        }

        // ---- Order items ----

        public IOrderProductItem AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, IProductSize size = null,
            ICredentials credentials = null, OrderItemCourse course = OrderItemCourse.EMPTYVALUE, decimal? price = null)
        {
            var id = Guid.NewGuid();
            var entity = ProductOf(product);
            // The size argument is never passed on, so in this stub the item is always added
            // without a size, unlike the SDK, which adds it with the size given.
            Edit(change => change.AddProductItem(change.Order(order), id, entity, amount, guest, price).Course = course);
            return (FindOrder(order.Id) as Order)?.ItemList.OfType<ProductItem>().FirstOrDefault(i => i.Id == id);
        }

        public void ChangeOrderItemComment(string comment, IOrder order, IOrderCookingItemStub orderItem, ICredentials credentials)
        {
            Edit(change => Change.Item(change.Order(order), orderItem).Comment = new ItemComment { Comment = comment });
        }

        // ---- Clients ----

        public IClient GetClientById(Guid clientId)
        {
            lock (_sync)
            {
                return _clients.FirstOrDefault(c => c.Id == clientId) ?? throw new InvalidOperationException("Client " + clientId + " not found.");
            }
        }

        public IReadOnlyList<IClient> SearchClients(string searchValue, ICredentials credentials, SearchType searchType, ClientFields searchFields)
        {
            lock (_sync)
            {
                // The searchType and searchFields arguments are ignored and only clients with a
                // phone exactly equal to searchValue match, unlike the SDK, which searches the
                // given fields in the given way.
                return _clients.Where(c => c.PhoneList.Any(p => p.Value == searchValue)).ToList();
            }
        }

        public IClient CreateClient(Guid clientId, string name, IEnumerable<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            var client = new Client
            {
                Id = clientId,
                Name = name,
                CardNumber = cardNumber,
                PhoneList = (phones ?? Enumerable.Empty<PhoneDto>()).Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }).ToList()
            };
            lock (_sync)
            {
                if (_clients.Any(c => c.Id == clientId))
                {
                    throw new InvalidOperationException("Client " + clientId + " already exists.");
                }

                _clients.Add(client);
            }

            Print("[front] client created: " + client + " " + string.Join(", ", client.PhoneList.Select(p => p.Value)) + " card " + cardNumber);
            return client;
        }

        public void ChangeClientName(string name, IClient client, ICredentials credentials)
        {
            lock (_sync)
            {
                ClientOf(client).Name = name;
            }
        }

        public void ChangeClientSurname(string surname, IClient client, ICredentials credentials)
        {
            lock (_sync)
            {
                ClientOf(client).Surname = surname;
            }
        }

        public void ChangeClientEmails(IEnumerable<EmailDto> emails, IClient client, ICredentials credentials)
        {
            var list = emails.Select(e => new Email { Value = e.EmailValue, Comment = e.Comment, IsMain = e.IsMain }).ToList();
            lock (_sync)
            {
                ClientOf(client).EmailList = list;
            }
        }

        public bool AddClientToOrder(IOrder order, IClient client, ICredentials credentials)
        {
            var entity = ClientOf(client);
            Edit(change =>
            {
                var orderEntity = change.Order(order);
                if (!orderEntity.Customers.Contains(entity.Id))
                {
                    orderEntity.Customers.Add(entity.Id);
                }
            });
            return true;
        }

        public void RemoveOrderClient(IOrder order, IClient client, ICredentials credentials)
        {
            Edit(change => change.Order(order).Customers.Remove(client.Id));
        }

        private Client ClientOf(IClient client)
        {
            return _clients.FirstOrDefault(c => c.Id == client?.Id) ?? throw new InvalidOperationException("Client " + client?.Id + " not found.");
        }

        // ---- The plugin's log and directories ----

        private sealed class PluginLog : ILogService
        {
            private readonly Front _front;

            public PluginLog(Front front)
            {
                _front = front;
            }

            public void Info(string message) => _front.AddLog("INFO", message);

            public void Warn(string message) => _front.AddLog("WARN", message);

            public void Error(string message) => _front.AddLog("ERROR", message);

            public void Error(string message, Exception exception) => _front.AddLog("ERROR", message + Environment.NewLine + exception);

            public void Error(Exception exception) => _front.AddLog("ERROR", exception?.ToString());
        }

        private sealed class Integration : IIntegrationService
        {
            private readonly Front _front;

            public Integration(Front front)
            {
                _front = front;
            }

            public string GetDataStorageDirectoryPath() => _front.DataDirectory;

            public string GetConfigsDirectoryPath() => _front.ConfigsDirectory;
        }

        // ---- The data file ----

        private sealed class FrontData
        {
            public RestaurantData Restaurant { get; set; }

            public TerminalData Terminal { get; set; }

            public TerminalsGroupData TerminalsGroup { get; set; }

            public List<SectionData> Sections { get; set; } = new List<SectionData>();

            public List<GroupData> ProductGroups { get; set; } = new List<GroupData>();

            public List<ProductData> Products { get; set; } = new List<ProductData>();

            public List<PaymentTypeData> PaymentTypes { get; set; } = new List<PaymentTypeData>();

            public List<DiscountTypeData> DiscountTypes { get; set; } = new List<DiscountTypeData>();

            public List<UserData> Users { get; set; } = new List<UserData>();

            public Guid? Cashier { get; set; }

            public List<ClientData> Clients { get; set; } = new List<ClientData>();

            public List<ReserveData> Reserves { get; set; } = new List<ReserveData>();

            public List<StopListData> StopList { get; set; } = new List<StopListData>();

            public DirectoriesData Directories { get; set; } = new DirectoriesData();

            public Dictionary<string, object> InstanceConfiguration { get; set; } = new Dictionary<string, object>();

            public string PluginPath { get; set; }
        }

        private sealed class RestaurantData
        {
            public string Name { get; set; }

            public string Currency { get; set; }
        }

        private sealed class TerminalData
        {
            public string Name { get; set; }

            public bool IsMainTerminal { get; set; }
        }

        private sealed class TerminalsGroupData
        {
            public string Name { get; set; }

            public string PriceCategory { get; set; }

            public List<NamedData> PointsOfSale { get; set; } = new List<NamedData>();
        }

        private class NamedData
        {
            public Guid Id { get; set; }

            public string Name { get; set; }
        }

        private sealed class SectionData : NamedData
        {
            public List<TableData> Tables { get; set; } = new List<TableData>();
        }

        private sealed class TableData
        {
            public Guid Id { get; set; }

            public int Number { get; set; }
        }

        private sealed class GroupData : NamedData
        {
            public Guid? Parent { get; set; }
        }

        private sealed class ProductData : NamedData
        {
            public decimal Price { get; set; }

            public Guid? Group { get; set; }

            public Guid? PointOfSale { get; set; }

            public string Description { get; set; }

            public bool Compound { get; set; }

            public List<ModifierData> SimpleModifiers { get; set; } = new List<ModifierData>();
        }

        private sealed class ModifierData
        {
            public Guid Product { get; set; }

            public int Min { get; set; }

            public int Max { get; set; }

            public int Default { get; set; }
        }

        private sealed class PaymentTypeData : NamedData
        {
            public string PaymentSystemKey { get; set; }

            public bool IsEnabled { get; set; } = true;

            public bool CanBeExternalProcessed { get; set; }

            public bool CanDisplayChange { get; set; }

            public bool OpenCashDrawerOnPay { get; set; }

            public bool PrintCheque { get; set; }
        }

        private sealed class DiscountTypeData : NamedData
        {
            public bool IsActive { get; set; }

            public bool DiscountByFlexibleSum { get; set; }

            public bool CanApplySelectively { get; set; }

            public bool CanApplyManually { get; set; }
        }

        private sealed class UserData
        {
            public Guid Id { get; set; }

            public string FirstName { get; set; }

            public string LastName { get; set; }

            public string Pin { get; set; }

            public bool Waiter { get; set; }

            public bool SessionOpen { get; set; }
        }

        private sealed class ClientData
        {
            public Guid Id { get; set; }

            public string Name { get; set; }

            public string Surname { get; set; }

            public string Phone { get; set; }

            public string Card { get; set; }

            public string Email { get; set; }

            public DateTime? BirthDate { get; set; }

            public Gender Gender { get; set; }
        }

        private sealed class ReserveData
        {
            public Guid Id { get; set; }

            public Guid Client { get; set; }

            public List<int> Tables { get; set; } = new List<int>();

            public int StartInMinutes { get; set; }

            public int DurationMinutes { get; set; }

            public int Guests { get; set; }

            public string Comment { get; set; }

            public bool Remind { get; set; }

            public bool Banquet { get; set; }

            public List<ItemData> Items { get; set; } = new List<ItemData>();
        }

        private sealed class ItemData
        {
            public Guid Product { get; set; }

            public decimal Amount { get; set; }
        }

        private sealed class StopListData
        {
            public Guid Product { get; set; }

            public decimal Amount { get; set; }
        }

        private sealed class DirectoriesData
        {
            public string Data { get; set; } = "data";

            public string Configs { get; set; } = "configs";
        }
    }
}
