// Stands in for what a cashier does on the front, and for what the front does around it: typed
// commands (one a line; Execute returns what was printed while the command ran) that open screens,
// take orders, bill, pay, close, split, storno and delete them, handle reserves and banquets, sessions,
// the stop list and the dialogs' answers, and raise the notifications a real front raises for each step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;

namespace FrontHost
{
    public sealed partial class Front
    {
        public const string Help = @"Commands (<order>: number or id; <reserve>: R1.. as in 'show reserves', or id; <tables>: 1 or 1,2;
<item>: product[*amount][+modifier[*amount]], e.g. coffee*2+syrup; names may be abbreviated; quote names with spaces):
  menu                              list the plugin menu      menu <n|caption>   press a plugin menu button
  order new <tables> [<item>..] [origin=NAME]                 a new order, opened on its edit screen
  order add <order> <item>..        add items                 order edit <order> open its edit screen
  order button <order> [caption]    press an order edit screen button (default DordeVio)
  order card <order> <track>        slide a card on the order's edit screen
  order bill <order>                bill (prints the bill cheque)
  order payscreen <order>           go to the payment screen
  order pay <order> <payment type> [sum] [prepay]             add a payment (the cashier's way)
  order close <order> [payment type] bill, payment screen and pay as far as missing, close (prints the cash cheque)
  order delete|split|storno|show <order>                      split: by the products' cash registers
  reserve new <client> <tables> [in=MIN] [guests=N] [duration=MIN] [comment=TEXT]
  banquet new <client> <tables> [in=MIN] [guests=N] [duration=MIN] [comment=TEXT] [<item>..]
  reserve change <reserve> [in=MIN] [guests=N] [duration=MIN] [comment=TEXT] [tables=1,2] [remind=yes|no]
  reserve start|close <reserve>     reserve cancel <reserve> [refused|notcame]
  session open|close                the cafe session          user <first name> open|close   a user's session
  stoplist <product> <amount|remove>
  answer <text>                     queue a dialog answer: chooser index or caption, yes/no, phone:+7..,
                                    card:TRACK, barcode:CODE, text:TEXT (plain text too); answer clear
  screen main                       back to the order list
  show orders|reserves|clients|messages [N]|log [N]|menu|screen|answers|stoplist|systems|data <order>
  wait <seconds>                    wait idle [seconds]       wait until every notification is handled
  plugin stop|start|restart         unload (Dispose) / load a new instance and Init / both
  help                              quit";

        // Runs one command line and returns what was printed while it ran (by any thread).
        public string Execute(string line)
        {
            var capture = new StringBuilder();
            lock (_outputSync)
            {
                _captures.Add(capture);
                _logFile?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " > " + line);
            }

            try
            {
                var words = Tokenize(line);
                if (words.Count > 0)
                {
                    Run(words);
                }
            }
            catch (CommandException exception)
            {
                Print("error: " + exception.Message);
            }
            catch (Exception exception)
            {
                Report("[front] the command failed: " + exception);
            }
            finally
            {
                lock (_outputSync)
                {
                    _captures.Remove(capture);
                }
            }

            lock (_outputSync)
            {
                return capture.ToString();
            }
        }

        private void Run(List<string> words)
        {
            var verb = words[0].ToLowerInvariant();
            var args = words.Skip(1).ToList();
            switch (verb)
            {
                case "help":
                    Print(Help);
                    break;
                case "menu":
                    Menu(args);
                    break;
                case "order":
                    OrderCommand(args);
                    break;
                case "reserve":
                case "banquet":
                    ReserveCommand(verb, args);
                    break;
                case "session":
                    CafeSession(Arg(args, 0, "open or close"));
                    break;
                case "user":
                    UserSession(args);
                    break;
                case "stoplist":
                    StopList(args);
                    break;
                case "answer":
                    if (args.Count == 1 && args[0].Equals("clear", StringComparison.OrdinalIgnoreCase))
                    {
                        View.ClearAnswers();
                        Print("[front] answers cleared");
                    }
                    else
                    {
                        var answer = string.Join(" ", args);
                        View.QueueAnswer(answer);
                        Print("[front] answer queued: " + answer);
                    }

                    break;
                case "screen":
                    SetScreen(new MainScreen());
                    break;
                case "show":
                    Show(args);
                    break;
                case "wait":
                    Wait(args);
                    break;
                case "plugin":
                    PluginCommand(Arg(args, 0, "stop, start or restart"));
                    break;
                default:
                    throw new CommandException("unknown command \"" + words[0] + "\" (help lists them)");
            }
        }

        // ---- The plugin menu and the plugin itself ----

        private void Menu(List<string> args)
        {
            var captions = Launcher.MenuCaptions;
            if (args.Count == 0)
            {
                Print("plugin menu:" + (captions.Count == 0 ? " (empty)" : string.Empty));
                for (var i = 0; i < captions.Count; i++)
                {
                    Print("  " + (i + 1) + ") " + captions[i]);
                }

                return;
            }

            var text = string.Join(" ", args);
            var caption = int.TryParse(text, out var index) && index >= 1 && index <= captions.Count
                ? captions[index - 1]
                : Match(captions, text, c => c, "plugin menu button");
            Print("[front] plugin menu: " + caption);
            Launcher.Press(caption);
        }

