namespace PluginInstance.PelveTo.Dto.Certificate
{
    /// <summary>
    /// Тип сертификата; the service sends the number.
    /// </summary>
    public enum CertificateType
    {
        /// <summary>
        /// Фиксированное блюдо
        /// </summary>
        FixedDish = 1,
        /// <summary>
        /// Произвольное блюдо
        /// </summary>
        DishOfChoice = 2,
        /// <summary>
        /// Произвольная сумма
        /// </summary>
        FreeSum = 3,
        /// <summary>
        /// Электронный
        /// </summary>
        Electronic = 4
    }
}
