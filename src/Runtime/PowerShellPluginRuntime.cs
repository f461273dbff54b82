/*
 * Declares the plugin's runtime class, tied to PowerShellPlugin and exposed to COM under a fixed
 * GUID with an AutoDual interface.
 */
using System;
using System.Runtime.InteropServices;
using AutoMate.Plugins;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.PowerShell.Runtime
{
    [Guid("B8ACB100-F511-4EBE-B87F-6115B4E78B7C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [PluginAttribute(DefinedBy = typeof(PowerShellPlugin))]
    public class PowerShellPluginRuntime : AmRuntime
    {
        public PowerShellPluginRuntime()
        {
        }
    }
}
