using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    /// <summary>
    /// Resolves a variable for an expression: first the variables the running script has set (the nearest
    /// block first, same name and kind), then the executer's global variables.
    /// </summary>
    internal sealed class ExecutionVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly BuildMasterExecutionContext context;

        public ExecutionVariableEvaluationContext(BuildMasterExecutionContext context) => this.context = context;

        public async ValueTask<RuntimeValue> TryGetVariableValueAsync(RuntimeVariableName name)
        {
            var local = this.context.ExecuterContext?.GetExecutionVariables().FirstOrDefault(v => v.Name.Equals(name));
            if (local != null)
                return local.GetValue();

            var global = await this.context.Executer.TryGetGlobalVariableAsync(name, this.context.ExecuterContext);
            return global?.GetValue();
        }
    }
}