        private void PluginCommand(string what)
        {
            switch (what.ToLowerInvariant())
            {
                case "stop":
                    Launcher.Unload("stopped from the front");
                    break;
                case "start":
                    if (Launcher.IsLoaded)
                    {
                        throw new CommandException("the plugin runs already");
                    }

                    Launcher.Start();
                    break;
                case "restart":
                    Launcher.Restart("restarted from the front");
                    break;
                default:
                    throw new CommandException("plugin stop, start or restart");
            }
        }

        // ---- Orders ----

        private void OrderCommand(List<string> args)
        {
            var what = Arg(args, 0, "what to do with an order").ToLowerInvariant();
            if (what == "new")
            {
                NewOrder(args.Skip(1).ToList());
                return;
            }

            var order = OrderRef(Arg(args, 1, "an order"));
            var rest = args.Skip(2).ToList();
            switch (what)
            {
                case "add":
                    if (rest.Count == 0)
                    {
                        throw new CommandException("order add <order> <item>..");
                    }

                    if (order.Status != OrderStatus.New)
                    {
                        throw new CommandException("order " + order.Number + " is " + order.Status + "; only a new order takes items");
                    }

                    Edit(change =>
                    {
                        var entity = change.Order(order);
                        foreach (var item in rest)
                        {
                            AddItem(change, entity, item);
                        }
                    });
                    PrintOrder(order.Id);
                    break;
                case "edit":
                    OpenEditScreen(order);
                    break;
                case "button":
                    PressOrderButton(order, rest.Count > 0 ? string.Join(" ", rest) : "DordeVio");
                    break;
                case "card":
                    SlideCard(order, Arg(rest, 0, "the card track"));
                    break;
                case "bill":
                    Bill(order);
                    break;
                case "payscreen":
                    PaymentScreen(order);
                    break;
                case "pay":
                    var type = PaymentTypeRef(Arg(rest, 0, "a payment type"));
                    var prepay = rest.Skip(1).Any(w => w.Equals("prepay", StringComparison.OrdinalIgnoreCase));
                    var sumWord = rest.Skip(1).FirstOrDefault(w => !w.Equals("prepay", StringComparison.OrdinalIgnoreCase));
                    AddPayment(order, type, sumWord == null ? (decimal?)null : Number(sumWord), prepay);
                    PrintOrder(order.Id);
                    break;
                case "close":
                    CloseOrder(order, rest.Count > 0 ? PaymentTypeRef(string.Join(" ", rest)) : _paymentTypes.First());
                    break;
                case "delete":
                    DeleteOrder(order);
                    break;
                case "split":
                    SplitOrder(order);
                    break;
                case "storno":
                    Storno(order);
                    break;
                case "show":
                    PrintOrder(order.Id, true);
                    break;
                default:
                    throw new CommandException("unknown order command \"" + what + "\"");
            }
        }

        private void NewOrder(List<string> args)
        {
            var tables = Tables(Arg(args, 0, "tables"));
            var origin = Option(args, "origin");
            var items = args.Skip(1).Where(a => !a.Contains('=')).ToList();
            var order = Edit(change =>
            {
                var entity = change.CreateOrder(Guid.NewGuid(), tables);
                entity.OriginName = origin;
                Change.AddGuest(entity, "Guest 1");
                foreach (var item in items)
                {
                    AddItem(change, entity, item);
                }

                return entity;
            });
            PrintOrder(order.Id);
            OpenEditScreen(FindOrder(order.Id));
        }

        // product[*amount][+modifier[*amount]]..
        private void AddItem(Change change, Order order, string text)
        {
            var parts = text.Split('+');
            var (product, amount) = ProductAmount(parts[0]);
            if (product.IsCompound)
            {
                if (parts.Length > 1)
                {
                    throw new CommandException(product.Name + " takes no modifiers here");
                }

                // A compound product goes in as a single item with no components, and this stub
                // refuses any modifiers on it. In the real front, a compound item is built from a
                // primary component and can carry modifiers.
                order.ItemList.Add(new CompoundItem
                {
                    Id = Guid.NewGuid(),
                    Amount = amount,
                    GuestEntity = order.GuestList.FirstOrDefault(),
                    PointOfSale = product.PointOfSale,
                    ProductEntity = product
                });
                return;
            }

            var item = change.AddProductItem(order, Guid.NewGuid(), product, amount, null, null);
            foreach (var part in parts.Skip(1))
            {
                var (modifier, modifierAmount) = ProductAmount(part);
                if (product.SimpleModifiers.All(m => m.Product.Id != modifier.Id))
                {
                    throw new CommandException(modifier.Name + " is not a modifier of " + product.Name);
                }

                item.Modifiers.Add(new ModifierItem { Id = Guid.NewGuid(), ProductEntity = modifier, Amount = modifierAmount });
            }
        }

        private (Product product, decimal amount) ProductAmount(string text)
        {
            var star = text.IndexOf('*');
            var product = Match(_products, star < 0 ? text : text.Substring(0, star), p => p.Name, "product", p => p.Id.ToString());
            return (product, star < 0 ? 1m : Number(text.Substring(star + 1)));
        }

