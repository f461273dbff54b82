/*
 * Drives one Run Script step from the command line the way the workflow host would, then prints
 * what it left behind. Arguments fill a RunScriptBinder and a VariableStore. The store is the
 * plugin runtime's callback, so the script's variable reads and writes go through it. Ctrl+C
 * aborts the step instead of ending the process. Datasets and variables are printed whether the
 * step succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AutoMate.ActionPlugin;
using AutoMate.Plugins.PowerShell.Activities.PowerShell;
using AutoMate.Plugins.PowerShell.Binders.PowerShell;
using AutoMate.Plugins.PowerShell.Runtime;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;

/// <summary>
/// Plays the workflow host for one Run Script step: Name=Value arguments set the step's
/// properties, or else seed workflow variables.
/// </summary>
public static class Program
{
    public static int Main(String[] args)
    {
        VariableStore variables = new VariableStore();
        RunScriptBinder binder = new RunScriptBinder();
        foreach (String argument in args)
        {
            // Splits at the first '=' only, so "Script=$a=1" sets Script to "$a=1"; an argument
            // without '=' gets an empty value.
            String[] pair = argument.Split('=', 2);
            String value = pair.Length > 1 ? pair[1] : "";
            // Property names match case-sensitively; a name that is not a binder property, such as
            // name=World, becomes a new workflow variable.
            PropertyInfo property = typeof(RunScriptBinder).GetProperty(pair[0]);
            if (property == null)
            {
                variables.UpdateVariable(pair[0], value, true);
            }
            else if (property.PropertyType.IsEnum)
            {
                property.SetValue(binder, Enum.Parse(property.PropertyType, value, true));
            }
            else
            {
                property.SetValue(binder, Convert.ChangeType(value, property.PropertyType));
            }
        }

        PowerShellPluginRuntime plugin = new PowerShellPluginRuntime { Callback = variables };
        ActivityRuntime step = plugin.GetActivityRuntime(typeof(RunScriptActivity));
        Console.CancelKeyPress += (s, e) =>
        {
            // Cancelling the key press keeps the process alive, so Execute can return after Abort
            // and the output below still prints.
            e.Cancel = true;
            step.Abort();
        };
        int exitCode = 0;
        try
        {
            step.Execute(binder);
        }
        catch (ActivityException e)
        {
            Console.WriteLine("Error " + e.Error + ": " + e.Message);
            // Only ActivityException is turned into exit code 1; any other exception leaves Main
            // unhandled.
            exitCode = 1;
        }

        foreach (KeyValuePair<String, DataSet> dataset in step.Datasets)
        {
            Console.WriteLine("Dataset " + dataset.Key + ": " + String.Join(" | ", dataset.Value.Columns));
            foreach (String[] row in dataset.Value.Rows)
            {
                Console.WriteLine("  " + String.Join(" | ", row));
            }
        }
        foreach (KeyValuePair<String, String> variable in variables.Variables)
        {
            Console.WriteLine("Variable " + variable.Key + " = " + variable.Value);
        }
        return exitCode;
    }
}
