namespace PluginInstance.PelveTo.Dto.GetGuest
{
    /// <summary>
    /// A loyalty guest as the service and the plugin window describe it.
    /// </summary>
    public interface IGuestInfo
    {
    }
}
