using System.Collections.Generic;

namespace PluginInstance.PelveTo.Wpfs.Certificates
{
    /// <summary>
    /// A certificate applied to the order, as the applied-certificates window shows it. The window
    /// keeps the list of them as order external data "CertificateData" (JSON), and LoyaltyHelper
    /// reads it from there for the loyalty requests and the certificate payment.
    /// </summary>
    public class CertificateModel
    {
        /// <summary>
        /// Id of the certificate in the loyalty service
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Number of the certificate as the cashier entered it
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Title of the certificate
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Nominal of the certificate
        /// </summary>
        public int? Nominal { get; set; }

        /// <summary>
        /// A money certificate pays for the order with its nominal.
        /// </summary>
        public bool IsMoneyCertificate { get; set; }

        /// <summary>
        /// A certificate that is neither a money nor a dish certificate.
        /// </summary>
        public bool IsDiscountCertificate { get; set; }

        /// <summary>
        /// Whether more than one of the dishes may be chosen.
        /// </summary>
        public bool DishMultiselect { get; set; }

        /// <summary>
        /// The dishes of a dish certificate; the selected ones are sent to the loyalty service.
        /// </summary>
        public List<CertificateDishModel> Dishes { get; set; } = new List<CertificateDishModel>();
    }
}
