/*
 * Stand-in of the launcher's configuration data handed to a plugin instance.
 */
using System.Collections.Generic;

namespace Data.DTOs
{
    public class InstanceConfigurations
    {
        /// <summary>
        /// Parameter name -> value.
        /// </summary>
        public Dictionary<string, object> Main { get; set; }
    }
}
