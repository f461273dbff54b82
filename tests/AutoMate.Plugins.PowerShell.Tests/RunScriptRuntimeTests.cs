/*
 * Runs Run Script steps end to end on the local PowerShell engine. The tests check the datasets a
 * step creates, the error codes it fails with, and how it reads and writes workflow variables.
 * xUnit builds a new instance per test, so each test gets its own VariableStore and step. The
 * concurrency and abort tests coordinate with the running script through a workflow variable the
 * script sets and, in one case, a signal file it polls.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AutoMate.ActionPlugin;
using AutoMate.Plugins.PowerShell.Actions;
using AutoMate.Plugins.PowerShell.Activities.PowerShell;
using AutoMate.Plugins.PowerShell.Binders.PowerShell;
using AutoMate.Plugins.PowerShell.Runtime;
using AutoMate.Plugins.Runtime;
using Xunit;

namespace AutoMate.Plugins.PowerShell.Tests
{
    /// <summary>
    /// Runs Run Script steps as the host does.
    /// </summary>
    public class RunScriptRuntimeTests
    {
        private readonly VariableStore variables = new VariableStore();
        private readonly ActivityRuntime step;

        public RunScriptRuntimeTests()
        {
            // The step is built the same way Program builds it, with this test's variables as the
            // workflow callback.
            step = new PowerShellPluginRuntime { Callback = variables }.GetActivityRuntime(typeof(RunScriptActivity));
        }

        private static RunScriptBinder Embedded(String script)
        {
            // Names both datasets, so a run through this helper is expected to create "out" and
            // "err".
            return new RunScriptBinder { UseEmbedded = true, Script = script, ResultDataset = "out", ErrorDataset = "err" };
        }

        /// <summary>
        /// Asserts that the step throws ActivityException with the given code, and returns the
        /// exception so its message can be checked.
        /// </summary>
        private ActivityException Fails(RunScriptBinder binder, PowerShellError error)
        {
            ActivityException e = Assert.Throws<ActivityException>(() => step.Execute(binder));
            Assert.Equal(error, e.Error);
            return e;
        }

        [Fact]
        public void EmbeddedScriptOutputBecomesResultDataset()
        {
            step.Execute(Embedded("[pscustomobject]@{ Name = 'a'; Size = 1 }"));
            Assert.Equal(new[] { "Name", "Size" }, step.Datasets["out"].Columns);
            Assert.Equal(new[] { "a", "1" }, Assert.Single(step.Datasets["out"].Rows));

            // Datasets persist on the step across Execute calls, so they are cleared to show that
            // a run without dataset names creates none.
            step.Datasets.Clear();
            step.Execute(new RunScriptBinder { UseEmbedded = true, Script = "1" });
            Assert.Empty(step.Datasets);
        }

        [Fact]
        public void ResultColumnsJoinObjectsAndPlainValues()
        {
            // Two objects with overlapping properties, a string and a bool; see ToColumns for how
            // these become four rows.
            step.Execute(Embedded("[pscustomobject]@{ A = 1 }; [pscustomobject]@{ B = 2; A = 3 }; 'text'; $true"));
            Assert.Equal(new[] { "A", "B", "Value" }, step.Datasets["out"].Columns);
            Assert.Equal(new[] { "1", "", "" }, step.Datasets["out"].Rows[0]);
            Assert.Equal(new[] { "3", "2", "" }, step.Datasets["out"].Rows[1]);
            Assert.Equal(new[] { "", "", "text" }, step.Datasets["out"].Rows[2]);
            Assert.Equal(new[] { "", "", "True" }, step.Datasets["out"].Rows[3]);
        }

        [Fact]
        public void ScriptFileRunsAndMissingFileFails()
        {
            String path = Path.GetTempFileName();
            File.WriteAllText(path, "'from file'");
            step.Execute(new RunScriptBinder { ScriptFile = path, ResultDataset = "out" });
            // The file is deleted before the second run, so the same path then stands for a
            // missing file.
            File.Delete(path);
            Assert.Equal("from file", step.Datasets["out"].Rows[0][0]);

            Fails(new RunScriptBinder { ScriptFile = path }, PowerShellError.FileNotFoundError);
        }

        [Theory]
        [InlineData("Write-Error one", "1 error.")]
        [InlineData("Write-Error one; Write-Error two", "2 errors.")]
        public void ScriptErrorsFillErrorDatasetAndFailStep(String script, String message)
        {
            // The trailing 'done' shows that non-terminating errors let the script finish. The
            // step still fails with RuntimeError, the message ends with the error count, and both
            // datasets are filled.
            ActivityException e = Fails(Embedded(script + "; 'done'"), PowerShellError.RuntimeError);
            Assert.EndsWith(message, e.Message);
            Assert.Equal(new[] { "ErrorDescription" }, step.Datasets["err"].Columns);
            Assert.Equal("one", step.Datasets["err"].Rows[0][0]);
            Assert.Equal("done", step.Datasets["out"].Rows[0][0]);
        }

        [Fact]
        public void CleanRunGivesEmptyErrorDataset()
        {
            step.Execute(Embedded("1"));
            Assert.Empty(step.Datasets["err"].Rows);
        }

        [Fact]
        public void TerminatingErrorFailsStep()
        {
            // A thrown error fails the step with GeneralError, and the message is the thrown text.
            Assert.Equal("boom", Fails(Embedded("throw 'boom'"), PowerShellError.GeneralError).Message);
        }

        [Fact]
        public void GetVariableReadsWorkflowAndUnknownNameGoesOn()
        {
            variables.UpdateVariable("name", "World", true);
            // An unknown variable is reported as a non-terminating error that names it, so the
            // script goes on and the step fails afterwards.
            Fails(Embedded("Get-AutoMateVariable name; Get-AutoMateVariable missing; 'went on'"), PowerShellError.RuntimeError);
            Assert.Equal("World", step.Datasets["out"].Rows[0][0]);
            Assert.Equal("went on", step.Datasets["out"].Rows[1][0]);
            Assert.Contains("missing", step.Datasets["err"].Rows[0][0]);
        }

        [Fact]
        public async Task ConcurrentStepsKeepTheirOwnVariables()
        {
            String signal = Path.GetTempFileName();
            // Only the unused temp path is kept, so the script keeps polling until the file is
            // written.
            File.Delete(signal);
            variables.UpdateVariable("name", "first", true);
            // The script marks "started" in the workflow variables, then polls for the file every
            // 50 ms before reading "name". This keeps the script running while the second step
            // runs.
            Task run = Task.Run(() => step.Execute(Embedded("Set-AutoMateVariable started yes; while (-not (Test-Path '" + signal + "')) { Start-Sleep -Milliseconds 50 }; Get-AutoMateVariable name")));
            // Waits up to 30 s for the script to start before running the second step.
            Assert.True(SpinWait.SpinUntil(() => variables.Variables.ContainsKey("started"), 30000));
            VariableStore other = new VariableStore();
            other.UpdateVariable("name", "second", true);
            ActivityRuntime otherStep = new PowerShellPluginRuntime { Callback = other }.GetActivityRuntime(typeof(RunScriptActivity));
            otherStep.Execute(Embedded("Get-AutoMateVariable name"));
            File.WriteAllText(signal, "");
            await run;
            File.Delete(signal);
            // Each step must read "name" from its own store, even while the two runs overlap.
            Assert.Equal("second", otherStep.Datasets["out"].Rows[0][0]);
            Assert.Equal("first", step.Datasets["out"].Rows[0][0]);
        }

        [Fact]
        public void SetVariableSetsWorkflowVariable()
        {
            step.Execute(Embedded("Set-AutoMateVariable greeting ('hi ' + 2)"));
            Assert.Equal("hi 2", variables.EvaluateExpression("greeting"));
        }

        [Theory]
        [InlineData("http://localhost:5985/wsman", PowerShellError.ConnectionError)]
        [InlineData("not a uri", PowerShellError.InvalidURI)]
        [InlineData("", PowerShellError.InvalidURI)]
        public void RemoteRunFailsWithoutEndpoint(String uri, PowerShellError error)
        {
            // Nothing is expected to listen at the local WinRM address, giving ConnectionError;
            // malformed or empty text gives InvalidURI.
            Fails(new RunScriptBinder { UseRemote = true, URI = uri, Username = "DOMAIN\\user", Script = "1", UseEmbedded = true }, error);
        }

        [Fact]
        public async Task AbortReturnsAtOnceWithoutDatasets()
        {
            // Start-Sleep 60 keeps the script busy, so 'late' would only appear if the abort
            // failed to stop it.
            Task run = Task.Run(() => step.Execute(Embedded("Set-AutoMateVariable started yes; Start-Sleep 60; 'late'")));
            Assert.True(SpinWait.SpinUntil(() => variables.Variables.ContainsKey("started"), 30000));
            step.Abort();
            // The run must end within 10 s of Abort. The following await also requires that it
            // ends without throwing.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            await run;
            Assert.Empty(step.Datasets);
        }
    }
}
