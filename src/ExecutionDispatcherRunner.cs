/*
 * Polls the database on a timer for executions that are waiting to start or were canceled while
 * running, cancels the running ones it holds, and starts the pending ones as subtasks. Live
 * executions are tracked in a sorted list keyed by execution id, which the polling loop, each
 * subtask's cleanup and status callers share under a lock on that list. Startup first calls a
 * database routine for executions still marked as executing, before any polling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions;
using Privobex.Diagnostics;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Execution Dispatcher")]
    [Description("Monitors the database for pending executions that are ready to run.")]
    internal sealed class ExecutionDispatcherRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Seconds between polls come from the service throttle setting, and the zero startup delay
        /// lets the first poll run at once.
        /// </summary>
        public override TimeSpan? TimedInterval => TimeSpan.FromSeconds(BuildMasterConfig.Service.PlanExecuterThrottle);
        public override TimeSpan StartupDelay => TimeSpan.Zero;

        public static void Run()
        {
            WebUtil.RunExecuter("Execution Dispatcher");
        }

        /// <summary>
        /// An id is added just before its subtask starts and removed in that subtask's finally
        /// block, so the list holds only executions this runner started that have not finished
        /// cleanup.
        /// </summary>
        readonly SortedList<int, ActiveExecution> currentExecutions = new SortedList<int, ActiveExecution>();

        public ActiveExecutionStatus GetExecutionStatus(int executionId)
        {
            ActiveExecution exec;
            lock (this.currentExecutions)
                exec = this.currentExecutions.GetValueOrDefault(executionId);
            // GetStatus runs outside the lock; an id that is not tracked gives null.
            return exec?.GetStatus();
        }

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            this.LogDebug("Checking for currently executing plans...");
            return new Context(false).Executions_FailExecutingPlansAsync();
        }
        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            var executions = await new Context(false).Executions_GetExecutionsToExecuteOrCancelAsync();
            if (executions.Count > 0)
            {
                // Both queries are lazy and run in their loops. A canceled row that is still
                // Pending fits neither query, so it is neither cancelled here nor started.
                var toCancel = executions.Where(e => e.CanceledOn_Date is not null && e.ExecutionRunState_Code == ExecutionRunState.Executing);
                var toExecute = executions.Where(e => e.CanceledOn_Date is null && e.ExecutionRunState_Code == ExecutionRunState.Pending);

                foreach (var exec in toCancel)
                {
                    ActiveExecution active;
                    lock (this.currentExecutions)
                        active = this.currentExecutions.GetValueOrDefault(exec.Execution_Id);

                    try
                    {
                        // No tracked instance means nothing to cancel here; a failure is logged
                        // and the loop goes on with the next execution.
                        active?.Cancel();
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"Could not cancel execution {exec.Execution_Id}: " + ex.Message, ex.ToString());
                    }
                }

                // Cancellations above still run while a restart is requested; only new starts are
                // held back.
                if (BuildMasterConfig.Service.DelayExecutionsWhenRestartRequested && BuildMasterConfig.Service.RestartRequested)
                {
                    this.LogDebug("Not starting new executions; a manual restart is requested.");
                    return;
                }

                // Extensions must finish loading before ActiveExecution.CreateAsync builds any
                // execution.
                await ExtensionsManager.WaitForInitializationAsync();
                foreach (var exec in toExecute)
                {
                    lock (this.currentExecutions)
                    {
                        // A row still Pending in a later poll while its execution is tracked here
                        // is skipped, so it is not started twice.
                        if (this.currentExecutions.ContainsKey(exec.Execution_Id))
                            continue;
                    }
                    // The row is marked begun before creation; if creation throws, the row is
                    // completed with Error and nothing is tracked.
                    await new Context(false).Executions_BeginExecutionAsync(exec.Execution_Id);

                    ActiveExecution instance;
                    try
                    {
                        instance = await ActiveExecution.CreateAsync(exec);
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Could not initiate execution #" + exec.Execution_Id, ex.ToString());
                        await new Context(false).Executions_CompleteExecutionAsync(exec.Execution_Id, ExecutionStatus.Error);
                        continue;
                    }

                    // The entry must exist before the subtask starts so its final Remove and any
                    // status query find it.
                    lock (this.currentExecutions)
                        this.currentExecutions.Add(exec.Execution_Id, instance);
                    this.StartSubtask(exec.Execution_Id, c => this.ExecutePlanAsync(exec.Execution_Id, instance, c), instance.Description);
                }
            }
        }

        private async Task ExecutePlanAsync(int id, ActiveExecution exec, TaskRunnerSubtask<int> context)
        {
            try
            {
                // Log messages raised by the execution are forwarded to the subtask's log.
                exec.MessageLogged += (s, e) => context.Log(e.Level, e.Message, e.Details);
                await exec.ExecuteAsync();

                // Other runners are triggered only after a run that did not throw.
                EventListenerRunner.Run();
                ScheduledPromotionRunner.Run();
            }
            catch (Exception ex)
            {
                context.LogError("Unhandled exception: " + ex.Message, ex);
                await new Context(false).Executions_CompleteExecutionAsync(id, ExecutionStatus.Error);
            }
            finally
            {
                try
                {
                    // A disposal failure is swallowed so database cleanup, tracking removal and
                    // server release below still happen.
                    exec.Dispose();
                }
                catch
                {
                }

                // Inside one transaction, the row is completed with a null status only when it is
                // not already Completed, so a status set earlier in the run is kept.
                using (var db = new Context())
                {
                    db.BeginTransaction();
                    
                    var execution = await db.Executions_GetExecutionAsync(id);
                    if(execution?.ExecutionRunState_Code != ExecutionRunState.Completed)
                        await db.Executions_CompleteExecutionAsync(id, null);

                    db.CommitTransaction();
                }
                
                // Removal comes after the database update, so while the row is unfinished the id
                // stays tracked and a later poll cannot start it again.
                lock (this.currentExecutions)
                    this.currentExecutions.Remove(id);

                ServerPools.ReleaseServers(id);
                API.Builds.RaiseExecutionCompletedCallbacks(id);
            }
        }
    }
}
