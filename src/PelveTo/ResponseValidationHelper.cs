/*
 * Extension check: a reply is valid only if it is non-null and its StatusCode is exactly 200, so
 * 201 counts as invalid.
 */
using PluginInstance.PelveTo.Dto;

namespace PluginInstance.PelveTo
{
    public static class ResponseValidationHelper
    {
        private const int SuccessfulStatusCode = 200;

        public static bool IsValid(this BaseApiResponse response)
        {
            return response != null && response.StatusCode == SuccessfulStatusCode;
        }
    }
} 
