/*
 * Holds the settings of one Run Script step. The host fills them, or Program fills them by
 * reflection over the public property names. Splits a user name into its user and domain parts.
 */
using System;
using AutoMate.Plugins.PowerShell.Actions;

namespace AutoMate.Plugins.PowerShell.Binders.PowerShell
{
    /// <summary>
    /// The properties of a Run Script step.
    /// </summary>
    public class RunScriptBinder
    {
        public bool UseEmbedded { get; set; }
        public String Script { get; set; }
        public String ScriptFile { get; set; }
        public bool UseRemote { get; set; }
        public String URI { get; set; }
        public String Username { get; set; }
        public String Password { get; set; }
        public String Domain { get; set; }
        public PowerShellAuthenticationType AuthenticationType { get; set; }
        public String ResultDataset { get; set; }
        public String ErrorDataset { get; set; }

        /// <summary>
        /// Splits DOMAIN\user or user@domain; false for a name without a domain.
        /// </summary>
        public bool ParseUserAndDomain(String value, out String username, out String domain)
        {
            username = null;
            domain = null;
            if (value == null)
            {
                return false;
            }
            // The backslash form wins: "A\b@c" gives domain "A" and user "b@c".
            int slash = value.IndexOf('\\');
            // The last '@' splits, so "a@b@c" gives user "a@b" and domain "c".
            int at = value.LastIndexOf('@');
            if (slash >= 0)
            {
                domain = value.Substring(0, slash);
                username = value.Substring(slash + 1);
                return true;
            }
            if (at >= 0)
            {
                username = value.Substring(0, at);
                domain = value.Substring(at + 1);
                return true;
            }
            return false;
        }
    }
}