        private void OpenEditScreen(IOrder order)
        {
            order = FindOrder(order.Id);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
            {
                throw new CommandException("order " + order.Number + " is " + order.Status + "; its edit screen does not open");
            }

            if (!(_screen is OrderEditScreen edit && edit.OrderId == order.Id))
            {
                SetScreen(new OrderEditScreen(this, order.Id));
            }
        }

        private void PressOrderButton(IOrder order, string caption)
        {
            var buttons = OrderEditButtonList();
            if (buttons.Count == 0)
            {
                throw new CommandException("the order edit screen has no plugin buttons");
            }

            var button = Match(buttons, caption, b => b.caption, "order edit screen button");
            OpenEditScreen(order);
            Print("[front] order edit screen button \"" + button.caption + "\" pressed on order " + order.Number);
            button.callback((FindOrder(order.Id), this, View));
        }

        private void SlideCard(IOrder order, string track)
        {
            OpenEditScreen(order);
            Print("[front] card slid on order " + order.Number + ": " + track);
            var results = Notifications.OrderEditCardSlided.Invoke((new CardInputDialogResult(track), FindOrder(order.Id), this, View));
            Print("[front] card slide handled by a plugin: " + (results.Any(r => r) ? "yes" : "no") + " (" + results.Count + " subscriber(s))");
        }

        private bool Bill(IOrder order)
        {
            order = FindOrder(order.Id);
            if (order.Status != OrderStatus.New)
            {
                throw new CommandException("order " + order.Number + " is " + order.Status + ", not New");
            }

            if (!Before(() => Notifications.BeforeOrderBill.Raise((order, _cashier, this, View)), "the bill"))
            {
                return false;
            }

            Edit(change => change.Order(order).Status = OrderStatus.Bill);
            var markups = Notifications.BillChequePrinting.Invoke(order.Id).Where(c => c?.AfterFooter != null).Select(c => c.AfterFooter);
            PrintCheque("bill cheque", order.Id, markups);
            return true;
        }

        private bool PaymentScreen(IOrder order)
        {
            order = FindOrder(order.Id);
            if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
            {
                throw new CommandException("order " + order.Number + " is " + order.Status);
            }

            if (!Before(() => Notifications.NavigatingToPaymentScreen.Raise((order, PointOfSaleOf(order), this, View, new NavigatingToPaymentScreenContext())),
                    "the move to the payment screen"))
            {
                return false;
            }

            SetScreen(new OrderPayScreen(this, order.Id));
            PrintOrder(order.Id);
            return true;
        }

        // A payment added by the cashier: the payment system of its type collects data first, then is
        // told the payment was added; a prepay is processed at once.
        private bool AddPayment(IOrder order, PaymentType type, decimal? sum, bool prepay)
        {
            var entity = (Order)FindOrder(order.Id);
            var processor = PaymentSystemOf(type);
            var context = new PaymentDataContext();
            var paymentSum = sum ?? Math.Max(0m, entity.ResultSum - entity.PaidSum);
            if (processor != null)
            {
                try
                {
                    Print("[front] " + processor.PaymentSystemKey + ": CollectData");
                    processor.CollectData(order.Id, type.Id, _cashier, Printer, View, context);
                }
                catch (Exception exception)
                {
                    Print("[front] payment refused by " + processor.PaymentSystemName + ": " + exception.GetType().Name + ": " + exception.Message);
                    return false;
                }
            }

            var item = new PaymentItem { Id = Guid.NewGuid(), TypeEntity = type, Sum = paymentSum, IsPrepay = prepay };
            Edit(change => change.Order(order).PaymentList.Add(item));
            Print("[front] payment added to order " + entity.Number + ": " + type.Name + " " + Money(paymentSum) + (prepay ? " (prepay)" : string.Empty));
            if (processor != null)
            {
                try
                {
                    Print("[front] " + processor.PaymentSystemKey + ": OnPaymentAdded");
                    processor.OnPaymentAdded(FindOrder(order.Id), Payment(order.Id, item.Id), _cashier, this, Printer, View, context);
                }
                catch (Exception exception)
                {
                    Print("[front] the payment failed in " + processor.PaymentSystemName + ": " + exception.GetType().Name + ": " + exception.Message
                        + "; the payment item is removed");
                    Edit(change => change.Order(order).PaymentList.RemoveAll(p => p.Id == item.Id));
                    return false;
                }
            }

            if (prepay)
            {
                try
                {
                    ProcessPrepay(FindOrder(order.Id), Payment(order.Id, item.Id), null);
                }
                catch (Exception exception)
                {
                    Print("[front] the prepay failed: " + exception.GetType().Name + ": " + exception.Message);
                    return false;
                }
            }

            return true;
        }

