/*
 * Stand-in of the launcher's plugin contract: the class exported as IPluginInstance is found by
 * the launcher, which calls Init, ButtonPressed, BeforeReboot, UpdateConfig and Dispose, reads the
 * descriptive properties and listens to the four events.
 */
using System;
using System.Collections.Generic;
using Data.DTOs;
using Data.EventArguments;
using Resto.Front.Api.UI;

namespace Data.Abstractions
{
    public interface IPluginInstance : IDisposable
    {
        event EventHandler<bool> OnRequestRebootFromInstance;

        event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;

        /// <summary>
        /// Raised by the instance when it needs its configuration; the launcher's handler sets
        /// <see cref="ConfigInstanceEventArgs.Config"/>.
        /// </summary>
        event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

        event EventHandler OnInstanceDisposed;

        string Name { get; }

        string Version { get; }

        string FullName { get; }

        string InstancePath { get; }

        bool IsInitialized { get; }

        bool IsStopped { get; }

        /// <summary>
        /// Captions of the plugin menu buttons; a press comes back through ButtonPressed.
        /// </summary>
        List<string> ButtonsNames { get; }

        void Init();

        void ButtonPressed(string buttonName, (IViewManager, IReceiptPrinter) tuple);

        void BeforeReboot(string sender);

        void UpdateConfig(InstanceConfigurations newConfig);
    }
}
