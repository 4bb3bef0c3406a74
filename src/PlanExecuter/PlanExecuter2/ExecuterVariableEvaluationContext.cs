/*
 * Lets the expression parser look up variables and call variable functions while it evaluates.
 * Variable names are answered by the engine context. Function names are matched, ignoring case,
 * against the registered variable function extensions, and the matching type is instantiated anew
 * for each call, with its arguments converted to strings.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using System;
using System.Linq;

namespace Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter.PlanExecuter2
{
    internal sealed class ExecuterVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly IExecuterContext context;
        private readonly ActionExecutionContext actionContext;

        public ExecuterVariableEvaluationContext(IExecuterContext context, ActionExecutionContext actionContext = null)
        {
            this.context = context;
            this.actionContext = actionContext;
        }

        public RuntimeValue? TryGetVariableValue(string variableName)
        {
            // Empty names are rejected with ArgumentNullException, just as null ones are.
            if (string.IsNullOrEmpty(variableName))
                throw new ArgumentNullException(nameof(variableName));

            return this.context.GetVariableValue(variableName);
        }
        public RuntimeValue? TryEvaluateFunction(string functionName, IReadOnlyList<RuntimeValue> arguments)
        {
            if (string.IsNullOrEmpty(functionName))
                throw new ArgumentNullException(nameof(functionName));

            var functionType = ExtensionsManager.GetComponentsByProperties<VariableFunctionPropertiesAttribute>().FirstOrDefault(f => string.Equals(f.Name, functionName, StringComparison.OrdinalIgnoreCase))?.ComponentType;
            if (functionType != null)
            {
                var function = (VariableFunctionBase)Activator.CreateInstance(functionType);
                var stringArgs = new string[arguments.Count];
                for (int i = 0; i < stringArgs.Length; i++)
                {
                    var s = arguments[i].AsString();
                    // Every argument must convert to a string; the first one that does not stops
                    // evaluation with an error naming the function.
                    if (s == null)
                        throw new InvalidOperationException($"Expected scalar argument for function {functionName}.");
                    stringArgs[i] = s;
                }

                // The function receives the action context when one was given, otherwise the
                // engine's external context cast to IGenericBuildMasterContext.
                return function.Evaluate(this.actionContext ?? (IGenericBuildMasterContext)this.context.ExternalContext, stringArgs);
            }

            // Returns a null RuntimeValue? when no registered function matches the name.
            return default;
        }
    }
}
