// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;

namespace AutoMate.ActionPlugin
{
    /// <summary>
    /// The workflow's side of a running step: its variables.
    /// </summary>
    public interface IActionRuntimeCallback
    {
        String EvaluateExpression(String expression);

        void UpdateVariable(String name, String value, bool create);
    }
}
