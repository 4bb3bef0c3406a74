/*
 * Signals an execution failure with a fixed message saying the operation lacks a server context
 * and how to provide one.
 */
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class AgentRequiredException : ExecutionFailureException
    {
        public AgentRequiredException()
            : base("This operation requires a valid server context. Use a \"for server ...\" block to set the server context. Alternatively, specify a server or role in the pipeline stage target.")
        {
        }
    }
}