        private void CloseOrder(IOrder order, PaymentType type)
        {
            order = FindOrder(order.Id);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
            {
                throw new CommandException("order " + order.Number + " is " + order.Status);
            }

            if (order.Status == OrderStatus.New && !Bill(order))
            {
                return;
            }

            if (!(_screen is OrderPayScreen pay && pay.OrderId == order.Id) && !PaymentScreen(order))
            {
                return;
            }

            var entity = (Order)FindOrder(order.Id);
            if (entity.ResultSum > entity.PaidSum && !AddPayment(entity, type, entity.ResultSum - entity.PaidSum, false))
            {
                return;
            }

            entity = (Order)FindOrder(order.Id);
            if (entity.ResultSum > entity.PaidSum)
            {
                Print("[front] order " + entity.Number + " is not paid in full: " + Money(entity.PaidSum) + " of " + Money(entity.ResultSum));
                return;
            }

            foreach (var item in entity.PaymentList.Where(p => !p.Processed && p.Status != PaymentStatus.Cancelled).ToList())
            {
                try
                {
                    PayExternally(entity, item);
                }
                catch (Exception exception)
                {
                    Print("[front] the payment " + item.TypeEntity.Name + " " + Money(item.Sum) + " failed: " + exception.GetType().Name + ": " + exception.Message
                        + "; the order stays open");
                    return;
                }
            }

            Edit(change =>
            {
                var closed = change.Order(order);
                closed.PaymentList.ForEach(p => p.Processed = true);
                closed.Status = OrderStatus.Closed;
                closed.CloseTime = DateTime.Now;
                if (closed.ReserveId.HasValue && FindReserve(closed.ReserveId.Value)?.Status == ReserveStatus.Started)
                {
                    change.Reserve(closed.ReserveId.Value).Status = ReserveStatus.Closed;
                }
            });
            Print("[front] order " + entity.Number + " closed");
            var markups = Notifications.CashChequePrinting.Invoke(order.Id).Where(c => c?.AfterCheque != null).Select(c => c.AfterCheque);
            PrintCheque("cash cheque", order.Id, markups);
            SetScreen(new MainScreen());
        }

        private void DeleteOrder(IOrder order)
        {
            order = FindOrder(order.Id);
            if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
            {
                throw new CommandException("order " + order.Number + " is " + order.Status);
            }

            if (!Before(() => Notifications.BeforeDeleteOrder.Raise((order, _cashier, View)), "the deletion"))
            {
                return;
            }

            Edit(change => change.Order(order).Status = OrderStatus.Deleted);
            Print("[front] order " + order.Number + " deleted");
            if (_screen is OrderEditScreen edit && edit.OrderId == order.Id || _screen is OrderPayScreen pay && pay.OrderId == order.Id)
            {
                SetScreen(new MainScreen());
            }
        }

        // The items go to new orders, one for each cash register (point of sale) of their products;
        // the source order is removed.
        private void SplitOrder(IOrder order)
        {
            order = FindOrder(order.Id);
            if (order.Status != OrderStatus.New && order.Status != OrderStatus.Bill)
            {
                throw new CommandException("order " + order.Number + " is " + order.Status);
            }

            var groups = ((Order)order).ItemList.Where(i => !i.Deleted).GroupBy(i => i.PointOfSale).ToList();
            if (groups.Count < 2)
            {
                throw new CommandException("the items of order " + order.Number + " are all on one cash register");
            }

            var ids = Edit(change =>
            {
                var source = change.Order(order);
                var created = new List<Guid>();
                foreach (var group in groups)
                {
                    var part = change.CreateOrder(Guid.NewGuid(), source.TableList);
                    part.Status = source.Status;
                    part.OriginName = source.OriginName;
                    part.Customers.AddRange(source.Customers);
                    part.GuestList.AddRange(source.GuestList);
                    foreach (var pair in source.ExternalData)
                    {
                        part.ExternalData[pair.Key] = pair.Value;
                    }

                    var itemIds = group.Select(i => i.Id).ToList();
                    part.ItemList.AddRange(source.ItemList.Where(i => itemIds.Contains(i.Id)).Select(i => i.Clone()));
                    part.DiscountList.AddRange(source.DiscountList.Where(d => d.ItemSums != null).Select(d =>
                    {
                        var copy = d.Clone();
                        copy.ItemSums = copy.ItemSums.Where(s => itemIds.Contains(s.Key)).ToDictionary(s => s.Key, s => s.Value);
                        return copy;
                    }).Where(d => d.ItemSums.Count > 0));
                    created.Add(part.Id);
                    Print("[front] order " + part.Number + " made for " + group.Key + ": " + string.Join(", ", group.Select(i => i.Caption)));
                }

                change.RemovedOrders.Add(source.Id);
                Notifications.OrderSplittedByCashRegisters.Publish((order, created.ToArray(), _cashier));
                return created;
            });
            Print("[front] order " + order.Number + " split by cash registers into " + string.Join(", ", ids.Select(id => FindOrder(id).Number)));
            if (_screen is OrderEditScreen || _screen is OrderPayScreen)
            {
                SetScreen(new MainScreen());
            }
        }

