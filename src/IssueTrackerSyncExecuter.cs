/*
 * Runs a timed, triggerable background job that waits for extension initialization, then runs an
 * issue synchronizer and forwards its log messages into this job's log.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.IssueTracking;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class IssueTrackerSyncExecuter : TimedExecuter
    {
        public override bool AllowTrigger => true;
        protected override int Throttle => 1000;
        public override string LogCategory => "Issue Tracker Synchronization";
        protected override async Task ExecuteAsync(System.Threading.CancellationToken cancellationToken, object triggeredArguments)
        {
            // The synchronizer is created only after extension initialization completes.
            await ExtensionsManager.WaitForInitializationAsync().ConfigureAwait(false);

            var synchronizer = new IssueTrackerIssueSynchronizer();
            // Subscribing before the sync call lets every message raised during the run reach this
            // job's log with its level, details and context data.
            synchronizer.MessageLogged += (s, e) => LogWithContext(e.Level, e.Message, e.Details, e.ContextData);
            synchronizer.SyncIssuesInAllApplications();
        }
    }
}
