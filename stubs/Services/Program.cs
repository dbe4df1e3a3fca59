/*
 * Stand-in for the servers the plugin talks to, in one ASP.NET Core app on the framework's own
 * server: the config server, the loyalty service, the guest transport API, the custom pages and
 * the reservation service. It listens on 127.0.0.1 only, on the port of the configuration key
 * "Port" (default 5080, 0 for any free port). ServicesApp.Build gives the app ready to start;
 * ServicesHost starts it in-process and hands out its address and the state each part holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Services
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            WebApplication app = ServicesApp.Build(args);
            await app.StartAsync();
            Traffic.Log($"Services listening on {string.Join(", ", app.Urls)} (config server at {app.Urls.First()}/config)");
            await app.WaitForShutdownAsync();
        }
    }

    public static class ServicesApp
    {
        public const int DefaultPort = 5080;

        /// <summary>
        /// Builds the app with every part mapped; the data files are read from the data folder
        /// beside the assembly.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });

            int port = builder.Configuration.GetValue("Port", DefaultPort);
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

            string dataDirectory = Path.Combine(AppContext.BaseDirectory, "data");
            var config = new ConfigServer(dataDirectory);
            var loyalty = new LoyaltyService(dataDirectory, config);
            var transport = new TransportApi(config, loyalty);
            var pages = new Pages(dataDirectory, loyalty);
            var reservation = new ReservationService();

            builder.Services.AddSingleton(config);
            builder.Services.AddSingleton(loyalty);
            builder.Services.AddSingleton(transport);
            builder.Services.AddSingleton(pages);
            builder.Services.AddSingleton(reservation);

            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.Use(Traffic.HandleAsync);

            config.Map(app);
            loyalty.Map(app);
            transport.Map(app);
            pages.Map(app);
            reservation.Map(app);

            app.MapGet("/state", () => Wire.Json(State(app)));
            app.MapGet("/rpc", () => Wire.Json(State(app)));
            app.MapFallback(context => Wire.Error(404, $"no such endpoint: {context.Request.Method} {context.Request.Path}").ExecuteAsync(context));

            return app;
        }

        /// <summary>
        /// What every part holds, as GET /state shows it.
        /// </summary>
        public static JObject State(WebApplication app)
        {
            return new JObject
            {
                ["config"] = app.Services.GetRequiredService<ConfigServer>().Snapshot(),
                ["reservation"] = app.Services.GetRequiredService<ReservationService>().Snapshot(),
                ["loyalty"] = app.Services.GetRequiredService<LoyaltyService>().Snapshot(),
                ["transport"] = app.Services.GetRequiredService<TransportApi>().Snapshot(),
                ["pages"] = app.Services.GetRequiredService<Pages>().Snapshot()
            };
        }
    }

    /// <summary>
    /// The app started in-process, e.g. <c>await ServicesHost.StartAsync("--Port=0")</c> for a free
    /// port.
    /// </summary>
    public sealed class ServicesHost : IAsyncDisposable
    {
        private ServicesHost(WebApplication app)
        {
            App = app;
            BaseUrl = app.Urls.First().TrimEnd('/');
            Port = new Uri(BaseUrl).Port;
        }

        public static async Task<ServicesHost> StartAsync(params string[] args)
        {
            WebApplication app = ServicesApp.Build(args);
            await app.StartAsync();
            return new ServicesHost(app);
        }

        public WebApplication App { get; }

        /// <summary>
        /// http://127.0.0.1:{port}, without a trailing slash.
        /// </summary>
        public string BaseUrl { get; }

        public int Port { get; }

        /// <summary>
        /// The launcher's ConfigUrl for this app.
        /// </summary>
        public string ConfigUrl => BaseUrl + "/config";

        public ConfigServer Config => App.Services.GetRequiredService<ConfigServer>();

        public LoyaltyService Loyalty => App.Services.GetRequiredService<LoyaltyService>();

        public TransportApi Transport => App.Services.GetRequiredService<TransportApi>();

        public Pages Pages => App.Services.GetRequiredService<Pages>();

        public ReservationService Reservation => App.Services.GetRequiredService<ReservationService>();

        public JObject State() => ServicesApp.State(App);

        public async ValueTask DisposeAsync()
        {
            await App.StopAsync();
            await App.DisposeAsync();
        }
    }
}
