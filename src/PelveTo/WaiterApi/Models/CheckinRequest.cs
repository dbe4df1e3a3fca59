namespace PluginInstance.PelveTo.WaiterApi.Models
{
	/// <summary>
	/// Запрос на проверку входа
	/// </summary>
	public class CheckinRequest
	{
		/// <summary>
		/// Телефон, карта или код гостя
		/// </summary>
		public string Value { get; set; }
		/// <summary>
		/// ПИН-код официанта, выполняющего запрос
		/// </summary>
		public string WaiterPin { get; set; }
	}
}
