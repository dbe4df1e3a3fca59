/*
 * Mirrors each front API payment type as a flat JSON object: its id and name, its processing
 * flags, its discount type id and its kind name. GetPaymentTypeItems maps every type returned by
 * GetPaymentTypes without filtering. IsEnabled and IsHidden are passed through unchanged.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PluginInstance.PelveTo.Dtos.Payments
{
    public class PaymentTypeRequest
    {
        public PaymentTypeRequest(Resto.Front.Api.Data.Payments.IPaymentType paymentType)
        {
            this.Id = paymentType.Id;
            this.Name = paymentType.Name;
            this.CanBeExternalProcessed = paymentType.CanBeExternalProcessed;
            this.CanDisplayChange = paymentType.CanDisplayChange;
            // Null when the payment type has no discount type, and then written as JSON null.
            this.DiscountType = paymentType.DiscountType?.Id;
            this.FiscalizeAsDiscount = paymentType.FiscalizeAsDiscount;
            this.IsCombinable = paymentType.IsCombinable;
            this.IsEnabled = paymentType.IsEnabled;
            this.IsHidden = paymentType.IsHidden;
            // Enum.GetName returns the member's name as text, or null for a value matching no
            // named member, so Kind can be null.
            this.Kind = Enum.GetName(typeof(Resto.Front.Api.Data.Payments.PaymentTypeKind), paymentType.Kind);
            this.OpenCashDrawerOnPay = paymentType.OpenCashDrawerOnPay;
            this.PrintCheque = paymentType.PrintCheque;
            this.ProcessAsDiscount = paymentType.ProcessAsDiscount;
        }

        /// <summary>
        /// Only id and name use lowercase keys; the remaining keys repeat the property names in
        /// PascalCase.
        /// </summary>
        [JsonProperty("guid")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("CanBeExternalProcessed")]
        public bool CanBeExternalProcessed { get; set; }

        [JsonProperty("CanDisplayChange")]
        public bool CanDisplayChange { get; set; }

        [JsonProperty("DiscountType")]
        public Guid? DiscountType { get; set; }

        [JsonProperty("FiscalizeAsDiscount")]
        public bool FiscalizeAsDiscount { get; set; }

        [JsonProperty("IsCombinable")]
        public bool IsCombinable { get; set; }

        [JsonProperty("IsEnabled")]
        public bool IsEnabled { get; set; }

        [JsonProperty("IsHidden")]
        public bool IsHidden { get; set; }

        [JsonProperty("Kind")]
        public string Kind { get; set; }

        [JsonProperty("OpenCashDrawerOnPay")]
        public bool OpenCashDrawerOnPay { get; set; }

        [JsonProperty("PrintCheque")]
        public bool PrintCheque { get; set; }

        [JsonProperty("ProcessAsDiscount")]
        public bool ProcessAsDiscount { get; set; }

        /// <summary>
        /// Calls GetPaymentTypes anew on each call, so the list reflects the payment types at that
        /// moment.
        /// </summary>
        public static List<PaymentTypeRequest> GetPaymentTypeItems()
        {
            return PluginContext.Operations.GetPaymentTypes()
                .Select(p => new PaymentTypeRequest(p))
                .ToList();
        }
    }
}
