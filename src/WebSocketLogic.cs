/*
 * Keeps one websocket link to the reservation service and serves it as a JSON-RPC endpoint. The
 * private constructor starts a timer and connects. An incoming message with a "method" member is
 * passed to JsonRpcProcessor and the reply is sent back. Text containing "result" is queued in
 * PluginInstance.CallBackDataList under its lock for other code to read. The timer calls
 * ConnectionCheck, which reconnects a dead socket and falls back to PluginInstance.RestartWs if
 * reconnecting throws. GetNewInstance closes the current socket and timer before it builds a
 * replacement.
 */
using System;
using System.Text;
using System.Threading;
using AustinHarris.JsonRpc;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using WebSocketSharp;
using static PluginInstance.PluginInstance;

namespace PluginInstance
{
    internal class WebSocketLogic
    {
        public static WebSocketLogic Instance;
        public readonly WebSocket WebSocket;
        /// <summary>
        /// The timer is static, so only the most recent instance's timer is kept, and that is the
        /// one GetNewInstance disposes.
        /// </summary>
        private static Timer _checkConnection;
        private readonly string _url = CurrentPluginSettings.Reserve.WsAddress;
        /// <summary>
        /// ReconnectTime is in seconds, so a setting of 30 gives a 30000 ms timer period.
        /// </summary>
        private readonly int _timerCallBackTimeOut = CurrentPluginSettings.Reserve.ReconnectTime * 1000;

        private WebSocketLogic()
        {
            // The first check runs two minutes (120000 ms) after construction, and then every
            // _timerCallBackTimeOut milliseconds.
            _checkConnection = new Timer(ConnectionCheck, null, 120000, _timerCallBackTimeOut);
            WebSocket = new WebSocket(_url);
            StartWs();
            PluginContext.Log.Info("WebSocketLogic instance constructed");
        }

        public static WebSocketLogic GetInstance()
        {
            // The instance is created on first use, and later calls return the same one.
            if (Instance == null) Instance = new WebSocketLogic();

            return Instance;
        }


        public static WebSocketLogic GetNewInstance()
        {
            if (Instance != null)
            {
                Instance.WebSocket.Close();
                _checkConnection.Dispose();
            }

            Instance = new WebSocketLogic();
            return Instance;
        }

        public void StartWs()
        {
            try
            {
                WebSocket.OnMessage += (sender, e) =>
                {
                    // Each incoming message is processed with a new GUID as the second argument to
                    // Process.
                    var id = Guid.NewGuid();
                    // Requests are told apart from replies by their "method" member.
                    if (JObject.Parse(e.Data)["method"] != null)
                    {
                        PluginContext.Log.Info($"\n ************************************** \n " +
                                               $"dordevio => IIKO : \n " +
                                               $"************************************** \n {e.Data}\n " +
                                               $"************************************** \n ");
                        // Reading .Result blocks the message handler until the RPC reply is ready.
                        var response = JsonRpcProcessor.Process(e.Data, id).Result;
                        var data = Encoding.UTF8.GetBytes(response);
                        PluginContext.Log.Info($"\n ************************************** \n " +
                                               $"IIKO=> dordevio : \n " +
                                               $"************************************** \n {response}\n " +
                                               $"************************************** \n ");

                        // If the socket closed while the request was being processed, the reply is
                        // dropped.
                        if (WebSocket.ReadyState == WebSocketState.Open)
                            WebSocket.Send(data);
                    }
                    else
                    {
                        PluginContext.Log.Info($"\n ************************************** \n " +
                                               $"dordevio => IIKO : \n " +
                                               $"************************************** \n {e.Data}\n " +
                                               $"************************************** \n ");
                        // Only text containing "result" is queued, and anything else is only
                        // logged.
                        if (e.Data.Contains("result"))
                            lock (PluginInstance.CallBackDataListLocker)
                            {
                                PluginInstance.CallBackDataList.Add(e.Data);
                            }
                    }
                };

                WebSocket.OnError += (sender, e) =>
                {
                    PluginContext.Log.Error($"WebSocket error {e.Message}");
                };

                WebSocket.Connect();

                if (WebSocket.IsAlive)
                    PluginContext.Log.Info("Connection successed");
                else
                    PluginContext.Log.Warn($"Couldn't connect to socket {_url}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"error in WebSocket logic {e}");
            }
        }

        public void ConnectionCheck(object obj)
        {
            try
            {
                var webSocket = Instance.WebSocket;
                // A reconnect is tried only when the socket is not alive, and a live socket is
                // only logged as OK.
                if (!webSocket.IsAlive)
                {
                    PluginContext.Log.Info("Connection status to websocket: " +
                                           $"'{_url}'  = LOST");
                    PluginContext.Log.Info("Trying to reconnect...");
                    webSocket.Connect();
                    if (webSocket.IsAlive)
                        PluginContext.Log.Info("Connection restored!");
                }
                else
                {
                    PluginContext.Log.Info("Connection status to websocket: " +
                                           $"'{_url}' = OK");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"error in connection recovery {e}");
                PluginInstance.RestartWs();
            }
        }
    }
}
