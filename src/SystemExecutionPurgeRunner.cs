/*
 * Schedules a background task that deletes old system executions once a day, starting one hour
 * after the service starts.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("System Execution Cleanup")]
    [Description("Purges old system executions (retention policy, build trigger, and general / manual) based on configured settings.")]
    internal sealed class SystemExecutionPurgeRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval => TimeSpan.FromHours(24);
        public override TimeSpan StartupDelay => TimeSpan.FromHours(1);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            this.LogDebug("Purging executions");
            // The number of newest system executions to keep is read from the retention settings
            // when each run starts, so a changed setting applies at the next run.
            await new Context(false).Executions_PurgeSystemExecutionsAsync(BuildMasterConfig.Retention.KeepLastSystemExecutionCount);
        }
    }
}
