/*
 * Runs one pipeline stage deployment and then settles its promotion. ExecuteAsync awaits the
 * executer, records a final status unless the execution is already Completed, frees resource
 * pools, notifies the priority manager and then calls CompletePromotionAsync. That method holds a
 * static semaphore shared by all instances. It marks the promotion Completed or Failed in a
 * transaction. On success it either applies the pipeline's post-deployment options, at the last
 * stage, or schedules an automatic promotion to the next stage. After commit it starts the stage
 * validator and scheduled promotion runners.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class PipelineStageDeploymentExecution : ActiveExecution
    {
        /// <summary>
        /// With a count of one, only one deployment across all instances settles a promotion at a
        /// time, so their promotion and release reads and writes do not interleave.
        /// </summary>
        private static readonly SemaphoreSlim dbLock = new SemaphoreSlim(1, 1);
        private readonly PipelineStageExecuter executer;

        public PipelineStageDeploymentExecution(PipelineStageExecuter executer)
        {
            this.executer = executer;
            this.Description = "Executing " + this.executer.ApplicationName + " → " + this.executer.PipelineStageName;
        }

        public override string Description { get; }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }

        public override void Cancel()
        {
            this.executer.Cancel();
        }

        public override async Task ExecuteAsync()
        {
            // The status starts as Error, so a throwing executer is recorded as Error and its
            // promotion as Failed.
            ExecutionStatus status = ExecutionStatus.Error;
            try
            {
                status = await this.executer.ExecuteAsync();
            }
            finally
            {
                using (var db = new Context())
                {
                    // The read and the conditional completion share one transaction, and an
                    // execution already marked Completed is left alone.
                    db.BeginTransaction();
                    var execution = await db.Executions_GetExecutionAsync(this.executer.ExecutionId);
                    if (execution?.ExecutionRunState_Code != Data.Domains.ExecutionRunState.Completed)
                        await db.Executions_CompleteExecutionAsync(this.executer.ExecutionId, GetStatusCode(status));
                    db.CommitTransaction();
                }
                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.Execution.Execution_Id);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.Execution.Execution_Id);
                // The promotion is settled with the same status that was recorded for the
                // execution.
                await this.CompletePromotionAsync(status);
            }
        }

        private static string GetStatusCode(ExecutionStatus status) => AH.Switch<ExecutionStatus, string>(status)
            .Case(ExecutionStatus.Normal, Data.Domains.ExecutionStatus.Normal)
            .Case(ExecutionStatus.Warning, Data.Domains.ExecutionStatus.Warning)
            .Default(Data.Domains.ExecutionStatus.Error)
            .End();

        private async Task CompletePromotionAsync(ExecutionStatus executionStatus)
        {
            // Error and any higher status give Failed, while Normal and Warning give Completed.
            string promotionStatus = executionStatus >= ExecutionStatus.Error ? Data.Domains.PromotionStatus.Failed : Data.Domains.PromotionStatus.Completed;
            // .Value throws when there is no promotion id, before the semaphore is taken, so the
            // lock is not left held.
            var promotionId = this.executer.PromotionId.Value;

            // The wait comes before the try whose finally releases the semaphore, so each acquired
            // slot is released exactly once.
            await dbLock.WaitAsync().ConfigureAwait(false);
            using (var db = new Context())
            {
                try
                {
                    var promotion = await db.Builds_GetPromotionAsync(promotionId).ConfigureAwait(false);
                    // A promotion that is already Completed is skipped. No transaction has begun
                    // yet, and the finally block still frees the semaphore.
                    if (promotion.PromotionStatus_Name == Data.Domains.PromotionStatus.Completed)
                        return;

                    var release = await db.Releases_GetReleaseSlimByIdAsync(promotion.Release_Id).ConfigureAwait(false);
                    var application = ApplicationCache.GetApplication(promotion.Application_Id.Value);
                    // The pipeline is loaded from the raft by the promotion's application id and
                    // pipeline name.
                    var pipelineResults = await Pipeline.LoadFromRaftAsync(RaftItemId.TryParse(RaftItemType.Pipeline, promotion.Application_Id, promotion.Pipeline_Name)).ConfigureAwait(false);
                    var pipeline = pipelineResults.Pipeline;

                    var stage = pipeline.TryGetStage(promotion.PipelineStage_Name);
                    if (stage == null)
                        // release no longer uses this pipeline stage, nothing to do
                        return;

                    // The transaction begins only after the lookups, so the early returns above
                    // never leave one open.
                    db.BeginTransaction();
                    await db.Builds_CompletePromotionAsync(promotion.Promotion_Id, promotionStatus).ConfigureAwait(false);
                    if (promotionStatus == Data.Domains.PromotionStatus.Completed)
                    {
                        // A stage is last when its index equals Count - 1; for stages Build, Test
                        // and Prod, Prod has index 2 and 3 - 1 = 2. A release id is also required
                        // here.
                        if (promotion.Release_Id != null && pipeline.Stages.IndexOf(stage) == pipeline.Stages.Count - 1)
                        {
                            // last stage deployment
                            if (pipeline.PostDeploymentOptions.DeployRelease)
                                await db.Builds_DeployBuildAsync(promotion.Build_Id).ConfigureAwait(false);

                            if (release != null && pipeline.PostDeploymentOptions.CancelReleases)
                            {
                                // Active releases with a lower sequence are cancelled; for
                                // example, finishing release sequence 5 cancels active releases 3
                                // and 4.
                                var previousReleases = (await db.Releases_GetReleasesSlimAsync(promotion.Application_Id, Data.Domains.ReleaseStatus.Active).ConfigureAwait(false))
                                    .Where(r => r.Release_Sequence < release.Release_Sequence);

                                foreach (var r in previousReleases)
                                    await db.Releases_CancelReleaseAsync(r.Application_Id, r.Release_Number).ConfigureAwait(false);
                            }

                            if (release != null && pipeline.PostDeploymentOptions.CreateRelease)
                            {
                                // The next number comes from the current release number and the
                                // application's numbering scheme, and a release is created only if
                                // none exists with that number.
                                var nextReleaseNumber = API.Releases.GetNextReleaseNumber(promotion.Release_Number, application.ReleaseNumber_Scheme_Name);
                                var existingRelease = await db.Releases_GetReleaseSlimAsync(promotion.Application_Id, nextReleaseNumber).ConfigureAwait(false);
                                if (existingRelease == null)
                                {
                                    if (release.ReleaseTemplate_Name != null)
                                    {
                                        // Variable values are stored as UTF-8 bytes and decoded
                                        // into a name-to-value map. ToDictionary throws on a
                                        // duplicate name, which rolls the whole transaction back.
                                        var releaseVariables = (await db.Variables_GetReleaseVariablesAsync(release.Release_Id)).ToDictionary(v => v.Variable_Name, v => PrivobexLib.UTF8Encoding.GetString(v.Variable_Value));
                                        // The open context db is passed into the release creation
                                        // call.
                                        API.Releases.CreateReleaseFromTemplate(promotion.Application_Id.Value, release.ReleaseTemplate_Name, nextReleaseNumber, null, null, releaseVariables, db);
                                    }
                                    else
                                    {
                                        // Without a template, the new release copies the current
                                        // release's deployables and their referenced application
                                        // and release numbers.
                                        var releaseDeployables = (await db.Releases_GetReleaseDeployablesAsync(promotion.Application_Id, promotion.Release_Id).ConfigureAwait(false)).Select(
                                            d => new ReleaseDeployable(d.Deployable_Id, d.Referenced_Application_Id, d.Referenced_Release_Number)
                                        );

                                        API.Releases.CreateRelease(promotion.Application_Id.Value, promotion.Pipeline_Name, nextReleaseNumber, null, null, releaseDeployables, null, null, db);
                                    }
                                }
                            }
                        }
                        else if (stage.AutoPromote)
                        {
                            // This branch handles a stage that is not last, or has no release, and
                            // has auto-promote set. It schedules promotion of the same build now;
                            // when there is no next stage, the scheduled name is null.
                            var next = pipeline.TryGetNextStage(stage);
                            await db.Promotions_SchedulePromotionAsync(promotion.Build_Id, next?.Name, DateTime.UtcNow).ConfigureAwait(false);
                        }
                    }

                    db.CommitTransaction();

                    // The runners start only after commit, so they do not run when the transaction
                    // fails.
                    PipelineStageValidatorRunner.Run(this.executer.BuildId);
                    ScheduledPromotionRunner.Run();
                }
                catch
                {
                    // Any failure rolls back and rethrows, so the caller sees it, and the finally
                    // block still releases the semaphore.
                    db?.RollbackTransaction();
                    throw;
                }
                finally
                {
                    // The semaphore is released on every path out of the try, including both early
                    // returns.
                    dbLock.Release();
                }
            }
        }
    }
}
