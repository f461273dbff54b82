// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// Names the activity that an ActivityRuntime class executes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public Type Executes { get; set; }
    }
}
