using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FrontHost;
using Services;
using Xunit;

namespace PluginInstance.Tests
{
    /// <summary>
    /// Starts the stand-in servers on a free loopback port and the stand-in front on its own copy of
    /// front.json and its own run folder, and loads and starts the plugin as the launcher does. The
    /// plugin is one static instance per process, so every test shares this fixture.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            Services = ServicesHost.StartAsync("--Port=0").GetAwaiter().GetResult();
            RunFolder = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(RunFolder);
            var dataFile = Path.Combine(RunFolder, "front.json");
            File.WriteAllText(dataFile, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "front.json"))
                .Replace("http://127.0.0.1:5080/config", Services.ConfigUrl));
            var pluginPath = typeof(PluginFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "PluginPath").Value;
            Front = new Front(Path.Combine(RunFolder, "run"), dataFile, pluginPath) { Echo = false };
            Front.Start();
            Services.Reservation.WaitForConnectionAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
            Idle();
        }

        public ServicesHost Services { get; }

        public Front Front { get; }

        public string RunFolder { get; }

        /// <summary>
        /// Runs one front command and waits until the plugin has handled the notifications it raised.
        /// </summary>
        public string Run(string command)
        {
            var output = Front.Execute(command);
            Idle();
            return output;
        }

        public void Idle() => Assert.True(Front.WaitIdle(TimeSpan.FromSeconds(180)), "notifications still queued");

        /// <summary>
        /// Waits up to the given time for a condition that the plugin fulfils on a thread of its own.
        /// </summary>
        public static bool Eventually(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }

            return true;
        }

        public bool HasMessage(string text) => Front.Messages.Any(m => m.Text.Contains(text));

        public bool HasLog(string text) => Front.LogLines.Any(l => l.Contains(text));

        public void Dispose()
        {
            Front.Dispose();
            Services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
        public const string Name = "plugin";
    }
}
