/*
 * Replacement of the maker's Get.Component.PluginConfigManager: the untyped view of a parameter
 * that ConfigManager uses to read and write its JSON file.
 */
using System;

namespace Get.Component.PluginConfigManager
{
    public interface IBaseParameter
    {
        /// <summary>
        /// The key of the parameter in the JSON file.
        /// </summary>
        string Name { get; }

        Type ValueType { get; }

        object Value { get; set; }
    }
}
