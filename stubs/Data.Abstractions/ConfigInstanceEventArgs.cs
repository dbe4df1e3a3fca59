/*
 * Stand-in of the launcher's event data for OnNeedConfigInstance: the launcher's handler fills
 * Config.
 */
using System;
using Data.DTOs;

namespace Data.EventArguments
{
    public class ConfigInstanceEventArgs : EventArgs
    {
        public InstanceConfigurations Config { get; set; }
    }
}
