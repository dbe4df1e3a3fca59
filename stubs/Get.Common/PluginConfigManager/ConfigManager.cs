/*
 * Replacement of the maker's Get.Component.PluginConfigManager: holds the registered parameters
 * and keeps their values in one JSON file as {"name": value}. The constructor reads the file when
 * it exists (parameters missing from it keep their defaults); SaveParametersToJson writes every
 * registered parameter and raises ConfigurationChanged. Loads, saves and failures are reported
 * through LogMessage; failures are not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Get.Component.PluginConfigManager.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Get.Component.PluginConfigManager
{
    public class ConfigManager
    {
        private readonly string _configPath;
        private readonly string _instanceName;
        private readonly Dictionary<string, IBaseParameter> _parameters = new Dictionary<string, IBaseParameter>();

        public event EventHandler<(LogLevel, string, Exception)> LogMessage;

        public event EventHandler<ConfigurationSavedEventArgs> ConfigurationChanged;

        /// <param name="configPath">The JSON file.</param>
        /// <param name="instanceName">Named in the log messages.</param>
        /// <param name="parameters">The parameters kept in the file, with their defaults.</param>
        public ConfigManager(string configPath, string instanceName, List<IBaseParameter> parameters)
        {
            _configPath = configPath;
            _instanceName = instanceName;
            foreach (var parameter in parameters)
            {
                _parameters[parameter.Name] = parameter;
            }

            LoadParametersFromJson();
        }

        /// <summary>
        /// The registered parameter of that name; throws when there is none or its type differs.
        /// </summary>
        public ConfigParameter<T> GetParameter<T>(string name)
        {
            return (ConfigParameter<T>)_parameters[name];
        }

        public void SaveParametersToJson()
        {
            try
            {
                var json = new JObject();
                foreach (var parameter in _parameters.Values)
                {
                    json[parameter.Name] = parameter.Value == null ? JValue.CreateNull() : JToken.FromObject(parameter.Value);
                }

                var directory = Path.GetDirectoryName(_configPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(_configPath, json.ToString(Formatting.Indented));
                Log(LogLevel.Info, $"{_instanceName}: configuration saved to {_configPath}", null);
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"{_instanceName}: configuration could not be saved to {_configPath}", e);
                return;
            }

            ConfigurationChanged?.Invoke(this, new ConfigurationSavedEventArgs());
        }

        private void LoadParametersFromJson()
        {
            if (!File.Exists(_configPath))
            {
                Log(LogLevel.Info, $"{_instanceName}: no configuration file {_configPath}, defaults are used", null);
                return;
            }

            JObject json;
            try
            {
                json = JObject.Parse(File.ReadAllText(_configPath));
            }
            catch (Exception e)
            {
                Log(LogLevel.Error, $"{_instanceName}: configuration file {_configPath} could not be read, defaults are used", e);
                return;
            }

            foreach (var parameter in _parameters.Values)
            {
                if (!json.TryGetValue(parameter.Name, out var value))
                {
                    continue;
                }

                try
                {
                    parameter.Value = value.ToObject(parameter.ValueType);
                }
                catch (Exception e)
                {
                    Log(LogLevel.Warning, $"{_instanceName}: value of {parameter.Name} in {_configPath} could not be read, the default is kept", e);
                }
            }

            Log(LogLevel.Info, $"{_instanceName}: configuration loaded from {_configPath}", null);
        }

        private void Log(LogLevel level, string message, Exception exception)
        {
            LogMessage?.Invoke(this, (level, message, exception));
        }
    }
}
