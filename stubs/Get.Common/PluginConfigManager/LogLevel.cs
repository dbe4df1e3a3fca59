/*
 * Replacement of the maker's Get.Component.PluginConfigManager: the level of a ConfigManager log
 * message.
 */
namespace Get.Component.PluginConfigManager
{
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }
}
