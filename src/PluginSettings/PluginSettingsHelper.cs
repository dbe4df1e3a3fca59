/*
 * Loads settings from the server, writes them to a local JSON file, and reads that file instead
 * when the HTTP request itself fails. Returns null whenever no settings were obtained. Server
 * error responses and unexpected exceptions also shut the plugin down.
 */
using Newtonsoft.Json;

using PluginInstance.PelveTo;

using Resto.Front.Api;

using System;
using System.IO;
using System.Threading.Tasks;

namespace PluginInstance.PluginSettings
{
    public static class PluginSettingsHelper
    {
        private static string SettingsPath => Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "PluginSettins.json");

        public static async Task<PluginSettingsResponse> GetPluginSettingsAsync()
        {
            PluginSettingsResponse pluginSettingsResponse = null;

            try
            {
                try
                {
                    Object plug = await ApiClient.Instance.GetRequestAsync<PluginSettingsResponse>("cashbox/config/load");
                    // Serialized and written first, then parsed back from the same text, so the
                    // returned object matches the cached copy. A failed write falls to the outer
                    // catch and shuts the plugin down.
                    string json = JsonConvert.SerializeObject(plug);
                    File.WriteAllText(SettingsPath, json);
                    PluginContext.Log.Info("Settings was successfully updated from server!");
                    pluginSettingsResponse = JsonConvert.DeserializeObject<PluginSettingsResponse>(json);
                }
                catch (ApiResponseException e)
                {
                    // An error response from the server is not treated as offline: the cache is
                    // skipped and the plugin stops.
                    PluginContext.Operations.AddErrorMessage(string.Format(Properties.Resource.PluginSettingsHelperGetSettingsError, e.Message), nameof(PluginInstance));
                    PluginContext.Shutdown();
                }
                catch (System.Net.Http.HttpRequestException)
                {
                    PluginContext.Log.Warn($"Can't get settings from server, try to read from local path...");
                    // With no cached file, only a warning is logged and null is returned without
                    // shutdown.
                    if (File.Exists(SettingsPath))
                    {
                        try
                        {
                            string json = File.ReadAllText(SettingsPath);
                            pluginSettingsResponse = JsonConvert.DeserializeObject<PluginSettingsResponse>(json);
                            PluginContext.Operations.AddWarningMessage("There is currently no internet connection on the terminal, the plugin will use the local config!", nameof(PluginInstance));
                        }
                        catch (FileNotFoundException fe)
                        {
                            PluginContext.Log.Error($"Can't find local config file, plugin was disposed!", fe);
                            PluginContext.Shutdown();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Also receives exceptions from the inner catch blocks, such as an unreadable
                // cache file or invalid JSON.
                PluginContext.Log.Error("Got exception in GetPluginSettingsAsync", e);
                PluginContext.Shutdown();
            }

            return pluginSettingsResponse;
        }
    }
}
