// Stands in for the front's plugin SDK (written from the plugin's calls): the plugin's entry to the
// front's services. The host sets them through Initialize before it loads the plugin.
using System;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        private static Action<string> _shutdown;

        public static IOperationService Operations { get; private set; }

        public static INotificationService Notifications { get; private set; }

        public static ILogService Log { get; private set; }

        public static IIntegrationService Integration { get; private set; }

        // Called by the host. shutdown receives the reason (null when none is given) and unloads the plugin.
        public static void Initialize(IOperationService operations, INotificationService notifications, ILogService log,
            IIntegrationService integration, Action<string> shutdown)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
            _shutdown = shutdown;
        }

        public static void Shutdown()
        {
            Shutdown(null);
        }

        public static void Shutdown(string reason)
        {
            _shutdown?.Invoke(reason);
        }
    }

    public interface ILogService
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);

        void Error(Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();

        string GetConfigsDirectoryPath();
    }
}
