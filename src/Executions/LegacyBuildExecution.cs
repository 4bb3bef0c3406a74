/*
 * Runs a legacy plan through a PromotionExecution and wraps it as an active execution. The plan
 * runs on a long-running task, and GetStatus reports whichever actions are running at that moment.
 * When the plan returns, the execution is marked complete, the promotion is finished and
 * post-deployment listeners are run. The wrapped object is disposed and cleared as soon as Execute
 * returns or throws. After that point, status queries report nothing and Cancel only sets the flag
 * that is handed to the listeners.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Windows.ServiceApplication.PlanExecuter;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class LegacyBuildExecution : ActiveExecution
    {
        /// <summary>
        /// Null once execution has finished or the object has been disposed, which is why every
        /// reader uses the null-conditional operator.
        /// </summary>
        private PromotionExecution legacy;
        private bool canceled = false;

        public LegacyBuildExecution(BuildExecutions_Extended exec, int legacyPlanId)
        {
            this.legacy = new PromotionExecution(exec, legacyPlanId);

            // A missing plan name shows as "Importer" and a missing environment name as "No Env".
            this.Description = $"Executing {exec.Application_Name} → {exec.PipelineStage_Name}::{exec.Plan_Name ?? "Importer"}({exec.Environment_Name ?? "No Env"}) deployment (legacy)";
        }

        public override string Description { get; }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.legacy?.GetCurrentPlanStatus();
            // Before any action has started, only progress is reported; once execution has
            // finished and the plan is cleared, nothing is.
            if (status == null || status.ActionGroups.Count == 0 || status.ActionGroups[0].CurrentAction == null)
            {
                return new ActiveExecutionStatus(null, status?.Progress);
            }

            // With exactly one action group, that group's current action is itself the top-level
            // status, with no wrapper.
            if (status.ActionGroups.Count == 1)
            {
                return new ActiveExecutionStatus(
                    GetOperationStatus(status.ActionGroups[0].CurrentAction),
                    status.Progress
                );
            }
            else
            {
                // With several action groups running at once, each group's current action is shown
                // as a child status; a group between actions has none.
                return new ActiveExecutionStatus(
                    new OperationStatus(
                        "Waiting for background actions...",
                        null,
                        null,
                        status.ActionGroups.Where(g => g.CurrentAction != null).Select(g => GetOperationStatus(g.CurrentAction))
                    ),
                    status.Progress
                );
            }
        }

        public override void Cancel()
        {
            this.canceled = true;
            this.legacy?.Cancel();
        }

        public override async Task ExecuteAsync()
        {
            // The local copy stays usable after the finally block clears the field. A second call,
            // or a call after disposal, finds the field null and returns at once.
            var legacy = this.legacy;
            if (legacy == null)
                return;

            ExecutionResult<PromotionExecutionError> result;
            bool failureOverride;
            BuildExecutions_Extended exec;
            try
            {
                result = await Task.Factory.StartNew<ExecutionResult<PromotionExecutionError>>(
                    legacy.Execute,
                    TaskCreationOptions.LongRunning
                );

                // Both values are read before the finally block disposes the wrapped object.
                failureOverride = legacy.FailureOverride;
                exec = legacy.Execution;
            }
            finally
            {
                legacy.Dispose();
                this.legacy = null;
            }

            // Normal only when Execute succeeded and FailureOverride was not set; any other
            // outcome is recorded as Error. If Execute throws, the exception leaves the method
            // after disposal and none of these steps run.
            DB.Executions_CompleteExecution(
                exec.Execution_Id,
                result.Succeeded && !failureOverride ? ExecutionStatus.Normal : ExecutionStatus.Error
            );

            CompletePromotion(exec);
            // The canceled flag set by Cancel is passed on, so listeners can tell a canceled run
            // apart from one that ran to the end.
            RunPostDeploymentEventListeners(exec, this.canceled);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.legacy?.Dispose();
                this.legacy = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Deserializes the action's persisted configuration on each status request. It uses the
        /// short description as HTML, or the action's ToString when there is none.
        /// </summary>
        private static OperationStatus GetOperationStatus(ExecutingAction executingAction)
        {
            var action = (ActionBase)Persistence.DeserializeFromPersistedObjectXml(executingAction.ActionConfiguration);
            var desc = action.GetActionDescription();
            return new OperationStatus(
                desc?.ShortDescription?.ToHtml() ?? action.ToString(),
                desc?.LongDescription?.ToHtml(),
                null,
                Enumerable.Empty<OperationStatus>()
            );
        }
    }
}
