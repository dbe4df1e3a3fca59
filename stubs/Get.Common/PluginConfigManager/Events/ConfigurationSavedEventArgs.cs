/*
 * Replacement of the maker's Get.Component.PluginConfigManager: the data of
 * ConfigManager.ConfigurationChanged, raised after the parameters are saved.
 */
using System;

namespace Get.Component.PluginConfigManager.Events
{
    public class ConfigurationSavedEventArgs : EventArgs
    {
    }
}
