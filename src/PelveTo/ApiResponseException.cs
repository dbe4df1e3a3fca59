/*
 * Marks failed loyalty service calls and carries only a readable message.
 */
using System;

namespace PluginInstance.PelveTo
{
    [Serializable]
    public class ApiResponseException : Exception
    {
        public ApiResponseException(string message) : base(message)
        {

        }
    }
}
