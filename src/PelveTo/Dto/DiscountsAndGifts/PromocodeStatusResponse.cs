namespace PluginInstance.PelveTo.Dto.DiscountsAndGifts
{
    /// <summary>
    /// Результат обработки промокода; the service sends the number.
    /// </summary>
    public enum PromocodeStatusResponse
    {
        Applied = 0,
        Refused = 1
    }
}
