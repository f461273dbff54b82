/*
 * Authentication choices for a Run Script step's remote connection.
 */
using System;

namespace AutoMate.Plugins.PowerShell.Actions
{
    public enum PowerShellAuthenticationType
    {
        Default,
        Basic,
        CredSSP,
        Digest,
        Kerberos,
        Negotiate
    }
}
