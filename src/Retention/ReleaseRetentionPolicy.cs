/*
 * Purges every release that the retention policy selects, one at a time. It logs each release, and
 * in simulation mode it only logs and deletes nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention
{
    internal sealed class ReleaseRetentionPolicy : RetentionPolicyBase
    {
        public ReleaseRetentionPolicy(RetentionPolicies_Extended policy)
            : base(policy)
        {
        }

        public override async Task PurgeAsync(CancellationToken cancellationToken)
        {
            using (var db = new DB.Context { Timeout = 1000 })
            {
                // The database query chooses which releases match the policy.
                var releases = await db.RetentionPolicies_GetReleasesToPurgeAsync(this.Policy.RetentionPolicy_Id);
                foreach (var release in releases)
                {
                    this.LogDebug($"Purging release (App={release.Application_Name},Rel={release.Release_Name})...");
                    if (!this.Simulation)
                        await db.Releases_PurgeReleaseDataAsync(release.Application_Id, release.Release_Number);
                }
            }
        }
    }
}
