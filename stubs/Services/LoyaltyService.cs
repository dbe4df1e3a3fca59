/*
 * Stand-in for the loyalty service the plugin reaches through ApiClient (settings loyalty.address
 * and loyalty_data_address, Bearer settings loyalty.token). Guests, balances, certificates, promo
 * codes and the discount, gift and bonus rules come from data/loyalty.json; guests registered,
 * balances changed, certificates sold or used and transactions are kept in memory.
 *   loyalty/guest/get, loyalty/guest/register, loyalty/order/update, loyalty/order/bill,
 *   loyalty/transaction/makeorupdate, loyalty/transaction/check, loyalty/transaction/confirm,
 *   loyalty/transaction/rollback, loyalty/certificate/get, and the uploads
 *   loyaltydata/{category,nomenclature,discounts,paymenttypes}/update and
 *   loyaltydata/remaining-amounts/change (kept, answered with status 200).
 * Refusals answer the UnsuccessfulResponse body with their code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public sealed class LoyaltyService
    {
        private const string Open = "open";
        private const string Confirmed = "confirmed";
        private const string RolledBack = "rolled_back";

        private static readonly string[] UploadKinds =
        {
            "category/update", "nomenclature/update", "discounts/update", "paymenttypes/update", "remaining-amounts/change"
        };

        private readonly object _lock = new object();
        private readonly ConfigServer _config;
        private readonly LoyaltyData _data;
        private readonly List<LoyaltyTransaction> _transactions = new List<LoyaltyTransaction>();
        private readonly Dictionary<string, Upload> _uploads = new Dictionary<string, Upload>();

        public LoyaltyService(string dataDirectory, ConfigServer config)
        {
            _config = config;
            _data = JsonConvert.DeserializeObject<LoyaltyData>(File.ReadAllText(Path.Combine(dataDirectory, "loyalty.json")));
        }

        public IReadOnlyList<LoyaltyGuest> Guests
        {
            get { lock (_lock) return Wire.Clone(_data.Guests); }
        }

        public IReadOnlyList<LoyaltyCertificate> Certificates
        {
            get { lock (_lock) return Wire.Clone(_data.Certificates); }
        }

        public IReadOnlyList<LoyaltyTransaction> Transactions
        {
            get { lock (_lock) return Wire.Clone(_transactions); }
        }

        /// <summary>
        /// Uploads by kind, e.g. "nomenclature/update".
        /// </summary>
        public IReadOnlyDictionary<string, Upload> Uploads
        {
            get { lock (_lock) return Wire.Clone(_uploads); }
        }

        /// <summary>
        /// The guest with this phone (any notation of the same number) or card, or null.
        /// </summary>
        public LoyaltyGuest FindGuest(string phone, string card)
        {
            lock (_lock)
            {
                LoyaltyGuest guest = Find(phone, card);
                return guest == null ? null : Wire.Clone(guest);
            }
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/loyalty/guest/get", context => Answer(context, async () => GetGuest(await Wire.ReadAsync<GuestRequest>(context.Request))));
            app.MapPost("/loyalty/guest/register", context => Answer(context, async () => Register(await Wire.ReadAsync<RegistrationRequest>(context.Request))));
            app.MapPost("/loyalty/order/update", context => Answer(context, async () => UpdateOrder(await ReadOrderAsync(context))));
            app.MapPost("/loyalty/order/bill", context => Answer(context, async () => MakeOrUpdate(await ReadOrderAsync(context))));
            app.MapPost("/loyalty/transaction/makeorupdate", context => Answer(context, async () => MakeOrUpdate(await ReadOrderAsync(context))));
            app.MapPost("/loyalty/transaction/check", context => Answer(context, async () => Check(await ReadTransactionAsync(context))));
            app.MapPost("/loyalty/transaction/confirm", context => Answer(context, async () => Confirm(await ReadTransactionAsync(context))));
            app.MapPost("/loyalty/transaction/rollback", context => Answer(context, async () => Rollback(await ReadTransactionAsync(context))));
            app.MapPost("/loyalty/certificate/get", context => Answer(context, async () => GetCertificate(await Wire.ReadAsync<CertificateRequest>(context.Request))));

            foreach (string kind in UploadKinds)
            {
                app.MapPost("/loyaltydata/" + kind, context => Answer(context, async () => KeepUpload(kind, await Wire.ReadAsync<JToken>(context.Request))));
            }
        }

        /// <summary>
        /// Checks the settings' loyalty token, runs the handler and writes its answer.
        /// </summary>
        private async Task Answer(HttpContext context, Func<Task<object>> handler)
        {
            if (Wire.Bearer(context.Request) != _config.LoyaltyToken)
            {
                throw new BadRequest("invalid loyalty token", 401);
            }

            object answer = await handler();
            await Wire.Json(answer).ExecuteAsync(context);
        }

        private static async Task<OrderRequest> ReadOrderAsync(HttpContext context)
        {
            OrderRequest request = await Wire.ReadAsync<OrderRequest>(context.Request);
            if (request?.Order == null)
            {
                throw new BadRequest("order is required");
            }

            return request;
        }

        private static async Task<TransactionRequest> ReadTransactionAsync(HttpContext context)
        {
            TransactionRequest request = await Wire.ReadAsync<TransactionRequest>(context.Request);
            if (request?.TransactionId == null)
            {
                throw new BadRequest("transaction_id is required");
            }

            return request;
        }

        // ------------------------------------------------------------ guests

        private object GetGuest(GuestRequest request)
        {
            lock (_lock)
            {
                LoyaltyGuest guest = Find(request?.Phone, request?.Card) ?? throw new BadRequest("guest not found", 404);
                return ToAnswer(guest, 0);
            }
        }

        private object Register(RegistrationRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.Phone) || string.IsNullOrWhiteSpace(request.Name))
            {
                throw new BadRequest("phone and name are required");
            }

            lock (_lock)
            {
                if (Find(request.Phone, null) != null)
                {
                    throw new BadRequest("guest already exists", 409);
                }

                int id = _data.Guests.Count == 0 ? 1 : _data.Guests.Max(g => g.Id) + 1;
                var guest = new LoyaltyGuest
                {
                    Id = id,
                    CustomerId = Guid.NewGuid().ToString(),
                    Name = request.Name,
                    Surname = request.Surname,
                    MiddleName = request.Patronymic,
                    Phone = request.Phone,
                    Email = request.Email,
                    Birthday = request.Birthday,
                    Sex = request.Gender == "male" ? 1 : request.Gender == "female" ? 2 : 0,
                    Cards = new List<string> { (_data.Rules.CardBase + id).ToString(CultureInfo.InvariantCulture) },
                    Balance = 0
                };
                _data.Guests.Add(guest);
                return ToAnswer(guest, 1);
            }
        }

        private LoyaltyGuest Find(string phone, string card)
        {
            string wanted = NormalizePhone(phone);
            if (wanted != null)
            {
                return _data.Guests.FirstOrDefault(g => NormalizePhone(g.Phone) == wanted);
            }

            if (!string.IsNullOrWhiteSpace(card))
            {
                return _data.Guests.FirstOrDefault(g => g.Cards.Contains(card.Trim()));
            }

            return null;
        }

        /// <summary>
        /// Digits only, with a leading 8 or a missing country code read as 7: "8 (999) 000-00-01"
        /// and "+79990000001" are the same number.
        /// </summary>
        internal static string NormalizePhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
            {
                return null;
            }

            string digits = new string(phone.Where(char.IsDigit).ToArray());
            if (digits.Length == 10)
            {
                digits = "7" + digits;
            }
            else if (digits.Length == 11 && digits[0] == '8')
            {
                digits = "7" + digits.Substring(1);
            }

            return digits.Length == 0 ? null : digits;
        }

        private GuestAnswer ToAnswer(LoyaltyGuest guest, int status)
        {
            return new GuestAnswer
            {
                Id = guest.Id,
                Phone = guest.Phone,
                Email = guest.Email,
                Surname = guest.Surname,
                Name = guest.Name,
                Cards = guest.Cards.ToList(),
                Accounts = new List<GuestAccount>
                {
                    new GuestAccount { AccountId = $"bonus-{guest.Id}", AccountName = _data.Rules.AccountName, BonusesBalance = guest.Balance }
                },
                TotalBalance = guest.Balance,
                Status = status
            };
        }

        private LoyaltyGuest GuestOf(int guestId)
        {
            if (guestId == 0)
            {
                return null;
            }

            return _data.Guests.FirstOrDefault(g => g.Id == guestId) ?? throw new BadRequest("guest not found", 404);
        }

        // ------------------------------------------------------------ discounts and gifts

        /// <summary>
        /// What the rules give an order: per-item discounts, a gift, the promo code verdict and
        /// the write-off limit.
        /// </summary>
        private sealed class Calculation
        {
            public List<OrderItem> Items;
            public decimal DiscountSum;
            public List<string> ValidPromocodes;
            public PromoCodeStatus PromoStatus;
            public bool GiftGiven;
            public decimal WithdrawLimit;
        }

        private Calculation Calculate(OrderData order, LoyaltyGuest guest)
        {
            LoyaltyRules rules = _data.Rules;
            string discountId = _config.DiscountId;
            string saleDish = _config.CertificateSaleDishId;

            var result = new Calculation
            {
                Items = new List<OrderItem>(),
                ValidPromocodes = new List<string>()
            };

            decimal percent = rules.DiscountPercent;
            foreach (string code in order.Promocodes ?? new List<string>())
            {
                PromoCode promo = _data.PromoCodes.FirstOrDefault(p => string.Equals(p.Code, code?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (promo != null)
                {
                    percent += promo.Percent;
                    result.ValidPromocodes.Add(promo.Code);
                    result.PromoStatus = new PromoCodeStatus { Status = 0, Promo = code, Message = promo.Message };
                }
                else
                {
                    result.PromoStatus = new PromoCodeStatus { Status = 1, Promo = code, Error = $"promo code {code} is not valid" };
                }
            }

            // Dishes covered by applied dish certificates, one unit each.
            var coveredDishes = new List<string>();
            foreach (AppliedCertificate applied in order.Certificates?.ForUse ?? new List<AppliedCertificate>())
            {
                LoyaltyCertificate certificate = _data.Certificates.FirstOrDefault(c => c.Id == applied.Id);
                if (certificate != null && (certificate.Type == 1 || certificate.Type == 2))
                {
                    coveredDishes.AddRange(applied.Dishes != null && applied.Dishes.Count > 0 ? applied.Dishes : certificate.Dishes);
                }
            }

            bool hasGift = false;
            foreach (OrderItem item in order.Items ?? new List<OrderItem>())
            {
                decimal count = item.Count ?? 1;
                decimal price = item.Price ?? item.Cost ?? 0;
                decimal full = price * count;
                decimal sum;

                if (item.Gift == true)
                {
                    // A gift is free: the discount covers the whole line.
                    hasGift = true;
                    sum = full;
                }
                else if (string.Equals(item.ProductId, saleDish, StringComparison.OrdinalIgnoreCase))
                {
                    sum = 0;
                }
                else
                {
                    sum = Math.Round(full * percent / 100m, 2, MidpointRounding.AwayFromZero);
                    int coveredIndex = coveredDishes.FindIndex(d => string.Equals(d, item.ProductId, StringComparison.OrdinalIgnoreCase));
                    if (coveredIndex >= 0)
                    {
                        coveredDishes.RemoveAt(coveredIndex);
                        sum = Math.Min(full, sum + price);
                    }
                }

                OrderItem answerItem = Wire.Clone(item);
                answerItem.Discounts = sum > 0
                    ? new List<ItemDiscount> { new ItemDiscount { DiscountId = discountId, Sum = sum } }
                    : new List<ItemDiscount>();
                result.Items.Add(answerItem);
                result.DiscountSum += sum;
            }

            GiftRule gift = rules.Gift;
            if (gift != null && guest != null && !hasGift && order.Sum >= gift.MinOrderSum)
            {
                // A new gift line has no guid: the plugin adds the product and gives the line the
                // discount sent with it.
                result.Items.Add(new OrderItem
                {
                    Id = null,
                    Name = gift.Name,
                    ProductId = gift.ProductId,
                    Count = gift.Count,
                    Price = gift.Price,
                    Cost = 0,
                    Gift = true,
                    Discounts = new List<ItemDiscount> { new ItemDiscount { DiscountId = discountId, Sum = gift.Price * gift.Count } }
                });
                result.GiftGiven = true;
            }

            result.WithdrawLimit = guest == null
                ? 0
                : Math.Min(guest.Balance, Math.Floor(order.Sum * rules.WithdrawLimitPercent / 100m));
            return result;
        }

        private object UpdateOrder(OrderRequest request)
        {
            lock (_lock)
            {
                LoyaltyGuest guest = GuestOf(request.GuestId);
                Calculation calculation = Calculate(request.Order, guest);
                var answer = new DiscountsAnswer
                {
                    Order = new OrderAnswer
                    {
                        DiscountSum = Math.Round(calculation.DiscountSum, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture),
                        Promocodes = calculation.ValidPromocodes,
                        PromocodeStatus = calculation.PromoStatus,
                        Items = calculation.Items
                    },
                    WithdrawBonusLimit = calculation.WithdrawLimit
                };

                if (calculation.GiftGiven && !string.IsNullOrEmpty(_data.Rules.Gift.Popup))
                {
                    answer.ShowInfo.Popup = new Popup { Type = "Info", Message = _data.Rules.Gift.Popup };
                }

                return answer;
            }
        }

        // ------------------------------------------------------------ transactions

        /// <summary>
        /// order/bill and transaction/makeorupdate: updates the transaction named by
        /// transaction_id, or the open one of the same order, or opens a new one.
        /// </summary>
        private object MakeOrUpdate(OrderRequest request)
        {
            lock (_lock)
            {
                LoyaltyTransaction transaction;
                if (request.TransactionId.HasValue)
                {
                    transaction = TransactionOf(request.TransactionId.Value);
                    if (transaction.Status != Open)
                    {
                        throw new BadRequest($"transaction {transaction.Id} is {transaction.Status}");
                    }
                }
                else
                {
                    transaction = _transactions.FirstOrDefault(t => t.Status == Open && t.OrderId == request.Order.Id);
                }

                LoyaltyGuest guest = GuestOf(request.GuestId);
                Calculation calculation = Calculate(request.Order, guest);

                decimal withdraw = request.WithdrawBonuses ?? transaction?.Withdraw ?? 0;
                if (withdraw > 0 && guest == null)
                {
                    throw new BadRequest("bonuses can be written off only for a guest");
                }

                if (guest != null && withdraw > guest.Balance)
                {
                    throw new BadRequest($"not enough bonuses: balance {guest.Balance}, asked {withdraw}");
                }

                if (guest != null && withdraw > calculation.WithdrawLimit)
                {
                    throw new BadRequest($"write-off {withdraw} is above the limit {calculation.WithdrawLimit}");
                }

                if (transaction == null)
                {
                    transaction = new LoyaltyTransaction
                    {
                        Id = _transactions.Count + 1,
                        Status = Open
                    };
                    _transactions.Add(transaction);
                }

                if (transaction.Withdraw != withdraw)
                {
                    transaction.CodeConfirmed = false;
                }

                transaction.OrderId = request.Order.Id;
                transaction.MasterOrderId = request.MasterOrderId;
                transaction.GuestId = request.GuestId;
                transaction.OrderSum = request.Order.Sum;
                transaction.DiscountSum = calculation.DiscountSum;
                transaction.Withdraw = withdraw;
                transaction.Promocodes = calculation.ValidPromocodes;
                transaction.Items = calculation.Items;
                transaction.CertificatesForUse = (request.Order.Certificates?.ForUse ?? new List<AppliedCertificate>()).Select(c => c.Id).ToList();
                transaction.CertificatesForSale = (request.Order.Certificates?.ForSale ?? new List<SellingCertificate>()).Select(c => c.Id).ToList();
                transaction.Cheque = MakeCheque(transaction, guest);
                transaction.Updated = DateTime.Now;

                return ToAnswer(transaction, null);
            }
        }

        /// <summary>
        /// Ok, or View while a write-off waits for the guest's confirmation code, or Error on a
        /// wrong code.
        /// </summary>
        private object Check(TransactionRequest request)
        {
            lock (_lock)
            {
                LoyaltyTransaction transaction = TransactionOf(request.TransactionId.Value);
                LoyaltyGuest guest = GuestOf(transaction.GuestId);
                if (guest?.ConfirmationCode == null || transaction.Withdraw <= 0 || transaction.CodeConfirmed)
                {
                    return new CheckAnswer { Status = "Ok" };
                }

                if (request.Code == null)
                {
                    return new CheckAnswer { Status = "View" };
                }

                if (request.Code != guest.ConfirmationCode)
                {
                    return new CheckAnswer { Status = "Error" };
                }

                transaction.CodeConfirmed = true;
                transaction.Updated = DateTime.Now;
                return new CheckAnswer { Status = "Ok" };
            }
        }

        /// <summary>
        /// Writes off the bonuses paid (the bonus payments sent, else the write-off asked for),
        /// accrues bonuses on the rest of the sum not paid by certificates, and marks the
        /// certificates used or sold. A second confirm answers the same without changing
        /// anything.
        /// </summary>
        private object Confirm(TransactionRequest request)
        {
            lock (_lock)
            {
                LoyaltyTransaction transaction = TransactionOf(request.TransactionId.Value);
                if (transaction.Status == RolledBack)
                {
                    throw new BadRequest($"transaction {transaction.Id} was rolled back");
                }

                LoyaltyGuest guest = GuestOf(transaction.GuestId);
                if (transaction.Status == Confirmed)
                {
                    return ToAnswer(transaction, ConfirmInfo(transaction, guest));
                }

                LoyaltyRules rules = _data.Rules;
                List<TransactionPayment> payments = request.Payments ?? new List<TransactionPayment>();
                decimal bonusPayments = payments.Where(p => SameId(p.PaymentTypeId, rules.BonusPaymentType)).Sum(p => p.Sum);
                decimal certificatePayments = payments.Where(p => SameId(p.PaymentTypeId, rules.CertificatePaymentType)).Sum(p => p.Sum);
                int withdrawn = (int)Math.Round(payments.Any(p => SameId(p.PaymentTypeId, rules.BonusPaymentType)) ? bonusPayments : transaction.Withdraw, MidpointRounding.AwayFromZero);

                if (withdrawn > 0)
                {
                    if (guest == null)
                    {
                        throw new BadRequest("bonuses can be written off only for a guest");
                    }

                    if (guest.ConfirmationCode != null && !transaction.CodeConfirmed)
                    {
                        throw new BadRequest("confirmation code required");
                    }

                    if (withdrawn > guest.Balance)
                    {
                        throw new BadRequest($"not enough bonuses: balance {guest.Balance}, asked {withdrawn}");
                    }
                }

                int accrued = 0;
                if (guest != null)
                {
                    decimal paidOtherwise = Math.Max(0, transaction.OrderSum - withdrawn - certificatePayments);
                    accrued = (int)Math.Floor(paidOtherwise * rules.BonusAccrualPercent / 100m);
                    guest.Balance = guest.Balance - withdrawn + accrued;
                }

                foreach (LoyaltyCertificate certificate in _data.Certificates.Where(c => transaction.CertificatesForUse.Contains(c.Id)))
                {
                    certificate.Used = true;
                }

                foreach (LoyaltyCertificate certificate in _data.Certificates.Where(c => transaction.CertificatesForSale.Contains(c.Id)))
                {
                    certificate.ForSale = false;
                }

                transaction.Payments = payments;
                transaction.Withdrawn = withdrawn;
                transaction.Accrued = accrued;
                transaction.Status = Confirmed;
                transaction.Cheque = MakeCheque(transaction, guest);
                transaction.Updated = DateTime.Now;
                return ToAnswer(transaction, ConfirmInfo(transaction, guest));
            }
        }

        /// <summary>
        /// Undoes a confirmed transaction (bonuses back, certificates unused and for sale again)
        /// and closes an open one.
        /// </summary>
        private object Rollback(TransactionRequest request)
        {
            lock (_lock)
            {
                LoyaltyTransaction transaction = TransactionOf(request.TransactionId.Value);
                if (transaction.Status == Confirmed)
                {
                    LoyaltyGuest guest = GuestOf(transaction.GuestId);
                    if (guest != null)
                    {
                        guest.Balance = guest.Balance + transaction.Withdrawn - transaction.Accrued;
                    }

                    foreach (LoyaltyCertificate certificate in _data.Certificates.Where(c => transaction.CertificatesForUse.Contains(c.Id)))
                    {
                        certificate.Used = false;
                    }

                    foreach (LoyaltyCertificate certificate in _data.Certificates.Where(c => transaction.CertificatesForSale.Contains(c.Id)))
                    {
                        certificate.ForSale = true;
                    }
                }

                transaction.Status = RolledBack;
                transaction.Updated = DateTime.Now;
                return new TransactionAnswer { TransactionId = transaction.Id, OrderId = transaction.OrderId };
            }
        }

        private LoyaltyTransaction TransactionOf(int id)
        {
            return _transactions.FirstOrDefault(t => t.Id == id) ?? throw new BadRequest($"transaction {id} not found", 404);
        }

        private static bool SameId(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        private static TransactionAnswer ToAnswer(LoyaltyTransaction transaction, ShowInfo showInfo)
        {
            return new TransactionAnswer
            {
                TransactionId = transaction.Id,
                OrderId = transaction.OrderId,
                Cheque = Wire.Clone(transaction.Cheque),
                ShowInfo = showInfo ?? new ShowInfo()
            };
        }

        private ShowInfo ConfirmInfo(LoyaltyTransaction transaction, LoyaltyGuest guest)
        {
            string text = _data.Rules.ConfirmPopup;
            if (string.IsNullOrEmpty(text) || guest == null)
            {
                return new ShowInfo();
            }

            text = text.Replace("{withdrawn}", transaction.Withdrawn.ToString(CultureInfo.InvariantCulture))
                .Replace("{accrued}", transaction.Accrued.ToString(CultureInfo.InvariantCulture))
                .Replace("{balance}", guest.Balance.ToString(CultureInfo.InvariantCulture));
            return new ShowInfo { Popup = new Popup { Type = "Info", Message = text } };
        }

        /// <summary>
        /// The lines the plugin prints after the receipt, one per row, and the QR text.
        /// </summary>
        private Cheque MakeCheque(LoyaltyTransaction transaction, LoyaltyGuest guest)
        {
            var text = new StringBuilder();
            text.Append(_data.Rules.ChequeTitle).Append('\n');
            if (guest != null)
            {
                text.Append($"Guest: {guest.Name} {guest.Surname}".TrimEnd()).Append('\n');
                if (guest.Cards.Count > 0)
                {
                    text.Append($"Card: {guest.Cards[0]}").Append('\n');
                }
            }

            text.Append($"Order sum: {transaction.OrderSum.ToString("0.00", CultureInfo.InvariantCulture)}").Append('\n');
            text.Append($"Discount: {transaction.DiscountSum.ToString("0.00", CultureInfo.InvariantCulture)}").Append('\n');
            if (transaction.Status == Confirmed)
            {
                text.Append($"Bonuses written off: {transaction.Withdrawn}").Append('\n');
                text.Append($"Bonuses accrued: {transaction.Accrued}").Append('\n');
            }
            else
            {
                text.Append($"Bonuses to write off: {transaction.Withdraw.ToString("0", CultureInfo.InvariantCulture)}").Append('\n');
            }

            if (guest != null)
            {
                text.Append($"Balance: {guest.Balance}").Append('\n');
            }

            text.Append($"Transaction: {transaction.Id}");
            return new Cheque
            {
                Text = text.ToString(),
                Qr = $"loyalty:transaction:{transaction.Id}:order:{transaction.OrderId}"
            };
        }

        // ------------------------------------------------------------ certificates

        /// <summary>
        /// Finds a certificate by code or id. Asked for sale, it answers whether it is still for
        /// sale; asked for use, a certificate not sold yet or already used is refused.
        /// </summary>
        private object GetCertificate(CertificateRequest request)
        {
            lock (_lock)
            {
                string wanted = request?.SearchData?.Trim();
                LoyaltyCertificate certificate = _data.Certificates.FirstOrDefault(c =>
                        string.Equals(c.Code, wanted, StringComparison.OrdinalIgnoreCase)
                        || c.Id.ToString(CultureInfo.InvariantCulture) == wanted)
                    ?? throw new BadRequest("Certificate not found", 404);

                if (!request.ForSale && certificate.ForSale)
                {
                    throw new BadRequest($"Certificate {certificate.Code} is not sold yet");
                }

                if (!request.ForSale && certificate.Used)
                {
                    throw new BadRequest($"Certificate {certificate.Code} is already used");
                }

                return new CertificateAnswer
                {
                    Id = certificate.Id,
                    Title = certificate.Title,
                    Type = certificate.Type,
                    Nominal = certificate.Nominal,
                    Dishes = certificate.Dishes.Select(d => new CertificateDish { ProductId = d, Count = 1 }).ToList(),
                    DishMultiselect = certificate.DishMultiselect,
                    ForSale = certificate.ForSale
                };
            }
        }

        // ------------------------------------------------------------ uploads

        private object KeepUpload(string kind, JToken body)
        {
            lock (_lock)
            {
                if (!_uploads.TryGetValue(kind, out Upload upload))
                {
                    upload = new Upload();
                    _uploads.Add(kind, upload);
                }

                upload.Count++;
                upload.LastAt = DateTime.Now;
                upload.LastBody = body;
                int entries = body is JArray array ? array.Count : body is JObject ? 1 : 0;
                return new JObject { ["status"] = 200, ["message"] = $"{kind}: {entries} entries kept" };
            }
        }

        public JObject Snapshot()
        {
            lock (_lock)
            {
                return new JObject
                {
                    ["guests"] = JArray.FromObject(_data.Guests),
                    ["certificates"] = JArray.FromObject(_data.Certificates),
                    ["transactions"] = JArray.FromObject(_transactions),
                    ["uploads"] = JObject.FromObject(_uploads)
                };
            }
        }
    }
}
