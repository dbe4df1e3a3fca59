/*
 * Replacement of the maker's Get.Component.PluginConfigManager: a named parameter with a default
 * value, registered with ConfigManager.
 */
using System;

namespace Get.Component.PluginConfigManager
{
    public class ConfigParameter<T> : IBaseParameter
    {
        /// <param name="name">The key of the parameter in the JSON file.</param>
        /// <param name="defaultValue">The value until the file or the caller sets another.</param>
        /// <param name="firstFlag">Passed false by the plugin; has no effect here.</param>
        /// <param name="secondFlag">Passed false by the plugin; has no effect here.</param>
        public ConfigParameter(string name, T defaultValue, bool firstFlag, bool secondFlag)
        {
            Name = name;
            Value = defaultValue;
        }

        public string Name { get; }

        public T Value { get; set; }

        Type IBaseParameter.ValueType => typeof(T);

        object IBaseParameter.Value
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
