/*
 * Keeps the config server address and access token in a JSON file handled by ConfigManager, and
 * lets the server overwrite them. The constructor registers both parameters with the manager and
 * routes its log events into the front's log. UpdateConfigFile later writes new values into those
 * same registered parameters by name and saves the file.
 */
using Data.DTOs;
using System;
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using Resto.Front.Api;
using System.Collections.Generic;

namespace PluginInstance.PluginSettings
{
    public class ConfigService
    {
        /// <summary>
        /// Registered under the nameof-derived name, which is also the key UpdateConfigFile looks
        /// for in data sent by the server.
        /// </summary>
        internal readonly ConfigParameter<string> ConfigUrl =
            new ConfigParameter<string>(PluginConfigHelper.ConfigServerUrlParameterName, PluginConfigHelper.DefaultConfigServerUrl, false, false);

        internal readonly ConfigParameter<string> ConfigToken =
            new ConfigParameter<string>(PluginConfigHelper.ConfigTokenParameterName, PluginConfigHelper.DefaultConfigToken, false, false);

        internal readonly ConfigParameter<string> LoyaltyPin =
            new ConfigParameter<string>(nameof(LoyaltyPin), PluginConfigHelper.DefaultLoyaltyPin, false, false);

        internal readonly ConfigParameter<string> ReserveActivationPin =
            new ConfigParameter<string>(nameof(ReserveActivationPin), PluginConfigHelper.DefaultReserveActivationPin, false, false);

        internal readonly ConfigParameter<string> ReserveServicePin =
            new ConfigParameter<string>(nameof(ReserveServicePin), PluginConfigHelper.DefaultReserveServicePin, false, false);

        public ConfigManager ConfigManager { get; }

        private readonly List<IBaseParameter> _baseParameters;

        public ConfigService()
        {
            _baseParameters = new List<IBaseParameter>
            {
                ConfigUrl,
                ConfigToken,
                LoyaltyPin,
                ReserveActivationPin,
                ReserveServicePin
            };

            ConfigManager =
                new ConfigManager(PluginConfigHelper.ConfigPath, PluginConfigHelper.InstanceName, _baseParameters);

            ConfigManager.LogMessage += OnLogMessagePrint;
            ConfigManager.ConfigurationChanged += OnConfigurationChanged;
        }

        public void UpdateConfigFile(InstanceConfigurations updatedConfig)
        {
            PluginContext.Log.Info("Trying to update config file with new values from server...");

            // A null config or a null Main section returns before saving, so the file stays
            // unchanged.
            if (updatedConfig?.Main == null)
            {
                return;
            }
            
            foreach (KeyValuePair<string, object> parameter in updatedConfig.Main)
            {
                // Keys are compared ignoring case, so "configurl" also matches; any other key is
                // skipped. Values are stored through ToString, so a non-string JSON value is kept
                // as its text.
                if (string.Equals(parameter.Key, PluginConfigHelper.ConfigServerUrlParameterName, StringComparison.InvariantCultureIgnoreCase))
                {
                    ConfigManager.GetParameter<string>(PluginConfigHelper.ConfigServerUrlParameterName).Value =
                        parameter.Value.ToString();
                }

                if (string.Equals(parameter.Key, PluginConfigHelper.ConfigTokenParameterName, StringComparison.InvariantCultureIgnoreCase))
                {
                    ConfigManager.GetParameter<string>(PluginConfigHelper.ConfigTokenParameterName).Value =
                        parameter.Value.ToString();
                }
            }

            // Saved once after the loop, even when no key matched.
            ConfigManager.SaveParametersToJson();
        }

        public void OnLogMessagePrint(object sender, (LogLevel, string, Exception) e)
        {
            // Only Info keeps its level; every other level is logged as an error, together with
            // the attached exception.
            if (e.Item1 == LogLevel.Info)
            {
                PluginContext.Log.Info($"[{nameof(ConfigService)}] - {e.Item2}");
            }
            else
            {
                PluginContext.Log.Error($"[{nameof(ConfigService)}] - {e.Item2}", e.Item3);
            }
        }

        public void OnConfigurationChanged(object sender, ConfigurationSavedEventArgs e)
        {
        }
    }
}
