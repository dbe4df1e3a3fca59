using System;
using Newtonsoft.Json;

namespace PluginInstance.PelveTo.WaiterApi.Models
{
	/// <summary>
	/// Ответ на запрос проверки входа
	/// </summary>
	public class CheckinResponse
	{
		/// <summary>
		/// Сообщение для официанта
		/// </summary>
		[JsonProperty("WaiterMessage", NullValueHandling = NullValueHandling.Include)]
		public string WaiterMessage { get; set; }
		/// <summary>
		/// Данные карточки
		/// </summary>
		[JsonProperty("Client")]
		public Client Client { get; set; }
	}

	/// <summary>
	/// Данные карточки клиента
	/// </summary>
	public class Client
	{
		/// <summary>
		/// Идентификатор карточки
		/// </summary>
		[JsonProperty("Id")]
		public Guid Id { get; set; }
		/// <summary>
		/// Имя клиента
		/// </summary>
		[JsonProperty("Name")]
		public string Name { get; set; }
		/// <summary>
		/// Комментарий к карточке
		/// </summary>
		[JsonProperty("Comment")]
		public string Comment { get; set; }
	}
}
