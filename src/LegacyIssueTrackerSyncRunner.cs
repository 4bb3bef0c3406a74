/*
 * Periodic task that runs one pass of legacy issue-tracker synchronization across all
 * applications. It waits for extensions to finish loading, then forwards every message the
 * synchronizer logs to the log sink under this runner's category.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.IssueTracking;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Legacy Issue Tracker Synchronizer")]
    [Description("Performs synchronization of issues using legacy issue tracking providers.")]
    [Category("Issue Tracker Synchronization")]
    internal sealed class LegacyIssueTrackerSyncRunner : TaskRunnerWithLoupe
    {
        public override TimeSpan? TimedInterval
        {
            // 1000 seconds, so a pass is scheduled every 16 minutes 40 seconds.
            get { return new TimeSpan(0, 0, 1000); }
        }

        protected async override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            await ExtensionsManager.WaitForInitializationAsync();

            var synchronizer = new LegacyIssueTrackerIssueSynchronizer();
            // The handler is attached before the sync call so messages from the whole run are
            // captured.
            synchronizer.MessageLogged += (s, e) => LogSink.Log(this, e.Level, e.Message, e.Details, this.LogCategory, e.ContextData);

            synchronizer.SyncIssuesInAllApplications();
        }
    }
}
