/*
 * Shapes of the loyalty service stand-in: what data/loyalty.json holds (guests, certificates,
 * promo codes, rules), what the service keeps (transactions), and the JSON the plugin sends and
 * reads, with the key names of the plugin's DTOs (Dto/GetGuest, GuestRegistration,
 * DiscountsAndGifts, Transaction, Certificate, Dtos/ShowCustomInfo). Enum values whose member
 * names the plugin does not fix (guest status, promo code status, certificate type) travel as
 * numbers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    // ---------------------------------------------------------------- data file and state

    public class LoyaltyData
    {
        [JsonProperty("guests")]
        public List<LoyaltyGuest> Guests { get; set; } = new List<LoyaltyGuest>();

        [JsonProperty("certificates")]
        public List<LoyaltyCertificate> Certificates { get; set; } = new List<LoyaltyCertificate>();

        [JsonProperty("promo_codes")]
        public List<PromoCode> PromoCodes { get; set; } = new List<PromoCode>();

        [JsonProperty("rules")]
        public LoyaltyRules Rules { get; set; } = new LoyaltyRules();
    }

    public class LoyaltyGuest
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// The guest's id in the guest transport API (a Guid the front may give its client).
        /// </summary>
        [JsonProperty("customer_id")]
        public string CustomerId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("middle_name")]
        public string MiddleName { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("birthday")]
        public string Birthday { get; set; }

        /// <summary>
        /// 0 unknown, 1 male, 2 female (transport API "sex").
        /// </summary>
        [JsonProperty("sex")]
        public int Sex { get; set; }

        [JsonProperty("cards")]
        public List<string> Cards { get; set; } = new List<string>();

        [JsonProperty("balance")]
        public int Balance { get; set; }

        /// <summary>
        /// When set, a transaction that writes bonuses off needs this code (transaction/check).
        /// </summary>
        [JsonProperty("confirmation_code")]
        public long? ConfirmationCode { get; set; }
    }

    public class LoyaltyCertificate
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// 1 fixed dish, 2 dish of choice, 3 free sum, 4 electronic.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("nominal")]
        public int Nominal { get; set; }

        /// <summary>
        /// Product ids of the dishes a dish certificate covers.
        /// </summary>
        [JsonProperty("dishes")]
        public List<string> Dishes { get; set; } = new List<string>();

        [JsonProperty("dish_multiselect")]
        public bool DishMultiselect { get; set; }

        /// <summary>
        /// True while the certificate waits to be sold; a confirmed sale clears it.
        /// </summary>
        [JsonProperty("for_sale")]
        public bool ForSale { get; set; }

        /// <summary>
        /// Set by a confirmed transaction that used it.
        /// </summary>
        [JsonProperty("used")]
        public bool Used { get; set; }
    }

    public class PromoCode
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Added to the discount percent of every discounted item.
        /// </summary>
        [JsonProperty("percent")]
        public decimal Percent { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class LoyaltyRules
    {
        /// <summary>
        /// Discount of the configured discount type on every item (price x count), in percent.
        /// </summary>
        [JsonProperty("discount_percent")]
        public decimal DiscountPercent { get; set; }

        /// <summary>
        /// Bonuses accrued on confirm, in percent of what was paid other than by bonuses and
        /// certificates.
        /// </summary>
        [JsonProperty("bonus_accrual_percent")]
        public decimal BonusAccrualPercent { get; set; }

        /// <summary>
        /// The share of the order sum that may be paid by bonuses, in percent.
        /// </summary>
        [JsonProperty("withdraw_limit_percent")]
        public decimal WithdrawLimitPercent { get; set; }

        [JsonProperty("bonus_payment_type")]
        public string BonusPaymentType { get; set; }

        [JsonProperty("certificate_payment_type")]
        public string CertificatePaymentType { get; set; }

        [JsonProperty("gift")]
        public GiftRule Gift { get; set; }

        /// <summary>
        /// Card number of a newly registered guest: this number plus the guest id.
        /// </summary>
        [JsonProperty("card_base")]
        public long CardBase { get; set; }

        [JsonProperty("account_name")]
        public string AccountName { get; set; }

        [JsonProperty("cheque_title")]
        public string ChequeTitle { get; set; }

        /// <summary>
        /// Popup text shown when a transaction is confirmed; {withdrawn}, {accrued} and {balance}
        /// are filled in. No popup when empty.
        /// </summary>
        [JsonProperty("confirm_popup")]
        public string ConfirmPopup { get; set; }
    }

    public class GiftRule
    {
        [JsonProperty("product_guid")]
        public string ProductId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("count")]
        public decimal Count { get; set; }

        /// <summary>
        /// The gift is given once the order sum reaches this.
        /// </summary>
        [JsonProperty("min_order_sum")]
        public decimal MinOrderSum { get; set; }

        /// <summary>
        /// Popup text shown when the gift is given. No popup when empty.
        /// </summary>
        [JsonProperty("popup")]
        public string Popup { get; set; }
    }

    public class LoyaltyTransaction
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// open, confirmed or rolled_back.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("order_guid")]
        public string OrderId { get; set; }

        [JsonProperty("master_order_guid")]
        public string MasterOrderId { get; set; }

        [JsonProperty("guest_id")]
        public int GuestId { get; set; }

        [JsonProperty("order_sum")]
        public decimal OrderSum { get; set; }

        [JsonProperty("discount_sum")]
        public decimal DiscountSum { get; set; }

        /// <summary>
        /// Bonuses the cashier asked to write off.
        /// </summary>
        [JsonProperty("withdraw")]
        public decimal Withdraw { get; set; }

        /// <summary>
        /// Bonuses written off and accrued by the confirm.
        /// </summary>
        [JsonProperty("withdrawn")]
        public int Withdrawn { get; set; }

        [JsonProperty("accrued")]
        public int Accrued { get; set; }

        [JsonProperty("code_confirmed")]
        public bool CodeConfirmed { get; set; }

        [JsonProperty("promocodes")]
        public List<string> Promocodes { get; set; } = new List<string>();

        [JsonProperty("certificates_for_use")]
        public List<int> CertificatesForUse { get; set; } = new List<int>();

        [JsonProperty("certificates_for_sale")]
        public List<int> CertificatesForSale { get; set; } = new List<int>();

        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();

        [JsonProperty("payments")]
        public List<TransactionPayment> Payments { get; set; }

        [JsonProperty("check")]
        public Cheque Cheque { get; set; }

        [JsonProperty("updated")]
        public DateTime Updated { get; set; }
    }

    public class Upload
    {
        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("last_at")]
        public DateTime LastAt { get; set; }

        [JsonProperty("last_body")]
        public JToken LastBody { get; set; }
    }

    // ---------------------------------------------------------------- what the plugin sends

    public class GuestRequest
    {
        [JsonProperty("card")]
        public string Card { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }
    }

    public class RegistrationRequest
    {
        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("patronymic")]
        public string Patronymic { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("birthday")]
        public string Birthday { get; set; }

        [JsonProperty("gender")]
        public string Gender { get; set; }
    }

    /// <summary>
    /// MakeOrUpdateTransactionRequest, and MakeDiscountsRequest (the same without
    /// withdraw_bonuses).
    /// </summary>
    public class OrderRequest
    {
        [JsonProperty("transaction_id")]
        public int? TransactionId { get; set; }

        [JsonProperty("guest_id")]
        public int GuestId { get; set; }

        [JsonProperty("withdraw_bonuses")]
        public decimal? WithdrawBonuses { get; set; }

        [JsonProperty("master_order_guid")]
        public string MasterOrderId { get; set; }

        [JsonProperty("order")]
        public OrderData Order { get; set; }
    }

    public class OrderData
    {
        [JsonProperty("guid")]
        public string Id { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; } = new List<OrderItem>();

        [JsonProperty("promocodes")]
        public List<string> Promocodes { get; set; } = new List<string>();

        [JsonProperty("certificates")]
        public CertificatesInfo Certificates { get; set; }
    }

    /// <summary>
    /// SetOrderDTO.Item as the plugin sends it to the loyalty service and reads it back.
    /// </summary>
    public class OrderItem
    {
        [JsonProperty("guid")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("count")]
        public decimal? Count { get; set; }

        [JsonProperty("price")]
        public decimal? Price { get; set; }

        [JsonProperty("discount", NullValueHandling = NullValueHandling.Ignore)]
        public string Discount { get; set; }

        [JsonProperty("cost")]
        public decimal? Cost { get; set; }

        [JsonProperty("product_guid", NullValueHandling = NullValueHandling.Ignore)]
        public string ProductId { get; set; }

        [JsonProperty("discounts")]
        public List<ItemDiscount> Discounts { get; set; } = new List<ItemDiscount>();

        [JsonProperty("gift", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Gift { get; set; }
    }

    public class ItemDiscount
    {
        [JsonProperty("guid")]
        public string DiscountId { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    public class CertificatesInfo
    {
        [JsonProperty("for_use")]
        public List<AppliedCertificate> ForUse { get; set; }

        [JsonProperty("for_sale")]
        public List<SellingCertificate> ForSale { get; set; }
    }

    public class AppliedCertificate
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("dishes")]
        public List<string> Dishes { get; set; }
    }

    public class SellingCertificate
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("item_guid")]
        public string OrderItemId { get; set; }
    }

    /// <summary>
    /// Transaction as sent to check, confirm and rollback (CheckTransactionRequest adds code).
    /// </summary>
    public class TransactionRequest
    {
        [JsonProperty("transaction_id")]
        public int? TransactionId { get; set; }

        [JsonProperty("code")]
        public long? Code { get; set; }

        [JsonProperty("payments")]
        public List<TransactionPayment> Payments { get; set; }
    }

    public class TransactionPayment
    {
        [JsonProperty("guid")]
        public string PaymentTypeId { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    public class CertificateRequest
    {
        [JsonProperty("search_data")]
        public string SearchData { get; set; }

        [JsonProperty("for_sale")]
        public bool ForSale { get; set; }
    }

    // ---------------------------------------------------------------- what the plugin reads

    /// <summary>
    /// GuestRegistrationResponse.
    /// </summary>
    public class GuestAnswer
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("surname")]
        public string Surname { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("cards")]
        public List<string> Cards { get; set; }

        [JsonProperty("accounts")]
        public List<GuestAccount> Accounts { get; set; }

        [JsonProperty("total_balance")]
        public int TotalBalance { get; set; }

        /// <summary>
        /// 0 an existing guest was found, 1 the guest was registered now.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }
    }

    public class GuestAccount
    {
        [JsonProperty("account_id")]
        public string AccountId { get; set; }

        [JsonProperty("account_name")]
        public string AccountName { get; set; }

        [JsonProperty("bonuses_balance")]
        public int BonusesBalance { get; set; }
    }

    /// <summary>
    /// MakeDiscountsResponse.
    /// </summary>
    public class DiscountsAnswer
    {
        [JsonProperty("order")]
        public OrderAnswer Order { get; set; }

        [JsonProperty("withdraw_bonus_limit")]
        public decimal WithdrawBonusLimit { get; set; }

        [JsonProperty("show_info")]
        public ShowInfo ShowInfo { get; set; } = new ShowInfo();
    }

    public class OrderAnswer
    {
        /// <summary>
        /// A whole number as text; the plugin parses it as int.
        /// </summary>
        [JsonProperty("discount_sum")]
        public string DiscountSum { get; set; }

        [JsonProperty("promocodes")]
        public List<string> Promocodes { get; set; }

        [JsonProperty("promocode_status")]
        public PromoCodeStatus PromocodeStatus { get; set; }

        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; }
    }

    public class PromoCodeStatus
    {
        /// <summary>
        /// 0 applied, 1 refused.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("promo")]
        public string Promo { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Always sent as an object: the plugin reads its parts without a null check.
    /// </summary>
    public class ShowInfo
    {
        [JsonProperty("popup")]
        public Popup Popup { get; set; }

        [JsonProperty("windows")]
        public InfoWindow Windows { get; set; }
    }

    public class Popup
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Info, Warning or Error.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class InfoWindow
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Transaction as the plugin reads it from bill, makeorupdate, confirm and rollback.
    /// </summary>
    public class TransactionAnswer
    {
        [JsonProperty("transaction_id")]
        public int TransactionId { get; set; }

        [JsonProperty("order_id", NullValueHandling = NullValueHandling.Ignore)]
        public string OrderId { get; set; }

        [JsonProperty("check", NullValueHandling = NullValueHandling.Ignore)]
        public Cheque Cheque { get; set; }

        [JsonProperty("show_info")]
        public ShowInfo ShowInfo { get; set; } = new ShowInfo();
    }

    public class Cheque
    {
        [JsonProperty("qr")]
        public string Qr { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class CheckAnswer
    {
        /// <summary>
        /// Ok, View (a confirmation code is needed) or Error (wrong code).
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// GetCertificateResponse; dishes in the shape of the reservation Dish (guid, count).
    /// </summary>
    public class CertificateAnswer
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("nominal")]
        public int Nominal { get; set; }

        [JsonProperty("dishes")]
        public List<CertificateDish> Dishes { get; set; }

        [JsonProperty("dish_multiselect")]
        public bool DishMultiselect { get; set; }

        [JsonProperty("for_sale")]
        public bool ForSale { get; set; }
    }

    public class CertificateDish
    {
        [JsonProperty("guid")]
        public string ProductId { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
