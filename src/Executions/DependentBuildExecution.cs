/*
 * Runs a build only after another execution, identified by ID, signals completion through a
 * registered callback, then continues with the normal build.
 */
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.ExecutionEngine;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    sealed class DependentBuildExecution : BuildExecution
    {
        public DependentBuildExecution(BuildExecutions_Extended exec, ScopedStatementBlock plan, int dependentExecutionId)
            : base(exec, plan)
        {
            this.DependentExecutionId = dependentExecutionId;
        }

        public int DependentExecutionId { get; }

        /// <summary>
        /// Prefixes the base description; for example, ID 42 gives "Dependent on Execution ID #42:
        /// " followed by it.
        /// </summary>
        public override string Description => $"Dependent on Execution ID #{this.DependentExecutionId}: {base.Description}";

        public async override Task ExecuteAsync()
        {
            // The semaphore starts with zero permits, so WaitAsync blocks until the callback
            // releases one.
            using (var semaphore = new SemaphoreSlim(0, 1))
            {
                API.Builds.RegisterExecutionCompletedCallback(this.DependentExecutionId, _ => semaphore.Release());
                await semaphore.WaitAsync();
            }

            // Runs only after the awaited execution's completion callback has fired.
            await base.ExecuteAsync();
        }
    }
}
