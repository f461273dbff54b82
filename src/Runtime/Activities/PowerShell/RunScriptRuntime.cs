/*
 * Runs a PowerShell script, embedded or from a file, on the local machine or on a remote host as
 * one workflow step, and turns its output and errors into datasets. ExecuteStep sets the
 * async-local callback, starts RunScript on a background task, then blocks in HandleResult until a
 * status tuple arrives on messageQueue. RunScript posts Complete in its finally block, and posts
 * an Error tuple before it when setup or the script failed; an abort posts Complete from the
 * TaskAborting handler. HandleResult takes only the first tuple, cancels the polling task,
 * disposes the client and rethrows the error if that tuple carried one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AutoMate.ActionPlugin;
using AutoMate.Plugins.PowerShell.Actions;
using AutoMate.Plugins.PowerShell.Activities.PowerShell;
using AutoMate.Plugins.PowerShell.Binders.PowerShell;
using AutoMate.Plugins.PowerShell.PowerShellClient;
using AutoMate.Plugins.Runtime;
using AutoMate.Resources.Plugins.PowerShell;
using AutoMate.Plugins.Types;
using AutoMate.Plugins;

namespace AutoMate.Plugins.PowerShell.Runtime.Activities.PowerShell
{
    [ActivityRuntime(Executes = typeof(RunScriptActivity))]
    public class RunScriptRuntime : ActivityRuntime
    {
        /// <summary>
        /// Every tuple on messageQueue carries one of these; Error tuples also carry the exception
        /// that HandleResult rethrows.
        /// </summary>
        internal enum ScriptStatus { Complete, Error };

        /// <summary>
        /// Static so the cmdlets, which PowerShell creates without a reference to this runtime, can
        /// reach the workflow callback; async-local, so each step's script sees its own.
        /// </summary>
        private static readonly AsyncLocal<IActionRuntimeCallback> _RuntimeCallback = new AsyncLocal<IActionRuntimeCallback>();
        /// <summary>
        /// Created fresh in each ExecuteStep. RunScript and the abort handler write to it, and
        /// HandleResult reads it once.
        /// </summary>
        private BlockingCollection<Tuple<ScriptStatus, Exception>> messageQueue;
        /// <summary>
        /// HandleResult cancels this to end the polling loop in StartScriptAsync.
        /// </summary>
        private CancellationTokenSource tokenSource;
        
        public static IActionRuntimeCallback RuntimeCallback
        {
            get { return _RuntimeCallback.Value; }
        }
        
        /// <summary>
        /// Returns the embedded script text or reads the whole script file. A missing file raises
        /// FileNotFoundException, which RunScript maps to FileNotFoundError.
        /// </summary>
        private String GetScript(RunScriptBinder binder)
        {
            if (binder.UseEmbedded)
            {
                return binder.Script;
            }
            else
            {
                return File.ReadAllText(binder.ScriptFile);
            }

        }

        /// <summary>
        /// Maps the binder's authentication choice onto the PowerShell remoting enum; any value not
        /// listed falls back to Default.
        /// </summary>
        private AuthenticationMechanism GetAuthenticationMechanism(RunScriptBinder binder)
        {
            switch (binder.AuthenticationType)
            {
                case PowerShellAuthenticationType.Default:
                    return AuthenticationMechanism.Default;
                case PowerShellAuthenticationType.Basic:
                    return AuthenticationMechanism.Basic;
                case PowerShellAuthenticationType.CredSSP:
                    return AuthenticationMechanism.Credssp;
                case PowerShellAuthenticationType.Digest:
                    return AuthenticationMechanism.Digest;
                case PowerShellAuthenticationType.Kerberos:
                    return AuthenticationMechanism.Kerberos;
                case PowerShellAuthenticationType.Negotiate:
                    return AuthenticationMechanism.Negotiate;
                default:
                    return AuthenticationMechanism.Default;
            }
        }

        /// <summary>
        /// Builds one of two clients: a remote client in single-runspace mode with the binder's
        /// credentials, or a local client whose session state also registers the two AutoMate
        /// variable cmdlets. Only the local branch adds those cmdlets.
        /// </summary>
        private IPowerShellClient GetClient(RunScriptBinder binder)
        {
            if (binder.UseRemote)
            {
                Log(R.LogPowerShellOpenRemote);
                AuthenticationMechanism authenticationMechanism = GetAuthenticationMechanism(binder);
                String username;
                String domain;
                // When the user name can be split into user and domain, those parts are used;
                // otherwise the separate Domain field is joined to it, e.g. Domain "ops" and user
                // "svc" give "ops\svc".
                if (binder.ParseUserAndDomain(binder.Username, out username, out domain))
                {
                    return new PowerShellClient.PowerShellClient(
                        binder.URI,
                        domain + "\\" + username,
                        GetCredentialValue(binder.Password),
                        authenticationMechanism,
                        PowerShellClient.PowerShellClient.RemoteRunspaceMode.Single);
                }
                else
                {
                    return new PowerShellClient.PowerShellClient(
                            binder.URI,
                            binder.Domain + "\\" + binder.Username,
                            GetCredentialValue(binder.Password),
                            authenticationMechanism,
                            PowerShellClient.PowerShellClient.RemoteRunspaceMode.Single);
                }
            }
            else
            {
                Log(R.LogPowerShellOpenLocal);
                InitialSessionState initial = InitialSessionState.CreateDefault();
                SessionStateCmdletEntry getVariableCmdlet = new SessionStateCmdletEntry("Get-AutoMateVariable", typeof(GetAutoMateVariableCmdlet), null);
                SessionStateCmdletEntry setVariableCmdlet = new SessionStateCmdletEntry("Set-AutoMateVariable", typeof(SetAutoMateVariableCmdlet), null);
                initial.Commands.Add(getVariableCmdlet);
                initial.Commands.Add(setVariableCmdlet);
                return new PowerShellClient.PowerShellClient(initial);
            }
        }

        /// <summary>
        /// Writes one ErrorDescription column with a row per error line. Nothing is written when
        /// the task is aborting, errors is null or no dataset name is set, while an empty list
        /// yields a dataset with no rows.
        /// </summary>
        private void CreateErrorDataset(RunScriptBinder binder, IList<String> errors)
        {
            if (IsTaskAborting)
            {
                return;
            }
            DataSet errorDataset = null;
            if (errors != null && !String.IsNullOrWhiteSpace(binder.ErrorDataset))
            {
                errorDataset = new DataSet(new String[] { "ErrorDescription" });
                foreach (String error in errors)
                {
                    errorDataset.AddRow(new String[] { error });
                }
            }
            if (errorDataset != null)
            {
                CreateDataset(binder.ErrorDataset, errorDataset);
            }
        }

        private void CreateResultDataset(RunScriptBinder binder, IDictionary<String, IList<String>> results)
        {
            if (IsTaskAborting)
            {
                return;
            }
            DataSet resultDataset = null;
            if (results != null && !String.IsNullOrWhiteSpace(binder.ResultDataset))
            {
                // Each result key becomes a column, and the row count comes from the first key's
                // list; row x takes entry x of every column. For keys A and B with two values
                // each, two rows are added: (A[0], B[0]) and (A[1], B[1]). Every list needs at
                // least as many entries as the first, or the indexer throws.
                String[] keysArray = results.Keys.ToArray();
                int dataSetRowCount = 0;
                int keysArrayLength = keysArray.Length;
                // With no keys, resultDataset stays null and no dataset is created.
                if (keysArrayLength > 0)
                {
                    resultDataset = new DataSet(keysArray);
                    dataSetRowCount = results[keysArray[0]].Count;
                    for (int x = 0; x < dataSetRowCount; x++)
                    {
                        String[] rowData = new String[keysArrayLength];
                        for (int i = 0; i < keysArrayLength; i++)
                        {
                            rowData[i] = results[keysArray[i]][x];
                        }
                        resultDataset.AddRow(rowData);
                    }
                }
            }
            if (resultDataset != null)
            {
                CreateDataset(binder.ResultDataset, resultDataset);
            }
        }

        /// <summary>
        /// Progress is no longer set once the task is aborting.
        /// </summary>
        private void SafeProgressUpdate(int progress)
        {
            if (!IsTaskAborting)
            {
                Progress = progress;
            }
        }

        private void RunScript(RunScriptBinder binder)
        {
            try
            {
                // Progress goes through 25, 50, 75 and 90 as the client opens, the script starts,
                // the script returns and the datasets are written.
                SafeProgressUpdate(25);
                client = GetClient(binder);
                // If an abort arrived while the client was opening, CleanUp disposes it and sets
                // it to null, so the client check below skips the script.
                if (IsTaskAborting)
                {
                    CleanUp();
                }
                if (client != null)
                {
                    IList<String> errors;
                    String script = GetScript(binder);
                    SafeProgressUpdate(50);
                    Log(R.LogPowerShellRunning);
                    // Results map each column name to a list of values; errors receives the error
                    // lines, which may be null.
                    IDictionary<String, IList<String>> result = client.RunScript(script, out errors);
                    SafeProgressUpdate(75);
                    // Both datasets are written before any error is posted, so they exist even
                    // when the step then fails.
                    CreateResultDataset(binder, result);
                    CreateErrorDataset(binder, errors);
                    if (errors != null && errors.Count > 0)
                    {
                        foreach (String error in errors)
                        {
                            Log(error);
                        }
                        // The second format argument makes the word plural: one error passes an
                        // empty suffix, and three errors pass 3 and "s".
                        messageQueue.Add(new Tuple<ScriptStatus, Exception>(
                            ScriptStatus.Error,
                            new ActivityException(
                                PowerShellError.RuntimeError,
                                String.Format(R.ErrorPowerShellRuntimeErrorCount, errors.Count, (errors.Count <= 1 ? "" : "s")))));
                    }
                    SafeProgressUpdate(90);
                }
            }
            catch (ArgumentException e)
            {
                // Each known exception type maps to its own PowerShellError code and keeps the
                // original message; anything else falls through to GeneralError below.
                messageQueue.Add(new Tuple<ScriptStatus, Exception>(ScriptStatus.Error, new ActivityException(PowerShellError.InvalidArgument, e.Message)));
            }
            catch (UriFormatException e)
            {
                messageQueue.Add(new Tuple<ScriptStatus, Exception>(ScriptStatus.Error, new ActivityException(PowerShellError.InvalidURI, e.Message)));
            }
            catch (PSRemotingTransportException e)
            {
                messageQueue.Add(new Tuple<ScriptStatus, Exception>(ScriptStatus.Error, new ActivityException(PowerShellError.ConnectionError, e.Message)));
            }
            catch (FileNotFoundException e)
            {
                messageQueue.Add(new Tuple<ScriptStatus, Exception>(ScriptStatus.Error, new ActivityException(PowerShellError.FileNotFoundError, e.Message)));
            }
            catch (Exception e)
            {
                messageQueue.Add(new Tuple<ScriptStatus, Exception>(ScriptStatus.Error, new ActivityException(PowerShellError.GeneralError, e.Message)));
            }
            finally
            {
                // Runs on every exit path, so HandleResult always receives a message; after an
                // Error tuple, this Complete is left unread.
                messageQueue.Add(new Tuple<ScriptStatus, Exception>(ScriptStatus.Complete, null));
            }
        }

        /// <summary>
        /// RunScript sets this on the worker thread, and CleanUp clears it from either thread.
        /// </summary>
        private IPowerShellClient client = null;

        /// <summary>
        /// Synchronized because RunScript, on abort, and HandleResult can both call CleanUp; the
        /// lock plus the null check mean the client is disposed only once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CleanUp()
        {
            if (client != null)
            {
                Log(R.LogPowerShellCleanUp);
                client.Dispose();
                client = null;
            }
        }

        private void HandleResult()
        {
            // Blocks until the first status tuple arrives; a later one, such as Complete after
            // Error, is not read.
            Tuple<ScriptStatus, Exception> result = messageQueue.Take();
            // Ends the outer polling task in StartScriptAsync; RunScript itself does not check the
            // token.
            tokenSource.Cancel();
            CleanUp();
            switch (result.Item1)
            {
                case ScriptStatus.Complete:
                    break;
                case ScriptStatus.Error:
                    // Rethrows the ActivityException built by RunScript, so the workflow sees the
                    // step fail.
                    throw result.Item2;
            }

        }

        private void StartScriptAsync(RunScriptBinder binder)
        {
            // The outer task starts RunScript on an inner task, then checks the token every 100 ms
            // until HandleResult cancels it, when ThrowIfCancellationRequested ends the outer
            // task. The inner task's token only stops it from starting if it is already cancelled.
            Task.Factory.StartNew(() =>
            {
                Task.Factory.StartNew(() =>
                    {
                        RunScript(binder);

                    }
                  , tokenSource.Token);
                while (true)
                {
                    tokenSource.Token.ThrowIfCancellationRequested();
                    Thread.Sleep(100);
                }

            }, tokenSource.Token);
        }

        protected override void ExecuteStep(ExecuteArgs args)
        {
            messageQueue = new BlockingCollection<Tuple<ScriptStatus, Exception>>();
            tokenSource = new CancellationTokenSource();
            // Set before any task starts, so the tasks created below capture this step's callback.
            _RuntimeCallback.Value = Action.Runtime.Callback;
            
            // Fails before any task is started when the highest installed PowerShell version is
            // below 2.
            if (PowerShellClient.PowerShellHelper.GetHighestPSVersion() < 2)
            {
                throw new ActivityException(PowerShellError.VersionError, R.PowerShellWarning);
            }

            RunScriptBinder binder = args.Binder as RunScriptBinder;
            // An abort posts Complete, so HandleResult unblocks and the step ends without
            // rethrowing an error.
            TaskAborting += (s, e) =>
            {
                messageQueue.Add(new Tuple<ScriptStatus,Exception>(ScriptStatus.Complete, null));
            };
            StartScriptAsync(binder);
            // Blocks this thread until the script finishes, fails or is aborted.
            HandleResult();
        }
    }
}
