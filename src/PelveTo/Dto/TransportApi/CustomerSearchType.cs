namespace PluginInstance.PelveTo.Dto.TransportApi
{
    /// <summary>
    /// What a customer is searched by; sent as a number (0 phone, 1 card number).
    /// </summary>
    public enum CustomerSearchType
    {
        Phone = 0,
        CardNumber = 1
    }
}
