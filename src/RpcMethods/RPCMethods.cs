/*
 * Serves JSON-RPC calls that read and change reserves, banquets, tables and payment types on the
 * POS front terminal, all through PluginContext.Operations. The read methods turn front entities
 * into DTOs. GuestComeBanquet, GuestComeReserve and UpdateReserve start, create or edit reserves.
 * UpdateReserve authenticates by a configured PIN, creates or edits the reserve, then passes the
 * previously cached ReserveObj and the incoming one to DepositsHandler and DishesHandler. Those
 * handlers compare the two by Action and ItemId, and the incoming object then replaces the cache
 * entry as the baseline for the next call. Most methods log failures and rethrow them as
 * JsonRpcException, wrapping other exception types with code -27000.
 */
using AustinHarris.JsonRpc;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PluginInstance.RpcMethods.GetHallsLogic.GetHallsDTO;
using PluginInstance.RpcMethods.GetReserveLogic.GetReserveDTO;
using PluginInstance.RpcMethods.GetTablesLogic.GetTablesDTO;
using PluginInstance.RpcMethods.GetTableStatusLogic.GetTableStatusDTO;
using PluginInstance.RpcMethods.GuestComeBanquetLogic.GuestComeBanquetDTO;
using PluginInstance.RpcMethods.GuestComeReserveLogic.GuestComeReserveDTO;
using PluginInstance.RpcMethods.UpdateReserveLogic.UpdateReserveDTO;
using Resto.Front.Api.Extensions;
using PluginInstance.Methods.UpdateReserveLogic;
using PluginInstance.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization.Sections;
using PluginInstance.Methods.SetOrderLogic;

namespace PluginInstance.RpcMethods
{
    /// <summary>
    /// Methods marked [JsonRpcMethod] are registered with the JSON-RPC service base class and
    /// called by their method name. Their parameter names form the request's named parameters.
    /// </summary>
    internal class RPCMethods : JsonRpcService
    {
        #region GuestComeBanquet
        /// <summary>
        /// Marks an existing banquet as come. The request must carry isBanquet true and status
        /// "come", otherwise the call fails before the reserve is touched. If TryStartBanquet
        /// returns false, for example because the banquet was already started, this is not an
        /// error: the response is still built from the current reserve and the cache entry is still
        /// removed.
        /// </summary>
        [JsonRpcMethod]
        public object GuestComeBanquet(Guid guid, DateTime date, DateTime? registerTime, DateTime? comingTime, Guest guest, int duration, string type, int guestCount, string status, string comment, List<string> tablesGUIDs, bool isBanquet)
        {
            // Used as the prefix of every log line and error text in this method, and as the
            // method name passed into the response wrapper.
            var methodName = nameof(RPCMethods.GuestComeBanquet);
            try
            {
                // TryGetReserveById yields null for an unknown id, so an unknown guid becomes an
                // ordinary exception that the general catch below wraps as a -27000 error.
                IReserve reserve = PluginContext.Operations.TryGetReserveById(guid) ?? throw new Exception(string.Format("Banquet with id '{0}' not found.", guid));
                if (!isBanquet)
                {
                    // The check is on the isBanquet flag, but the message quotes the type text
                    // supplied by the caller.
                    throw new Exception("For the " + methodName + " method, the order type " + type + " is not valid.");
                }
                if (!status.Equals("come"))
                {
                    throw new Exception("For the " + methodName + " method, the order status " + status + " is not valid.");
                }
                // The order created by the start is only used for logging here. The response is
                // built from the reserve, not from the order.
                if (ReserveHelper.TryStartBanquet(reserve, out IOrder order))
                {
                    PluginContext.Log.Info(string.Format("Reserve '{0}' started. Order #{1}({2}) created.", reserve.Id, order.Number, order.Id));
                }

                // Reads the reserve again so the response reflects the state after the start,
                // including the guests' coming time, rather than the copy read before it.
                reserve = PluginContext.Operations.GetReserveById(reserve.Id);
                // GuestsComingTime must be set at this point; if it is null, .Value throws and the
                // call fails through the general catch with a -27000 error.
                GuestComeBanquetObjToReturn guestComeBanquetObjToReturn = new GuestComeBanquetObjToReturn()
                {
                    Guid = reserve.Id,
                    Date = reserve.EstimatedStartTime,
                    ComingTime = reserve.GuestsComingTime.Value,
                    Status = status,
                    IsBanquet = reserve.IsBanquet.ToString()
                };
                var response = new RpcRequestConstructor<GuestComeBanquetObjToReturn>(methodName, guestComeBanquetObjToReturn);
                // Drops the cached ReserveObj once guests have come. A later UpdateReserve for
                // this id then finds no cache entry and seeds a new one from its own input.
                if (PluginInstance.ReservesObjectCache.Contains(reserve.Id))
                {
                    PluginInstance.ReservesObjectCache.Delete(reserve.Id);
                }
                return response;
            }
            catch (JsonRpcException ex)
            {
                // JsonRpcException instances are logged and passed on unchanged so their own error
                // codes reach the caller. Every other exception is wrapped with code -27000 below.
                PluginContext.Log.Error(string.Format("error in {0} method {1}", methodName, ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("error in {0} method {1}", methodName, ex));
                throw new JsonRpcException(-27000, string.Format("error in {0} method {1}", methodName, ex));
            }
        }
        #endregion

