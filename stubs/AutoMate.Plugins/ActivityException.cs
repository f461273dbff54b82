// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// A step's failure, with the plug-in's error code.
    /// </summary>
    public class ActivityException : Exception
    {
        public ActivityException(Enum error, String message) : base(message)
        {
            Error = error;
        }

        public Enum Error { get; }
    }
}
