// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;
using System.Collections.Generic;
using AutoMate.Plugins.Types;

namespace AutoMate.Plugins.Runtime
{
    /// <summary>
    /// Executes one step of a workflow.
    /// </summary>
    public abstract class ActivityRuntime
    {
        public ActionInfo Action { get; set; }

        public int Progress { get; set; }

        public bool IsTaskAborting { get; private set; }

        public event EventHandler TaskAborting;

        /// <summary>
        /// The datasets the step created, by name.
        /// </summary>
        public IDictionary<String, DataSet> Datasets { get; } = new Dictionary<String, DataSet>();

        public void Execute(Object binder)
        {
            ExecuteStep(new ExecuteArgs { Binder = binder });
        }

        public void Abort()
        {
            IsTaskAborting = true;
            TaskAborting?.Invoke(this, EventArgs.Empty);
        }

        protected abstract void ExecuteStep(ExecuteArgs args);

        /// <summary>
        /// Writes the line to the task log, here the console.
        /// </summary>
        protected void Log(String line)
        {
            Console.WriteLine(line);
        }

        protected void CreateDataset(String name, DataSet dataset)
        {
            Datasets[name] = dataset;
        }

        /// <summary>
        /// There is no credential vault here: the stored value is the credential.
        /// </summary>
        protected String GetCredentialValue(String value)
        {
            return value;
        }
    }
}
