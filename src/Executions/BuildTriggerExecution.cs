/*
 * Runs a repository monitor's plan as an active execution. CreateAsync loads the execution's
 * deployment variables and, when a monitor is set, the server that monitor is configured to run
 * on, then builds a BuildTriggerExecuter from them. Status and cancel requests go to that
 * executer. ExecuteAsync awaits it and, in a finally block, frees the execution's resource pools
 * and notifies the priority manager; no completion record is written here.
 */
using System.Linq;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Represents a running RepositoryMonitor execution.
    /// </summary>
    internal sealed class BuildTriggerExecution : ActiveExecution
    {
        private readonly BuildTriggerExecuter executer;

        private BuildTriggerExecution(BuildTriggerExecuter executer)
        {
            this.executer = executer;
            // For example, monitor "Nightly" on application "Web" gives "Executing repository
            // monitor Nightly for Web".
            this.Description = "Executing repository monitor " + this.executer.Execution.RepositoryMonitor_Name + " for " + this.executer.ApplicationName;
        }

        public override string Description { get; }

        public static async Task<BuildTriggerExecution> CreateAsync(Data.Tables.BuildTriggerExecutions_Extended exec, ScopedStatementBlock block)
        {
            using var db = new Context(false);
            var releaseVariables = await db.Variables_GetDeploymentVariablesAsync(exec.Execution_Id);
            // Each stored variable row is wrapped as a BuildMasterVariable before it is handed to
            // the executer.
            var vars = releaseVariables.Select(v => new Variables.BuildMasterVariable(v)).ToList();
            // The server stays null when there is no monitor id, when no monitor row is found, or
            // when the monitor has no ExecuteOn server.
            Data.Tables.Servers server = null;
            if (exec.RepositoryMonitor_Id != null)
            {
                // FirstOrDefault yields null when no monitor row comes back, and the ?. check
                // below then skips the server lookup.
                var monitor = (await db.RepositoryMonitors_GetRepositoryMonitorAsync(exec.RepositoryMonitor_Id)).RepositoryMonitors_Extended.FirstOrDefault();
                if (monitor?.ExecuteOn_Server_Id != null)
                    server = (await db.Servers_GetServerAsync(monitor.ExecuteOn_Server_Id)).Servers.FirstOrDefault();
            }

            var executer = new BuildTriggerExecuter(block, exec, server, vars);
            return new BuildTriggerExecution(executer);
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
                // The finally block makes these releases happen after success, failure or
                // cancellation.
                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.Execution.Execution_Id);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.Execution.Execution_Id);
            }
        }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }
    }
}
