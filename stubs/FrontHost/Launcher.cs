// Stands in for the front's plugin launcher: it loads the plugin assembly (the net48 build output) into
// this process, resolving the plugin's other dependencies from the plugin's folder (the host's own
// copies of the SDK, Newtonsoft.Json, System.Reactive and WebSocketSharp win), finds the class exported
// as IPluginInstance through MEF, hands it its instance configuration, calls Init, passes plugin menu
// presses on, and on shutdown calls Dispose and drops everything the plugin registered.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Data.Abstractions;
using Data.DTOs;
using Data.EventArguments;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class Launcher
    {
        private readonly Front _front;
        private readonly object _sync = new object();
        private string _pluginDirectory;
        private TypeCatalog _catalog;
        private CompositionContainer _container;

        internal Launcher(Front front)
        {
            _front = front;
        }

        public IPluginInstance Instance { get; private set; }

        public bool IsLoaded => Instance != null;

        public Assembly Assembly { get; private set; }

        // Why the plugin was last unloaded (null while it runs).
        public string ShutdownReason { get; private set; }

        // The plugin menu: the instance's ButtonsNames, then the buttons it added with AddButtonToPluginsMenu.
        public IReadOnlyList<string> MenuCaptions
        {
            get
            {
                var captions = new List<string>();
                lock (_sync)
                {
                    if (Instance != null)
                    {
                        captions.AddRange(Instance.ButtonsNames ?? new List<string>());
                    }
                }

                captions.AddRange(_front.PluginMenuButtons);
                return captions;
            }
        }

        internal void Load(string pluginPath)
        {
            _pluginDirectory = Path.GetDirectoryName(pluginPath);
            AssemblyLoadContext.Default.Resolving += ResolveFromPluginDirectory;
            Assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginPath);
            Type[] types;
            try
            {
                types = Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types.Where(t => t != null).ToArray();
                var missing = exception.LoaderExceptions.Where(e => e != null).Select(e => e.Message).Distinct().ToList();
                _front.Report("[launcher] " + (exception.Types.Length - types.Length) + " of the plugin's " + exception.Types.Length
                    + " types cannot load here: " + string.Join("; ", missing));
            }

            _catalog = new TypeCatalog(types);
            _front.Print("[launcher] loaded " + pluginPath);
        }

        // Creates the exported instance and calls its Init.
        internal void Start()
        {
            lock (_sync)
            {
                ShutdownReason = null;
                _container = new CompositionContainer(_catalog);
                Instance = _container.GetExportedValue<IPluginInstance>();
                Instance.OnNeedConfigInstance += OnNeedConfigInstance;
                Instance.OnConfigChangedFromInstance += OnConfigChangedFromInstance;
                Instance.OnRequestRebootFromInstance += OnRequestRebootFromInstance;
                _front.Print("[launcher] " + Instance.FullName + ": Init");
                try
                {
                    Instance.Init();
                }
                catch (Exception exception)
                {
                    _front.Report("[launcher] Init failed: " + exception);
                }

                _front.Print("[launcher] Init returned; plugin menu: " + string.Join(" | ", MenuCaptions));
            }
        }

        public void Press(string caption)
        {
            IPluginInstance instance;
            lock (_sync)
            {
                instance = Instance;
            }

            var viewAndPrinter = ((IViewManager)_front.View, (IReceiptPrinter)_front.Printer);
            var callback = _front.PluginMenuButton(caption);
            if (callback != null)
            {
                callback(viewAndPrinter);
            }
            else if (instance != null && instance.ButtonsNames.Contains(caption))
            {
                instance.ButtonPressed(caption, viewAndPrinter);
            }
            else
            {
                throw new InvalidOperationException("No plugin menu button \"" + caption + "\".");
            }
        }

        // PluginContext.Shutdown: the plugin is unloaded once the call that asked for it has returned.
        internal void RequestShutdown(string reason)
        {
            _front.Print("[launcher] the plugin asks to shut down" + (reason != null ? ": " + reason : string.Empty));
            Task.Run(() => Unload(reason ?? "PluginContext.Shutdown"));
        }

        // Calls Dispose (reporting a failure) and drops every registration of the plugin.
        public void Unload(string reason)
        {
            lock (_sync)
            {
                if (Instance == null)
                {
                    return;
                }

                _front.Print("[launcher] unloading the plugin (" + reason + ")");
                try
                {
                    Instance.Dispose();
                    _front.Print("[launcher] Dispose returned");
                }
                catch (Exception exception)
                {
                    _front.Report("[launcher] Dispose failed: " + exception.GetType().FullName + ": " + exception.Message);
                }

                // The container is let go, not disposed: disposing it would call Dispose a second time.
                _front.DropRegistrations();
                _container = null;
                Instance = null;
                ShutdownReason = reason;
                _front.Print("[launcher] the plugin's notifications, payment systems and buttons are dropped");
            }
        }

        // Dispose, a new instance, Init (the plugin's static state stays, as in the real front).
        public void Restart(string reason)
        {
            lock (_sync)
            {
                Unload(reason);
                Start();
            }
        }

        private void OnNeedConfigInstance(object sender, ConfigInstanceEventArgs e)
        {
            e.Config = new InstanceConfigurations { Main = new Dictionary<string, object>(_front.InstanceConfiguration) };
            _front.Print("[launcher] instance configuration handed over: "
                + string.Join(", ", _front.InstanceConfiguration.Select(p => p.Key + "=" + p.Value)));
        }

        private void OnConfigChangedFromInstance(object sender, InstanceConfigurations configuration)
        {
            if (configuration?.Main == null)
            {
                return;
            }

            foreach (var pair in configuration.Main)
            {
                _front.InstanceConfiguration[pair.Key] = pair.Value;
            }

            _front.Print("[launcher] instance configuration stored: " + string.Join(", ", configuration.Main.Keys));
        }

        private void OnRequestRebootFromInstance(object sender, bool e)
        {
            _front.Print("[launcher] the plugin asks for a restart");
            Task.Run(() => Restart("restart asked by the plugin"));
        }

        private Assembly ResolveFromPluginDirectory(AssemblyLoadContext context, AssemblyName name)
        {
            var path = Path.Combine(_pluginDirectory ?? string.Empty, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        }
    }
}
