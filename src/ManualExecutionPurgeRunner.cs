/*
 * Scheduled background task that purges old manual executions from the database. RunAsync opens
 * one database context and asks GetManualExecutionIdsAsync for the executions to purge, passing
 * the configured count of manual executions to keep. It then purges each id in turn through the
 * same context. Every purge is awaited before the next one starts.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Manual Execution Cleanup")]
    [Description("Purges old manual executions based on configured settings.")]
    internal sealed class ManualExecutionPurgeRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Repeats every 24 hours; StartupDelay holds the first run until one hour after startup.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(24, 0, 0);
        public override TimeSpan StartupDelay => new TimeSpan(1, 0, 0);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            using (var db = new Context())
            {
                // The whole id list is fetched before any purge starts. An empty list means the
                // task does nothing this run.
                foreach (int executionId in await this.GetManualExecutionIdsAsync(db))
                {
                    LogSink.LogDebug(this, string.Format("Purging execution #{0}...", executionId));

                    await db.Executions_PurgeExecutionAsync(executionId);
                }
            }
        }

        private async Task<int[]> GetManualExecutionIdsAsync(Context db)
        {
            LogSink.LogDebug(this, "Getting list of manual executions that are eligible for purging...");

            var executionsToPurge = await db.Executions_GetManualExecutionsToPurgeAsync(BuildMasterConfig.Retention.KeepLastManualExecutionCount);

            LogSink.LogDebug(this, string.Format("Found {0} manual executions that can be purged.", executionsToPurge.Count));

            // Only the ids are copied out of the query results; an empty result gives an empty
            // array.
            var executionIds = new int[executionsToPurge.Count];

            for (int i = 0; i < executionIds.Length; i++)
                executionIds[i] = executionsToPurge[i].Id;

            return executionIds;
        }
    }
}
