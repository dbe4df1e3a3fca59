// Stands in for the front's edit sessions (IEditSession): a session records changes; SubmitChanges
// applies them all at once to copies of the orders and reserves they touch, and only when every change
// succeeded do the copies become the current state and their notifications go out. The stubs the
// session returns name the orders and items it creates, and SubmitChanges hands those entities back.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace FrontHost
{
    // The copies one submit works on, and what it created or removed.
    internal sealed class Change
    {
        private readonly Front _front;

        public Change(Front front)
        {
            _front = front;
        }

        public Dictionary<Guid, Order> Orders { get; } = new Dictionary<Guid, Order>();

        public HashSet<Guid> NewOrders { get; } = new HashSet<Guid>();

        public HashSet<Guid> RemovedOrders { get; } = new HashSet<Guid>();

        public Dictionary<Guid, Reserve> Reserves { get; } = new Dictionary<Guid, Reserve>();

        public HashSet<Guid> NewReserves { get; } = new HashSet<Guid>();

        public Order Order(IOrderStub order)
        {
            switch (order)
            {
                case Order entity:
                    return Order(entity.Id);
                case NewOrderStub stub:
                    return Order(stub.Id);
                case null:
                    throw new ArgumentNullException(nameof(order));
                default:
                    throw new ArgumentException("Unknown order: " + order.GetType().Name, nameof(order));
            }
        }

        public Order Order(Guid id)
        {
            if (!Orders.TryGetValue(id, out var order))
            {
                order = (_front.FindOrder(id) as Order ?? throw new InvalidOperationException("Order " + id + " not found.")).Clone();
                Orders[id] = order;
            }

            return order;
        }

        public Order CreateOrder(Guid id, IEnumerable<ITable> tables)
        {
            var order = _front.NewOrder(id, tables);
            Orders[id] = order;
            NewOrders.Add(id);
            return order;
        }

        public Reserve Reserve(IReserve reserve)
        {
            if (reserve == null)
            {
                throw new ArgumentNullException(nameof(reserve));
            }

            return Reserve(reserve.Id);
        }

        public Reserve Reserve(Guid id)
        {
            if (!Reserves.TryGetValue(id, out var reserve))
            {
                reserve = (_front.FindReserve(id) as Reserve ?? throw new InvalidOperationException("Reserve " + id + " not found.")).Clone();
                Reserves[id] = reserve;
            }

            return reserve;
        }

        public Reserve AddReserve(Reserve reserve)
        {
            Reserves[reserve.Id] = reserve;
            NewReserves.Add(reserve.Id);
            return reserve;
        }

        public static CookingItem Item(Order order, object item)
        {
            Guid id;
            switch (item)
            {
                case IOrderItem entity:
                    id = entity.Id;
                    break;
                case ProductItemStub stub:
                    id = stub.Id;
                    break;
                case null:
                    throw new ArgumentNullException(nameof(item));
                default:
                    throw new ArgumentException("Unknown order item: " + item.GetType().Name, nameof(item));
            }

            return order.ItemList.FirstOrDefault(i => i.Id == id) ?? throw new InvalidOperationException("Order item " + id + " not found.");
        }

        public static ProductItem ProductItem(Order order, object item)
        {
            return Item(order, item) as ProductItem ?? throw new InvalidOperationException("Not a product item.");
        }

        public static OrderGuest Guest(Order order, IOrderGuest guest)
        {
            return order.GuestList.FirstOrDefault(g => g.Id == (guest as OrderGuest)?.Id)
                ?? order.GuestList.FirstOrDefault(g => guest != null && g.Rank == guest.Rank)
                ?? order.GuestList.FirstOrDefault();
        }

        public static void AddGuest(Order order, string name)
        {
            order.GuestList.Add(new OrderGuest { Id = Guid.NewGuid(), Name = name, Rank = order.GuestList.Count + 1 });
        }

        public ProductItem AddProductItem(Order order, Guid id, Product product, decimal amount, IOrderGuest guest, decimal? price)
        {
            var item = new ProductItem
            {
                Id = id,
                ProductEntity = product,
                Price = price ?? product.Price,
                Amount = amount,
                GuestEntity = Guest(order, guest),
                PointOfSale = product.PointOfSale
            };
            order.ItemList.Add(item);
            return item;
        }
    }

    internal sealed class EditSession : IEditSession
    {
        private readonly Front _front;
        private readonly List<Action<Change>> _changes = new List<Action<Change>>();

        public EditSession(Front front)
        {
            _front = front;
        }

        public bool HasChanges => _changes.Count > 0;

        public SubmittedEntities Submit()
        {
            return _front.Edit(change =>
            {
                foreach (var apply in _changes)
                {
                    apply(change);
                }

                return new SubmittedEntities(_front, change);
            });
        }

        /// <summary>
        /// The isDeliveryOrder flag is ignored in this stub, so the order is always an ordinary one
        /// with the given tables and client; the front creates a delivery order when the flag is
        /// true.
        /// </summary>
        public INewOrderStub CreateOrder(IEnumerable<ITable> tables, IClient client, bool isDeliveryOrder)
        {
            var stub = new NewOrderStub { Id = Guid.NewGuid() };
            var tableList = tables?.ToList() ?? new List<ITable>();
            _changes.Add(change =>
            {
                var order = change.CreateOrder(stub.Id, tableList);
                if (client != null)
                {
                    order.Customers.Add(client.Id);
                }
            });
            return stub;
        }

        public INewOrderStub ActivateReserve(IReserve reserve)
        {
            var bound = (_front.FindReserve(reserve.Id) as Reserve)?.OrderId;
            var stub = new NewOrderStub { Id = bound ?? Guid.NewGuid() };
            _changes.Add(change =>
            {
                var entity = change.Reserve(reserve);
                if (entity.Status != ReserveStatus.New)
                {
                    throw new InvalidOperationException("Only a new reserve can be activated; this one is " + entity.Status + ".");
                }

                var order = entity.OrderId.HasValue ? change.Order(entity.OrderId.Value) : change.CreateOrder(stub.Id, entity.TableList);
                order.ReserveId = entity.Id;
                order.IsBanquetOrder = entity.IsBanquet;
                if (entity.ClientEntity != null && !order.Customers.Contains(entity.ClientEntity.Id))
                {
                    order.Customers.Add(entity.ClientEntity.Id);
                }

                entity.OrderId = order.Id;
                entity.Status = ReserveStatus.Started;
                entity.GuestsComingTime = DateTime.Now;
            });
            return stub;
        }

        public void BindReserveToOrder(IReserve reserve, IOrderStub order)
        {
            _changes.Add(change =>
            {
                var entity = change.Reserve(reserve);
                var orderEntity = change.Order(order);
                entity.OrderId = orderEntity.Id;
                orderEntity.ReserveId = entity.Id;
                orderEntity.IsBanquetOrder = entity.IsBanquet;
            });
        }

        public void AddOrderGuest(string name, IOrderStub order)
        {
            _changes.Add(change => Change.AddGuest(change.Order(order), name));
        }

        public void ChangeEstimatedOrderGuestsCount(int guestsCount, IOrderStub order)
        {
            _changes.Add(change =>
            {
                var entity = change.Order(order);
                entity.EstimatedGuestsCount = guestsCount;
                while (entity.GuestList.Count < guestsCount)
                {
                    Change.AddGuest(entity, "Guest " + (entity.GuestList.Count + 1));
                }
            });
        }

        public void ChangeOrderTables(IOrderStub order, IEnumerable<ITable> tables)
        {
            var tableList = tables.ToList();
            _changes.Add(change => change.Order(order).TableList = _front.TablesOf(tableList));
        }

        public void ChangeReserveDuration(TimeSpan duration, IReserve reserve)
        {
            _changes.Add(change => change.Reserve(reserve).Duration = duration);
        }

        public void ChangeReserveComment(string comment, IReserve reserve)
        {
            _changes.Add(change => change.Reserve(reserve).Comment = comment ?? string.Empty);
        }

        public void ChangeReserveEstimatedStartTime(DateTime estimatedStartTime, IReserve reserve)
        {
            _changes.Add(change => change.Reserve(reserve).EstimatedStartTime = estimatedStartTime);
        }

        public void ChangeReserveGuestsCount(int guestsCount, IReserve reserve)
        {
            _changes.Add(change => change.Reserve(reserve).GuestsCount = guestsCount);
        }

        public void ChangeReserveReminder(bool shouldRemind, IReserve reserve)
        {
            _changes.Add(change => change.Reserve(reserve).ShouldRemind = shouldRemind);
        }

        public void ChangeReserveTables(IEnumerable<ITable> tables, IReserve reserve)
        {
            var tableList = tables.ToList();
            _changes.Add(change => change.Reserve(reserve).TableList = _front.TablesOf(tableList));
        }

        public void DeleteOrderExternalData(string key, IOrderStub order)
        {
            _changes.Add(change => change.Order(order).ExternalData.Remove(key));
        }

        public IPaymentItemStub AddExternalPaymentItem(decimal sum, bool isPrepay, ExternalPaymentItemAdditionalData additionalData,
            IPointOfSale pointOfSale, IPaymentType paymentType, IOrderStub order)
        {
            var stub = new PaymentItemStub { Id = Guid.NewGuid() };
            _changes.Add(change => change.Order(order).PaymentList.Add(new PaymentItem
            {
                Id = stub.Id,
                TypeEntity = _front.PaymentTypeOf(paymentType),
                Sum = sum,
                IsPrepay = isPrepay,
                CustomData = additionalData?.CustomData
            }));
            return stub;
        }

        public void DeleteDiscount(IOrderDiscount discount, IOrderStub order)
        {
            _changes.Add(change =>
            {
                var entity = change.Order(order);
                var found = entity.DiscountList.FirstOrDefault(d => d.Type.Id == discount?.DiscountType?.Id);
                if (found != null)
                {
                    entity.DiscountList.Remove(found);
                }
            });
        }

        /// <summary>
        /// The size argument is ignored in this stub, so the item always takes the product's own
        /// price (the null price passed on); the front adds the item in the size it is given.
        /// </summary>
        public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuest guest, IProductSize size)
        {
            var stub = new ProductItemStub { Id = Guid.NewGuid() };
            _changes.Add(change => change.AddProductItem(change.Order(order), stub.Id, _front.ProductOf(product), amount, guest, null));
            return stub;
        }

        public void ChangeOrderItemComment(string comment, IOrderStub order, IOrderCookingItemStub orderItem)
        {
            _changes.Add(change => Change.Item(change.Order(order), orderItem).Comment = new ItemComment { Comment = comment });
        }

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub orderItem, IOrderStub order)
        {
            _changes.Add(change => Change.Item(change.Order(order), orderItem).Amount = amount);
        }

        public void DeleteOrderItem(IOrderStub order, IOrderItem orderItem)
        {
            _changes.Add(change => Change.Item(change.Order(order), orderItem).Deleted = true);
        }

        public void AddOrderModifierItem(decimal amount, IProduct modifier, IProductGroup modifierGroup, IOrderStub order,
            IOrderProductItemStub productItem)
        {
            _changes.Add(change => Change.ProductItem(change.Order(order), productItem).Modifiers.Add(new ModifierItem
            {
                Id = Guid.NewGuid(),
                ProductEntity = _front.ProductOf(modifier),
                Amount = amount
            }));
        }

        public void ChangeOrderModifierItemAmount(decimal amount, IOrderStub order, IOrderProductItemStub productItem, IOrderModifierItem modifierItem)
        {
            _changes.Add(change => Modifier(change, order, productItem, modifierItem).Amount = amount);
        }

        public void DeleteOrderModifierItem(IOrderStub order, IOrderProductItemStub productItem, IOrderModifierItem modifierItem)
        {
            _changes.Add(change => Modifier(change, order, productItem, modifierItem).Deleted = true);
        }

        private static ModifierItem Modifier(Change change, IOrderStub order, IOrderProductItemStub productItem, IOrderModifierItem modifierItem)
        {
            return Change.ProductItem(change.Order(order), productItem).Modifiers.FirstOrDefault(m => m.Id == modifierItem?.Id)
                ?? throw new InvalidOperationException("Modifier item not found.");
        }
    }

    internal sealed class SubmittedEntities : ISubmittedEntities
    {
        private readonly Front _front;
        private readonly Change _change;

        public SubmittedEntities(Front front, Change change)
        {
            _front = front;
            _change = change;
        }

        public IOrder Get(INewOrderStub order)
        {
            return _front.FindOrder(((NewOrderStub)order).Id);
        }

        public IOrderProductItem Get(IOrderProductItemStub productItem)
        {
            var id = ((ProductItemStub)productItem).Id;
            return Orders().SelectMany(o => o.ItemList).OfType<ProductItem>().FirstOrDefault(i => i.Id == id);
        }

        public IPaymentItem Get(IPaymentItemStub paymentItem)
        {
            var id = ((PaymentItemStub)paymentItem).Id;
            return Orders().SelectMany(o => o.PaymentList).FirstOrDefault(p => p.Id == id);
        }

        private IEnumerable<Order> Orders()
        {
            return _change.Orders.Keys.Select(id => _front.FindOrder(id)).OfType<Order>();
        }
    }
}
