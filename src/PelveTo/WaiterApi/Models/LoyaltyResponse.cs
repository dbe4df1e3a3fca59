using System.Collections.Generic;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.WaiterApi.Models
{
	/// <summary>
	/// Ответ лояльности на запрос
	/// </summary>
	public class LoyaltyResponse
	{
		/// <summary>
		/// Артикулы товаров, которые должны участвовать в расчете. Если данный атрибут отсутствует, то расчет выполняется по содержимому всего заказа
		/// </summary>
		[JsonProperty("ProductSKUs", NullValueHandling = NullValueHandling.Include)]
		public IList<string> ProductSKUs { get; set; }

		/// <summary>
		/// Сообщение для официанта, полученный по сторонней системе лояльности
		/// </summary>
		[JsonProperty("WaiterMessage", NullValueHandling = NullValueHandling.Include)]
		public string WaiterMessage { get; set; }

		/// <summary>
		/// Электронные кошельки клиента
		/// </summary>
		[JsonProperty("UserWallets")]
		public IList<UserWallet> UserWallets { get; set; }
	}
}
