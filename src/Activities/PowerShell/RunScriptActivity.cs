using System;

namespace AutoMate.Plugins.PowerShell.Activities.PowerShell
{
    /// <summary>
    /// The Run Script step, which RunScriptRuntime executes.
    /// </summary>
    public class RunScriptActivity
    {
    }
}