        // A closed order is reversed by a new closed order with the opposite amounts and payments.
        private void Storno(IOrder order)
        {
            var source = (Order)FindOrder(order.Id);
            if (source.Status != OrderStatus.Closed)
            {
                throw new CommandException("order " + source.Number + " is " + source.Status + ", not Closed");
            }

            foreach (var item in source.PaymentList.Where(p => p.Processed))
            {
                var processor = PaymentSystemOf(item.Type);
                if (processor != null)
                {
                    Print("[front] " + processor.PaymentSystemKey + ": ReturnPayment " + item.Sum);
                    processor.ReturnPayment(item.Sum, source.Id, item.TypeEntity.Id, Guid.NewGuid(), PointOfSaleOf(source), _cashier, Printer, View,
                        new PaymentDataContext());
                }
            }

            var created = Edit(change =>
            {
                var reversal = change.CreateOrder(Guid.NewGuid(), source.TableList);
                reversal.StornoOf = source.Id;
                reversal.Customers.AddRange(source.Customers);
                reversal.GuestList.AddRange(source.GuestList);
                foreach (var pair in source.ExternalData)
                {
                    reversal.ExternalData[pair.Key] = pair.Value;
                }

                var newIds = source.ItemList.ToDictionary(i => i.Id, i => Guid.NewGuid());
                reversal.ItemList.AddRange(source.ItemList.Select(i =>
                {
                    var copy = i.Clone();
                    copy.Id = newIds[i.Id];
                    copy.Amount = -copy.Amount;
                    return copy;
                }));
                reversal.DiscountList.AddRange(source.DiscountList.Select(d => new OrderDiscount
                {
                    Type = d.Type,
                    Sum = -d.Sum,
                    ItemSums = source.AppliedDiscounts.First(a => a.Discount == d).DiscountSumByOrderItemId
                        .ToDictionary(p => newIds[p.Key], p => -p.Value)
                }));
                reversal.PaymentList.AddRange(source.PaymentList.Select(p =>
                {
                    var copy = p.Clone();
                    copy.Id = Guid.NewGuid();
                    copy.Sum = -copy.Sum;
                    return copy;
                }));
                reversal.Status = OrderStatus.Closed;
                reversal.CloseTime = DateTime.Now;
                return reversal;
            });
            Print("[front] order " + source.Number + " reversed by order " + created.Number);
            Notifications.OrderStorned.Publish((source, created.Id, _cashier));
        }

