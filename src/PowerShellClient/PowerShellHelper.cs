using System;
using System.Management.Automation;

namespace AutoMate.Plugins.PowerShell.PowerShellClient
{
    public static class PowerShellHelper
    {
        /// <summary>
        /// The major version of the PowerShell engine the plugin runs on.
        /// </summary>
        public static int GetHighestPSVersion()
        {
            return PSVersionInfo.PSVersion.Major;
        }
    }
}
