using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.Operations
{
    /// <summary>
    /// BuildMaster::Deploy-Target, one target of a pipeline stage execution: queues a build execution of the
    /// promotion for the target's plan and environment, wakes the dispatcher and waits for it. The target fails
    /// when that execution ends in error.
    /// </summary>
    internal sealed class DeployTargetOperation : Operation, IExecutingOperation
    {
        public int Index { get; set; }
        public string Plan { get; set; }
        public string Environment { get; set; }

        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var db = new DB.Context(false);
            // Names match case-insensitively; a target without an environment has none.
            var environmentId = (await db.Environments_GetEnvironmentsAsync(null)).FirstOrDefault(e => string.Equals(e.Environment_Name, this.Environment, StringComparison.OrdinalIgnoreCase))?.Environment_Id;
            int executionId = await db.Executions_CreateBuildExecutionAsync(((IBuildMasterContext)context).PromotionId.Value, this.Plan, environmentId, this.Index, context.ExecutionId);
            this.LogInformation($"Deploying the \"{this.Plan}\" plan to {this.Environment ?? "no environment"} as execution {executionId}...");
            ExecutionDispatcherRunner.Run();

            if (await WaitForExecutionAsync(executionId, context.CancellationToken) == ExecutionStatus.Error)
                this.LogError($"Execution {executionId} failed.");
        }

        /// <summary>Waits until the execution is completed and returns its status code.</summary>
        internal static async Task<string> WaitForExecutionAsync(int executionId, CancellationToken cancellationToken)
        {
            while (true)
            {
                var execution = await new DB.Context(false).Executions_GetExecutionAsync(executionId);
                if (execution.ExecutionRunState_Code == ExecutionRunState.Completed)
                    return execution.ExecutionStatus_Code;

                await Task.Delay(500, cancellationToken);
            }
        }
    }
}
