/*
 * Holds the certificates tied to an order in two lists: those being used and those being sold.
 * They are serialized under "for_use" and "for_sale".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.Certificate
{
    public class OrderCertificatesInfo
    {
        /// <summary>
        /// Stores the passed lists exactly as given. Nothing here replaces a null list with an
        /// empty one, and only this constructor can set them because the setters are private.
        /// </summary>
        public OrderCertificatesInfo(List<AppliedCertificate> appliedCertificates,
            List<SellingCertificate> sellingCertificates)
        {
            AppliedCertificates = appliedCertificates;
            SellingCertificates = sellingCertificates;
        }

        /// <summary>
        /// Сертификаты на использование
        /// </summary>
        [JsonProperty("for_use")]
        public List<AppliedCertificate> AppliedCertificates { get; private set; }

        /// <summary>
        /// Сертификаты на продажу
        /// </summary>
        [JsonProperty("for_sale")]
        public List<SellingCertificate> SellingCertificates { get; private set; }
    }
}
