/*
 * Turns a front-office reservation into an UpdateReserve RPC message and sends it over the
 * plugin's WebSocket. Update collects the tables, guest data from GetGuestInfo, dishes from
 * DishesHandler and prepayments from DepositsHandler. It then stores the built object in
 * ReservesObjectCache and sends its JSON. The two handlers compare the reservation's current order
 * with the object cached by the previous Update for the same reserve id, and tag each entry Add,
 * Update or Delete. Update writes the cache only after both handlers have read it, so each report
 * is compared with the last one built, whether or not its send succeeded.
 */
using PluginInstance.Helpers;
using PluginInstance.RpcMethods;
using PluginInstance.RpcMethods.UpdateReserveLogic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.Linq;
using PluginInstance.RpcMethods.UpdateReserveLogic.UpdateReserveDTO;
using static PluginInstance.PluginInstance;

namespace PluginInstance.Methods.UpdateReserveLogic
{
    internal static class Reserves
    {
        /// <summary>
        /// A null status is sent as "other", and a null closing time leaves ClosingTime null. All
        /// timestamps, including RegisterTime from the local clock, use the same format string.
        /// </summary>
        public static void Update(IReserve handledReservation, string reserveStatus = null, DateTime? closingTime = null)
        {
            var isBanquetOrder = handledReservation.Order != null && handledReservation.Order.IsBanquetOrder;
            var closingTimeString = closingTime == null ? null : ((DateTime)closingTime).ToString("yyyy-MM-ddTHH:mm:sszzzz");
            var comingTime = handledReservation.GuestsComingTime == null ? null : ((DateTime)handledReservation.GuestsComingTime).ToString("yyyy-MM-ddTHH:mm:sszzzz");
            var status = reserveStatus ?? "other";

            // Table ids are sent as strings, in the order the reservation lists its tables.
            List<string> tablesId = new List<string>();

            foreach (var table in handledReservation.Tables)
            {
                tablesId.Add(table.Id.ToString());
            }

            Guest Guest = Reserves.GetGuestInfo(handledReservation);
            // A placeholder phone number is sent as null so the service does not store it.
            if (Guest.Phones.Count > 0)
            {
                Guest.Phones[0] = Guest.Phones[0] == "+70000000000" ? null : Guest.Phones[0];
            }

            // DishesHandler may insert an empty cache entry for a new reserve. DepositsHandler
            // then finds that entry instead of building its own empty one, with the same empty
            // starting point.
            List<Dish> Dishes = DishesHandler(handledReservation);

            List<Deposits> Deposits = DepositsHandler(handledReservation);

            // Duration keeps whole minutes, so 90.5 minutes becomes 90. The comment is cut to its
            // first 250 characters, so a 300-character comment loses its last 50. A null comment
            // stays null because null?.Length > 250 is false. Number is always "1" and
            // CancelReason is always empty.
            var reserveObj = new ReserveObj()
            {
                ReserveId = handledReservation.Id,
                Date = handledReservation.EstimatedStartTime.ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                RegisterTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzzz"),
                ComingTime = comingTime,
                ClosingTime = closingTimeString,
                Guest = Guest,
                Duration = (int)handledReservation.Duration.TotalMinutes,
                Number = "1",
                Type = isBanquetOrder == true ? "banquet" : "reserve",
                GuestCount = handledReservation.GuestsCount,
                Status = status,
                Comment = handledReservation.Comment?.Length > 250 ? handledReservation.Comment.Substring(0, 250) : handledReservation.Comment,
                TablesIds = tablesId,
                IsRemind = handledReservation.ShouldRemind,
                CancelReason = "",
                Dishes = Dishes,
                Deposits = Deposits,
                IsBanquet = isBanquetOrder
            };
            // The object is stored even if the send below fails, so the next Update compares
            // against it, Action tags included.
            ReservesObjectCache.AddOrUpdate(handledReservation.Id, reserveObj);

            var request = new RpcRequestConstructor<ReserveObj>("UpdateReserve", reserveObj);
            PluginContext.Log.Info("\n ************************************** \n" +
                " IIKO => dordevio: \n ************************************** \n " +
                request.ReadyJson + "\n ************************************** \n ");
            // Send failures are logged inside RequestSender and do not raise an exception here.
            RequestSender(request.ReadyJson);
        }

