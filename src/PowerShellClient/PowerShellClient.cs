/*
 * Runs PowerShell scripts in a runspace that the constructor opens and Dispose releases. The
 * runspace is either local, built from a session state, or remote over WS-Management with a
 * credential. Each RunScript call creates a fresh PowerShell instance on that shared runspace, so
 * state a script leaves there is visible to later calls. Output objects become a table of string
 * columns, and non-terminating error records become strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;

namespace AutoMate.Plugins.PowerShell.PowerShellClient
{
    /// <summary>
    /// Runs scripts in one runspace, local or remote over WinRM, opened when the client is made.
    /// </summary>
    public class PowerShellClient : IPowerShellClient
    {
        public enum RemoteRunspaceMode { Single };

        private Runspace _runspace;

        public PowerShellClient(InitialSessionState initialSessionState)
        {
            _runspace = RunspaceFactory.CreateRunspace(initialSessionState);
            _runspace.Open();
        }

        public PowerShellClient(String uri, String username, String password, AuthenticationMechanism authenticationMechanism, RemoteRunspaceMode mode)
        {
            // A null password becomes an empty secure password; the user name is passed to
            // PSCredential unchanged.
            PSCredential credential = new PSCredential(username, new NetworkCredential("", password ?? "").SecurePassword);
            // new Uri throws UriFormatException for text that is not an absolute URI, such as ""
            // or "not a uri".
            WSManConnectionInfo connectionInfo = new WSManConnectionInfo(new Uri(uri), "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", credential);
            connectionInfo.AuthenticationMechanism = authenticationMechanism;
            _runspace = RunspaceFactory.CreateRunspace(connectionInfo);
            _runspace.Open();
        }

        public IDictionary<String, IList<String>> RunScript(String script, out IList<String> errors)
        {
            using (System.Management.Automation.PowerShell shell = System.Management.Automation.PowerShell.Create())
            {
                shell.Runspace = _runspace;
                shell.AddScript(script);
                // Non-terminating errors are collected in Streams.Error while the script goes on.
                // A terminating one, such as throw, makes Invoke throw, and then no result comes
                // back.
                IList<PSObject> output = shell.Invoke();
                errors = shell.Streams.Error.Select(e => e.ToString()).ToList();
                // Script properties of the output are evaluated in this runspace.
                Runspace.DefaultRunspace = _runspace;
                try
                {
                    return ToColumns(output);
                }
                finally
                {
                    Runspace.DefaultRunspace = null;
                }
            }
        }

        /// <summary>
        /// One column per property name, in order of first appearance, and one row per object;
        /// a plain value goes under Value, and a missing property is an empty cell.
        /// </summary>
        private static IDictionary<String, IList<String>> ToColumns(IEnumerable<PSObject> output)
        {
            // Every column is kept as long as the number of rows so far. Take the objects {A=1},
            // {B=2; A=3}, 'text' and $true. B is created with one blank and Value with two, and A
            // and B are padded at the last two rows. That gives A=1,3,"","", B="",2,"","" and
            // Value="","",text,True. Null items produce no row.
            OrderedDictionary<String, IList<String>> columns = new OrderedDictionary<String, IList<String>>();
            int rows = 0;
            foreach (PSObject item in output.Where(o => o != null))
            {
                foreach (KeyValuePair<String, String> cell in GetCells(item))
                {
                    IList<String> column;
                    if (!columns.TryGetValue(cell.Key, out column))
                    {
                        column = Enumerable.Repeat("", rows).ToList();
                        columns.Add(cell.Key, column);
                    }
                    column.Add(cell.Value);
                }
                rows++;
                foreach (IList<String> column in columns.Values.Where(c => c.Count < rows))
                {
                    column.Add("");
                }
            }
            return columns;
        }

        private static IEnumerable<KeyValuePair<String, String>> GetCells(PSObject item)
        {
            Type type = item.BaseObject.GetType();
            // Only primitives, strings and decimals become a single Value cell; other values,
            // DateTime included, spread into their properties.
            if (type.IsPrimitive || type == typeof(String) || type == typeof(Decimal))
            {
                return new[] { new KeyValuePair<String, String>("Value", item.BaseObject.ToString()) };
            }
            // This is lazy: property values are read while ToColumns enumerates, which happens
            // inside the DefaultRunspace window that RunScript sets up.
            return item.Properties.Select(p => new KeyValuePair<String, String>(p.Name, GetValue(p)));
        }

        /// <summary>
        /// A property whose getter fails, such as a running process's ExitCode, is an empty cell.
        /// </summary>
        private static String GetValue(PSPropertyInfo property)
        {
            try
            {
                // A null property value becomes an empty string.
                return Convert.ToString(property.Value);
            }
            catch (GetValueException)
            {
                return "";
            }
        }

        public void Dispose()
        {
            _runspace.Dispose();
        }
    }
}
