/*
 * Marks plugin settings that could not be obtained; it stops the plugin's start.
 */
using System;

namespace PluginInstance.Exceptions
{
    [Serializable]
    public class DordevioSettingsException : Exception
    {
        public DordevioSettingsException(string message) : base(message)
        {

        }
    }
}
