namespace PluginInstance.PelveTo.Dto.GetGuest
{
    /// <summary>
    /// Статус гостя в ответе на запрос регистрации или получения гостя; the service sends the
    /// number.
    /// </summary>
    public enum GuestRegistrationStatus
    {
        /// <summary>
        /// The guest already existed.
        /// </summary>
        Existing = 0,
        /// <summary>
        /// The guest was registered by this request.
        /// </summary>
        Registered = 1
    }
}
