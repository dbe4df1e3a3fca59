namespace PluginInstance.PluginSettings
{
    /// <summary>
    /// How an automatically scanned code is recognised as a loyalty card: by a regular expression
    /// or by a prefix. Given by name in the settings JSON.
    /// </summary>
    public enum ScanType
    {
        RegEx,
        Prefix
    }
}
