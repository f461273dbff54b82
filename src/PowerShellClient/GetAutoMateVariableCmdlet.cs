/*
 * Defines the Get-AutoMateVariable cmdlet. It passes its one mandatory positional argument to the
 * workflow callback's EvaluateExpression and writes the returned string to the pipeline. The
 * callback is read from RunScriptRuntime.RuntimeCallback.
 */
using System;
using System.Management.Automation;
using AutoMate.Plugins.PowerShell.Runtime.Activities.PowerShell;

namespace AutoMate.Plugins.PowerShell.PowerShellClient
{
    [Cmdlet(VerbsCommon.Get, "AutoMateVariable")]
    public class GetAutoMateVariableCmdlet : Cmdlet
    {
        private String _variableName;

        [Parameter(Position = 0, Mandatory = true)]
        public String VariableName
        {
            get
            {
                return _variableName;
            }
            set
            {
                _variableName = value;
            }
        }

        protected override void ProcessRecord()
        {
            try
            {
                String value = RunScriptRuntime.RuntimeCallback.EvaluateExpression(VariableName);
                WriteObject(value);
            }
            catch (Exception e)
            {
                // Only the message of the caught exception is kept, and the error is written as
                // non-terminating, so the script keeps running.
                WriteError(new ErrorRecord(new Exception(e.Message), "ExpressionError", ErrorCategory.InvalidResult, null));
            }
        }
    }
}
