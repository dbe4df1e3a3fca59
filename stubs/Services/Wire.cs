/*
 * Shared plumbing of the stand-in servers: the console log of every request and reply, and the
 * JSON helpers (Newtonsoft, as the plugin uses) that read bodies and write answers, including the
 * error body the plugin reads as UnsuccessfulResponse.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services
{
    /// <summary>
    /// Logs each HTTP request and reply with its body to the console; websocket traffic is logged
    /// by the reservation service itself.
    /// </summary>
    internal static class Traffic
    {
        private static readonly object Gate = new object();

        public static void Log(string text)
        {
            lock (Gate)
            {
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {text}");
            }
        }

        public static async Task HandleAsync(HttpContext context, Func<Task> next)
        {
            HttpRequest request = context.Request;
            string target = $"{request.Method} {request.Path}{request.QueryString}";

            if (context.WebSockets.IsWebSocketRequest)
            {
                Log($"==> {target} (websocket)");
                await next();
                Log($"<== {target} (websocket closed)");
                return;
            }

            request.EnableBuffering();
            string requestBody = await Wire.ReadBodyAsync(request);
            Log($"==> {target}{Environment.NewLine}{requestBody}");

            Stream original = context.Response.Body;
            using (var buffer = new MemoryStream())
            {
                context.Response.Body = buffer;
                try
                {
                    await next();
                }
                catch (Exception exception)
                {
                    if (context.Response.HasStarted)
                    {
                        throw;
                    }

                    // A refused request answers its own code; anything else is a 500. Both carry
                    // the error body the plugin reads.
                    buffer.SetLength(0);
                    IResult error = exception is BadRequest refused
                        ? Wire.Error(refused.Code, refused.Message)
                        : Wire.Error(500, exception.Message);
                    await error.ExecuteAsync(context);
                }
                finally
                {
                    context.Response.Body = original;
                }

                string replyBody = Encoding.UTF8.GetString(buffer.ToArray());
                Log($"<== {context.Response.StatusCode} {target}{Environment.NewLine}{replyBody}");
                buffer.Position = 0;
                await buffer.CopyToAsync(original);
            }
        }
    }

    internal static class Wire
    {
        public static async Task<string> ReadBodyAsync(HttpRequest request)
        {
            request.EnableBuffering();
            request.Body.Position = 0;
            using (var reader = new StreamReader(request.Body, Encoding.UTF8, false, 4096, true))
            {
                string body = await reader.ReadToEndAsync();
                request.Body.Position = 0;
                return body;
            }
        }

        /// <summary>
        /// Reads the body as T; an empty body gives default, malformed JSON throws BadRequest.
        /// </summary>
        public static async Task<T> ReadAsync<T>(HttpRequest request)
        {
            string body = await ReadBodyAsync(request);
            if (string.IsNullOrWhiteSpace(body))
            {
                return default;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(body, Settings);
            }
            catch (JsonException exception)
            {
                throw new BadRequest($"invalid JSON: {exception.Message}");
            }
        }

        /// <summary>
        /// Dates stay text as written, so what is kept or passed on keeps its format and offset.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None
        };

        public static JObject ParseObject(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JObject.Load(reader);
            }
        }

        public static string Bearer(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }

        /// <summary>
        /// The host:port the request came to, as the client wrote it.
        /// </summary>
        public static string Host(HttpRequest request) => request.Host.Value;

        public static IResult Json(object value, int status = 200)
        {
            return Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, status);
        }

        /// <summary>
        /// The error body the plugin reads as UnsuccessfulResponse: status, date, code, message.
        /// </summary>
        public static IResult Error(int code, string message)
        {
            return Json(new JObject
            {
                ["status"] = "error",
                ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["code"] = code,
                ["message"] = message
            }, code);
        }

        public static T Clone<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value), Settings);
    }

    /// <summary>
    /// A refused request, answered with its code and message in the error body.
    /// </summary>
    internal class BadRequest : Exception
    {
        public BadRequest(string message, int code = 400) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
