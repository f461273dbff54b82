using System;
using System.Collections.Generic;

namespace AutoMate.Plugins.PowerShell.PowerShellClient
{
    public interface IPowerShellClient : IDisposable
    {
        /// <summary>
        /// Runs the script; returns its output as columns of equal length, and its error records
        /// in errors.
        /// </summary>
        IDictionary<String, IList<String>> RunScript(String script, out IList<String> errors);
    }
}
