using System;

namespace AutoMate.Plugins.PowerShell
{
    /// <summary>
    /// Defines the PowerShell plugin for the workflow host.
    /// </summary>
    public class PowerShellPlugin
    {
    }
}
