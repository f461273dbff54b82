// Stands in for the workflow host's plug-in SDK, which is not on these machines.
using System;
using System.Collections.Generic;

namespace AutoMate.ActionPlugin
{
    /// <summary>
    /// The workflow's named variables. An expression here is only a variable's name.
    /// </summary>
    public class VariableStore : IActionRuntimeCallback
    {
        public IDictionary<String, String> Variables { get; } = new Dictionary<String, String>();

        public String EvaluateExpression(String expression)
        {
            String value;
            if (!Variables.TryGetValue(expression, out value))
            {
                throw new ArgumentException("Unknown variable: " + expression);
            }
            return value;
        }

        public void UpdateVariable(String name, String value, bool create)
        {
            if (!create && !Variables.ContainsKey(name))
            {
                throw new ArgumentException("Unknown variable: " + name);
            }
            Variables[name] = value;
        }
    }
}
