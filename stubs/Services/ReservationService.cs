/*
 * Stand-in for the reservation service: the websocket at /ws (settings reserve.ws_address)
 * speaking JSON-RPC 2.0 both ways with the plugin.
 *   From the plugin: Ping, GetStaff (the staff list), SetTables (the tables), SetOrder (an order,
 *     kept by guid) and UpdateReserve (a reserve, kept by guid) are kept and answered with a
 *     result carrying the request's id; the SetOrder result carries the order's guid, which the
 *     plugin's order queue looks for together with the id.
 *   To the plugin: POST /rpc/{method} with a JSON params body sends that request (new id) to the
 *     connected plugin and answers the plugin's reply, waiting up to 60 s.
 * Every message both ways is logged to the console. The plugin tells requests from replies by
 * their "method" member.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    public sealed class ReservationService
    {
        public static readonly TimeSpan DefaultCallTimeout = TimeSpan.FromSeconds(60);

        private const int CallsKept = 50;

        private readonly object _lock = new object();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pending =
            new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        private WebSocket _socket;
        private int _connections;
        private int _pings;
        private DateTime? _lastPing;
        private JArray _staff = new JArray();
        private JArray _tables = new JArray();
        private readonly Dictionary<string, JObject> _orders = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _reserves = new Dictionary<string, JObject>();
        private readonly List<JObject> _calls = new List<JObject>();

        public bool IsConnected
        {
            get { lock (_lock) return _socket != null && _socket.State == WebSocketState.Open; }
        }

        public int Pings
        {
            get { lock (_lock) return _pings; }
        }

        /// <summary>
        /// The last GetStaff list.
        /// </summary>
        public JArray Staff
        {
            get { lock (_lock) return (JArray)_staff.DeepClone(); }
        }

        /// <summary>
        /// The last SetTables list.
        /// </summary>
        public JArray Tables
        {
            get { lock (_lock) return (JArray)_tables.DeepClone(); }
        }

        /// <summary>
        /// The last SetOrder params of each order, by order guid.
        /// </summary>
        public IReadOnlyDictionary<string, JObject> Orders
        {
            get { lock (_lock) return _orders.ToDictionary(o => o.Key, o => (JObject)o.Value.DeepClone()); }
        }

        /// <summary>
        /// The last UpdateReserve params of each reserve, by reserve guid.
        /// </summary>
        public IReadOnlyDictionary<string, JObject> Reserves
        {
            get { lock (_lock) return _reserves.ToDictionary(r => r.Key, r => (JObject)r.Value.DeepClone()); }
        }

        public void Map(WebApplication app)
        {
            app.Map("/ws", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    await Wire.Error(400, "websocket requests only").ExecuteAsync(context);
                    return;
                }

                using (WebSocket socket = await context.WebSockets.AcceptWebSocketAsync())
                {
                    await ServeAsync(socket, context.RequestAborted);
                }
            });

            app.MapPost("/rpc/{method}", async (string method, HttpRequest request) =>
            {
                JToken parameters = await Wire.ReadAsync<JToken>(request) ?? new JObject();
                if (!IsConnected)
                {
                    throw new BadRequest("no plugin connected", 503);
                }

                try
                {
                    JObject reply = await CallAsync(method, parameters, DefaultCallTimeout);
                    return Wire.Json(reply);
                }
                catch (TimeoutException exception)
                {
                    throw new BadRequest(exception.Message, 504);
                }
                catch (InvalidOperationException exception)
                {
                    throw new BadRequest(exception.Message, 503);
                }
            });
        }

        /// <summary>
        /// Waits until a plugin is connected, or the timeout passes.
        /// </summary>
        public async Task<bool> WaitForConnectionAsync(TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while (!IsConnected)
            {
                if (DateTime.UtcNow >= until)
                {
                    return false;
                }

                await Task.Delay(100);
            }

            return true;
        }

        /// <summary>
        /// Sends a request to the connected plugin and returns its reply (result or error).
        /// Throws InvalidOperationException with no plugin connected or when it disconnects,
        /// TimeoutException when no reply comes in time.
        /// </summary>
        public async Task<JObject> CallAsync(string method, JToken parameters, TimeSpan timeout)
        {
            string id = Guid.NewGuid().ToString();
            var request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["params"] = parameters ?? new JObject(),
                ["id"] = id
            };

            var completion = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = completion;
            try
            {
                await SendAsync(request);
                Task finished = await Task.WhenAny(completion.Task, Task.Delay(timeout));
                if (finished != completion.Task)
                {
                    throw new TimeoutException($"no reply to {method} within {timeout.TotalSeconds} s");
                }

                JObject reply = await completion.Task;
                lock (_lock)
                {
                    _calls.Add(new JObject { ["request"] = request, ["reply"] = reply, ["at"] = DateTime.Now });
                    if (_calls.Count > CallsKept)
                    {
                        _calls.RemoveAt(0);
                    }
                }

                return reply;
            }
            finally
            {
                _pending.TryRemove(id, out _);
            }
        }

        private async Task ServeAsync(WebSocket socket, CancellationToken cancellation)
        {
            lock (_lock)
            {
                _socket = socket;
                _connections++;
            }

            Traffic.Log("ws: plugin connected");
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                        break;
                    }

                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage)
                    {
                        continue;
                    }

                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    await OnMessageAsync(socket, text);
                }
            }
            catch (Exception exception) when (exception is WebSocketException || exception is OperationCanceledException)
            {
                Traffic.Log($"ws: connection lost: {exception.Message}");
            }
            finally
            {
                bool current;
                lock (_lock)
                {
                    current = ReferenceEquals(_socket, socket);
                    if (current)
                    {
                        _socket = null;
                    }
                }

                if (current)
                {
                    foreach (TaskCompletionSource<JObject> waiting in _pending.Values)
                    {
                        waiting.TrySetException(new InvalidOperationException("the plugin disconnected"));
                    }
                }

                Traffic.Log("ws: plugin disconnected");
            }
        }

        private async Task OnMessageAsync(WebSocket socket, string text)
        {
            Traffic.Log($"ws <== {text}");
            JObject message;
            try
            {
                message = Wire.ParseObject(text);
            }
            catch (JsonException exception)
            {
                await SendAsync(socket, Failure(null, -32700, $"parse error: {exception.Message}"));
                return;
            }

            JToken id = message["id"];
            if (message["method"] != null)
            {
                JObject reply = Handle((string)message["method"], message["params"], id);
                // A notification (no id) gets no answer.
                if (id != null && id.Type != JTokenType.Null)
                {
                    await SendAsync(socket, reply);
                }

                return;
            }

            if (id != null && _pending.TryGetValue(id.ToString(), out TaskCompletionSource<JObject> waiting))
            {
                waiting.TrySetResult(message);
            }
        }

        /// <summary>
        /// Keeps what a request from the plugin carries and builds its answer.
        /// </summary>
        private JObject Handle(string name, JToken parameters, JToken id)
        {
            lock (_lock)
            {
                switch (name)
                {
                    case "Ping":
                        _pings++;
                        _lastPing = DateTime.Now;
                        return Success(id, true);

                    case "GetStaff":
                        _staff = parameters as JArray ?? new JArray();
                        return Success(id, true);

                    case "SetTables":
                        _tables = parameters as JArray ?? new JArray();
                        return Success(id, true);

                    case "SetOrder":
                    {
                        JObject order = parameters as JObject;
                        string orderId = (string)order?["guid"];
                        if (string.IsNullOrEmpty(orderId))
                        {
                            return Failure(id, -32602, "order guid is required");
                        }

                        _orders[orderId] = order;
                        return Success(id, new JObject { ["guid"] = orderId, ["status"] = order["status"] });
                    }

                    case "UpdateReserve":
                    {
                        JObject reserve = parameters as JObject;
                        string reserveId = (string)reserve?["guid"];
                        if (string.IsNullOrEmpty(reserveId))
                        {
                            return Failure(id, -32602, "reserve guid is required");
                        }

                        _reserves[reserveId] = reserve;
                        return Success(id, new JObject { ["guid"] = reserveId, ["status"] = reserve["status"] });
                    }

                    default:
                        return Failure(id, -32601, $"{name} is not served here");
                }
            }
        }

        private static JObject Success(JToken id, JToken result)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["result"] = result, ["id"] = id?.DeepClone() };
        }

        private static JObject Failure(JToken id, int code, string text)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["error"] = new JObject { ["code"] = code, ["message"] = text },
                ["id"] = id?.DeepClone()
            };
        }

        /// <summary>
        /// Sends to the plugin connected now.
        /// </summary>
        private Task SendAsync(JObject message)
        {
            WebSocket socket;
            lock (_lock)
            {
                socket = _socket;
            }

            return SendAsync(socket, message);
        }

        private async Task SendAsync(WebSocket socket, JObject message)
        {
            if (socket == null || socket.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("no plugin connected");
            }

            string text = message.ToString(Formatting.None);
            await _sendLock.WaitAsync();
            try
            {
                Traffic.Log($"ws ==> {text}");
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public JObject Snapshot()
        {
            lock (_lock)
            {
                return new JObject
                {
                    ["connected"] = _socket != null && _socket.State == WebSocketState.Open,
                    ["connections"] = _connections,
                    ["pings"] = _pings,
                    ["last_ping"] = _lastPing,
                    ["staff"] = _staff.DeepClone(),
                    ["tables"] = _tables.DeepClone(),
                    ["orders"] = JObject.FromObject(_orders),
                    ["reserves"] = JObject.FromObject(_reserves),
                    ["calls"] = new JArray(_calls.Select(c => c.DeepClone()))
                };
            }
        }
    }
}
