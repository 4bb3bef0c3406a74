/*
 * Runs an event listener's plan for a single event occurrence. CreateAsync passes the execution
 * id, the occurrence id and the plan block to EventListenerExecuter.CreateAsync. Cancel and status
 * requests are forwarded to that executer. ExecuteAsync's finally block frees resource pools and
 * notifies the priority manager whatever the outcome.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class EventListenerExecution : ActiveExecution
    {
        private readonly EventListenerExecuter executer;

        private EventListenerExecution(EventListenerExecuter executer)
        {
            this.executer = executer;
            this.Description = "Executing event listener...";
        }

        public override string Description { get; }

        public static async Task<EventListenerExecution> CreateAsync(EventListenerExecutions_Extended exec, ScopedStatementBlock block)
        {
            // Calling .Value throws InvalidOperationException when EventOccurrence_Id is null, so
            // an occurrence id is required here.
            var executer = await EventListenerExecuter.CreateAsync(exec.Execution_Id, exec.EventOccurrence_Id.Value, block);
            return new EventListenerExecution(executer);
        }

        public override void Cancel()
        {
            this.executer.Cancel();
        }

        public override async Task ExecuteAsync()
        {
            try
            {
                await this.executer.ExecuteAsync();
            }
            finally
            {
                // These calls are keyed by the executer's ExecutionId and run even when the
                // listener plan throws.
                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.ExecutionId);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.ExecutionId);
            }
        }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }
    }
}
