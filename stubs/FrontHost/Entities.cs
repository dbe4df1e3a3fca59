// Stands in for the front's own entities behind the SDK interfaces: the menu, halls and tables, staff,
// payment and discount types, clients, reserves and orders. An order or a reserve handed to the plugin
// is a snapshot: every change makes a new copy, so a copy read before a change keeps its old state.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHost
{
    internal sealed class HostRestaurant : IHostRestaurant, ICurrency
    {
        public string Name { get; set; }

        public string ShortNameForGui { get; set; }

        public ICurrency Currency => this;
    }

    internal sealed class TerminalSettings : ITerminalSettings
    {
        public string Name { get; set; }

        public bool IsMainTerminal { get; set; }
    }

    internal sealed class PriceCategory : IPriceCategory
    {
        public string Name { get; set; }
    }

    internal sealed class TerminalsGroup : ITerminalsGroup
    {
        public string Name { get; set; }

        public IPriceCategory PriceCategory { get; set; }

        public List<PointOfSale> PointsOfSale { get; } = new List<PointOfSale>();
    }

    internal sealed class PointOfSale : IPointOfSale
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public override string ToString() => Name;
    }

    internal sealed class Section : IRestaurantSection
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<Table> TableList { get; } = new List<Table>();

        public IReadOnlyList<ITable> Tables => TableList;
    }

    internal sealed class Table : ITable
    {
        public Guid Id { get; set; }

        public int Number { get; set; }

        public Section Section { get; set; }

        public override string ToString() => Number.ToString();
    }

    internal sealed class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public ProductGroup Parent { get; set; }
    }

    internal sealed class Product : IProduct
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public decimal Price { get; set; }

        public string Description { get; set; }

        public ProductType Type => default;

        public IProductScale Scale => null;

        public ProductGroup Group { get; set; }

        public PointOfSale PointOfSale { get; set; }

        public bool IsCompound { get; set; }

        public List<SimpleModifier> SimpleModifiers { get; } = new List<SimpleModifier>();

        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IPriceCategory priceCategory) => SimpleModifiers;

        /// <summary>
        /// Always empty in this stub, and the price category is ignored; the front returns the
        /// group modifiers set up for the product.
        /// </summary>
        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IPriceCategory priceCategory) => Array.Empty<IGroupModifier>();

        public IProductGroup TryGetParent() => Group;

        public override string ToString() => Name;
    }

    internal sealed class SimpleModifier : ISimpleModifier
    {
        public IProduct Product { get; set; }

        public int MinimumAmount { get; set; }

        public int MaximumAmount { get; set; }

        public int DefaultAmount { get; set; }
    }

    internal sealed class User : IUser
    {
        public Guid Id { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Pin { get; set; }

        public UserType Type { get; set; }

        public bool IsSessionOpen { get; set; }

        public override string ToString() => FirstName + " " + LastName;
    }

    internal sealed class Credentials : ICredentials
    {
        public User User { get; set; }
    }

    internal sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        // The key of the plugin payment system that processes payments of this type (null: none).
        public string PaymentSystemKey { get; set; }

        public PaymentTypeKind Kind => default;

        public IDiscountType DiscountType => null;

        public bool IsEnabled { get; set; } = true;

        public bool IsHidden { get; set; }

        public bool IsCombinable { get; set; } = true;

        public bool CanBeExternalProcessed { get; set; }

        public bool CanDisplayChange { get; set; }

        public bool FiscalizeAsDiscount { get; set; }

        public bool ProcessAsDiscount { get; set; }

        public bool OpenCashDrawerOnPay { get; set; }

        public bool PrintCheque { get; set; }

        public override string ToString() => Name;
    }

    internal sealed class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool Deleted { get; set; }

        public bool IsActive { get; set; }

        public bool IsAutomatic { get; set; }

        public bool CanApplyManually { get; set; }

        public bool CanApplyByCardNumber { get; set; }

        public bool CanApplyByDiscountCard { get; set; }

        public bool CanApplySelectively { get; set; }

        public bool DiscountByFlexibleSum { get; set; }
    }

    internal sealed class Phone : IPhone
    {
        public string Value { get; set; }

        public bool IsMain { get; set; }
    }

    internal sealed class Email : IEmail
    {
        public string Value { get; set; }

        public string Comment { get; set; }

        public bool IsMain { get; set; }
    }

    internal sealed class Client : IClient
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public string CardNumber { get; set; }

        public List<Phone> PhoneList { get; set; } = new List<Phone>();

        public List<Email> EmailList { get; set; } = new List<Email>();

        public IReadOnlyList<IPhone> Phones => PhoneList;

        public IReadOnlyList<IEmail> Emails => EmailList;

        public DateTime? BirthDate { get; set; }

        public Gender Gender { get; set; }

        public override string ToString() => (Name + " " + Surname).Trim();
    }

    internal sealed class Reserve : IReserve
    {
        private readonly Front _front;

        public Reserve(Front front)
        {
            _front = front;
        }

        public Guid Id { get; set; }

        public Guid? OrderId { get; set; }

        // The order bound to the reserve, as it is now.
        public IOrder Order => OrderId.HasValue ? _front.FindOrder(OrderId.Value) : null;

        public ReserveStatus Status { get; set; }

        public Client ClientEntity { get; set; }

        public IClient Client => ClientEntity;

        public DateTime? GuestsComingTime { get; set; }

        public DateTime EstimatedStartTime { get; set; }

        public TimeSpan Duration { get; set; }

        public bool IsBanquet { get; set; }

        public bool ShouldRemind { get; set; }

        public int GuestsCount { get; set; }

        public string Comment { get; set; } = string.Empty;

        public List<Table> TableList { get; set; } = new List<Table>();

        public IReadOnlyList<ITable> Tables => TableList;

        public ReserveCancelReason? CancelReason { get; set; }

        public Reserve Clone()
        {
            var copy = (Reserve)MemberwiseClone();
            copy.TableList = new List<Table>(TableList);
            return copy;
        }
    }

    internal sealed class OrderGuest : IOrderGuest
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int Rank { get; set; }
    }

    internal sealed class ItemComment : IOrderItemComment
    {
        public string Comment { get; set; }
    }

    internal sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; }

        public Product ProductEntity { get; set; }

        public IProduct Product => ProductEntity;

        public decimal Amount { get; set; }

        public decimal ResultSum => ProductEntity.Price * Amount;

        public decimal? TaxPercent => null;

        public bool Deleted { get; set; }

        public ModifierItem Clone() => (ModifierItem)MemberwiseClone();
    }

    // What the order items have in common: amount, guest, comment and the sum before discounts.
    internal abstract class CookingItem : IOrderItem, IOrderCookingItemStub
    {
        public Guid Id { get; set; }

        public bool Deleted { get; set; }

        public decimal Amount { get; set; }

        public OrderGuest GuestEntity { get; set; }

        public IOrderGuest Guest => GuestEntity;

        public OrderItemCourse Course { get; set; }

        /// <summary>
        /// Always the enum's default in this stub, whatever happens to the item; the front reports
        /// each item's actual cooking status.
        /// </summary>
        public OrderItemStatus Status => default;

        public IOrderItemComment Comment { get; set; }

        public PointOfSale PointOfSale { get; set; }

        // Set by Order.Recalculate: the discounts given to this item.
        public decimal DiscountSum { get; set; }

        public abstract decimal FullSum { get; }

        public abstract decimal ModifiersSum { get; }

        public abstract string Caption { get; }

        public abstract CookingItem Clone();
    }

    internal sealed class ProductItem : CookingItem, IOrderProductItem
    {
        public Product ProductEntity { get; set; }

        public IProduct Product => ProductEntity;

        // The price the item is sold at (the product's, unless an operation gave another).
        public decimal Price { get; set; }

        public decimal ResultSum => FullSum - DiscountSum;

        public decimal? TaxPercent => null;

        public List<ModifierItem> Modifiers { get; set; } = new List<ModifierItem>();

        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;

        public IReadOnlyList<ISimpleModifier> AvailableSimpleModifiers => ProductEntity.SimpleModifiers;

        public IReadOnlyList<IGroupModifier> AvailableGroupModifiers => Array.Empty<IGroupModifier>();

        public override decimal FullSum => Price * Amount;

        public override decimal ModifiersSum => Modifiers.Where(m => !m.Deleted).Sum(m => m.ResultSum);

        public override string Caption => ProductEntity.Name + string.Concat(Modifiers.Where(m => !m.Deleted)
            .Select(m => " +" + m.ProductEntity.Name + (m.Amount != 1 ? "*" + m.Amount : string.Empty)));

        public override CookingItem Clone()
        {
            var copy = (ProductItem)MemberwiseClone();
            copy.Modifiers = Modifiers.Select(m => m.Clone()).ToList();
            return copy;
        }
    }

    // The component of a compound item; it carries the id of its item.
    internal sealed class CompoundComponent : ICompoundItemComponent
    {
        private readonly CompoundItem _item;

        public CompoundComponent(CompoundItem item)
        {
            _item = item;
        }

        public Guid Id => _item.Id;

        public IProduct Product => _item.ProductEntity;

        public decimal? TaxPercent => null;

        public decimal ResultSum => _item.FullSum - _item.DiscountSum;

        public IReadOnlyList<IOrderModifierItem> Modifiers => Array.Empty<IOrderModifierItem>();
    }

    // A compound product (a pizza) of one component.
    internal sealed class CompoundItem : CookingItem, IOrderCompoundItem
    {
        private CompoundComponent _primary;

        public Product ProductEntity { get; set; }

        public ICompoundItemComponent PrimaryComponent => _primary ??= new CompoundComponent(this);

        public ICompoundItemComponent SecondaryComponent => null;

        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Array.Empty<IOrderModifierItem>();

        public override decimal FullSum => ProductEntity.Price * Amount;

        public override decimal ModifiersSum => 0m;

        public override string Caption => ProductEntity.Name;

        public override CookingItem Clone()
        {
            var copy = (CompoundItem)MemberwiseClone();
            copy._primary = null;
            return copy;
        }
    }

    internal sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; }

        public PaymentType TypeEntity { get; set; }

        public IPaymentType Type => TypeEntity;

        public decimal Sum { get; set; }

        public bool IsPrepay { get; set; }

        public PaymentStatus Status { get; set; }

        // A processed payment is paid (a prepay by ProcessPrepay, the others when the order is closed).
        public bool Processed { get; set; }

        public string CustomData { get; set; }

        public PaymentItem Clone() => (PaymentItem)MemberwiseClone();
    }

    internal sealed class OrderDiscount : IOrderDiscount
    {
        public DiscountType Type { get; set; }

        public IDiscountType DiscountType => Type;

        // The flexible sum of the discount, spread over the items in proportion to their sums...
        public decimal Sum { get; set; }

        // ...unless the discount is selective: then these are the sums per item id.
        public Dictionary<Guid, decimal> ItemSums { get; set; }

        public OrderDiscount Clone()
        {
            var copy = (OrderDiscount)MemberwiseClone();
            copy.ItemSums = ItemSums == null ? null : new Dictionary<Guid, decimal>(ItemSums);
            return copy;
        }
    }

    internal sealed class AppliedDiscount : IAppliedDiscount
    {
        public IOrderDiscount Discount { get; set; }

        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; set; }
    }

    internal sealed class Order : IOrder
    {
        private readonly Front _front;

        public Order(Front front)
        {
            _front = front;
        }

        public Guid Id { get; set; }

        public int Number { get; set; }

        public OrderStatus Status { get; set; }

        public string OriginName { get; set; }

        public bool IsBanquetOrder { get; set; }

        public DateTime OpenTime { get; set; }

        public DateTime? CloseTime { get; set; }

        public decimal ResultSum { get; private set; }

        public Guid? ReserveId { get; set; }

        // The reserve bound to the order, as it is now.
        public IReserve Reserve => ReserveId.HasValue ? _front.FindReserve(ReserveId.Value) : null;

        public List<Guid> Customers { get; set; } = new List<Guid>();

        public IReadOnlyList<Guid> CustomerIds => Customers;

        public List<Table> TableList { get; set; } = new List<Table>();

        public IReadOnlyList<ITable> Tables => TableList;

        public List<PaymentItem> PaymentList { get; set; } = new List<PaymentItem>();

        public IReadOnlyList<IPaymentItem> Payments => PaymentList;

        public bool WasPrepaid => PaymentList.Any(p => p.IsPrepay && p.Processed);

        public List<CookingItem> ItemList { get; set; } = new List<CookingItem>();

        public IReadOnlyList<IOrderItem> Items => ItemList;

        public List<OrderGuest> GuestList { get; set; } = new List<OrderGuest>();

        public IReadOnlyList<IOrderGuest> Guests => GuestList;

        public List<OrderDiscount> DiscountList { get; set; } = new List<OrderDiscount>();

        public IReadOnlyList<IOrderDiscount> Discounts => DiscountList;

        public IReadOnlyList<IAppliedDiscount> AppliedDiscounts { get; private set; } = Array.Empty<IAppliedDiscount>();

        public Dictionary<string, string> ExternalData { get; set; } = new Dictionary<string, string>();

        public int EstimatedGuestsCount { get; set; }

        // Set on the order that a storno made: the id of the order it reverses.
        public Guid? StornoOf { get; set; }

        public string TryGetOrderExternalDataByKey(string key)
        {
            return key != null && ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public decimal PaidSum => PaymentList.Where(p => p.Status != PaymentStatus.Cancelled).Sum(p => p.Sum);

        public Order Clone()
        {
            var copy = (Order)MemberwiseClone();
            copy.Customers = new List<Guid>(Customers);
            copy.TableList = new List<Table>(TableList);
            copy.PaymentList = PaymentList.Select(p => p.Clone()).ToList();
            copy.ItemList = ItemList.Select(i => i.Clone()).ToList();
            copy.GuestList = new List<OrderGuest>(GuestList);
            copy.DiscountList = DiscountList.Select(d => d.Clone()).ToList();
            copy.ExternalData = new Dictionary<string, string>(ExternalData);
            return copy;
        }

        // Spreads the discounts over the items and sums the order up.
        public void Recalculate()
        {
            var items = ItemList.Where(i => !i.Deleted).ToList();
            foreach (var item in ItemList)
            {
                item.DiscountSum = 0m;
            }

            var applied = new List<IAppliedDiscount>();
            foreach (var discount in DiscountList)
            {
                var sums = new Dictionary<Guid, decimal>();
                if (discount.ItemSums != null)
                {
                    foreach (var pair in discount.ItemSums)
                    {
                        if (items.Any(i => i.Id == pair.Key))
                        {
                            sums[pair.Key] = pair.Value;
                        }
                    }
                }
                else
                {
                    var total = items.Sum(i => i.FullSum - i.DiscountSum);
                    var rest = Math.Min(discount.Sum, total);
                    for (var index = 0; index < items.Count && total > 0m; index++)
                    {
                        var item = items[index];
                        var share = index == items.Count - 1
                            ? rest
                            : Math.Round(discount.Sum * (item.FullSum - item.DiscountSum) / total, 2);
                        share = Math.Min(Math.Min(share, rest), item.FullSum - item.DiscountSum);
                        sums[item.Id] = share;
                        rest -= share;
                    }
                }

                foreach (var pair in sums)
                {
                    items.First(i => i.Id == pair.Key).DiscountSum += pair.Value;
                }

                applied.Add(new AppliedDiscount { Discount = discount, DiscountSumByOrderItemId = sums });
            }

            AppliedDiscounts = applied;
            ResultSum = items.Sum(i => i.FullSum - i.DiscountSum + i.ModifiersSum);
        }
    }

    // What an edit session returns for an order it creates.
    internal sealed class NewOrderStub : INewOrderStub
    {
        public Guid Id { get; set; }
    }

    // What an edit session returns for a product item it adds.
    internal sealed class ProductItemStub : IOrderProductItemStub
    {
        public Guid Id { get; set; }
    }

    // What an edit session returns for a payment item it adds.
    internal sealed class PaymentItemStub : IPaymentItemStub
    {
        public Guid Id { get; set; }
    }

    internal sealed class MainScreen : IScreen
    {
        public override string ToString() => "order list";
    }

    internal sealed class OrderEditScreen : IOrderEditScreen
    {
        private readonly Front _front;
        private readonly Guid _orderId;

        public OrderEditScreen(Front front, Guid orderId)
        {
            _front = front;
            _orderId = orderId;
        }

        public Guid OrderId => _orderId;

        public IOrder Order => _front.FindOrder(_orderId);

        public override string ToString() => "order edit screen of order " + Order?.Number;
    }

    internal sealed class OrderPayScreen : IOrderPayScreen
    {
        private readonly Front _front;
        private readonly Guid _orderId;

        public OrderPayScreen(Front front, Guid orderId)
        {
            _front = front;
            _orderId = orderId;
        }

        public Guid OrderId => _orderId;

        public IOrder Order => _front.FindOrder(_orderId);

        public override string ToString() => "payment screen of order " + Order?.Number;
    }

    internal sealed class ReceiptPrinter : IReceiptPrinter
    {
    }

    internal sealed class PaymentDataContext : IPaymentDataContext
    {
    }

    internal sealed class NavigatingToPaymentScreenContext : INavigatingToPaymentScreenOperationContext
    {
    }
}