        /// <summary>
        /// Метод для обработки предоплат бронирования
        /// </summary>
        /// <param name="handledReservation"></param>
        private static List<Deposits> DepositsHandler(IReserve handledReservation)
        {
            // The list starts empty, so a reserve without an order, or an exception before any
            // work, yields an empty list.
            List<Deposits> deposits = new List<Deposits>();
            try
            {
                // Only prepay payments become deposits. This is null when the order or its
                // Payments collection is null.
                var PrePayItems = handledReservation.Order?.Payments?.Where(p => p.IsPrepay)?.ToList();

                if (handledReservation.Order != null)
                {
                    // A missing cache entry counts as an empty one, so the first Update for a new
                    // reserve reports its prepayments as added.
                    ReservesObjectCache.TryGetById(handledReservation.Id, out var reserveFromCache);
                    if (reserveFromCache == null)
                    {
                        reserveFromCache = new ReserveObj();
                    }
                    // A cached deposit is marked Delete when no order payment of any kind has its
                    // id. If Payments is null, every entry not yet deleted is marked. Entries
                    // already marked Delete skip that test and stay in the list.
                    deposits = reserveFromCache.Deposits ?? new List<Deposits>();

                    // обнуление action по предоплатам
                    // которых не обнаружилось при маппинге
                    // и которые в коллекции IOrder.Payments отстутствуют
                    // возможно, предоплаты аннулированы
                    List<Deposits> prepaymentsDeleted = deposits
                        .Where(d => d.Action != Actions.Delete &&
                            !(handledReservation.Order.Payments?.Any(i => i.Id == d.ItemId) ?? false))
                        ?.ToList() ?? new List<Deposits>();
                    (deposits
                        .Where(d => prepaymentsDeleted
                            .Any(dD => dD.ItemId == d.ItemId))
                        ?.ToList() ?? new List<Deposits>())
                        .ForEach(a => a.Action = Actions.Delete);

                    // With a null Payments collection a fresh empty list is returned, so the
                    // Delete marks made just above are not reported.
                    if (PrePayItems == null)
                    {
                        return new List<Deposits>();
                    }

                    // Обработка предоплат резерва
                    foreach (var prepayItem in PrePayItems)
                    {
                        // добавление предоплаты
                        var depositItem = new Deposits();

                        // A deposit whose id was never reported gets Add. Otherwise the cached
                        // object is reused with Update, even one marked Delete in an earlier call,
                        // so a prepayment that reappears keeps its DordevioItemId.
                        if (!deposits.Any(d => d.ItemId == prepayItem.Id))
                        {
                            depositItem.Action = Actions.Add;
                        }
                        // обновление предоплаты
                        else if (deposits.Any(d => d.ItemId == prepayItem.Id
                            && !prepaymentsDeleted.Any(dD => dD.ItemId == prepayItem.Id)))
                        {
                            depositItem = deposits.First(d => d.ItemId == prepayItem.Id
                                && !prepaymentsDeleted.Any(dD => dD.ItemId == prepayItem.Id));

                            depositItem.Action = Actions.Update;
                        }

                        // ремарк id для бека
                        depositItem.DordevioItemId = !deposits.Any(d => d.ItemId == prepayItem.Id) ? null : deposits.FirstOrDefault(d => d.ItemId == prepayItem.Id)?.DordevioItemId;

                        // Id, sum and payment type always come from the current payment,
                        // overwriting any cached values.
                        depositItem.ItemId = prepayItem.Id;
                        depositItem.Sum = prepayItem.Sum;
                        depositItem.PaymentTypeId = prepayItem.Type.Id;

                        // Dropping any entry with the same id before adding keeps one entry per
                        // ItemId and moves the updated one to the end. Example: cached A and B,
                        // with the order now prepaying A and C, gives B(Delete), A(Update),
                        // C(Add).
                        if (deposits.Any(d => d.ItemId == depositItem.ItemId))
                        {
                            deposits.RemoveAll(d => d.ItemId == depositItem.ItemId);
                        }

                        deposits.Add(depositItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged, and the list as far as it got is returned, so Update
                // still sends a message.
                PluginContext.Log.Error($"error in {nameof(DepositsHandler)}:\n{ex}");
            }

            return deposits;
        }

        /// <summary>
        /// Метод для обработки изменения блюд
        /// </summary>
        /// <param name="handledReservation"></param>
        private static List<Dish> DishesHandler(IReserve handledReservation)
        {
            // With dish exchange turned off in settings, no dishes are reported and the cache is
            // not read.
            if (!CurrentPluginSettings.Reserve.EnableDishesExchange)
            {
                return new List<Dish>();
            }

            if (handledReservation.Order != null)
            {
                // Unlike DepositsHandler, a missing entry is created in the cache itself, so
                // TryGetById below can find one.
                if (!ReservesObjectCache.Contains(handledReservation.Id))
                {
                    ReservesObjectCache.AddOrUpdate(handledReservation.Id, new ReserveObj());
                }

                ReservesObjectCache.TryGetById(handledReservation.Id, out var reserveFromCache);
                // A cached dish is marked Delete when no live order item shares its id, so an item
                // flagged Deleted in the order counts as removed. Entries already marked Delete
                // skip that test and stay in the list.
                List<Dish> dishes = reserveFromCache.Dishes ?? new List<Dish>();

                // обнуление action по блюдам
                // которых не обнаружилось при маппинге
                // и которые в коллекции IOrder.Items отстутствуют
                // возможно, блюда аннулированы
                List<Dish> dishesDeleted = dishes
                    .Where(d => d.Action != Actions.Delete &&
                        !handledReservation.Order.Items
                            .Any(i => i.Id == d.ItemId && !i.Deleted))
                        ?.ToList() ?? new List<Dish>();
                (dishes
                    .Where(d => dishesDeleted
                        .Any(dD => dD.ItemId == d.ItemId))
                    ?.ToList() ?? new List<Dish>())
                    .ForEach(a => a.Action = Actions.Delete);

                // Only live items are mapped. A Delete-marked cached dish whose id is live again
                // is reused and turned back into Update.
                foreach (var item in handledReservation.Order.Items.Where(i => !i.Deleted))
                {
                    List<Modifier> modifiers = new List<Modifier>();

                    // добавление блюда
                    var dish = new Dish();
                    // Add for an unseen item id, Update reusing the cached object otherwise, so
                    // its DordevioItemId and other fields survive between reports.
                    if (!dishes.Any(d => d.ItemId == item.Id))
                    {
                        dish.Action = Actions.Add;
                    }
                    // обновление блюда
                    else if (dishes.Any(d => d.ItemId == item.Id
                        && !dishesDeleted.Any(dD => dD.ItemId == item.Id)))
                    {
                        dish = dishes.First(d => d.ItemId == item.Id
                            && !dishesDeleted.Any(dD => dD.ItemId == item.Id));

                        dish.Action = Actions.Update;
                    }

                    // ремарк id для бека
                    dish.DordevioItemId = !dishes.Any(d => d.ItemId == item.Id) ? null : dishes.FirstOrDefault(d => d.ItemId == item.Id)?.DordevioItemId;

                    // Each item kind maps its own product id. Amounts are truncated to int, so 1.5
                    // portions becomes 1.
                    switch (item)
                    {
                        // Modifier amounts are truncated like dish amounts. A product without
                        // modifiers gets an empty list, which replaces any cached modifiers.
                        case IOrderProductItem product:
                            if (product.AssignedModifiers.Count > 0)
                            {
                                foreach (var modif in product.AssignedModifiers)
                                {
                                    modifiers.Add(new Modifier
                                    {
                                        ModifierId = modif.Product.Id,
                                        Count = (int)modif.Amount
                                    });
                                }
                            }
                            dish.ItemId = item.Id;
                            dish.DishId = product.Product.Id;
                            dish.Count = (int)product.Amount;
                            dish.Modifiers = modifiers;
                            dish.Comment = String.IsNullOrEmpty(product.Comment?.Comment) ? String.Empty : product.Comment.Comment;
                            // This is the same replace-then-append step as for deposits, keeping
                            // one entry per ItemId.
                            if (dishes.Any(d => d.ItemId == dish.ItemId))
                            {
                                dishes.RemoveAll(d => d.ItemId == dish.ItemId);
                            }
                            dishes.Add(dish);
                            break;
                        // A compound item is reported under its primary component's product id.
                        // Modifiers are not set here, so an Add leaves the new Dish's default and
                        // an Update keeps the cached ones.
                        case IOrderCompoundItem compoundOrderItem:
                            dish.ItemId = item.Id;
                            dish.DishId = compoundOrderItem.PrimaryComponent.Product.Id;
                            dish.Count = (int)compoundOrderItem.Amount;
                            dish.Comment = String.IsNullOrEmpty(compoundOrderItem.Comment?.Comment) ? String.Empty : compoundOrderItem.Comment.Comment;
                            if (dishes.Any(d => d.ItemId == dish.ItemId))
                            {
                                dishes.RemoveAll(d => d.ItemId == dish.ItemId);
                            }
                            dishes.Add(dish);
                            break;
                        // Service items set only ItemId and DishId. Count and Comment keep the new
                        // Dish's defaults on Add, or the cached values on Update.
                        case IOrderServiceItem serviceItem:
                            dish.ItemId = item.Id;
                            dish.DishId = serviceItem.Service.Id;
                            if (dishes.Any(d => d.ItemId == dish.ItemId))
                            {
                                dishes.RemoveAll(d => d.ItemId == dish.ItemId);
                            }
                            dishes.Add(dish);
                            break;
                        // An unknown item kind is only logged and not appended. If it was cached,
                        // that cached object already received Action Update above and stays in the
                        // list.
                        default:
                            PluginContext.Log.Warn($"Unknow type ({item.GetType()}) for {item.Id}({item})");
                            break;
                    }
                }

                return dishes;
            }

            // A reserve without an order returns an empty list and the cache is not touched.
            return new List<Dish>();
        }

        /// <summary>
        /// Returns true once Send returns, and false after logging any exception. A
        /// NullReferenceException is logged with a message saying the sockets are not connected.
        /// </summary>
        private static bool RequestSender(string request)
        {
            try
            {
                WebSocketLogic.Instance.WebSocket.Send(request);
                return true;
            }
            catch (WebSocketSharp.WebSocketException wsException)
            {
                PluginContext.Log.Error("WebSocketException", wsException);
                return false;
            }
            catch (NullReferenceException)
            {
                PluginContext.Log.Error("Method RequestSender вебсокеты не подключены");
                return false;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Method RequestSender ", ex);
                return false;
            }
        }

        public static Guest GetGuestInfo(IReserve handledReservation)
        {
            string gender;

            // Any gender other than Male or Female becomes an empty string.
            switch (handledReservation.Client.Gender)
            {
                case Gender.Male:
                    gender = "male";
                    break;
                case Gender.Female:
                    gender = "female";
                    break;
                default:
                    gender = "";
                    break;
            }

            var cardNumber = handledReservation.Client.CardNumber;

            // Exactly one card is always sent, with an empty track and the client's card number as
            // given.
            var cards = new List<Card>();
            cards.Add(
                new Card
                {
                    CardTrack = "",
                    CardNumber = cardNumber
                }
            );

            // Phone and email values keep the client's order, which Update relies on when it
            // checks Phones[0].
            var phones = new List<string>();
            foreach (var phone in handledReservation.Client.Phones)
            {
                phones.Add(phone.Value);
            }

            var emails = new List<string>();
            foreach (var email in handledReservation.Client.Emails)
            {
                emails.Add(email.Value);
            }

            // MiddleName is always empty, and Birthday is whatever ToString returns for BirthDate.
            var guest = new Guest
            {
                GuestId = handledReservation.Client.Id,
                Surname = handledReservation.Client.Surname,
                Name = handledReservation.Client.Name,
                MiddleName = "",
                Phones = phones,
                Emails = emails,
                Birthday = handledReservation.Client.BirthDate.ToString(),
                Gender = gender,
                Cards = cards
            };
            return guest;
        }
    }
}
