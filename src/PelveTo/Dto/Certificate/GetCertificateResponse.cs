using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PluginInstance.RpcMethods;

namespace PluginInstance.PelveTo.Dto.Certificate
{
    /// <summary>
    /// Ответ на запрос получения информации по сертификату
    /// </summary>
    public class GetCertificateResponse
    {
        /// <summary>
        /// Идентификатор сертификата
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Название сертификата
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Тип сертификата // 1 - фиксированное блюдо, 2 - произвольное блюдо, 3 - произвольная сумма, 4 - электронный
        /// </summary>
        [JsonProperty("type")]
        public CertificateType CertificateType { get; set; }

        /// <summary>
        /// Номинал сертификата
        /// </summary>
        [JsonProperty("nominal")]
        public int Nominal { get; set; }

        /// <summary>
        /// Список блюд для выбора (в случае, если тип сертификата - выбор из списка блюд)
        /// </summary>
        [JsonProperty("dishes")]
        public List<Dish> Dishes { get; set; }

        /// <summary>
        /// Whether more than one dish may be chosen from Dishes.
        /// </summary>
        [JsonProperty("dish_multiselect")]
        public bool DishMultiselect { get; set; }

        /// <summary>
        /// Признак того, что сертификат продается
        /// </summary>
        [JsonProperty("for_sale")]
        public bool ForSale { get; set; }
    }

    /// <summary>
    /// A certificate being sold in the order, linked to the order item that sells it.
    /// </summary>
    public class SellingCertificate
    {
        /// <summary>
        /// Parameterless constructor used by the deserializer.
        /// </summary>
        [JsonConstructor]
        public SellingCertificate()
        { }

        /// <summary>
        /// OrderItemId is the Guid of the order line, sent as "item_guid".
        /// </summary>
        public SellingCertificate(int id, Guid orderItemId)
        {
            Id = id;
            OrderItemId = orderItemId;
        }

        /// <summary>
        /// id сертификата
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// id блюда продающегося сертификата
        /// </summary>
        [JsonProperty("item_guid")]
        public Guid OrderItemId { get; set; }
    }
}
