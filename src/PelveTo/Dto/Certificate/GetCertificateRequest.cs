using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.Certificate
{
    /// <summary>
    /// Информация о сертификате для запроса информации о сертификате из Лоялити
    /// </summary>
    public class GetCertificateRequest
    {
        /// <summary>
        /// SearchData holds an id or a code; for a numerical code, the remarks below give the
        /// extraction to apply first.
        /// </summary>
        public GetCertificateRequest(string searchData, bool isForSale)
        {
            SearchData = searchData;
            IsForSale = isForSale;
        }

        /// <summary>
        /// id или код сертификата
        /// <remarks>Если NumericalCode - то нужно использовать WebsocketCertificateExtensions.ExtractNumericalCode</remarks>
        /// </summary>
        [JsonProperty("search_data")]
        public string SearchData { get; private set; }

        /// <summary>
        /// Флаг, является ли этот сертификат на использование или на продажу
        /// <remarks>true => Сертификат на продажу, false => Сертификат на использование</remarks>
        /// </summary>
        [JsonProperty("for_sale")]
        public bool IsForSale { get; private set; }
    }
}
