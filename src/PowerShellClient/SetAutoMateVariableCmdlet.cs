/*
 * Defines the Set-AutoMateVariable cmdlet, which takes a variable name and a value as mandatory
 * positional arguments and hands both to the workflow callback's UpdateVariable, reached through
 * the static RunScriptRuntime.RuntimeCallback. Nothing is written to the pipeline on success.
 */
using System;
using System.Management.Automation;
using AutoMate.Plugins.PowerShell.Runtime.Activities.PowerShell;

namespace AutoMate.Plugins.PowerShell.PowerShellClient
{
    [Cmdlet(VerbsCommon.Set, "AutoMateVariable")]
    public class SetAutoMateVariableCmdlet : Cmdlet
    {
        private String _variableName;
        private String _variableValue;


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

        [Parameter(Position = 1, Mandatory = true)]
        public String VariableValue
        {
            get
            {
                return _variableValue;
            }
            set
            {
                _variableValue = value;
            }
        }

        protected override void ProcessRecord()
        {
            try
            {
                RunScriptRuntime.RuntimeCallback.UpdateVariable(VariableName, VariableValue, true);
            }
            catch (Exception e)
            {
                // Unlike Get-AutoMateVariable, this passes the caught exception itself into the
                // ErrorRecord; the failure is non-terminating, so the script keeps running.
                WriteError(new ErrorRecord(e, "ExpressionError", ErrorCategory.InvalidData, null));
            }
        }
    }
}
