/*
 * Runs a deployment plan as an active execution and records how it ended. CreateAsync builds the
 * plan executer asynchronously and hands it to the private constructor, which fixes the
 * description. Status and cancel requests pass straight through to that executer. ExecuteAsync
 * awaits the executer and then, whether it returned or threw, writes a final status to the
 * database unless the execution is already marked Completed. It then frees the execution's
 * resource-pool holdings and tells the priority manager the execution has finished.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Represents a running Build execution.
    /// </summary>
    internal class BuildExecution : ActiveExecution
    {
        private readonly DeploymentPlanExecuter executer;
        private BuildExecution(DeploymentPlanExecuter executer)
        {
            this.executer = executer;
            // The description is computed once. A null plan name shows as "Importer" and a null
            // environment as "No Env". For example, application "Web", stage "Test", no plan and
            // environment "QA" give "Executing Web → Test::Importer(QA) deployment".
            this.Description = "Executing " + this.executer.ApplicationName + " → " + this.executer.PipelineStageName + "::" + (this.executer.Execution.Plan_Name ?? "Importer") + "(" + (this.executer.EnvironmentName ?? "No Env") + ") deployment";
        }

        /// <summary>
        /// This is a factory because the executer is created asynchronously, and a constructor
        /// cannot await.
        /// </summary>
        public static async Task<BuildExecution> CreateAsync(PipelineStageTargetExecutions_Extended exec, ScopedStatementBlock plan)
        {
            var executer = await DeploymentPlanExecuter.CreateAsync(exec, plan);
            return new BuildExecution(executer);
        }

        public override string Description { get; }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            // The executer's status goes through the base GetOperationStatus mapping, and its
            // percent complete is kept unchanged.
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }

        public override void Cancel()
        {
            this.executer.Cancel();
        }

        public override async Task ExecuteAsync()
        {
            // The status starts as Error, so if the executer throws, the finally block records
            // Error.
            ExecutionStatus status = ExecutionStatus.Error;
            try
            {
                status = await this.executer.ExecuteAsync();
            }
            finally
            {
                using (var db = new Context())
                {
                    // The read and the conditional completion share one transaction.
                    db.BeginTransaction();
                    var execution = await db.Executions_GetExecutionAsync(this.executer.ExecutionId);
                    // If no execution row is found, the null-conditional comparison is still true,
                    // so completion is attempted anyway.
                    if (execution?.ExecutionRunState_Code != Data.Domains.ExecutionRunState.Completed)
                        await db.Executions_CompleteExecutionAsync(this.executer.ExecutionId, GetStatusCode(status));
                    db.CommitTransaction();
                }
                // The pool release and priority notification run after the database step, whatever
                // the plan's outcome.
                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.Execution.Execution_Id);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.Execution.Execution_Id);
            }
        }

        /// <summary>
        /// Normal and Warning map to their data-domain codes, and every other engine status becomes
        /// Error.
        /// </summary>
        private static string GetStatusCode(ExecutionStatus status) => AH.Switch<ExecutionStatus, string>(status)
            .Case(ExecutionStatus.Normal, Data.Domains.ExecutionStatus.Normal)
            .Case(ExecutionStatus.Warning, Data.Domains.ExecutionStatus.Warning)
            .Default(Data.Domains.ExecutionStatus.Error)
            .End();
    }
}
