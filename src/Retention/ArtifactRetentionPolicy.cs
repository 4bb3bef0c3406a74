/*
 * Deletes artifact zip files under the configured artifacts base path in two passes: first the
 * artifacts the database selects for this policy, then, when the policy asks for it, zip files on
 * disk that no database artifact owns. When the policy has a retention size, IsReadyToRunAsync
 * sums the zip sizes, runs the policy only if the total exceeds the limit, and keeps that total in
 * a field. PurgeAsync then uses that total to delete just enough bytes to get back under the
 * limit. Disk paths are parsed by two path patterns into a build ID and artifact name. The older
 * pattern is resolved to a build ID through a map of every build, loaded from the database on
 * first use. In simulation mode no file is deleted, but all counting and logging still happen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention
{
    internal sealed class ArtifactRetentionPolicy : RetentionPolicyBase
    {
        /// <summary>
        /// Matches a path relative to the base path such as A3/R7/B512/setup.zip, with either slash
        /// and any case. Group 1 is the build ID (512) and group 2 the file name without .zip
        /// (setup); the A and R numbers are not captured.
        /// </summary>
        private static readonly LazyRegex ArtifactPathRegex = new(
            @"^A[0-9]+[\\/]R[0-9]+[\\/]B(?<1>[0-9]+)[\\/](?<2>[^\\/]+)\.zip$",
            RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
        );

        /// <summary>
        /// Older layout, application/release/build/number/name.zip. For 5/1.0/12/3/setup.zip the
        /// groups are 5, 1.0, 12 and setup, and the fourth, numeric segment is not captured. These
        /// give no build ID directly, so a match is looked up in buildIdMap.
        /// </summary>
        private static readonly LazyRegex LegacyArtifactPathRegex = new(
            @"^(?<1>[0-9]+)[\\/](?<2>[^\\/]+)[\\/](?<3>[^\\/]+)[\\/][0-9]+[\\/](?<4>[^\\/]+)\.zip$",
            RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase
        );

        /// <summary>
        /// Set by IsReadyToRunAsync when a retention size is configured, or by PurgeAsync when it
        /// runs on an instance where that call has not run (as a retention policy execution does).
        /// </summary>
        private long? artifactLibrarySizeBytes;
        /// <summary>
        /// Maps each (application, release number, build number) to its build ID. GetBuildMap fills
        /// it only when the first legacy-layout path is parsed, and this instance then reuses it.
        /// </summary>
        private readonly Lazy<SortedList<LegacyBuildSpecifier, int>> buildIdMap = new(GetBuildMap);

        public ArtifactRetentionPolicy(RetentionPolicies_Extended policy)
            : base(policy)
        {
        }

        /// <summary>
        /// Deletes the database-selected artifacts, stopping early once the byte budget is used up
        /// when a retention size is set, then optionally removes orphaned zips. Cancellation is
        /// checked before each file outside the try blocks, so it ends the purge instead of being
        /// logged as a failed delete.
        /// </summary>
        public override async Task PurgeAsync(CancellationToken cancellationToken)
        {
            // Verbose messages reach debug logging only when verbose retention logging is
            // configured; otherwise they go to a no-op delegate.
            var logVerbose = BuildMasterConfig.Retention.VerboseLoggingEnabled ? (Action<string>)((string s) => LogSink.LogDebug(this, s)) : (Action<string>)((string s) => { });

            string artifactsPath = BuildMasterConfig.Artifacts.BasePath;
            if (string.IsNullOrWhiteSpace(artifactsPath) || !Directory.Exists(artifactsPath))
            {
                LogSink.LogWarning(this, "Artifacts path was empty or does not exist: " + artifactsPath);
                return;
            }
            
            // The list is fully materialized before any file is touched.
            var artifactsToPurge = ((await new Context(false).RetentionPolicies_GetArtifactsToPurgeAsync(this.Policy.RetentionPolicy_Id)).Select(a => new Artifact(a)).ToList());

            // Without a retention size the budget stays at long.MaxValue, so the loop never breaks
            // early and every listed artifact is deleted.
            long bytesToDelete = long.MaxValue;
            if (this.Policy.Retention_Size != null)
            {
                // Reuses the total computed by IsReadyToRunAsync on this instance, and scans the
                // library again only when that total is absent.
                artifactLibrarySizeBytes ??= GetArtifactLibrarySize(artifactsPath);
                if (artifactLibrarySizeBytes == null)
                {
                    LogSink.LogError(this, "Retention policy specifies a retention size, but the artifact library size could not be calculated.");
                    return;
                }

                // Bytes over the limit, with the retention size given in MB. A 3,000,000,000-byte
                // library and a 2048 MB size (2,147,483,648 bytes) leave 852,516,352 bytes to
                // delete.
                bytesToDelete = artifactLibrarySizeBytes.Value - (this.Policy.Retention_Size.Value * 1024L * 1024L);
                LogSink.LogDebug(this, $"Only deleting {bytesToDelete} artifact file bytes...");
            }
            // Files are deleted in the order the database returned them, so that order decides
            // which ones go when the budget runs out.
            foreach (var artifact in artifactsToPurge)
            {
                cancellationToken.ThrowIfCancellationRequested();

                string path = artifact.FullPath;
                try
                {
                    FileInfo fi = new FileInfo(path);
                    // Missing files are logged only verbosely and do not reduce the budget.
                    if (fi.Exists)
                    {
                        LogSink.LogDebug(this, "Deleting " + path + "...");

                        // Read before Delete, while the file is still there.
                        long length = fi.Length;
                        if (!this.Simulation)
                            fi.Delete();

                        // Counted in simulation as well, so a dry run stops at the same point a
                        // real run would.
                        bytesToDelete -= length;
                        // Breaks once the deleted lengths reach the budget. With 852,516,352 bytes
                        // to go, deleting files of 500,000,000 and 400,000,000 bytes ends the loop
                        // after the second.
                        if (bytesToDelete <= 0)
                        {
                            LogSink.LogDebug(this, "No more artifacts will be deleted because a retention size is set.");
                            break;
                        }
                    }
                    else
                        logVerbose("File at " + path +" does not exist.");
                }
                catch (Exception ex)
                {
                    // Any exception from reading or deleting a file is logged and the loop moves
                    // on. That file's length is not subtracted, because the exception comes before
                    // that step.
                    LogSink.LogWarning(this, $"Could not delete {path}: {ex}");
                }
            }

            if ((bool)Policy.PurgeOrphanedArtifacts_Indicator.Value
            )
            {
                LogSink.LogInformation(this, "Beginning purge of orphaned artifacts...");
                LogSink.LogDebug(this, "Scanning file system for all artifacts...");

                // The query is lazy, so the disk is walked only during the foreach below, after
                // the database set has been loaded. Paths that match neither pattern give null and
                // are dropped.
                var artifactIdsFromDisk = Directory.EnumerateFiles(artifactsPath, "*.zip", SearchOption.AllDirectories)
                    .Select(f => (
                        ArtifactId: ParseArtifactIdFromDiskPath(artifactsPath, f),
                        Path: f
                    ))
                    .Where(a => a.ArtifactId != null)
                    .Select(a => (ArtifactId: a.ArtifactId.Value, a.Path));

                LogSink.LogDebug(this, "Getting all artifact details from database...");

                // Snapshot of every database artifact as (build ID, name), held in a hash set for
                // case-insensitive lookups against each disk file.
                var allDbArtifacts = (from a in new Context(false).Artifacts_GetArtifacts(null, null, null, null, null)
                                      select new TinyArtifactInfo(a.Build_Id, a.Artifact_Name)).ToHashSet<TinyArtifactInfo>();

                LogSink.LogDebug(this, $"Found {allDbArtifacts.Count} artifacts in the database.");

                LogSink.LogDebug(this, "Comparing file system artifacts to database artifacts...");

                int attemptedDeleted = 0;
                int successfulDeleted = 0;
                int skipped = 0;
                foreach (var diskArtifact in artifactIdsFromDisk)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!allDbArtifacts.Contains(diskArtifact.ArtifactId))
                    {
                        // A file missing from the snapshot is checked once more against the
                        // database, so an artifact recorded after the snapshot was taken is kept.
                        if (await new Context(false).Artifacts_GetArtifactByBuildIdAsync(diskArtifact.ArtifactId.BuildId, diskArtifact.ArtifactId.Name) != null)
                        {
                            LogSink.LogDebug(this, $"Artifact at \"{diskArtifact.Path}\" was added after the purge began; will not delete.");
                        }
                        else
                        {
                            LogSink.LogInformation(this, $"Orphaned artifact found at \"{diskArtifact.Path}\", deleting...");
                            var fileInfo = new FileInfo(diskArtifact.Path);
                            try
                            {
                                if (!this.Simulation)
                                    fileInfo.Delete();
                                // In simulation the count rises without a delete, so the summary
                                // reports what a real run would remove.
                                successfulDeleted++;
                            }
                            catch (Exception ex)
                            {
                                LogSink.LogWarning(this, $"Could not delete \"{diskArtifact.Path}\": {ex}");
                            }
                            // Counts every orphan, whether or not its delete threw.
                            attemptedDeleted++;
                        }
                    }
                    else
                    {
                        logVerbose($"Artifact at \"{diskArtifact.Path}\" found in database; will not delete.");
                        skipped++;
                    }
                }

                LogSink.LogInformation(this, $"{successfulDeleted} successful of {attemptedDeleted} orphaned artifacts deleted from disk.");
                logVerbose(skipped.ToString() + " artifacts on disk had matching database artifact.");
                LogSink.LogInformation(this, "Orphaned artifact purge complete.");
            }
        }

        /// <summary>
        /// Build ID and artifact name pair used to match disk files against database artifacts.
        /// Equality and hashing both ignore the case of the name, so a HashSet treats setup and
        /// SETUP under one build as the same artifact.
        /// </summary>
        private readonly struct TinyArtifactInfo : IEquatable<TinyArtifactInfo>
        {
            public TinyArtifactInfo(int buildId, string name)
            {
                this.BuildId = buildId;
                this.Name = name;
            }

            public int BuildId { get; }
            public string Name { get; }

            public static bool Equals(in TinyArtifactInfo a1, in TinyArtifactInfo a2)
            {
                return a1.BuildId == a2.BuildId &&
                    string.Equals(a1.Name, a2.Name, StringComparison.OrdinalIgnoreCase);
            }

            public bool Equals(TinyArtifactInfo other) => Equals(in this, in other);
            public override bool Equals(object? obj) => obj is TinyArtifactInfo other && this.Equals(other);
            /// <summary>
            /// Mixes the build ID, shifted left 16 bits, with the case-insensitive hash of the
            /// name, so hashes agree whenever Equals does.
            /// </summary>
            public override int GetHashCode()
            {
                return (this.BuildId << 16) ^
                    StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
            }
        }

        /// <summary>
        /// Key of the legacy build map: application ID plus release and build numbers as strings.
        /// Ordering and equality both compare the numbers as ordinal, case-insensitive text, so
        /// SortedList lookups and Equals agree.
        /// </summary>
        private readonly struct LegacyBuildSpecifier : IComparable<LegacyBuildSpecifier>, IEquatable<LegacyBuildSpecifier>, IComparable
        {
            public LegacyBuildSpecifier(int applicationId, string releaseNumber, string buildNumber)
            {
                this.ApplicationId = applicationId;
                this.ReleaseNumber = releaseNumber;
                this.BuildNumber = buildNumber;
            }

            public int ApplicationId { get; }
            public string ReleaseNumber { get; }
            public string BuildNumber { get; }

            /// <summary>
            /// Orders by application ID, then release number, then build number, stopping at the
            /// first difference. Because this is text order, release 1.10 sorts before 1.9.
            /// </summary>
            public static int Compare(in LegacyBuildSpecifier a1, in LegacyBuildSpecifier a2)
            {
                int result;

                result = a1.ApplicationId.CompareTo(a2.ApplicationId);
                if (result != 0)
                    return result;

                result = string.Compare(a1.ReleaseNumber, a2.ReleaseNumber, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return result;

                return string.Compare(a1.BuildNumber, a2.BuildNumber, StringComparison.OrdinalIgnoreCase);
            }
            public static bool Equals(in LegacyBuildSpecifier a1, in LegacyBuildSpecifier a2)
            {
                return a1.ApplicationId == a2.ApplicationId &&
                    string.Equals(a1.ReleaseNumber, a2.ReleaseNumber, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(a1.BuildNumber, a2.BuildNumber, StringComparison.OrdinalIgnoreCase);
            }

            public int CompareTo(LegacyBuildSpecifier other) => Compare(in this, in other);
            public bool Equals(LegacyBuildSpecifier other) => Equals(in this, in other);
            public override bool Equals(object? obj) => obj is LegacyBuildSpecifier other && this.Equals(other);
            public override int GetHashCode()
            {
                return (this.ApplicationId << 16)
                    ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.ReleaseNumber ?? string.Empty)
                    ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.BuildNumber ?? string.Empty);
            }

            /// <summary>
            /// Non-generic comparison; any other type, or null, throws ArgumentException.
            /// </summary>
            int IComparable.CompareTo(object? obj)
            {
                if (!(obj is LegacyBuildSpecifier bld))
                    throw new ArgumentException();
                return this.CompareTo(bld);
            }
        }
        /// <summary>
        /// Turns a full zip path under artifactsPath into a build ID and name, trying the current
        /// layout first and then the legacy one. Any exception, such as a build number too large
        /// for int, and any path matching neither pattern end in a warning and null. A legacy path
        /// whose build is not in the map gets build ID -1.
        /// </summary>
        private TinyArtifactInfo? ParseArtifactIdFromDiskPath(string artifactsPath, string path)
        {
            if (path is null)
                return null;

            try
            {
                // Strips the base path prefix, taking the path to start with it as EnumerateFiles
                // returns it. It then trims leading and trailing slashes so the patterns can
                // anchor at the first segment.
                var relativePath = path.Substring(artifactsPath.Length).Trim('\\', '/');
                Match match;

                match = ArtifactPathRegex.Match(relativePath);
                if (match.Success)
                {
                    int buildId = int.Parse(match.Groups[1].Value);
                    string artifactName = match.Groups[2].Value;
                    return new TinyArtifactInfo(buildId, artifactName);
                }

                match = LegacyArtifactPathRegex.Match(relativePath);
                if (match.Success)
                {
                    int appId = int.Parse(match.Groups[1].Value);
                    string releaseNumber = match.Groups[2].Value;
                    string buildNumber = match.Groups[3].Value;
                    string artifactName = match.Groups[4].Value;

                    int buildId = buildIdMap.Value.GetValueOrDefault(new LegacyBuildSpecifier(appId, releaseNumber, buildNumber), -1);
                    return new TinyArtifactInfo(buildId, artifactName);
                }
            }
            catch
            {
            }

            LogSink.LogWarning(this, "Error attempting to parse artifact ID from path: " + path);
            // default for a nullable struct is null, the same as the early return above.
            return default;
        }

        /// <summary>
        /// Runs always when no retention size is set; otherwise runs only when the zip total is
        /// strictly above the size in MB. The computed total is kept in artifactLibrarySizeBytes
        /// for PurgeAsync.
        /// </summary>
        protected override ValueTask<bool> IsReadyToRunAsync()
        {
            var logVerbose = BuildMasterConfig.Retention.VerboseLoggingEnabled ? (Action<string>)((string s) => LogSink.LogDebug(this, s)) : (Action<string>)((string s) => { });

            if (this.Policy.Retention_Size == null)
            {
                logVerbose("Retention size not set; ready to run.");
                return new ValueTask<bool>(true);
            }

            string artifactsPath = BuildMasterConfig.Artifacts.BasePath;

            if (string.IsNullOrWhiteSpace(artifactsPath) || !Directory.Exists(artifactsPath))
            {
                LogSink.LogWarning(this, "Cannot determine artifact size; artifacts path was empty or does not exist: " + artifactsPath);
                return new ValueTask<bool>(false);
            }

            // A 500 MB size gives a trigger of 524,288,000 bytes; a library of exactly that size
            // does not run.
            long triggerBytes = this.Policy.Retention_Size.Value * 1024L * 1024L;
            logVerbose($"Trigger size is set to {triggerBytes}. Beginning artifact size calculation task...");

            try
            {
                artifactLibrarySizeBytes = GetArtifactLibrarySize(artifactsPath);
            }
            catch (TimeoutException)
            {
                LogSink.LogError(this, "It has taken longer than 5 minutes to calculate the size of the artifact library; will not purge artifacts.");
                return new ValueTask<bool>(false);
            }

            if (artifactLibrarySizeBytes > triggerBytes)
            {
                LogSink.LogDebug(this, "Artifacts size is greater than the trigger size: " + triggerBytes);
                return new ValueTask<bool>(true);
            }

            LogSink.LogDebug(this, $"Artifacts total size is {artifactLibrarySizeBytes}; less than the trigger size: {triggerBytes}");
            return new ValueTask<bool>(false);
        }

        /// <summary>
        /// Sums the lengths of all zip files under the path, recursively, skipping any file whose
        /// length cannot be read. Elapsed time is checked after each file, and reaching five
        /// minutes throws TimeoutException, so no partial total is returned. A missing directory
        /// gives 0.
        /// </summary>
        private static long GetArtifactLibrarySize(string artifactPath)
        {
            var di = new DirectoryInfo(artifactPath);
            if (!di.Exists)
                return 0;

            long totalBytes = 0;
            var sw = Stopwatch.StartNew();

            foreach (var file in di.EnumerateFiles("*.zip", SearchOption.AllDirectories))
            {
                try
                {
                    totalBytes += file.Length;
                }
                catch
                {
                }

                if (sw.ElapsedMilliseconds >= 5 * 60 * 1000) // 5 minutes
                    throw new TimeoutException();
            }

            return totalBytes;
        }

        /// <summary>
        /// Builds the legacy lookup by listing every application's builds. The allVersions
        /// dictionary hands back the first string instance seen for each release or build number
        /// text, so equal values across builds share one string. SortedList.Add throws if two
        /// builds give keys that compare equal, and since the map is first read through the lazy
        /// field inside the parser's try, that exception lands in the parser's catch.
        /// </summary>
        private static SortedList<LegacyBuildSpecifier, int> GetBuildMap()
        {
            using (var db = new Context())
            {
                var appIds = (from a in ApplicationCache.GetApplications(true)
                              select a.Application_Id).OrderBy(a => a).ToArray();
                var buildIds = new SortedList<LegacyBuildSpecifier, int>();

                var allVersions = new Dictionary<string, string>();

                foreach (var appId in appIds)
                {
                    foreach (var bld in db.Builds_GetBuilds(appId, null, null, null))
                    {
                        if (!allVersions.TryGetValue(bld.Release_Number, out string releaseNumber))
                        {
                            allVersions.Add(bld.Release_Number, bld.Release_Number);
                            releaseNumber = bld.Release_Number;
                        }

                        if (!allVersions.TryGetValue(bld.Build_Number, out string buildNumber))
                        {
                            allVersions.Add(bld.Build_Number, bld.Build_Number);
                            buildNumber = bld.Build_Number;
                        }

                        // Application_Id is asserted non-null here, and the key uses the shared
                        // string instances chosen above.
                        buildIds.Add(new LegacyBuildSpecifier(bld.Application_Id!.Value, releaseNumber, buildNumber), bld.Build_Id);
                    }
                }

                return buildIds;
            }
        }
    }
}
