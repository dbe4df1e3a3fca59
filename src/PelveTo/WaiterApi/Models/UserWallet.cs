using System;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.WaiterApi.Models
{
	/// <summary>
	/// Электронный кошелек клиента
	/// </summary>
	public class UserWallet
	{
		/// <summary>
		/// Идентификатор кошелька
		/// </summary>
		[JsonProperty("Id")]
		public Guid Id { get; set; }

		/// <summary>
		/// Название кошелька
		/// </summary>
		[JsonProperty("Name")]
		public string Name { get; set; }

		/// <summary>
		/// Баланс кошелька
		/// </summary>
		[JsonProperty("Balance")]
		public decimal Balance { get; set; }
	}
}
