/*
 * Loads the issue source row and turns its stored configuration into an IssueSource, then picks
 * the releases to sync. For each release it lists the source's issues and passes them to
 * Issues_SyncIssues, logging the added, updated and deleted counts it returns. The properties must
 * be set before ExecuteAsync runs. Any failure, such as a missing source or release or an invalid
 * configuration, is logged with the source id and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.IssueSources;
using Privobex.Serialization;
using IssueRow = Privobex.BuildMaster.Data.Tables.Issues;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Issues
{
    /// <summary>
    /// Pulls the issues of one issue source into the store: for the given release, or else for every active release of
    /// the given application (or of the source's own application, or of all applications when neither is set).
    /// </summary>
    internal sealed class IssueSourceExecution
    {
        /// <summary>
        /// Must name an existing issue source row, or ExecuteAsync throws.
        /// </summary>
        public int IssueSourceId { get; set; }
        /// <summary>
        /// Overrides the source's own application when no release is given.
        /// </summary>
        public int? ApplicationId { get; set; }
        /// <summary>
        /// When set, only this release is synced and ApplicationId is ignored.
        /// </summary>
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Cancellation is checked before each release and passed to the issue source, so releases
        /// synced earlier stay synced.
        /// </summary>
        public async Task ExecuteAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var row = DB.IssueSources_GetIssueSource(this.IssueSourceId)
                    ?? throw new InvalidOperationException($"Issue source {this.IssueSourceId} does not exist.");
                // A configuration that deserializes to anything but an IssueSource gives null
                // here, which is reported as invalid.
                var source = Persistence.DeserializeFromPersistedObjectXml(row.IssueSource_Configuration) as IssueSource
                    ?? throw new InvalidOperationException($"Issue source {this.IssueSourceId} has no valid issue source configuration.");

                var db = new DB.Context(false);
                List<Releases_Slim> releases;
                if (this.ReleaseId != null)
                {
                    var release = await db.Releases_GetReleaseSlimByIdAsync(this.ReleaseId)
                        ?? throw new InvalidOperationException($"Release {this.ReleaseId} does not exist.");
                    releases = new List<Releases_Slim> { release };
                }
                else
                {
                    // ApplicationId wins over the source's application; if both are null, the null
                    // is passed on unchanged.
                    releases = (await db.Releases_GetReleasesSlimAsync(this.ApplicationId ?? row.Application_Id, ReleaseStatus.Active)).ToList();
                }

                foreach (var release in releases)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var issues = await source.EnumerateIssuesAsync(new IssueSourceContext(release.Application_Name, release.Release_Number, cancellationToken));
                    // Each release's issues are matched by source, application and release number,
                    // and the store returns how many rows were added, updated and deleted.
                    var (added, updated, deleted) = DB.Issues_SyncIssues(
                        this.IssueSourceId,
                        release.Application_Id,
                        release.Release_Number,
                        issues.Select(i => new IssueRow
                        {
                            Issue_Key = i.Id,
                            Issue_Title = i.Title,
                            IssueType_Name = i.Type,
                            IssueStatus_Name = i.Status,
                            Closed_Indicator = (YNIndicator)i.IsClosed,
                            Issue_Description = i.Description,
                            Submitter_Name = i.Submitter,
                            Submitted_Date = i.SubmittedDate,
                            Issue_Url = i.Url
                        })
                    );
                    // Falls back to the source id when the source has no name.
                    Logger.Information($"Issue source {row.IssueSource_Name ?? this.IssueSourceId.ToString()} for {release.Application_Name} {release.Release_Number}: {added} added, {updated} updated, {deleted} deleted.");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error pulling issues from issue source {this.IssueSourceId}: {ex.Message}", ex);
                // The error is rethrown after logging, so the caller still sees the failure and
                // its original stack.
                throw;
            }
        }
    }
}
