namespace PluginInstance.PelveTo.SplittedOrderLogic.Models
{
    /// <summary>
    /// State of one part of a split order.
    /// </summary>
    public enum SplittedOrderState
    {
        Bill,
        BillCanceled,
        Deleted,
        Closed
    }
}
