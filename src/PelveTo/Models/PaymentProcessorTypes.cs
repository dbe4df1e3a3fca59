namespace PluginInstance.PelveTo.Models
{
    /// <summary>
    /// The plugin's two payment systems.
    /// </summary>
    public enum PaymentProcessorTypes
    {
        Bonuses,
        Certificates
    }
}
