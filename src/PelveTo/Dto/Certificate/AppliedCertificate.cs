using System.Collections.Generic;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.Dto.Certificate
{
    /// <summary>
    /// Сертификат на использование, которые будут добавлены к заказу на текущий момент
    /// </summary>
    public class AppliedCertificate
    {
        /// <summary>
        /// Used by the deserializer; Dishes then starts as an empty list unless the JSON supplies
        /// one.
        /// </summary>
        [JsonConstructor]
        public AppliedCertificate()
        { }

        public AppliedCertificate(int id)
        {
            Id = id;
        }

        /// <summary>
        /// The given list is stored as is, so passing null replaces the empty default and
        /// serializes "dishes" as null.
        /// </summary>
        public AppliedCertificate(int id, List<System.Guid> dishes)
        {
            Id = id;
            Dishes = dishes;
        }

        [JsonProperty("id")]
        public int Id { get; private set; }

        /// <summary>
        /// Список выбранных блюд (в случае, если сертификат даёт возможность выбора блюда на сумму)
        /// </summary>
        [JsonProperty("dishes")]
        public List<System.Guid> Dishes { get; private set; } = new List<System.Guid>();
    }
}
