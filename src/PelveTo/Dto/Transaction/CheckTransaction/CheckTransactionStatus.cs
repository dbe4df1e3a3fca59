namespace PluginInstance.PelveTo.Dto.Transaction.CheckTransaction
{
    /// <summary>
    /// Result of a transaction check; the names are the "status" values the service sends.
    /// </summary>
    public enum CheckTransactionStatus
    {
        /// <summary>
        /// The transaction is confirmed.
        /// </summary>
        Ok,
        /// <summary>
        /// A confirmation code has to be entered.
        /// </summary>
        View,
        /// <summary>
        /// The confirmation failed.
        /// </summary>
        Error
    }
}