        #region GuestComeReserve
        /// <summary>
        /// Marks an ordinary reserve as come. It is the mirror of GuestComeBanquet: isBanquet must
        /// be false and status must be "come". A failed start is an error here, and after a
        /// successful start the new order and the reloaded reserve are handed to Order.SetOrder.
        /// </summary>
        [JsonRpcMethod]
        public object GuestComeReserve(Guid guid,
            DateTime date,
            DateTime? registerTime,
            DateTime? comingTime,
            Guest guest,
            int duration,
            string type,
            int guestCount,
            string status,
            string comment,
            List<string> tablesGUIDs,
            bool isBanquet)
        {
            var methodName = nameof(RPCMethods.GuestComeReserve);
            try
            {
                // An unknown id raises a plain exception, which the general catch turns into a
                // -27000 error.
                IReserve reserve = PluginContext.Operations.TryGetReserveById(guid) ?? throw new Exception(string.Format("Reserve with id '{0}' not found.", guid));
                if (isBanquet)
                {
                    throw new Exception("For the " + methodName + " method, the order type " + type + " is not valid.");
                }

                if (!status.Equals("come"))
                {
                    throw new Exception("For the " + methodName + " method, the order status " + status + " is not valid.");
                }

                // The start method is chosen by the stored reserve's IsBanquet, not by the request
                // flag. For example, a request with isBanquet false for a reserve the front stores
                // as a banquet passes the check above and is then started through TryStartBanquet.
                // Both calls fill the same out variable.
                if (!(reserve.IsBanquet ? ReserveHelper.TryStartBanquet(reserve, out IOrder order) : ReserveHelper.TryStartReserve(reserve, guest, out order)))
                {
                    throw new Exception("Failed to activate the reserve.");
                }

                // Reached only after one of the start calls succeeded, so order holds the order
                // that call created.
                PluginContext.Log.Info(string.Format("Reserve '{0}' started. Order #{1} ({2}) created.", reserve.Id, order.Number, order.Id));
                // Reloads by the request guid after the start, so Order.SetOrder and the response
                // see the started state.
                reserve = PluginContext.Operations.GetReserveById(guid);
                Order.SetOrder(order, reserve);

                GuestComeReserveObjToReturn guestComeReserveObjToReturn = new GuestComeReserveObjToReturn()
                {
                    Guid = reserve.Id,
                    Date = reserve.EstimatedStartTime,
                    ComingTime = reserve.GuestsComingTime.Value,
                    Status = status,
                    IsBanquet = reserve.IsBanquet.ToString()
                };
                var response = new RpcRequestConstructor<GuestComeReserveObjToReturn>(methodName, guestComeReserveObjToReturn);
                if (PluginInstance.ReservesObjectCache.Contains(reserve.Id))
                {
                    PluginInstance.ReservesObjectCache.Delete(reserve.Id);
                }
                return response;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error(string.Format("Error in {0} method {1}", methodName, ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("Error in {0} method {1}", methodName, ex));
                throw new JsonRpcException(-27000, string.Format("error in {0} method {1}", methodName, ex));
            }
        }
        #endregion

        #region GetPaymentTypes
        /// <summary>
        /// Lists payment types that are both enabled and marked as processable externally. Each is
        /// returned as its name plus its id in text form.
        /// </summary>
        [JsonRpcMethod]
        public List<PaymentTypesDto> GetPaymentTypes()
        {
            try
            {
                var result = new List<PaymentTypesDto>();
                var paymentTypes = PluginContext.Operations.GetPaymentTypes().Where(p => p.IsEnabled && p.CanBeExternalProcessed);

                result.AddRange(paymentTypes.Select(paymentItem => new PaymentTypesDto
                {
                    Name = paymentItem.Name,
                    PaymentTypeId = paymentItem.Id.ToString(),
                }));

                return result;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error(string.Format("error in GetPaymentTypes method {0}", ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("error in GetPaymentTypes method {0}", ex));
                throw new JsonRpcException(-27000, string.Format("error in GetPaymentTypes method {0}", ex));
            }
        }
        #endregion

        #region GetAllReservesAfter
        /// <summary>
        /// Walks every reserve, or only those whose estimated start is strictly later than
        /// DateFrom, and passes each to Reserves.Update with a status word. The result is always
        /// "ok". There is no try/catch, so any failure reaches the JSON-RPC layer as the raw
        /// exception.
        /// </summary>
        [JsonRpcMethod]
        public string GetAllReservesAfter(DateTime? DateFrom)
        {
            var reserves = PluginContext.Operations.GetReserves();
            if (DateFrom.HasValue)
            {
                // ToList is needed because reserves is typed by GetReserves' read-only list, which
                // a bare Where result cannot be assigned to. A reserve starting exactly at
                // DateFrom is excluded by the strict comparison.
                reserves = reserves.Where(r => r.EstimatedStartTime > DateFrom.Value).ToList();
            }

            foreach (IReserve reserve in reserves)
            {
                // Closed reserves are told apart by whether guests ever came. A closed reserve
                // with a coming time is reported as "come"; one without a coming time is reported
                // as "cancel". Any reserve that is not Closed, whatever its status, is reported as
                // "other".
                if (reserve.Status == ReserveStatus.Closed && reserve.GuestsComingTime != null)
                {
                    Reserves.Update(reserve, "come");
                }
                else if (reserve.Status == ReserveStatus.Closed && reserve.GuestsComingTime == null)
                {
                    Reserves.Update(reserve, "cancel");
                }
                else
                {
                    Reserves.Update(reserve, "other");
                }
            }

            return "ok";
        }
        #endregion

        #region GetCurrentTime
        /// <summary>
        /// Returns the terminal's local clock as an ISO-style string with the local UTC offset
        /// appended, wrapped in an anonymous object so the JSON carries a CurrentTime field.
        /// </summary>
        [JsonRpcMethod]
        public object GetCurrentTime()
        {
            return new
            {
                CurrentTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzzz")
            };
        }
        #endregion

        #region GetHalls
        /// <summary>
        /// Maps each restaurant section to a Halls entry. Its HallId is the same id that GetTables
        /// reports as a table's HallId.
        /// </summary>
        [JsonRpcMethod]
        public List<Halls> GetHalls()
        {
            try
            {
                var result = new List<Halls>();
                var halls = PluginContext.Operations.GetRestaurantSections();

                foreach (IRestaurantSection hall in halls)
                {
                    result.Add(new Halls
                    {
                        HallId = hall.Id.ToString(),
                        Name = hall.Name,
                    });
                }

                return result;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error(string.Format("error in GetHalls method {0}", ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("error in GetHalls method {0}", ex));
                throw new JsonRpcException(-27000, string.Format("error in GetHalls method {0}", ex));
            }
        }
        #endregion

        #region GetReserve
        /// <summary>
        /// Builds the full reserve DTO for one id. There is no try/catch, so a lookup failure or a
        /// missing client reaches the JSON-RPC layer unwrapped. The status words here come from the
        /// reserve's own status: Started gives "come", Closed gives "cancel", anything else gives
        /// "other".
        /// </summary>
        [JsonRpcMethod]
        public GetReserveObjToReturn GetReserve(Guid guid)
        {

            IReserve reserveInfo = PluginContext.Operations.GetReserveById(guid);
            string status = "";
            switch (reserveInfo.Status)
            {
                case ReserveStatus.Started:
                    status = "come";
                    break;
                case ReserveStatus.Closed:
                    status = "cancel";
                    break;
                default:
                    status = "other";
                    break;
            }

            // Table ids are sent as text, in the order the reserve lists them.
            List<string> tableIds = new List<string>();
            foreach (ITable table in reserveInfo.Tables)
            {
                tableIds.Add(table.Id.ToString());
            }
            // The reminder flag is encoded as the text "1" or "0" rather than a JSON boolean.
            string isReminded = "";
            if (reserveInfo.ShouldRemind)
            {
                isReminded = "1";
            }
            else
            {
                isReminded = "0";
            }

            // Phones are copied in order until the placeholder value appears. At that point the
            // whole list becomes null and the loop stops, so earlier phones are dropped too. For
            // example, phones [A, placeholder] give null, and [A, B] give [A, B].
            List<string> phones = new List<string>();
            foreach (IPhone item in reserveInfo.Client.Phones)
            {
                if (item.Value != "+70000000000") //плейсхолдер телефона от фронта
                {
                    phones.Add(item.Value);
                }
                else
                {
                    phones = null;
                    break;
                }
            }
            List<string> emails = new List<string>();
            foreach (IEmail item in reserveInfo.Client.Emails)
            {
                emails.Add(item.Value);
            }

            // Always holds exactly one card, built from the client's card number with no track
            // data.
            List<Card> cards = new List<Card>();
            cards.Add(new Card
            {
                CardNumber = reserveInfo.Client.CardNumber,
                CardTrack = null
            });

            // Birthday is the default string form of BirthDate. Gender is the enum member name in
            // lower case. MiddleName is always sent as null.
            Guest guest = new Guest
            {
                GuestId = reserveInfo.Client.Id,
                Surname = reserveInfo.Client.Surname,
                Name = reserveInfo.Client.Name,
                MiddleName = null,
                Phones = phones,
                Emails = emails,
                Birthday = reserveInfo.Client.BirthDate.ToString(),
                Gender = reserveInfo.Client.Gender.ToString().ToLower(),
                Cards = cards,
            };

            // Every value is sent as text. Number and CancelReason are always null, and Type is
            // always "reserve".
            return new GetReserveObjToReturn
            {
                ReserveId = reserveInfo.Id.ToString(),
                Date = reserveInfo.EstimatedStartTime.ToString(),
                Guest = guest,
                Duration = reserveInfo.Duration.ToString(),
                Number = null,
                Type = "reserve",
                GuestCount = reserveInfo.GuestsCount.ToString(),
                Status = status,
                Comment = reserveInfo.Comment,
                TablesIds = tableIds,
                IsRemind = isReminded,
                CancelReason = null,
            };
        }
        #endregion

        #region GetTables
        /// <summary>
        /// Flattens the sections' tables into one list. Name carries the table number as text, and
        /// HallId points back to the section that lists the table.
        /// </summary>
        [JsonRpcMethod]
        public List<Tables> GetTables()
        {
            try
            {
                var result = new List<Tables>();
                foreach (IRestaurantSection hall in PluginContext.Operations.GetRestaurantSections())
                {
                    foreach (ITable table in hall.Tables)
                    {
                        result.Add(new Tables
                        {
                            TableId = table.Id.ToString(),
                            Name = table.Number.ToString(),
                            HallId = hall.Id.ToString(),
                        });
                    }
                }
                return result;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error(string.Format("error in GetTables method {0}", ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("error in GetTables method {0}", ex));
                throw new JsonRpcException(-27000, string.Format("error in GetTables method {0}", ex));
            }
        }
        #endregion

        #region GetTableStatus
        /// <summary>
        /// Gives each table exactly one status, in order of priority: "busy" if any New or Bill
        /// order uses it, else "reserved" if any reserve lists it, else "free". A table that is
        /// both in an open order and in a reserve is reported busy, with no ReserveId.
        /// </summary>
        [JsonRpcMethod]
        public List<TableStatus> GetTableStatus()
        {
            try
            {
                List<TableStatus> result = new List<TableStatus>();

                IReadOnlyList<ITable> tablesList = PluginContext.Operations.GetTables();
                IReadOnlyList<IReserve> allReserveList = PluginContext.Operations.GetReserves();

                // Maps each table to the id of a reserve that uses it. When several reserves share
                // a table, the one that comes later in GetReserves' order overwrites the earlier,
                // so only one reserve id is reported per table.
                Dictionary<ITable, Guid> ReservesIDAndTablesDictionary = new Dictionary<ITable, Guid>();
                foreach (IReserve reserve in allReserveList)
                {
                    foreach (ITable table in reserve.Tables)
                    {
                        ReservesIDAndTablesDictionary[table] = reserve.Id;
                    }
                }

                // Only New and Bill orders mark a table busy. Orders in any other status leave
                // their tables to the reserve and free checks.
                IReadOnlyList<IOrder> busyOrders = PluginContext.Operations.GetOrders(false, false).Where(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill).ToList();
                List<ITable> busyTablesFromList = new List<ITable>();
                foreach (IOrder order in busyOrders)
                {
                    busyTablesFromList.AddRange(order.Tables);
                }

                foreach (ITable table in tablesList)
                {
                    // The busy list may contain the same table several times when several orders
                    // use it. Contains only needs one match.
                    if (busyTablesFromList.Contains(table))
                    {
                        result.Add(new TableStatus
                        {
                            TableId = table.Id.ToString(),
                            Status = "busy",
                            ReserveId = null,
                        });
                    }
                    else if (ReservesIDAndTablesDictionary.Keys.Contains(table))
                    {
                        result.Add(new TableStatus
                        {
                            TableId = table.Id.ToString(),
                            Status = "reserved",
                            ReserveId = ReservesIDAndTablesDictionary[table].ToString(),
                        });
                    }
                    else
                    {
                        result.Add(new TableStatus
                        {
                            TableId = table.Id.ToString(),
                            Status = "free",
                            ReserveId = null,
                        });
                    }
                }

                return result;
            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error(string.Format("error in GetTables method {0}", ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("error in UpdateReserve method {0}", ex));
                throw new JsonRpcException(-27000, string.Format("error in GetTables method {0}", ex));
            }
        }
        #endregion

        #region UpdateReserve
        /// <summary>
        /// Creates a reserve when guid is null, otherwise cancels or edits the existing one. In
        /// both cases deposits and, if enabled, dishes are applied as order payments and items. The
        /// returned ReserveObj is the normalized input with the reserve id set.
        /// RpcUpdateReserveActive is true from just before the first mutation until 100 ms after
        /// the call ends, whether it succeeds or fails.
        /// </summary>
        [JsonRpcMethod]
        public object UpdateReserve(Guid? guid,
            DateTime date,
            DateTime registerTime,
            string number,
            DateTime? comingTime,
            DateTime? closingTime,
            Guest guest,
            int duration,
            string type,
            int guestCount,
            string status,
            string comment,
            List<string> tablesGUIDs,
            bool? isRemind,
            string cancelReason,
            List<Dish> dishes,
            List<Deposits> deposits,
            bool? isBanquet)
        {
            try
            {
                // Everything below reads the request through this object, for example Date as
                // text, TablesIds and ReserveId, and later changes its Comment, Duration,
                // GuestCount and the ItemIds of its dishes and deposits.
                var reserveObj = new ReserveObj(guid, date, registerTime, number, comingTime, closingTime, guest, duration, type, guestCount, status, comment, tablesGUIDs, isRemind, cancelReason, dishes, deposits, isBanquet);

                // авторизуемся под юзера, так как для мутации нужны права
                IClient client = null;
                // In the create path this session is replaced after GetOrCreateClient. In the edit
                // path it collects the final field changes submitted near the end.
                IEditSession editSession = PluginContext.Operations.CreateEditSession();
                // Every create, cancel and SubmitChanges below runs under these PIN credentials
                // taken from the plugin configuration.
                ICredentials credentials = PluginContext.Operations.AuthenticateByPin(PluginInstance.ConfigService.ReserveServicePin.Value);
                // excessive comment shortening
                reserveObj.Comment = reserveObj.Comment?.Length > 250 ? reserveObj.Comment.Substring(0, 250) : reserveObj.Comment;

                IReserve reserve;
                var tableObjsList = new List<ITable>();
                // Every table id is resolved before anything changes. A non-GUID text makes
                // Guid.Parse throw, and an unknown id throws the explicit exception, so a bad
                // table aborts the call before any client, reserve or order is created.
                foreach (string tableId in reserveObj.TablesIds)
                {
                    ITable table = PluginContext.Operations.TryGetTableById(Guid.Parse(tableId)) ?? throw new Exception("Не удалось найти стол с guid " + tableId);
                    tableObjsList.Add(table);
                }

                // A start time in the past is moved to three minutes from now. If the original end
                // is still ahead, the duration is cut to the remaining time, with a minimum of 15
                // minutes. Example: Date 18:00 with Duration 120 at now 19:00 gives newTime 19:03
                // and Duration round(-63 + 120) = 57. At 19:55 it gives -118 + 120 = 2, raised to
                // 15. At 20:30 the original end has passed, so Duration stays 120.
                DateTime oldTime = DateTime.Parse(reserveObj.Date);
                DateTime newTime = DateTime.Parse(reserveObj.Date);
                if (DateTime.Now > newTime)
                {
                    newTime = DateTime.Now.AddMinutes(3);
                    if (oldTime.AddMinutes(reserveObj.Duration) > DateTime.Now)
                    {
                        reserveObj.Duration = Convert.ToInt32(Math.Round((oldTime - newTime).TotalMinutes + reserveObj.Duration));
                        reserveObj.Duration = reserveObj.Duration < 15 ? 15 : reserveObj.Duration;
                    }
                }


                // Set before the first mutation and cleared only in the finally block, so it also
                // covers failures.
                PluginInstance.RpcUpdateReserveActive = true;
                // No reserve id means a new reserve is created. A given id means the existing
                // reserve is cancelled or edited.
                if (!reserveObj.ReserveId.HasValue)
                {

                    // Refuses to create anything when deposits would need an order while the cafe
                    // session is closed. The check runs before the client lookup, so nothing has
                    // been created yet.
                    if (deposits.Any() && PluginInstance.CafeSessionClosed)
                    {
                        throw new Exception("CafeSession is closed. Order will not be created. Open cafe session and try again.");
                    }

                    // The first session and the credentials go to the client lookup. A fresh
                    // session is then taken, so the order steps below do not share the session
                    // handed to GetOrCreateClient.
                    client = GuestHelper.GetOrCreateClient(reserveObj.Guest, editSession, credentials);
                    editSession = PluginContext.Operations.CreateEditSession();

                    // The reserve becomes a banquet when the request says so, or when it brings
                    // dishes or deposits. For example, isBanquet false with one deposit still
                    // creates a banquet. Only a request with none of these creates a plain
                    // reserve.
                    if (reserveObj.IsBanquet == true || (dishes != null && dishes.Count > 0) || deposits.Count > 0)
                    {
                        // Created with an empty comment and only the start time, client and
                        // tables. Duration, comment, guest count, reminder and tables are all
                        // applied afterwards through reserveEditSession.
                        reserve = PluginContext.Operations.CreateBanquet(newTime, string.Empty, client, tableObjsList, credentials);

                        // STEP: create order
                        if ((dishes != null && dishes.Count > 0) || deposits.Count > 0)
                        {
                            // создаем заказ внутри сессии и привязываем к нему клиента, обязательно, чтобы гости в резерве отображались правильно
                            INewOrderStub orderStub = editSession.CreateOrder(tableObjsList, null, false);
                            // The guest is named after the client. DishesHandler later adds dishes
                            // to the order's first guest, so the order needs at least this one.
                            editSession.AddOrderGuest(client.Name, orderStub);

                            // Привязываем резерв к заказу
                            editSession.BindReserveToOrder(reserve, orderStub);
                            // Добавляем гостей в заказ. Гости размножаются согласно количеству мест в резерве.
                            editSession.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, orderStub);
                            // Submits the order, guest, binding and guest count together. The
                            // reserve is then reloaded so reserve.Order is visible to the
                            // guest-count step below and to the handlers.
                            PluginContext.Operations.SubmitChanges(editSession, credentials);
                            reserve = PluginContext.Operations.GetReserveById(reserve.Id);
                        }
                    }
                    else
                    {
                        reserve = PluginContext.Operations.CreateReserve(newTime, string.Empty, client, tableObjsList, credentials);
                    }

                    // A separate session applies the requested fields to the reserve that was just
                    // created. The adjusted newTime is applied again as the estimated start time.
                    IEditSession reserveEditSession = PluginContext.Operations.CreateEditSession();
                    reserveEditSession.ChangeReserveDuration(TimeSpan.FromMinutes(reserveObj.Duration), reserve);
                    reserveEditSession.ChangeReserveComment(reserveObj.Comment, reserve);
                    reserveEditSession.ChangeReserveEstimatedStartTime(newTime, reserve);
                    // A guest count below 1, such as 0 or a negative value, is stored as 1. The
                    // corrected value also goes back into reserveObj and therefore into the
                    // response and the cache.
                    reserveObj.GuestCount = reserveObj.GuestCount < 1 ? 1 : reserveObj.GuestCount;
                    reserveEditSession.ChangeReserveGuestsCount(reserveObj.GuestCount, reserve);
                    // Keeps the order's estimated guest count equal to the reserve's when an order
                    // exists. This is the case for banquets created with dishes or deposits.
                    if (reserve.Order != null)
                    {
                        reserveEditSession.ChangeEstimatedOrderGuestsCount(reserveObj.GuestCount, reserve.Order);
                    }
                    reserveEditSession.ChangeReserveReminder(reserveObj.IsRemind ?? false, reserve);
                    reserveEditSession.ChangeReserveTables(tableObjsList, reserve);
                    PluginContext.Operations.SubmitChanges(reserveEditSession, credentials);
                    reserve = PluginContext.Operations.GetReserveById(reserve.Id);

                    // Seeds the cache only when it has no entry, so TryGetById below always finds
                    // a baseline. For a reserve seen for the first time, that baseline was built
                    // from this same request.
                    if (!PluginInstance.ReservesObjectCache.Contains(reserve.Id))
                    {
                        PluginInstance.ReservesObjectCache.AddOrUpdate(reserve.Id, reserveObj);
                    }

                    PluginInstance.ReservesObjectCache.TryGetById(reserve.Id, out ReserveObj reserveFromArchiveCache);
                    // Deposits are handled before dishes because an Add deposit creates the order
                    // if it is missing. The reserve is reloaded in between so DishesHandler sees
                    // that order.
                    DepositsHandler(reserve, reserveFromArchiveCache, reserveObj, credentials);
                    reserve = PluginContext.Operations.GetReserveById(reserve.Id);

                    if (PluginInstance.CurrentPluginSettings.Reserve.EnableDishesExchange)
                    {
                        DishesHandler(reserve, reserveFromArchiveCache, reserveObj, credentials);
                    }

                    // The incoming object, with the ItemIds the handlers wrote into its deposits
                    // and dishes, becomes the cached baseline for the next call's Update and
                    // Delete matching.
                    PluginInstance.ReservesObjectCache.AddOrUpdate(reserve.Id, reserveObj);
                }
                else
                {
                    // Edit path: the reserve is looked up by the id the caller sent.
                    reserve = PluginContext.Operations.TryGetReserveById(reserveObj.ReserveId.Value);

                    // Do the action with the reserve according to the passed status
                    if (reserveObj.Status == "cancel")
                    {
                        PluginContext.Operations.CancelReserve(reserve, ReserveCancelReason.ClientRefused, credentials);
                    }
                    else if (reserveObj.Status == "not_come")
                    {
                        PluginContext.Operations.CancelReserve(reserve, ReserveCancelReason.ClientNotAppeared, credentials);
                    }
                    else
                    {
                        // Any other status goes through the same cache seeding, deposit and dish
                        // handling and cache replacement as the create path. After that, the
                        // reserve fields are edited.
                        if (!PluginInstance.ReservesObjectCache.Contains(reserve.Id))
                        {
                            PluginInstance.ReservesObjectCache.AddOrUpdate(reserve.Id, reserveObj);
                        }

                        PluginInstance.ReservesObjectCache.TryGetById(reserve.Id, out ReserveObj reserveFromArchiveCache);
                        DepositsHandler(reserve, reserveFromArchiveCache, reserveObj, credentials);
                        reserve = PluginContext.Operations.GetReserveById(reserve.Id);

                        if (PluginInstance.CurrentPluginSettings.Reserve.EnableDishesExchange)
                        {
                            DishesHandler(reserve, reserveFromArchiveCache, reserveObj, credentials);
                        }

                        PluginInstance.ReservesObjectCache.AddOrUpdate(reserve.Id, reserveObj);

                        // Reloaded after the handlers' submissions, so the edits below apply to
                        // the reserve's current state.
                        reserve = PluginContext.Operations.GetReserveById(reserve.Id);
                        editSession.ChangeReserveDuration(TimeSpan.FromMinutes(reserveObj.Duration), reserve);
                        editSession.ChangeReserveComment(reserveObj.Comment, reserve);
                        editSession.ChangeReserveEstimatedStartTime(newTime, reserve);
                        editSession.ChangeReserveGuestsCount(reserveObj.GuestCount, reserve);
                        editSession.ChangeReserveReminder(reserveObj.IsRemind ?? false, reserve);

                        // Tables are only reassigned while the reserve is still New. Once it has
                        // started, the request's tables are ignored for the reserve.
                        if (reserve.Status == ReserveStatus.New)
                        {
                            editSession.ChangeReserveTables(tableObjsList, reserve);
                        }

                        // The order's guest count always follows the request. The order's tables
                        // change only when a requested table is missing from the order and the
                        // reserve is still New. Example: order on [T1] with request [T1, T2]
                        // replaces the order's tables with [T1, T2]. Order on [T1, T2] with
                        // request [T1] is left unchanged.
                        if (reserve.Order != null)
                        {
                            var orderMod = reserve.Order;
                            editSession.ChangeEstimatedOrderGuestsCount(reserveObj.GuestCount, orderMod);
                            bool hasTableNotInOrder = false;
                            foreach (var table in tableObjsList)
                            {
                                if (orderMod.Tables.Any(t => t.Id == table.Id))
                                {
                                    continue;
                                }
                                hasTableNotInOrder = true;
                            }
                            if (hasTableNotInOrder && reserve.Status == ReserveStatus.New)
                            {
                                editSession.ChangeOrderTables(orderMod, tableObjsList);
                            }
                        }

                        // All field, table and order edits collected in this session are submitted
                        // in one call.
                        PluginContext.Operations.SubmitChanges(editSession, credentials);
                    }

                }
                // на выходе метод должен вернуть тот же объект что приняло на вход, но с учетом того что он мог измениться, например: был создан новый резерв - защита старых версий плагина
                reserveObj.ReserveId = PluginContext.Operations.TryGetReserveById(reserve.Id).Id;
                return reserveObj;

            }
            catch (JsonRpcException ex)
            {
                PluginContext.Log.Error(string.Format("error in UpdateReserve method {0}", ex));
                throw ex;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("error in UpdateReserve method {0}", ex));
                throw new JsonRpcException(-27000, string.Format("error in UpdateReserve method {0}", ex));
            }
            finally
            { 
                // Runs after success and after both catch blocks, so the flag always drops back to
                // false, 100 ms after the call ends.
                Thread.Sleep(100);
                PluginInstance.RpcUpdateReserveActive = false;
            }
        }

        /// <summary>
        /// Returns null for an unknown payment type id. DepositsHandler logs this case and skips
        /// the deposit.
        /// </summary>
        private IPaymentType GetPaymentType(Guid paymentTypeId)
        {
            return PluginContext.Operations.TryGetPaymentTypeById(paymentTypeId);
        }

        /// <summary>
        /// Applies the incoming deposits to the reserve's order. Add creates the order if needed,
        /// adds an external prepayment, records its ItemId on the incoming deposit and processes
        /// the prepay. Update changes the sum of the payment item matched by ItemId. Each case ends
        /// in continue, so the warning after the switch is reached only for actions without a case
        /// here.
        /// </summary>
        private void DepositsHandler(IReserve reserve, ReserveObj reserveFromCache, ReserveObj reserveFromDordevio, ICredentials credentials)
        {
            try
            {
                // No incoming deposits means nothing to do. The cached deposits are then not read
                // at all.
                if (reserveFromDordevio.Deposits.Count < 1)
                {
                    return;
                }

                var depositsFromCache = reserveFromCache.Deposits;

                foreach (Deposits prePaymentFromDordevio in reserveFromDordevio.Deposits)
                {
                    // Reloaded on every pass because earlier passes submit changes, such as a new
                    // order or a new payment.
                    reserve = PluginContext.Operations.GetReserveById(reserve.Id);

                    IEditSession editSession = PluginContext.Operations.CreateEditSession();

                    switch (prePaymentFromDordevio.Action)
                    {
                        case Actions.Add:

                            // Creates, binds and fills the order the same way the create path of
                            // UpdateReserve does. This happens only when the reserve has no order
                            // yet.
                            if (reserve.Order == null)
                            {
                                IEditSession orderEditSession = PluginContext.Operations.CreateEditSession();
                                INewOrderStub orderStub = orderEditSession.CreateOrder(reserve.Tables, null, false);
                                orderEditSession.AddOrderGuest(reserve.Client.Name, orderStub);
                                orderEditSession.BindReserveToOrder(reserve, orderStub);
                                orderEditSession.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, orderStub);
                                PluginContext.Operations.SubmitChanges(orderEditSession, credentials);
                            }

                            reserve = PluginContext.Operations.GetReserveById(reserve.Id);
                            IPaymentType prePaymentTypeFromDordevio = GetPaymentType(prePaymentFromDordevio.PaymentTypeId);

                            if (prePaymentTypeFromDordevio == null)
                            {
                                PluginContext.Log.Error(string.Format("Can't find payment type by id {0} in iiko!", prePaymentFromDordevio.PaymentTypeId));
                                continue;
                            }

                            // Skips a deposit only when two conditions both hold: the order
                            // already has a payment of this type, and the cache holds a deposit
                            // with the same DordevioItemId. Example: incoming DordevioItemId 5 of
                            // type P is skipped if both exist. If the cache has no deposit 5, it
                            // is added even though a P payment exists. A deposit without
                            // DordevioItemId is never skipped by this rule.
                            if (reserve.Order.Payments.Any((IPaymentItem p) => p.Type.Id == prePaymentTypeFromDordevio.Id) && depositsFromCache.Any(r => r.DordevioItemId.HasValue && r.DordevioItemId == prePaymentFromDordevio.DordevioItemId))
                            {
                                continue;
                            }

                            // The payment item is added to this pass's session and only exists
                            // after the submit below.
                            var orderPrePaymentItem = editSession.AddExternalPaymentItem(prePaymentFromDordevio.Sum, true, null, null, prePaymentTypeFromDordevio, reserve.Order);

                            if (editSession.HasChanges)
                            {
                                var process = PluginContext.Operations.SubmitChanges(editSession, credentials);
                                // Get maps the stub to the created payment item. Its Id is written
                                // onto the incoming deposit, which is cached by UpdateReserve and
                                // matched by later Update actions.
                                var orderItem = process.Get(orderPrePaymentItem);
                                prePaymentFromDordevio.ItemId = orderItem.Id;

                                reserve = PluginContext.Operations.GetReserveById(reserve.Id);

                                // The new item is found again in the reloaded order so
                                // ProcessPrepay receives the current payment item.
                                IPaymentItem newPaymentItem = reserve.Order.Payments.FirstOrDefault((IPaymentItem p) => p.Id == orderItem.Id);
                                PluginContext.Operations.ProcessPrepay(
                                    reserve.Order,
                                    newPaymentItem,
                                    credentials,
                                    null,
                                    null);
                            }
                            continue;
                        case Actions.Update:

                            // Matching uses ItemId, which only an earlier Add has filled in. A
                            // deposit with no cached counterpart, or with an unchanged sum, is
                            // skipped. Example: cached sum 1000 and incoming 1500 changes the
                            // item's sum to 1500.
                            var prePaymentFromCache = depositsFromCache.FirstOrDefault(p => p.ItemId == prePaymentFromDordevio.ItemId);
                            IPaymentItem paymentItemToUpdate = reserve.Order.Payments.FirstOrDefault(p => p.Id == prePaymentFromDordevio.ItemId);

                            if (prePaymentFromCache == null || prePaymentFromDordevio.Sum == prePaymentFromCache.Sum)
                            {
                                continue;
                            }

                            PluginContext.Operations.ChangePreliminaryPaymentItemSum(prePaymentFromDordevio.Sum, paymentItemToUpdate, reserve.Order, credentials);

                            continue;
                    }

                    PluginContext.Log.Warn(string.Format("Unknow type of action {0}!", prePaymentFromDordevio.Action));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("error in DepositsHandler:", ex);
                throw;
            }
        }

        /// <summary>
        /// Applies the incoming dishes to the reserve's order, one session per dish. Add creates a
        /// product item with comment and modifiers and records its ItemId. Update compares comment,
        /// amount and modifiers with the cached dish and submits only when something differs.
        /// Delete removes the matched item. The order must already exist with at least one guest,
        /// because items are added to Guests.First().
        /// </summary>
        private void DishesHandler(IReserve reserve, ReserveObj reserveFromCache, ReserveObj reserveFromDordevio, ICredentials credentials)
        {
            try
            {
                if (reserveFromDordevio.Dishes.Count < 1)
                {
                    return;
                }

                var dishesFromCache = reserveFromCache.Dishes;

                foreach (Dish dishFromDordevio in reserveFromDordevio.Dishes)
                {
                    // Reloaded each pass so the item lookups see the results of the previous
                    // dish's submit.
                    reserve = PluginContext.Operations.GetReserveById(reserve.Id);

                    IEditSession session = PluginContext.Operations.CreateEditSession();

                    switch (dishFromDordevio.Action)
                    {
                        case Actions.Add:
                            IProduct product = PluginContext.Operations.GetProductById(dishFromDordevio.DishId);

                            IProductSize scale = null;
                            // For a product sold by scale, the first size that
                            // GetProductScaleSizes returns is used. Otherwise the size stays null.
                            if (product.Scale != null)
                            {
                                var scales = PluginContext.Operations.GetProductScaleSizes(product.Scale);
                                scale = (scales != null && scales.Count > 0) ? scales[0] : null;
                            }
                            var productItemStub = session.AddOrderProductItem(dishFromDordevio.Count, product, reserve.Order, reserve.Order.Guests.First(), scale);
                            if (!String.IsNullOrEmpty(dishFromDordevio.Comment))
                            {
                                session.ChangeOrderItemComment(dishFromDordevio.Comment, reserve.Order, productItemStub);
                            }
                            FillOrderItemModifiers(dishFromDordevio.Modifiers, product, session, reserve.Order, productItemStub);
                            // The created item's Id is stored on the incoming dish. Once
                            // UpdateReserve caches the incoming object, later Update and Delete
                            // actions can match this item.
                            var addedProductItem = PluginContext.Operations.SubmitChanges(session, credentials).Get(productItemStub);
                            dishFromDordevio.ItemId = addedProductItem.Id;
                            continue;
                        case Actions.Update:

                            // Both the cached dish and the order item must be found by ItemId.
                            // Otherwise there is no baseline or target, and the dish is skipped.
                            Dish dishFromCache = dishesFromCache.FirstOrDefault(d => d.ItemId == dishFromDordevio.ItemId);
                            var orderCookingItemStub = reserve.Order.Items.FirstOrDefault(i => i.Id == dishFromDordevio.ItemId) as IOrderCookingItemStub;

                            if (orderCookingItemStub == null || dishFromCache == null)
                            {
                                continue;
                            }

                            bool hasChanges = false;
                            if (dishesFromCache != null && dishFromDordevio.Comment != dishFromCache.Comment)
                            {
                                session.ChangeOrderItemComment(dishFromDordevio.Comment, reserve.Order, orderCookingItemStub);
                                hasChanges = true;
                            }
                            if (dishesFromCache != null && dishFromDordevio.Count != dishFromCache.Count)
                            {
                                session.ChangeOrderCookingItemAmount(dishFromDordevio.Count, orderCookingItemStub, reserve.Order);
                                hasChanges = true;
                            }
                            // Modifiers are compared by ModifierId. A changed count changes the
                            // amount, an id new to the cache is added, and a cached id absent from
                            // the request is deleted. Example: cached {A:1, B:2} and incoming
                            // {A:3, C:1} give A set to 3, C added and B deleted. With no incoming
                            // modifiers this whole block, including deletion, is skipped.
                            if (dishFromDordevio.Modifiers.Count > 0)
                            {
                                var orderProductItem = reserve.Order.Items.FirstOrDefault(i => i.Id == dishFromDordevio.ItemId) as IOrderProductItem;
                                foreach (var modifier in dishFromDordevio.Modifiers)
                                {
                                    var modifierFromCache = dishFromCache.Modifiers.FirstOrDefault(m => m.ModifierId == modifier.ModifierId);
                                    if (modifierFromCache == null || modifier.Count != modifierFromCache.Count)
                                    {
                                        // Reached when the modifier is new to the cache or its
                                        // count differs. This branch handles the count-differs
                                        // case.
                                        if (modifierFromCache != null && modifierFromCache.Count != modifier.Count)
                                        {
                                            IOrderModifierItem orderModifiersForChangeCount = orderProductItem.AssignedModifiers.FirstOrDefault(m => m.Product.Id == modifier.ModifierId);
                                            session.ChangeOrderModifierItemAmount(modifier.Count, reserve.Order, orderProductItem, orderModifiersForChangeCount);
                                            hasChanges = true;
                                        }
                                        else
                                        {
                                            var modifierToUpdate = PluginContext.Operations.GetProductById(modifier.ModifierId);
                                            IProductGroup modifierGroupToUpdate = null;
                                            var isSimpleModifier = orderProductItem.AvailableSimpleModifiers.Any(s => s.Product.Id == modifierToUpdate.Id);
                                            var isGroupModifier = orderProductItem.AvailableGroupModifiers.Any(g => g.Items.Any(i => i.Product.Id == modifierToUpdate.Id));
                                            // A modifier offered only through a modifier group is
                                            // added under its parent group. One that is available
                                            // as a simple modifier is added with no group.
                                            modifierGroupToUpdate = (!isSimpleModifier && isGroupModifier) ? modifierToUpdate.TryGetParent() : null;
                                            session.AddOrderModifierItem(modifier.Count, modifierToUpdate, modifierGroupToUpdate, reserve.Order, orderProductItem);
                                            hasChanges = true;
                                        }
                                    }
                                }
                                foreach (var modifierFromCache in dishFromCache.Modifiers)
                                {
                                    if (!dishFromDordevio.Modifiers.Any(m => m.ModifierId == modifierFromCache.ModifierId))
                                    {
                                        var orderModifiersForDelete = orderProductItem.AssignedModifiers.FirstOrDefault(m => m.Product.Id == modifierFromCache.ModifierId);
                                        if (orderModifiersForDelete != null)
                                        {
                                            session.DeleteOrderModifierItem(reserve.Order, orderProductItem, orderModifiersForDelete);
                                            hasChanges = true;
                                        }
                                    }
                                }
                            }

                            // Only this branch guards the submit. Add and Delete always submit
                            // their session.
                            if (hasChanges)
                            {
                                PluginContext.Operations.SubmitChanges(session, credentials);
                            }

                            continue;
                        case Actions.Delete:

                            // An order with no items, or with no item whose Id matches, leaves
                            // nothing to delete.
                            if (reserve.Order.Items.Count <= 0)
                            {
                                continue;
                            }

                            var orderItem = reserve.Order.Items.FirstOrDefault(i => i.Id == dishFromDordevio.ItemId);
                            if (orderItem == null)
                            {
                                continue;
                            }

                            session.DeleteOrderItem(reserve.Order, orderItem);
                            PluginContext.Operations.SubmitChanges(session, credentials);
                            continue;
                    }

                    PluginContext.Log.Warn(string.Format("Unknow type of action {0}!", dishFromDordevio.Action));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("{0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Adds the requested modifiers to a new product item, using the modifier lists for the
        /// host terminal group's price category. The first pass adds simple modifiers with no
        /// group. The second adds group modifiers under their product group. Each pass skips ids
        /// that belong to the other kind. Example: simple S and group G containing M, with request
        /// [S, M], adds S in the first pass and M under G in the second. Errors are raised as
        /// JsonRpcException 500, which UpdateReserve passes on without rewrapping.
        /// </summary>
        private void FillOrderItemModifiers(List<Modifier> modifiers, IProduct product, IEditSession session,
                                                   IOrderStub orderStub, IOrderProductItemStub productStub)
        {
            var priceCategory = PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;
            var simpleModifiers = product.GetSimpleModifiers(priceCategory);
            var groupModifiers = product.GetGroupModifiers(priceCategory);

            if (simpleModifiers != null && simpleModifiers.Count > 0)
            {
                foreach (var modifier in modifiers)
                {
                    // The id goes through its text form so that Guid.Parse yields a Guid. Text
                    // that is not a GUID throws FormatException.
                    Guid modifGuid = Guid.Parse(modifier.ModifierId.ToString());
                    var isGroupModifier = groupModifiers.Any(x => x.Items.Any(y => y.Product.Id == modifGuid));
                    if (isGroupModifier)
                    {
                        continue;
                    }
                    // An empty id aborts the whole dish with a 500 error before any product
                    // lookup.
                    if (modifGuid == Guid.Empty)
                    {
                        string error = string.Format("Product (\"{0}\") modifier id ({1}) is invalid ", product.Name, modifGuid);
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, "Create Banquet Order Exception. " + error);
                    }
                    // An id that is not a known product aborts with a 500 error. Modifiers already
                    // added to the session are not submitted, because the caller submits only
                    // after this method returns.
                    IProduct productModifier = PluginContext.Operations.TryGetProductById(modifGuid);
                    if (productModifier == null)
                    {
                        string error = string.Format("Didn't find product (\"{0}\") modifier in iiko by id ({1}).", product.Name, modifGuid);
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, "Create Banquet Order Exception. " + error);
                    }
                    session.AddOrderModifierItem(modifier.Count, productModifier, null, orderStub, productStub);
                }
            }
            // The group pass runs independently of the simple pass. A product with only group
            // modifiers is handled here alone.
            if (groupModifiers != null && groupModifiers.Count > 0)
            {
                foreach (var modifier in modifiers)
                {
                    if (Guid.Parse(modifier.ModifierId.ToString()) == Guid.Empty)
                    {
                        string error = string.Format("Product (\"{0}\") modifier id ({1}) is invalid ", product.Name, Guid.Parse(modifier.ModifierId.ToString()));
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, "Create Banquet Order Exception. " + error);
                    }
                    Guid modifierId = Guid.Parse(modifier.ModifierId.ToString());
                    if (simpleModifiers != null && simpleModifiers.Any(x => x.Product.Id == modifierId))
                    {
                        continue;
                    }
                    IProduct productModifier = PluginContext.Operations.TryGetProductById(modifierId);
                    if (productModifier == null)
                    {
                        string error = string.Format("Didn't find product (\"{0}\") modifier in iiko by id ({1}).", product.Name, modifierId);
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, "Create Banquet Order Exception. " + error);
                    }
                    // The group is found by the modifier product's id inside the product's group
                    // modifiers. Its ProductGroup is then resolved to the entity that
                    // AddOrderModifierItem needs.
                    var groupModifier = groupModifiers.FirstOrDefault(x => x.Items.Any(y => y.Product.Id == productModifier.Id));
                    if (groupModifier == null)
                    {
                        string error = string.Format("Didn't find modifier group of product (\"{0}\") modifier in iiko by id ({1}).", product.Name, modifierId);
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, "Create Banquet Order Exception. " + error);
                    }
                    var productGroup = PluginContext.Operations.TryGetProductGroupById(groupModifier.ProductGroup.Id);
                    if (productGroup == null)
                    {
                        string error = string.Format("Didn't find product group of product (\"{0}\") modifier in iiko by id ({1}).", product.Name, modifierId);
                        PluginContext.Log.Error(error);
                        throw new JsonRpcException(500, "Create DeliveyOrder Exception. " + error);
                    }
                    session.AddOrderModifierItem(modifier.Count, productModifier, productGroup, orderStub, productStub);
                }

            }
        }


        #endregion
    }
}
