/*
 * Builds a "Ping" RPC request with an empty object as its payload, logs its JSON, sends it through
 * RequestHelper.SendRequest and returns whatever boolean that call reports.
 */
using PluginInstance.Helpers;
using Resto.Front.Api;

namespace PluginInstance.Methods.PingLogic
{
    class Ping
    {
        public static bool PingMethod()
        {
            string method = "Ping";

            RpcRequestConstructor<object> request = new RpcRequestConstructor<object>(method, new object());
            PluginContext.Log.Info("\n ************************************** \n IIKO => dordevio " + method + ": \n " + request.ReadyJson + " \n ************************************** \n ");
            return RequestHelper.SendRequest(request.ReadyJson);
        }
    }
}
