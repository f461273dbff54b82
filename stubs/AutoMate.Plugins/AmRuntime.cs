// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;
using System.Linq;
using System.Reflection;
using AutoMate.ActionPlugin;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// A plug-in's runtime: the workflow's callback, and the runtimes of its activities.
    /// </summary>
    public class AmRuntime
    {
        public IActionRuntimeCallback Callback { get; set; }

        /// <summary>
        /// Creates the ActivityRuntime class of this runtime's assembly that executes the activity.
        /// </summary>
        public ActivityRuntime GetActivityRuntime(Type activityType)
        {
            Type type = GetType().Assembly.GetTypes().First(t =>
                typeof(ActivityRuntime).IsAssignableFrom(t)
                && t.GetCustomAttribute<ActivityRuntimeAttribute>()?.Executes == activityType);
            ActivityRuntime runtime = (ActivityRuntime)Activator.CreateInstance(type);
            runtime.Action = new ActionInfo { Runtime = this };
            return runtime;
        }
    }

    /// <summary>
    /// The step that an ActivityRuntime executes.
    /// </summary>
    public class ActionInfo
    {
        public AmRuntime Runtime { get; set; }
    }
}
