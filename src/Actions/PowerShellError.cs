/*
 * Error codes a failing Run Script step reports through ActivityException.Error.
 */
using System;

namespace AutoMate.Plugins.PowerShell.Actions
{
    public enum PowerShellError
    {
        GeneralError,
        VersionError,
        InvalidArgument,
        InvalidURI,
        ConnectionError,
        FileNotFoundError,
        RuntimeError
    }
}
