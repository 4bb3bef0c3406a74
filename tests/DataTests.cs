/*
 * Exercises retention purges against a JSON data store that each test writes into its own
 * temporary folder. Each test seeds tables with Seed, reads a retention policy row back through
 * DB.Context, sets its simulation flag, runs PurgeAsync and compares the ids left with Ids. The
 * artifact test also writes real files of chosen sizes and checks which remain on disk. The system
 * execution test runs SystemExecutionPurgeRunner once through a TaskRunnerManager instead of a
 * policy. Seed has to run before any DB call in a test, because the store is opened there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Windows.ServiceApplication.Retention;
using Xunit;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Tests
{
    /// <summary>
    /// The data store (JSON file), settings, retention policies and the system execution purge, over a store each test
    /// seeds in a temporary folder. Tests that open a store share one collection: the store is process-wide.
    /// </summary>
    [Collection("DataStore")]
    public sealed class DataTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance; xUnit builds a new instance for each test case, so
        /// every case writes its own data file and artifacts.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "bm-data-" + Guid.NewGuid().ToString("N"));

        public DataTests() => Directory.CreateDirectory(this.folder);

        public void Dispose()
        {
            try
            {
                // Recursive delete of everything the test wrote; an IOException is swallowed, so a
                // file still held open does not fail the test.
                Directory.Delete(this.folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Writes the tables to a data file in the test folder and points the store at it.</summary>
        private void Seed(JObject tables)
        {
            var path = Path.Combine(this.folder, "data.json");
            File.WriteAllText(path, tables.ToString());
            // The store is process-wide, so every later DB call in the process reads this test's
            // file until the next Seed.
            DataStore.Open(path);
        }

        /// <summary>
        /// Anonymous objects become a JSON array whose property names are the column names of the
        /// table rows.
        /// </summary>
        private static JArray Rows(params object[] rows) => JArray.FromObject(rows);

        /// <summary>Two applications; app 1 has two deployed releases and an active one, app 2 one canceled release.</summary>
        private static JObject ReleasesAndBuilds() => new JObject
        {
            ["Applications"] = Rows(new { Application_Id = 1, Application_Name = "App" }, new { Application_Id = 2, Application_Name = "Other" }),
            ["Releases"] = Rows(
                new { Release_Id = 1, Application_Id = 1, Release_Number = "1.0", Release_Sequence = 1, ReleaseStatus_Code = "Deployed" },
                new { Release_Id = 2, Application_Id = 1, Release_Number = "2.0", Release_Sequence = 2, ReleaseStatus_Code = "Deployed" },
                new { Release_Id = 3, Application_Id = 1, Release_Number = "3.0", Release_Sequence = 3, ReleaseStatus_Code = "Active" },
                new { Release_Id = 4, Application_Id = 2, Release_Number = "1.0", Release_Sequence = 1, ReleaseStatus_Code = "Canceled" }),
            ["Builds"] = Rows(
                new { Build_Id = 1, Release_Id = 1, Build_Number = "1", BuildStatus_Code = "Deployed" },
                new { Build_Id = 2, Release_Id = 1, Build_Number = "2", BuildStatus_Code = "Rejected" },
                new { Build_Id = 3, Release_Id = 2, Build_Number = "1", BuildStatus_Code = "Active" },
                new { Build_Id = 4, Release_Id = 2, Build_Number = "2", BuildStatus_Code = "Deployed" },
                new { Build_Id = 5, Release_Id = 4, Build_Number = "1", BuildStatus_Code = "Rejected" })
        };

        /// <summary>
        /// Simulation is set on the built policy, so it comes from the test parameter and not from
        /// the seeded row.
        /// </summary>
        private static async Task<RetentionPolicyBase> LoadPolicyAsync(int id, bool simulation)
        {
            // As RetentionPolicyExecution gets it: the row read back through the context.
            var row = await new DB.Context().RetentionPolicies_GetRetentionPolicyAsync(id);
            var policy = RetentionPolicyBase.CreateRetentionPolicy(row);
            policy.Simulation = simulation;
            return policy;
        }

        /// <summary>
        /// Sorted, so comparisons with the expected arrays do not depend on the order rows sit in
        /// the store.
        /// </summary>
        private static int[] Ids(string table, string column) => DB.Read(() => DB.Rows(table).Select(r => (int)r[column]).OrderBy(i => i).ToArray());

        /// <summary>
        /// Traced on the seed: keeping one build per release purges only build 1 (release 1 keeps
        /// 2, release 2 keeps 4 and active 3); keeping one release per application purges releases
        /// 1 and 2 of app 1 and builds 1-4 with them. The last two cases repeat the first and third
        /// as simulations, so every build and release stays.
        /// </summary>
        [Theory]
        // Keep the newest build of each release; active builds and other applications' builds stay.
        [InlineData("Build", 1, 1, null, false, new[] { 2, 3, 4, 5 }, new[] { 1, 2, 3, 4 })]
        // Only rejected builds, none kept by count.
        [InlineData("Build", 1, 0, "Rejected", false, new[] { 1, 3, 4, 5 }, new[] { 1, 2, 3, 4 })]
        // Keep the newest release of each application; the releases purged take their builds along.
        [InlineData("Release", null, 1, null, false, new[] { 5 }, new[] { 3, 4 })]
        [InlineData("Build", 1, 1, null, true, new[] { 1, 2, 3, 4, 5 }, new[] { 1, 2, 3, 4 })]
        [InlineData("Release", null, 1, null, true, new[] { 1, 2, 3, 4, 5 }, new[] { 1, 2, 3, 4 })]
        public async Task ReleaseAndBuildPoliciesPurgeWhatTheySelect(string type, int? applicationId, int keep, string statuses, bool simulation, int[] buildsLeft, int[] releasesLeft)
        {
            var data = ReleasesAndBuilds();
            // One active policy row built from the theory parameters, created a day before the
            // run.
            data["RetentionPolicies"] = Rows(new { RetentionPolicy_Id = 1, PurgeType_Code = type, Application_Id = applicationId, KeepLast_Count = keep, Status_Codes = statuses, Active_Indicator = "Y", CreatedOn_Date = DateTime.UtcNow.AddDays(-1) });
            // Only build 1 has an artifact, so the last assertion shows whether purging that build
            // removed its artifact row too.
            data["Artifacts"] = Rows(new { Artifact_Id = 1, Build_Id = 1, Artifact_Name = "Setup", Artifact_Path = "A1/R1/B1/Setup.zip" });
            this.Seed(data);

            await (await LoadPolicyAsync(1, simulation)).PurgeAsync(CancellationToken.None);

            Assert.Equal(buildsLeft, Ids("Builds", "Build_Id"));
            Assert.Equal(releasesLeft, Ids("Releases", "Release_Id"));
            // The artifact row survives exactly when build 1 does; the first case purges build 1,
            // so Artifacts must end up empty.
            Assert.Equal(buildsLeft.Contains(1), Ids("Artifacts", "Artifact_Id").Length == 1);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public async Task ArtifactPolicyKeepsToItsByteBudgetAndDeletesOrphans(bool simulation, bool orphans)
        {
            var basePath = Path.Combine(this.folder, "Artifacts");
            // Creates a file of exactly the given length, folders first; only the size matters to
            // the byte budget, not the content.
            void file(string relative, long length)
            {
                var path = Path.Combine(basePath, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var stream = File.Create(path);
                stream.SetLength(length);
            }

            const long MB = 1024 * 1024;
            file("A1/R1/B1/Setup.zip", MB);
            file("A1/R1/B2/Setup.zip", MB);
            file("A1/R2/B4/Setup.zip", MB);
            file("A1/R2/B3/Setup.zip", 1024);
            // No artifact row maps to R9/B99, so this file is the orphan the policy may delete.
            file("A1/R9/B99/Lost.zip", 1024);

            var data = ReleasesAndBuilds();
            // Points the artifact library at the test folder, so default paths resolve under
            // basePath.
            data["Configuration"] = Rows(new { Key_Name = "Artifacts.BasePath", Value_Text = basePath });
            // No stored path: each takes the default A<application id>/R<release id>/B<build id>/<name>.zip.
            data["Artifacts"] = Rows(
                new { Artifact_Id = 1, Build_Id = 1, Artifact_Name = "Setup" },
                new { Artifact_Id = 2, Build_Id = 2, Artifact_Name = "Setup" },
                new { Artifact_Id = 3, Build_Id = 4, Artifact_Name = "Setup" },
                new { Artifact_Id = 4, Build_Id = 3, Artifact_Name = "Setup" });
            // Library 3 MB + 2 KB over a 2 MB limit: the oldest two selected artifacts are enough.
            data["RetentionPolicies"] = Rows(new { RetentionPolicy_Id = 1, PurgeType_Code = "Artifact", Application_Id = 1, Status_Codes = "Deployed,Rejected", Retention_Size = 2, PurgeOrphanedArtifacts_Indicator = "Y", Active_Indicator = "Y", CreatedOn_Date = DateTime.UtcNow.AddDays(-1) });
            // Without the indicator the orphan must survive; the third case checks this.
            if (!orphans)
                ((JObject)data["RetentionPolicies"][0]).Remove("PurgeOrphanedArtifacts_Indicator");
            this.Seed(data);

            // A new instance, as the retention policy execution runs it.
            await (await LoadPolicyAsync(1, simulation)).PurgeAsync(CancellationToken.None);

            // Relative paths with forward slashes, so the expected lists read the same whatever
            // the platform separator.
            var left = Directory.EnumerateFiles(basePath, "*.zip", SearchOption.AllDirectories).Select(f => f.Substring(basePath.Length + 1).Replace('\\', '/')).OrderBy(f => f).ToArray();
            // Selected builds are 1, 2 and 4 (Deployed or Rejected); active build 3 is not.
            // Removing the oldest two, B1 and B2, frees 2 MB and leaves 1 MB + 2 KB, under the 2
            // MB limit. Simulation keeps all five files.
            var expected = simulation
                ? new[] { "A1/R1/B1/Setup.zip", "A1/R1/B2/Setup.zip", "A1/R2/B3/Setup.zip", "A1/R2/B4/Setup.zip", "A1/R9/B99/Lost.zip" }
                : new[] { "A1/R2/B3/Setup.zip", "A1/R2/B4/Setup.zip" }.Concat(orphans ? new string[0] : new[] { "A1/R9/B99/Lost.zip" });
            Assert.Equal(expected, left);
        }

        [Fact]
        public async Task SystemExecutionCleanupKeepsTheNewestOfEachKind()
        {
            // Builds an execution row of a mode and run state; completed unless told otherwise.
            object exec(int id, string mode, string state = ExecutionRunState.Completed) => new { Execution_Id = id, ExecutionMode_Code = mode, ExecutionRunState_Code = state };
            this.Seed(new JObject
            {
                ["Configuration"] = Rows(new { Key_Name = "Retention.KeepLastSystemExecutionCount", Value_Text = "1" }),
                ["Executions"] = Rows(
                    exec(1, ExecutionMode.RetentionPolicy), exec(2, ExecutionMode.RetentionPolicy), exec(3, ExecutionMode.RetentionPolicy),
                    exec(4, ExecutionMode.BuildTrigger), exec(5, ExecutionMode.BuildTrigger),
                    exec(6, ExecutionMode.Manual, ExecutionRunState.Pending), exec(7, ExecutionMode.Manual),
                    exec(8, ExecutionMode.Build), exec(9, ExecutionMode.Build)),
                ["ExecutionLogEntries"] = Rows(new { LogEntry_Id = 1, Execution_Id = 1, Scope_Sequence = 1, LogEntry_Level = 1, LogEntry_Text = "old" })
            });

            // Runs the runner once by its registered name, without a running service loop.
            await new TaskRunnerManager(new SystemExecutionPurgeRunner()).RunOnceAsync("System Execution Cleanup", null);

            // With one kept per kind: retention 3 and trigger 5 stay; manual 7 is the newest
            // completed and pending 6 stays too; both build executions 8 and 9 stay. The log entry
            // goes with execution 1.
            Assert.Equal(new[] { 3, 5, 6, 7, 8, 9 }, Ids("Executions", "Execution_Id"));
            Assert.Empty(Ids("ExecutionLogEntries", "LogEntry_Id"));
        }
    }
}