        // Calls a "before" notification; an exception from a subscriber aborts the operation.
        private bool Before(Action raise, string what)
        {
            try
            {
                raise();
                return true;
            }
            catch (Exception exception)
            {
                Print("[front] " + what + " is aborted by a plugin: " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        private void PrintCheque(string kind, Guid orderId, IEnumerable<XElement> markups)
        {
            var order = (Order)FindOrder(orderId);
            // The cheque is written to the command output as one line of items and the total,
            // followed by each plugin's markup as XML text. Nothing goes to a printer, unlike the
            // real front, which prints the cheque on its cheque printer.
            Print("[cheque] " + kind + " of order " + order.Number + ": " + string.Join("; ", order.ItemList.Where(i => !i.Deleted)
                .Select(i => i.Caption + " x" + Amount(i.Amount) + " " + Money(i.FullSum + i.ModifiersSum - i.DiscountSum))) + "; total " + Money(order.ResultSum));
            var any = false;
            foreach (var markup in markups)
            {
                any = true;
                Print("[cheque] markup added by a plugin:" + Environment.NewLine + markup);
            }

            if (!any)
            {
                Print("[cheque] no markup added by a plugin");
            }
        }

        // ---- Reserves and banquets ----

        private void ReserveCommand(string verb, List<string> args)
        {
            var what = Arg(args, 0, "what to do").ToLowerInvariant();
            if (what == "new")
            {
                NewReserve(verb == "banquet", args.Skip(1).ToList());
                return;
            }

            if (verb == "banquet")
            {
                throw new CommandException("banquet new ...; the other commands are 'reserve ...'");
            }

            var reserve = ReserveRef(Arg(args, 1, "a reserve"));
            var rest = args.Skip(2).ToList();
            switch (what)
            {
                case "change":
                    ChangeReserve(reserve, rest);
                    break;
                case "start":
                    var session = new EditSession(this);
                    var stub = session.ActivateReserve(reserve);
                    if (reserve.Order == null || reserve.Order.Guests.Count == 0)
                    {
                        session.AddOrderGuest(reserve.Client?.Name ?? "Guest 1", stub);
                    }

                    var order = session.Submit().Get(stub);
                    Print("[front] reserve " + ReserveName(reserve) + " started, order " + order.Number);
                    break;
                case "close":
                    Edit(change => change.Reserve(reserve).Status = ReserveStatus.Closed);
                    Print("[front] reserve " + ReserveName(reserve) + " closed");
                    break;
                case "cancel":
                    var reason = rest.Count > 0 && rest[0].StartsWith("not", StringComparison.OrdinalIgnoreCase)
                        ? ReserveCancelReason.ClientNotAppeared
                        : ReserveCancelReason.ClientRefused;
                    CancelReserve(reserve, reason, null);
                    Print("[front] reserve " + ReserveName(reserve) + " cancelled: " + reason);
                    break;
                default:
                    throw new CommandException("unknown reserve command \"" + what + "\"");
            }
        }

        private void NewReserve(bool banquet, List<string> args)
        {
            var client = ClientRef(Arg(args, 0, "a client"));
            var tables = Tables(Arg(args, 1, "tables"));
            var options = args.Skip(2).ToList();
            var items = options.Where(a => !a.Contains('=')).ToList();
            if (items.Count > 0 && !banquet)
            {
                throw new CommandException("only a banquet takes items");
            }

            var reserve = Edit(change =>
            {
                var entity = change.AddReserve(new Reserve(this)
                {
                    Id = Guid.NewGuid(),
                    ClientEntity = client,
                    TableList = tables,
                    IsBanquet = banquet,
                    EstimatedStartTime = DateTime.Now.AddMinutes((double)Number(Option(options, "in") ?? "60")),
                    Duration = TimeSpan.FromMinutes((double)Number(Option(options, "duration") ?? "120")),
                    GuestsCount = (int)Number(Option(options, "guests") ?? "2"),
                    Comment = Option(options, "comment") ?? string.Empty
                });
                if (items.Count > 0)
                {
                    var order = change.CreateOrder(Guid.NewGuid(), tables);
                    order.ReserveId = entity.Id;
                    order.IsBanquetOrder = true;
                    order.Customers.Add(client.Id);
                    Change.AddGuest(order, client.Name);
                    foreach (var item in items)
                    {
                        AddItem(change, order, item);
                    }

                    entity.OrderId = order.Id;
                }

                return entity;
            });
            Print("[front] " + (banquet ? "banquet" : "reserve") + " " + ReserveName(reserve) + " made");
            PrintReserve(reserve);
        }

        private void ChangeReserve(IReserve reserve, List<string> options)
        {
            if (options.Count == 0)
            {
                throw new CommandException("reserve change <reserve> [in=MIN] [guests=N] [duration=MIN] [comment=TEXT] [tables=1,2] [remind=yes|no]");
            }

            Edit(change =>
            {
                var entity = change.Reserve(reserve);
                foreach (var option in options)
                {
                    var equals = option.IndexOf('=');
                    if (equals < 0)
                    {
                        throw new CommandException("expected name=value, got \"" + option + "\"");
                    }

                    var value = option.Substring(equals + 1);
                    switch (option.Substring(0, equals).ToLowerInvariant())
                    {
                        case "in":
                            entity.EstimatedStartTime = DateTime.Now.AddMinutes((double)Number(value));
                            break;
                        case "guests":
                            entity.GuestsCount = (int)Number(value);
                            break;
                        case "duration":
                            entity.Duration = TimeSpan.FromMinutes((double)Number(value));
                            break;
                        case "comment":
                            entity.Comment = value;
                            break;
                        case "tables":
                            entity.TableList = Tables(value);
                            break;
                        case "remind":
                            entity.ShouldRemind = value.StartsWith("y", StringComparison.OrdinalIgnoreCase) || value == "true";
                            break;
                        default:
                            throw new CommandException("unknown reserve field \"" + option + "\"");
                    }
                }
            });
            PrintReserve(FindReserve(reserve.Id));
        }

        // ---- Sessions and the stop list ----

        private void CafeSession(string what)
        {
            switch (what.ToLowerInvariant())
            {
                case "open":
                    // Only the notification is published and no session state is kept here, so
                    // later commands run the same whether the session was opened or closed. The
                    // real front opens or closes the cafe session itself.
                    Print("[front] cafe session opening");
                    Notifications.CafeSessionOpening.Publish(_cashier);
                    break;
                case "close":
                    Print("[front] cafe session closing");
                    Notifications.CafeSessionClosing.Publish(_cashier);
                    break;
                default:
                    throw new CommandException("session open or close");
            }
        }

        private void UserSession(List<string> args)
        {
            var user = Match(_users, Arg(args, 0, "a user"), u => u.FirstName, "user", u => u.LastName);
            var open = Arg(args, 1, "open or close").Equals("open", StringComparison.OrdinalIgnoreCase);
            lock (_sync)
            {
                user.IsSessionOpen = open;
            }

            Print("[front] " + user + ": session " + (open ? "opened" : "closed"));
            Notifications.UserSessionChanged.Publish(new List<IUser> { user });
        }

        private void StopList(List<string> args)
        {
            var product = Match(_products, Arg(args, 0, "a product"), p => p.Name, "product");
            var amount = Arg(args, 1, "an amount or remove");
            ChangeStopList(product, amount.Equals("remove", StringComparison.OrdinalIgnoreCase) ? (decimal?)null : Number(amount));
            Print("[front] stop list: " + product.Name + " " + amount);
        }

        // ---- Show and wait ----

        private void Show(List<string> args)
        {
            var what = Arg(args, 0, "what to show").ToLowerInvariant();
            var count = args.Count > 1 && int.TryParse(args[1], out var n) ? n : 20;
            switch (what)
            {
                case "orders":
                    var orders = Orders;
                    Print("orders:" + (orders.Count == 0 ? " (none)" : string.Empty));
                    foreach (var order in orders)
                    {
                        PrintOrder(order.Id);
                    }

                    break;
                case "reserves":
                    var reserves = Reserves;
                    Print("reserves:" + (reserves.Count == 0 ? " (none)" : string.Empty));
                    foreach (var reserve in reserves)
                    {
                        PrintReserve(reserve);
                    }

                    break;
                case "clients":
                    foreach (var client in Clients.Cast<Client>())
                    {
                        Print("  " + client + ": " + string.Join(", ", client.PhoneList.Select(p => p.Value)) + (client.CardNumber != null ? ", card " + client.CardNumber : string.Empty)
                            + (client.EmailList.Count > 0 ? ", " + string.Join(", ", client.EmailList.Select(e => e.Value)) : string.Empty) + " (" + client.Id + ")");
                    }

                    break;
                case "messages":
                    foreach (var message in Messages.Skip(Math.Max(0, Messages.Count - count)))
                    {
                        Print("  " + message);
                    }

                    break;
                case "log":
                    var lines = LogLines;
                    foreach (var line in lines.Skip(Math.Max(0, lines.Count - count)))
                    {
                        Print("  " + line);
                    }

                    break;
                case "menu":
                    Menu(new List<string>());
                    break;
                case "screen":
                    Print("screen: " + _screen);
                    break;
                case "answers":
                    Print("queued answers: " + (View.QueuedAnswers.Count == 0 ? "(none)" : string.Join(" | ", View.QueuedAnswers)));
                    break;
                case "stoplist":
                    foreach (var pair in GetStopListProductsRemainingAmounts())
                    {
                        Print("  " + pair.Key.Product.Name + ": " + Amount(pair.Value));
                    }

                    break;
                case "systems":
                    Print("payment systems: " + string.Join(", ", PaymentSystemKeys) + "; order edit screen buttons: " + string.Join(", ", OrderEditButtons)
                        + "; notification subscribers: " + string.Join(", ", Notifications.Channels.Where(c => c.SubscriberCount > 0)
                            .Select(c => c.Name + " " + c.SubscriberCount)));
                    break;
                case "data":
                    var entity = (Order)OrderRef(Arg(args, 1, "an order"));
                    Print("external data of order " + entity.Number + ":" + (entity.ExternalData.Count == 0 ? " (none)" : string.Empty));
                    foreach (var pair in entity.ExternalData)
                    {
                        Print("  " + pair.Key + " = " + pair.Value);
                    }

                    break;
                default:
                    throw new CommandException("show orders|reserves|clients|messages|log|menu|screen|answers|stoplist|systems|data <order>");
            }
        }

        private void Wait(List<string> args)
        {
            var what = Arg(args, 0, "seconds or idle");
            if (what.Equals("idle", StringComparison.OrdinalIgnoreCase))
            {
                var seconds = args.Count > 1 ? Number(args[1]) : 120m;
                var idle = WaitIdle(TimeSpan.FromSeconds((double)seconds));
                Print(idle ? "[front] every notification is handled" : "[front] still " + Notifications.Pending + " notification(s) pending after " + seconds + " s");
                return;
            }

            Thread.Sleep(TimeSpan.FromSeconds((double)Number(what)));
        }

        // ---- Printing state ----

        private void PrintOrder(Guid id, bool details = false)
        {
            var order = (Order)FindOrder(id);
            if (order == null)
            {
                return;
            }

            var reserve = order.Reserve;
            Print("  order " + order.Number + " [" + order.Status + "] tables " + string.Join(",", order.TableList) + ", sum " + Money(order.ResultSum)
                + ", paid " + Money(order.PaidSum) + (reserve != null ? ", " + (reserve.IsBanquet ? "banquet " : "reserve ") + ReserveName(reserve) : string.Empty)
                + (order.StornoOf.HasValue ? ", storno of order " + FindOrder(order.StornoOf.Value)?.Number : string.Empty)
                + (order.Customers.Count > 0 ? ", clients " + string.Join(", ", order.Customers.Select(c => _clients.FirstOrDefault(x => x.Id == c)?.ToString() ?? c.ToString())) : string.Empty));
            Print("    items: " + (order.ItemList.Count == 0 ? "(none)" : string.Join("; ", order.ItemList.Select(i => (i.Deleted ? "(deleted) " : string.Empty) + i.Caption
                + " x" + Amount(i.Amount) + " = " + Money(i.FullSum + i.ModifiersSum - i.DiscountSum)
                + (i.DiscountSum != 0m ? " (discount " + Money(i.DiscountSum) + ")" : string.Empty)
                + (i.Comment != null ? " \"" + i.Comment.Comment + "\"" : string.Empty)))));
            if (order.DiscountList.Count > 0)
            {
                Print("    discounts: " + string.Join("; ", order.DiscountList.Select(d => d.Type.Name + " " + Money(d.Sum) + (d.ItemSums != null ? " (selective)" : string.Empty))));
            }

            if (order.PaymentList.Count > 0)
            {
                Print("    payments: " + string.Join("; ", order.PaymentList.Select(p => p.TypeEntity.Name + " " + Money(p.Sum) + (p.IsPrepay ? " prepay" : string.Empty)
                    + (p.Processed ? " paid" : string.Empty) + (p.Status == PaymentStatus.Cancelled ? " cancelled" : string.Empty))));
            }

            if (order.ExternalData.Count > 0)
            {
                Print("    external data: " + (details
                    ? Environment.NewLine + string.Join(Environment.NewLine, order.ExternalData.Select(p => "      " + p.Key + " = " + p.Value))
                    : string.Join(", ", order.ExternalData.Keys)));
            }

            if (details)
            {
                Print("    id " + order.Id + ", opened " + order.OpenTime.ToString("HH:mm:ss") + (order.CloseTime.HasValue ? ", closed " + order.CloseTime.Value.ToString("HH:mm:ss") : string.Empty)
                    + (order.OriginName != null ? ", origin " + order.OriginName : string.Empty));
            }
        }

        private void PrintReserve(IReserve reserve)
        {
            Print("  " + ReserveName(reserve) + " " + (reserve.IsBanquet ? "banquet" : "reserve") + " [" + reserve.Status
                + (reserve.CancelReason.HasValue ? " " + reserve.CancelReason : string.Empty) + "] " + reserve.Client + ", tables "
                + string.Join(",", reserve.Tables.Select(t => t.Number)) + ", at " + reserve.EstimatedStartTime.ToString("HH:mm") + " for "
                + reserve.Duration.TotalMinutes + " min, " + reserve.GuestsCount + " guests"
                + (string.IsNullOrEmpty(reserve.Comment) ? string.Empty : ", \"" + reserve.Comment + "\"")
                + (reserve.Order != null ? ", order " + reserve.Order.Number : string.Empty)
                + (reserve.GuestsComingTime.HasValue ? ", came " + reserve.GuestsComingTime.Value.ToString("HH:mm") : string.Empty) + " (" + reserve.Id + ")");
        }

        private string ReserveName(IReserve reserve)
        {
            lock (_sync)
            {
                return "R" + (_reserveIds.IndexOf(reserve.Id) + 1);
            }
        }

        private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private static string Amount(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        // ---- Parsing ----

        private IOrder OrderRef(string text)
        {
            var order = Guid.TryParse(text, out var id) ? FindOrder(id)
                : int.TryParse(text.TrimStart('#'), out var number) ? FindOrder(number) : null;
            return order ?? throw new CommandException("no order \"" + text + "\"");
        }

        private IReserve ReserveRef(string text)
        {
            if (Guid.TryParse(text, out var id))
            {
                return FindReserve(id) ?? throw new CommandException("no reserve " + text);
            }

            var reserves = Reserves;
            if (int.TryParse(text.TrimStart('R', 'r'), out var index) && index >= 1 && index <= reserves.Count)
            {
                return reserves[index - 1];
            }

            throw new CommandException("no reserve \"" + text + "\" (show reserves)");
        }

        private Client ClientRef(string text)
        {
            lock (_sync)
            {
                return _clients.FirstOrDefault(c => c.PhoneList.Any(p => p.Value == text) || c.CardNumber == text || c.Id.ToString() == text)
                    ?? Match(_clients, text, c => c.ToString(), "client", c => c.Surname);
            }
        }

        private PaymentType PaymentTypeRef(string text)
        {
            return Match(_paymentTypes, text, p => p.Name, "payment type", p => p.Id.ToString());
        }

        private List<Table> Tables(string text)
        {
            try
            {
                return text.Split(',').Select(t => TableByNumber(int.Parse(t, CultureInfo.InvariantCulture))).ToList();
            }
            catch (Exception exception) when (exception is FormatException || exception is InvalidOperationException)
            {
                throw new CommandException("tables are numbers like 1 or 1,2: " + exception.Message);
            }
        }

        // Exact name first (case ignored), then a unique prefix.
        private static T Match<T>(IEnumerable<T> items, string text, Func<T, string> name, string what, Func<T, string> otherName = null)
        {
            var list = items.ToList();
            bool Is(T item, Func<string, bool> test) => test(name(item) ?? string.Empty) || otherName != null && test(otherName(item) ?? string.Empty);
            var exact = list.Where(i => Is(i, n => n.Equals(text, StringComparison.OrdinalIgnoreCase))).ToList();
            if (exact.Count >= 1)
            {
                return exact[0];
            }

            var prefix = list.Where(i => Is(i, n => n.StartsWith(text, StringComparison.OrdinalIgnoreCase))).ToList();
            if (prefix.Count == 1)
            {
                return prefix[0];
            }

            throw new CommandException((prefix.Count == 0 ? "no " : "more than one ") + what + " \"" + text + "\"; there are: " + string.Join(", ", list.Select(name)));
        }

        private static decimal Number(string text)
        {
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            throw new CommandException("not a number: \"" + text + "\"");
        }

        private static string Option(IEnumerable<string> args, string name)
        {
            var prefix = name + "=";
            return args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))?.Substring(prefix.Length);
        }

        private static string Arg(List<string> args, int index, string what)
        {
            return index < args.Count ? args[index] : throw new CommandException("missing " + what + " (help lists the commands)");
        }

        // Words split at spaces; "double quotes" keep spaces.
        private static List<string> Tokenize(string line)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            var any = false;
            foreach (var c in line ?? string.Empty)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any)
                    {
                        words.Add(current.ToString());
                    }

                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }

            if (any)
            {
                words.Add(current.ToString());
            }

            return words;
        }

        private sealed class CommandException : Exception
        {
            public CommandException(string message)
                : base(message)
            {
            }
        }
    }
}
