// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;

namespace AutoMate.Plugins
{
    /// <summary>
    /// Names the class that defines the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public Type DefinedBy { get; set; }
    }
}
