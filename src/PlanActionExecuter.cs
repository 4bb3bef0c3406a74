/*
 * Polls the database for plan executions and runs each one as a background task, tracking the live
 * ones in currentExecutions. Each poll first cancels tracked executions that are pending
 * cancellation. It then begins, creates, registers and starts every listed execution that is not
 * already tracked. Every access to the map, shared by polls, background tasks and
 * GetExecutionStatus, locks it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Providers.Interactive;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Linq;
using Privobex.BuildMaster.Messages;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Privobex.BuildMaster.Execution;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class PlanActionExecuter : TimedExecuter
    {
        /// <summary>
        /// Keyed by execution id. An entry lives from just before its background task starts until
        /// that task's cleanup, so it also marks which ids are in progress.
        /// </summary>
        private SortedList<int, ActiveExecution> currentExecutions = new SortedList<int, ActiveExecution>();

        public override bool AllowTrigger => true;

        protected override int Throttle => BuildMasterConfig.Service.PlanExecuterThrottle;

        public static void Run()
        {
            WebUtil.RunExecuter(nameof(PlanActionExecuter));
        }

        /// <summary>
        /// Returns null when the id is not tracked, meaning it has not started or has already
        /// finished. GetStatus is called outside the lock.
        /// </summary>
        public ActiveExecutionStatus GetExecutionStatus(int executionId)
        {
            ActiveExecution exec;
            lock (this.currentExecutions)
                exec = this.currentExecutions.GetValueOrDefault(executionId);

            return exec?.GetStatus();
        }
        /// <summary>
        /// Calls DB.Executions_FailExecutingPlans before handing on to the base start logic.
        /// </summary>
        protected override void OnStarting(EventArgs e)
        {
            Logger.Debug("Checking for currently executing plans...");
            DB.Executions_FailExecutingPlans();

            base.OnStarting(e);
        }
        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object triggeredArguments)
        {
            foreach (var cancelExec in await new DB.Context(false).Executions_GetExecutionsPendingCancellationAsync())
            {
                ActiveExecution exec;
                lock (this.currentExecutions)
                    exec = this.currentExecutions.GetValueOrDefault(cancelExec.Execution_Id);

                // Pending cancellations for ids this instance is not running are passed over. A
                // failing Cancel is logged and the loop goes on.
                if (exec != null)
                {
                    try
                    {
                        exec.Cancel();
                    }
                    catch (Exception ex)
                    {
                        this.LogWithDetails(MessageLevel.Error, $"Could not cancel execution {cancelExec.Execution_Id}: " + ex.Message, ex.ToString());
                    }
                }
            }

            this.LogDebug("Getting executions to execute...");
            var executionsToRun = await new DB.Context(false).Executions_GetExecutionsToExecuteAsync();
            // Returning here skips the wait on extension initialization when nothing is to run.
            if (executionsToRun.Count == 0)
            {
                this.LogDebug("No executions found.");
                return;
            }

            await ExtensionsManager.WaitForInitializationAsync();

            foreach (var exec in executionsToRun)
            {
                lock (this.currentExecutions)
                {
                    // An id already in the map is still running from an earlier poll, so it is not
                    // begun a second time.
                    if (this.currentExecutions.ContainsKey(exec.Execution_Id))
                        continue;
                }

                // The execution is begun in the database before the instance is built. If Create
                // throws, the execution is completed with Error status and no task starts.
                await new DB.Context(false).Executions_BeginExecutionAsync(exec.Execution_Id);
                ActiveExecution instance;
                try
                {
                    instance = ActiveExecution.Create(exec);
                }
                catch (Exception ex)
                {
                    this.LogWithDetails(MessageLevel.Error, "Could not initiate execution #" + exec.Execution_Id, ex.ToString());
                    DB.Executions_CompleteExecution(exec.Execution_Id, Data.Domains.ExecutionStatus.Error);
                    continue;
                }

                // Registered before the task starts, so the task's final Remove finds the entry
                // and status queries see it at once.
                lock (this.currentExecutions) this.currentExecutions.Add(exec.Execution_Id, instance);

                this.StartBackgroundTask(
                    exec.Execution_Id,
                    c => this.ExecutePlanAsync(exec.Execution_Id, instance, c),
                    instance.Description
                );
            }
        }

        private async Task ExecutePlanAsync(int id, ActiveExecution exec, BackgroundTaskContext<int> context)
        {
            try
            {
                // Subscribed before ExecuteAsync so messages the execution logs reach the task
                // log.
                exec.MessageLogged += (s, e) => context.LogWithDetails(e.Level, e.Message, e.Details);

                await exec.ExecuteAsync();

                EventListenerExecuter.Run();
                ScheduledPromotionExecuter.Run();
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception: " + ex.Message, ex.ToString());
            }
            finally
            {
                try
                {
                    // Dispose errors are swallowed so server release, map removal and callbacks
                    // still happen.
                    exec.Dispose();
                }
                catch
                {
                }

                ServerPools.ReleaseServers(id);

                lock (this.currentExecutions)
                    this.currentExecutions.Remove(id);

                // Callbacks come last, after removal, so a callback asking GetExecutionStatus for
                // this id gets null.
                API.Builds.RaiseExecutionCompletedCallbacks(id);
            }
        }
    }
}
