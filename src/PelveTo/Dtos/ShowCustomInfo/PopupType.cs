namespace PluginInstance.PelveTo.Dtos.ShowCustomInfo
{
    /// <summary>
    /// Kind of popup the service asks for; sent by name.
    /// </summary>
    public enum PopupType
    {
        Info,
        Warning,
        Error
    }
}
