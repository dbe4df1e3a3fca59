/*
 * Sends a JSON-RPC request to the reservation service over the shared websocket and waits for its
 * reply. WebSocketLogic queues every reply in PluginInstance.CallBackDataList; the reply that
 * carries the request's id is taken out of that list here.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using WebSocketSharp;

namespace PluginInstance.Helpers
{
    internal static class RequestHelper
    {
        private const int ReplyTimeoutMilliseconds = 10000;
        private const int PollIntervalMilliseconds = 100;

        /// <summary>
        /// True when the reply came within ten seconds; false when the socket is missing or not
        /// open, or when no reply came.
        /// </summary>
        public static bool SendRequest(string json)
        {
            try
            {
                var webSocket = WebSocketLogic.Instance?.WebSocket;
                if (webSocket == null || webSocket.ReadyState != WebSocketState.Open)
                {
                    PluginContext.Log.Warn("The websocket is not open, the request is not sent.");
                    return false;
                }

                var requestId = (string)JObject.Parse(json)["id"];
                webSocket.Send(json);

                var stopwatch = Stopwatch.StartNew();
                while (stopwatch.ElapsedMilliseconds < ReplyTimeoutMilliseconds)
                {
                    lock (PluginInstance.CallBackDataListLocker)
                    {
                        var reply = PluginInstance.CallBackDataList.FirstOrDefault(r => GetReplyId(r) == requestId);
                        if (reply != null)
                        {
                            PluginInstance.CallBackDataList.Remove(reply);
                            return true;
                        }
                    }

                    Thread.Sleep(PollIntervalMilliseconds);
                }

                PluginContext.Log.Warn($"No reply to request {requestId} in {ReplyTimeoutMilliseconds / 1000} s.");
                return false;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Got {e.GetType().Name} in {nameof(SendRequest)}", e);
                return false;
            }
        }

        private static string GetReplyId(string reply)
        {
            try
            {
                return (string)JObject.Parse(reply)["id"];
            }
            catch (Exception)
            {
                // Text that is not a JSON object with a plain id is no reply to a request.
                return null;
            }
        }
    }
}
