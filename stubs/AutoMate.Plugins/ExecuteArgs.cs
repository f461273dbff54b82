// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;

namespace AutoMate.Plugins.Runtime
{
    public class ExecuteArgs
    {
        /// <summary>
        /// The step's properties.
        /// </summary>
        public Object Binder { get; set; }
    }
}
