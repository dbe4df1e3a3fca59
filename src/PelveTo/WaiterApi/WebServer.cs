/*
 * Configures an OWIN Web API host. Before building routes, it asks netsh whether the configured
 * port has an HTTP URL reservation and adds one for Resource.EveryOne when it is missing. If the
 * netsh output lacks the expected success text, it throws. Routes map controller and action with
 * optional id and name segments. Every response gets a wildcard CORS origin header before Web API
 * handles the request. Command output is re-decoded from the console code page before any text
 * check.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Web.Http;
using Microsoft.Owin;
using Owin;
using PluginInstance.Properties;
using Resto.Front.Api;
using PluginInstance;
using static PluginInstance.PluginInstance;

namespace PluginInstance.PelveTo.WaiterApi
{
    public class WebServer
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            // Runs first so the reservation exists before the host listens, and a failed
            // reservation throws out of Configuration.
            CheckAndReservePort();
            var config = new System.Web.Http.HttpConfiguration();
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{controller}/{action}/{id}/{name}",
                defaults: new { id = System.Web.Http.RouteParameter.Optional, name = System.Web.Http.RouteParameter.Optional }
            );

            appBuilder.Use((context, next) =>
            {
                context.Response.Headers["Access-Control-Allow-Origin"] = "*";
                return next();
            });

            appBuilder.UseWebApi(config);
        }

        private static void CheckAndReservePort()
        {
            var arg = "/c %SystemRoot%\\System32\\netsh.exe http show urlacl";
            var result = SendCommand(arg);
            
            if (!result.Contains($"http://*:{CurrentPluginSettings.Loyalty.IikoWaiterSettings.Port}/"))
            {
                PluginContext.Log.Warn($"The port was not previously reserved. Starting reserving port {CurrentPluginSettings.Loyalty.IikoWaiterSettings.Port}...");
                arg = $"/c %SystemRoot%\\System32\\netsh.exe http add urlacl url=http://*:{CurrentPluginSettings.Loyalty.IikoWaiterSettings.Port}/ user={Resource.EveryOne}";
                result = SendCommand(arg);
                PluginContext.Log.Info(result);

                if (!result.Contains(Resource.WaiterPortReservedMessage))
                {
                    // Substring(3) drops the "/c " prefix, so the log shows only the netsh
                    // command.
                    PluginContext.Log.Info("Sended command: " + arg.Substring(3));
                    throw new Exception(result);
                }
            }
        }

        private static string SendCommand(string command)
        {
            using var proc = new Process
            {
                StartInfo =
                {
                    FileName = "cmd",
                    Arguments = command,
                    Verb = "runas",
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };

            proc.Start();
            // Reading all output before WaitForExit keeps a full pipe buffer from blocking the
            // child process.
            var result = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return GetResponse(result.Trim());
        }

        /// <summary>
        /// Text read as Windows-1251 is turned back into its bytes and reread as IBM866, so output
        /// written in console code page 866 decodes correctly.
        /// </summary>
        private static string GetResponse(string str)
        {
            var winCp = Encoding.GetEncoding("Windows-1251");
            var consoleCp = Encoding.GetEncoding("IBM866");
            var bytes = winCp.GetBytes(str);
            return consoleCp.GetString(bytes);
        }
    }
}
