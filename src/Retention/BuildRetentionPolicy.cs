/*
 * Fetches the builds this policy selects and purges each one's data in turn through a single
 * Context with a timeout of 1000, checking cancellation before each build. In simulation the
 * builds are only logged.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention
{
    internal sealed class BuildRetentionPolicy : RetentionPolicyBase
    {
        public BuildRetentionPolicy(RetentionPolicies_Extended policy)
            : base(policy)
        {
        }

        public override async Task PurgeAsync(CancellationToken cancellationToken)
        {
            using var db = new Context { Timeout = 1000 };
            foreach (var build in await db.RetentionPolicies_GetBuildsToPurgeAsync(this.Policy.RetentionPolicy_Id))
            {
                cancellationToken.ThrowIfCancellationRequested();

                LogSink.LogDebug(this, "Purging build (App=" + build.Application_Name + ",Rel=" + build.Release_Name + ",Bld=" + build.Build_Number + ")...");

                // The purge is awaited before the next build starts, so builds are removed one at
                // a time.
                if (!this.Simulation)
                    await db.Builds_PurgeBuildDataAsync(build.Build_Id);
            }
        }
    }
}
