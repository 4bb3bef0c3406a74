/*
 * Each test writes a JSON database file into a temporary folder, opens the shared store on it and
 * runs one background runner once through a TaskRunnerManager, or runs an issue-source pull
 * directly. It then checks the rows the store has written back to that file, along with the log
 * messages captured meanwhile. For each run, the manager is put into WebUtil's non-public static
 * ExecuterManager property by reflection, and Dispose puts back the earlier value. Pipeline
 * definitions go into the raft folder under the test's own application id and are deleted with the
 * temporary folder. Log capture starts in the constructor and stops in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Windows.ServiceApplication.Issues;
using Privobex.Diagnostics;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Tests
{
    /// <summary>
    /// The event listener, pipeline stage validator, scheduled promotion and retention policy runners, each run once
    /// through TaskRunnerManager over a database file of its own, and the issue-source pull. The tests share the
    /// process-wide store and logger, so they run one at a time with the other store tests.
    /// </summary>
    [Collection("DataStore")]
    public sealed class ExtensionsTests : IDisposable
    {
        /// <summary>
        /// Resolved once for the class, with NonPublic and Static flags because the property is a
        /// non-public static member of WebUtil.
        /// </summary>
        private static readonly PropertyInfo ExecuterManagerProperty = typeof(WebUtil).GetProperty("ExecuterManager", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder; the N
        /// format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "extensions-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>An application id of this test alone, so its pipeline files in the raft folder are its own.</summary>
        private readonly int appId = new Random().Next(100000, 900000);
        /// <summary>
        /// Filled by the messenger from whatever thread logs; every read and write locks on the
        /// list itself.
        /// </summary>
        private readonly List<LogMessageEventArgs> messages = new List<LogMessageEventArgs>();
        private readonly CapturingMessenger messenger;
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the value in place
        /// before the test changes it, and Dispose restores it.
        /// </summary>
        private readonly object previousManager = ExecuterManagerProperty.GetValue(null);

        public ExtensionsTests()
        {
            Directory.CreateDirectory(this.folder);
            this.messenger = new CapturingMessenger(this.messages);
            // Registered on the process-wide logger; Dispose can only switch it off, not remove
            // it.
            Logger.AddMessenger(this.messenger);
        }

        public void Dispose()
        {
            // Stopped first, so nothing logged during cleanup lands in the list.
            this.messenger.Terminate();
            // Restores the manager captured at construction, so a later test does not see this
            // test's manager.
            ExecuterManagerProperty.SetValue(null, this.previousManager);
            // The second path is the folder that holds this application's pipeline items, found
            // from the path of an item in it; WritePipeline writes there.
            foreach (var path in new[] { this.folder, Path.GetDirectoryName(RaftFolder.GetItemPath("Pipeline", this.appId, "x")) })
            {
                try
                {
                    // DirectoryNotFoundException derives from IOException, so a folder that was
                    // never created, as in a test that wrote no pipeline, is passed over, as is
                    // one still in use.
                    Directory.Delete(path, true);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Three occurrences, two of them BuildDeployed. Listener 1 names the type in lower case
        /// yet records both, so type matching ignores case. Listener 2 has no file and fails on
        /// each occurrence. Listener 3 writes to the same file but is inactive, so the file holds
        /// only two lines.
        /// </summary>
        [Fact]
        public async Task EventListenerDispatcherHandsEachNewEventToItsListeners()
        {
            var recordFile = Path.Combine(this.folder, "events.log");
            this.OpenDatabase(new JObject
            {
                ["Applications"] = new JArray(App(this.appId, "Accounts", null)),
                ["EventOccurences"] = new JArray(
                    Occurrence(1, "BuildDeployed", this.appId),
                    Occurrence(2, "ReleaseCreated", this.appId),
                    Occurrence(3, "BuildDeployed", this.appId)),
                ["EventOccurenceDetails"] = new JArray(
                    new JObject { ["EventOccurence_Id"] = 1, ["Detail_Name"] = "Build_Number", ["Detail_Value"] = "7" },
                    new JObject { ["EventOccurence_Id"] = 3, ["Detail_Name"] = "Build_Number", ["Detail_Value"] = "8" }),
                ["EventListeners"] = new JArray(
                    Listener(1, new RecordingEventListener { EventTypes = new[] { "builddeployed" }, FileName = recordFile }),
                    Listener(2, new RecordingEventListener { EventTypes = new[] { "BuildDeployed" } }),
                    Listener(3, new RecordingEventListener { EventTypes = new[] { "BuildDeployed" }, FileName = recordFile }, active: false))
            });

            await this.RunOnceAsync(new EventListenerRunner(), null);

            // Each record line is tab separated; the fields checked are the occurrence id at index
            // 1, the event code at 2 and the details as name=value at 5.
            var lines = File.ReadAllLines(recordFile).Select(l => l.Split('\t')).ToList();
            Assert.Equal(new[] { "1", "3" }, lines.Select(l => l[1]));
            Assert.All(lines, l => Assert.Equal("BuildDeployed", l[2]));
            Assert.Equal(new[] { "Build_Number=7", "Build_Number=8" }, lines.Select(l => l[5]));
            // Listener 2 fails once for occurrence 1 and once for occurrence 3. Each failure is
            // logged rather than ending the pass, which RunOnceAsync checks through a null
            // LastError.
            Assert.Equal(2, this.Messages().Count(m => m.Level == MessageLevel.Error && m.Message.StartsWith("An error occurred while running event listener (ID 2) for event BuildDeployed")));
        }

        /// <summary>
        /// Each row puts one filter on listener 1. For Application_Id the value is an offset from
        /// the test's id: 0 is Accounts and 1 is Payroll. Group 10 matches because it is the parent
        /// of Accounts' group 11, while 20 is Payroll's group. Stage integration in lower case
        /// matches the stored Integration, so both occurrences are recorded; Production matches
        /// neither.
        /// </summary>
        [Theory]
        [InlineData("EventListenerApplications", "Application_Id", 0, true)]
        [InlineData("EventListenerApplications", "Application_Id", 1, false)]
        [InlineData("EventListenerApplicationGroups", "ApplicationGroup_Id", 10, true)]
        [InlineData("EventListenerApplicationGroups", "ApplicationGroup_Id", 20, false)]
        [InlineData("EventListenerStages", "PipelineStage_Name", "integration", true)]
        [InlineData("EventListenerStages", "PipelineStage_Name", "Production", false)]
        public async Task ListenerFiltersByApplicationGroupAndStage(string filterTable, string column, object value, bool recorded)
        {
            // The occurrences are in the test's application (id offset 0), whose group 11 is a child of group 10. The
            // first names its stage; the second names an execution (by id, stored as text) of a promotion to that stage.
            var recordFile = Path.Combine(this.folder, "events.log");
            // The filter row is built from the theory data; JToken.FromObject keeps an int value a
            // JSON number and a string value a JSON string.
            this.OpenDatabase(new JObject
            {
                ["ApplicationGroups"] = new JArray(Group(10, null), Group(11, 10), Group(20, null)),
                ["Applications"] = new JArray(App(this.appId, "Accounts", 11), App(this.appId + 1, "Payroll", 20)),
                ["BuildPromotions"] = new JArray(new JObject { ["Promotion_Id"] = 4, ["PipelineStage_Name"] = "Integration" }),
                ["Executions"] = new JArray(new JObject { ["Execution_Id"] = 5, ["ExecutionMode_Code"] = "B", ["Promotion_Id"] = 4 }),
                ["EventOccurences"] = new JArray(Occurrence(1, "DeploymentCompleted", this.appId), Occurrence(2, "DeploymentCompleted", this.appId)),
                ["EventOccurenceDetails"] = new JArray(
                    new JObject { ["EventOccurence_Id"] = 1, ["Detail_Name"] = "PipelineStage_Name", ["Detail_Value"] = "Integration" },
                    new JObject { ["EventOccurence_Id"] = 2, ["Detail_Name"] = "Execution_Id", ["Detail_Value"] = "5" }),
                ["EventListeners"] = new JArray(Listener(1, new RecordingEventListener { EventTypes = new[] { "DeploymentCompleted" }, FileName = recordFile })),
                [filterTable] = new JArray(new JObject { ["EventListener_Id"] = 1, [column] = JToken.FromObject(column == "Application_Id" ? this.appId + (int)value : value) })
            });

            await this.RunOnceAsync(new EventListenerRunner(), null);

            // With no match the listener may never write, so a missing file counts as no lines.
            Assert.Equal(recorded ? new[] { "1", "2" } : new string[0], File.Exists(recordFile) ? File.ReadAllLines(recordFile).Select(l => l.Split('\t')[1]) : new string[0]);
        }

        /// <summary>
        /// Release.Frozen is stored as no. Expecting no passes, with both indicators N; expecting
        /// yes fails, with Y and Y; an empty setting name leaves the requirement not passed but not
        /// failed, with its own message.
        /// </summary>
        [Theory]
        [InlineData("Release.Frozen", "no", "N", "N", "Configuration value Release.Frozen is \"no\"")]
        [InlineData("Release.Frozen", "yes", "Y", "Y", "Configuration value Release.Frozen is \"no\", not \"yes\".")]
        [InlineData("", "no", "Y", "N", "The requirement has no SettingName.")]
        public async Task PipelineStageValidatorWritesRequirementStatus(string setting, string expected, string notPassed, string failed, string message)
        {
            var requirement = new ConfigurationValueRequirement { SettingName = setting, ExpectedValue = expected };
            // Integration carries one user approval and the requirement under test, while
            // Production has neither, so the single status row comes from Integration. The release
            // and the build both name the Main pipeline written here.
            this.WritePipeline("Main", Stage("Integration", userApprovals: 1, requirement), Stage("Production"));
            this.OpenDatabase(new JObject
            {
                ["Configuration"] = new JArray(new JObject { ["Key_Name"] = "Release.Frozen", ["Value_Text"] = "no" }),
                ["Applications"] = new JArray(App(this.appId, "Accounts", null)),
                ["Releases"] = new JArray(Release(5, this.appId, "1.0")),
                ["Builds"] = new JArray(Build(9, 5, "3", "Main"))
            });

            // The argument 9 is the Build_Id of the only build, the one the validator checks.
            await this.RunOnceAsync(new PipelineStageValidatorRunner(), 9);

            var status = Assert.Single(this.Table("PromotionRequirementStatuses"));
            // The stage's only requirement is reported with id 1.
            Assert.Equal(1, (int)status["Requirement_Id"]);
            Assert.Equal("Integration", (string)status["PipelineStage_Name"]);
            Assert.Equal("3", (string)status["Build_Number"]);
            Assert.Equal(notPassed, (string)status["NotPassed_Indicator"]);
            Assert.Equal(failed, (string)status["Failed_Indicator"]);
            Assert.Equal(message, (string)status["Status_Message"]);
        }

        /// <summary>
        /// Four schedules: build 9 to Integration is due; build 10 to Production is due but build
        /// 10 has not been through Integration; build 10 to Integration is an hour away; build 11
        /// to Integration is due but its variables repeat the name a.
        /// </summary>
        [Fact]
        public async Task ScheduledPromotionDispatcherPromotesDueBuildsAndQueuesTheirDeployment()
        {
            this.WritePipeline("Main", Stage("Integration"), Stage("Production"));
            this.OpenDatabase(new JObject
            {
                ["Applications"] = new JArray(App(this.appId, "Accounts", null)),
                ["Releases"] = new JArray(Release(5, this.appId, "1.0")),
                ["Builds"] = new JArray(Build(9, 5, "3", "Main"), Build(10, 5, "4", "Main"), Build(11, 5, "5", "Main")),
                ["ScheduledPromotions"] = new JArray(
                    new JObject { ["Build_Id"] = 9, ["PipelineStage_Name"] = "Integration", ["Scheduled_Date"] = DateTime.UtcNow.AddMinutes(-1), ["Variables_Xml"] = "<Variables><Variable Name=\"Color\" Value=\"blue\" /></Variables>" },
                    new JObject { ["Build_Id"] = 10, ["PipelineStage_Name"] = "Production", ["Scheduled_Date"] = DateTime.UtcNow.AddMinutes(-1) },
                    new JObject { ["Build_Id"] = 10, ["PipelineStage_Name"] = "Integration", ["Scheduled_Date"] = DateTime.UtcNow.AddHours(1) },
                    new JObject { ["Build_Id"] = 11, ["PipelineStage_Name"] = "Integration", ["Scheduled_Date"] = DateTime.UtcNow.AddMinutes(-1), ["Variables_Xml"] = "<Variables><Variable Name=\"a\" /><Variable Name=\"a\" /></Variables>" })
            });

            await this.RunOnceAsync(new ScheduledPromotionRunner(), null);

            // Build 11's promotion is still created, although its execution then fails.
            Assert.Equal(new[] { 9, 11 }, this.Table("BuildPromotions").Select(p => (int)p["Build_Id"]));
            // Index 0 is build 9's promotion, in the order the assertion above showed.
            var promotion = this.Table("BuildPromotions")[0];
            Assert.Equal("Integration", (string)promotion["PipelineStage_Name"]);
            // Only build 9 gets an execution, in mode P, tied to its promotion.
            var execution = Assert.Single(this.Table("Executions"));
            Assert.Equal("P", (string)execution["ExecutionMode_Code"]);
            Assert.Equal((int)promotion["Promotion_Id"], (int)execution["Promotion_Id"]);
            // Only Color from build 9 is stored; nothing from build 11's repeated variable reaches
            // the table.
            var variable = Assert.Single(this.Table("VariableValues"));
            Assert.Equal("Color", (string)variable["Variable_Name"]);
            // Due schedules that were acted on are removed, including build 11's, whose execution
            // failed; the refused Production schedule and the future Integration schedule stay.
            Assert.Equal(new[] { "Production", "Integration" }, this.Table("ScheduledPromotions").Select(s => (string)s["PipelineStage_Name"]));
            // The refused promotion is named as application:release:build number:stage.
            Assert.Contains(this.Messages(), m => m.Message == "Cannot promote to Accounts:1.0:4:Production: Build 4 has not completed stage Integration.");
            Assert.Contains(this.Messages(), m => m.Level == MessageLevel.Error && m.Message.StartsWith("Could not create execution for promotion (ID=Accounts:1.0:5:Integration):"));
        }

        /// <summary>
        /// A policy created a day ago is due and one created just now is not. Policy 3's unknown
        /// purge type is logged as an error, while policies 1 and 4 are each queued as a mode R
        /// execution.
        /// </summary>
        [Fact]
        public async Task RetentionPolicyDispatcherQueuesAnExecutionForEachPolicyDueToRun()
        {
            var old = DateTime.UtcNow.AddDays(-1);
            this.OpenDatabase(new JObject
            {
                ["RetentionPolicies"] = new JArray(
                    Policy(1, "Build", old),
                    Policy(2, "Build", DateTime.UtcNow),
                    Policy(3, "Bogus", old),
                    Policy(4, "ExecutionLog", old))
            });

            await this.RunOnceAsync(new RetentionPolicyRunner(), null);

            Assert.Equal(new[] { 1, 4 }, this.Table("Executions").Select(e => (int)e["RetentionPolicy_Id"]));
            Assert.All(this.Table("Executions"), e => Assert.Equal("R", (string)e["ExecutionMode_Code"]));
            Assert.Contains(this.Messages(), m => m.Level == MessageLevel.Error && m.Message.StartsWith("Error executing retention policy (ID=3)"));

            // A pass that finds policy 1 still running (held at its log line) goes on to queue policy 5 behind it.
            var holder = new HoldingMessenger("recently modified");
            // The holder stays registered after the test; once Reached is set it never blocks
            // again.
            Logger.AddMessenger(holder);
            try
            {
                this.OpenDatabase(new JObject { ["RetentionPolicies"] = new JArray(Policy(1, "Build", DateTime.UtcNow)) });
                var runner = new RetentionPolicyRunner();
                var manager = new TaskRunnerManager(runner);
                await manager.RunOnceAsync(runner.DisplayName, null);
                // Waits up to ten seconds for a thread to be held at the matching message; a false
                // result fails the test.
                Assert.True(holder.Reached.Wait(TimeSpan.FromSeconds(10)));
                // Rewriting db.json replaces its whole content, so the executions queued earlier
                // in this test are gone and the final table shows only what these passes queue.
                this.OpenDatabase(new JObject { ["RetentionPolicies"] = new JArray(Policy(1, "Build", DateTime.UtcNow), Policy(5, "Build", old)) });
                // Runs on the same manager, so the held work is still in progress during this
                // pass.
                await manager.RunOnceAsync(runner.DisplayName, null);
                // Releases the held thread; the loop then waits up to 200 times 50 ms, ten seconds
                // in all, for the subtasks to finish.
                holder.Terminate();
                for (int i = 0; i < 200 && manager.GetStatus().Any(s => s.Subtasks.Count > 0); i++)
                    await Task.Delay(50);
            }
            finally
            {
                // Runs even when an assertion above fails, so the held thread is never left
                // blocked; setting the event a second time is harmless.
                holder.Terminate();
            }
            Assert.Equal(new[] { 5 }, this.Table("Executions").Select(e => (int)e["RetentionPolicy_Id"]));
        }

        /// <summary>
        /// The source file has two issues for release 1.0 (one of them closed), one for 2.0 and one
        /// for another application. Release 0.9 is Deployed, and nothing is stored for it or for
        /// PAY-1.
        /// </summary>
        [Fact]
        public async Task IssueSourcePullKeepsTheStoredIssuesOfEachActiveReleaseInStepWithTheSource()
        {
            var issueFile = Path.Combine(this.folder, "issues.jsonl");
            File.WriteAllLines(issueFile, new[]
            {
                "{\"id\":\"ACC-1\",\"title\":\"Crash on save\",\"type\":\"Bug\",\"status\":\"Open\",\"release\":\"1.0\"}",
                "{\"id\":\"ACC-2\",\"title\":\"Faster report\",\"status\":\"Resolved\",\"closed\":true,\"release\":\"1.0\"}",
                "{\"id\":\"ACC-3\",\"title\":\"Next thing\",\"release\":\"2.0\"}",
                "{\"id\":\"PAY-1\",\"title\":\"Other app\",\"application\":\"Payroll\"}"
            });
            this.OpenDatabase(new JObject
            {
                ["Applications"] = new JArray(App(this.appId, "Accounts", null)),
                ["Releases"] = new JArray(Release(5, this.appId, "1.0"), Release(6, this.appId, "2.0"), Release(7, this.appId, "0.9", "Deployed")),
                ["IssueSources"] = new JArray(new JObject
                {
                    ["IssueSource_Id"] = 3,
                    ["IssueSource_Name"] = "File",
                    ["IssueSource_Configuration"] = Persistence.SerializeToPersistedObjectXml(new JsonLinesIssueSource { FileName = issueFile })
                })
            });

            // A pull for the whole application stores each issue under its release number with a Y
            // or N closed indicator.
            await new IssueSourceExecution { IssueSourceId = 3, ApplicationId = this.appId }.ExecuteAsync();
            Assert.Equal(new[] { "1.0:ACC-1:N", "1.0:ACC-2:Y", "2.0:ACC-3:N" }, this.Issues());

            // The source now holds only ACC-2, reopened.
            File.WriteAllLines(issueFile, new[] { "{\"id\":\"ACC-2\",\"title\":\"Faster report\",\"closed\":false,\"release\":\"1.0\"}" });
            // Limited to release 5 (1.0): ACC-1 is dropped because the source no longer has it and
            // ACC-2 becomes open, while ACC-3 under 2.0 is left as it was because release 6 is not
            // pulled.
            await new IssueSourceExecution { IssueSourceId = 3, ApplicationId = this.appId, ReleaseId = 5 }.ExecuteAsync();
            Assert.Equal(new[] { "1.0:ACC-2:N", "2.0:ACC-3:N" }, this.Issues());

            // An unknown source id both throws and logs the error.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new IssueSourceExecution { IssueSourceId = 4 }.ExecuteAsync());
            Assert.Contains(this.Messages(), m => m.Level == MessageLevel.Error && m.Message == "Error pulling issues from issue source 4: Issue source 4 does not exist.");
        }

        /// <summary>
        /// Returns once the pass has run and its subtasks have ended, or ten seconds have passed.
        /// It then requires the pass itself to have recorded no error, whatever the individual
        /// items logged.
        /// </summary>
        private async Task RunOnceAsync(TaskRunnerWithLoupe runner, object arguments)
        {
            var manager = new TaskRunnerManager(runner);
            // Installed on WebUtil so that code taking the manager from there gets this one;
            // Dispose restores the old value.
            ExecuterManagerProperty.SetValue(null, manager);
            // The runner is looked up by its DisplayName, and arguments is passed to it, null for
            // runners that take none.
            await manager.RunOnceAsync(runner.DisplayName, arguments);
            // Subtasks run beside the pass; wait for them to end.
            for (int i = 0; i < 200 && manager.GetStatus().Any(s => s.Subtasks.Count > 0); i++)
                await Task.Delay(50);
            // The manager holds only this runner, so its status list has a single entry.
            Assert.Null(manager.GetStatus().Single().LastError);
        }

        private List<LogMessageEventArgs> Messages()
        {
            // Returns a copy taken under the same lock the messenger adds under, so callers can
            // enumerate it while logging goes on.
            lock (this.messages)
                return this.messages.ToList();
        }

        /// <summary>
        /// Each call overwrites the same db.json, so a second call within one test starts from its
        /// own content alone.
        /// </summary>
        private void OpenDatabase(JObject content)
        {
            var path = Path.Combine(this.folder, "db.json");
            File.WriteAllText(path, content.ToString());
            // Points the process-wide store at the file; Table reads the results back from it.
            DataStore.Open(path);
        }

        /// <summary>
        /// Parses db.json afresh on each call, so it sees the store's writes; a table absent from
        /// the file gives an empty list.
        /// </summary>
        private List<JObject> Table(string name) => JObject.Parse(File.ReadAllText(Path.Combine(this.folder, "db.json")))[name]?.Cast<JObject>().ToList() ?? new List<JObject>();

        /// <summary>
        /// Sorted as release:key:closed strings, so the comparison does not depend on storage
        /// order.
        /// </summary>
        private IEnumerable<string> Issues() => this.Table("Issues").Select(i => $"{i["Release_Number"]}:{i["Issue_Key"]}:{i["Closed_Indicator"]}").OrderBy(s => s);

        private void WritePipeline(string name, params JObject[] stages)
        {
            // The .json suffix is added to the item path; Dispose removes the folder.
            var path = RaftFolder.GetItemPath("Pipeline", this.appId, name) + ".json";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JObject { ["Name"] = name, ["Stages"] = new JArray(stages) }.ToString());
        }

        /// <summary>
        /// Enumerable.Range(1, n) gives user1 to usern, and no users for 0. Each requirement is
        /// stored as persisted-object XML among the automatic approvals.
        /// </summary>
        private static JObject Stage(string name, int userApprovals = 0, params PromotionRequirement[] requirements) => new JObject
        {
            ["Name"] = name,
            ["Targets"] = new JArray(),
            ["Gate"] = new JObject
            {
                ["UserApprovals"] = new JArray(Enumerable.Range(1, userApprovals).Select(i => "user" + i)),
                ["AutomaticApprovals"] = new JArray(requirements.Select(r => Persistence.SerializeToPersistedObjectXml(r)))
            }
        };

        /// <summary>
        /// A null group is written as JSON null; applications built here are always active.
        /// </summary>
        private static JObject App(int id, string name, int? groupId) => new JObject { ["Application_Id"] = id, ["Application_Name"] = name, ["ApplicationGroup_Id"] = groupId, ["Active_Indicator"] = "Y" };

        private static JObject Group(int id, int? parentId) => new JObject { ["ApplicationGroup_Id"] = id, ["ApplicationGroup_Name"] = "Group " + id, ["Parent_ApplicationGroup_Id"] = parentId };

        private static JObject Occurrence(int id, string code, int appId) => new JObject { ["EventOccurence_Id"] = id, ["Event_Code"] = code, ["Occurence_Date"] = DateTime.UtcNow, ["Application_Id"] = appId };

        /// <summary>
        /// The listener object is stored as persisted-object XML; passing active as false writes N.
        /// </summary>
        private static JObject Listener(int id, EventListenerBase listener, bool active = true) => new JObject
        {
            ["EventListener_Id"] = id,
            ["EventListener_Configuration"] = Persistence.SerializeToPersistedObjectXml(listener),
            ["Owner_User_Name"] = "Admin",
            ["Active_Indicator"] = active ? "Y" : "N"
        };

        /// <summary>
        /// Every release uses the Main pipeline and is Active unless another status code is given.
        /// </summary>
        private static JObject Release(int id, int appId, string number, string status = "Active") => new JObject { ["Release_Id"] = id, ["Application_Id"] = appId, ["Release_Number"] = number, ["ReleaseStatus_Code"] = status, ["Pipeline_Name"] = "Main" };

        private static JObject Build(int id, int releaseId, string number, string pipeline) => new JObject { ["Build_Id"] = id, ["Release_Id"] = releaseId, ["Build_Number"] = number, ["BuildStatus_Code"] = "Active", ["Pipeline_Name"] = pipeline };

        /// <summary>
        /// The retention test varies CreatedOn_Date to make a policy due or not due.
        /// </summary>
        private static JObject Policy(int id, string type, DateTime created) => new JObject { ["RetentionPolicy_Id"] = id, ["PurgeType_Code"] = type, ["Active_Indicator"] = "Y", ["CreatedOn_Date"] = created };

        /// <summary>Holds the first thread that logs a message containing the text, until terminated.</summary>
        private sealed class HoldingMessenger : IMessenger
        {
            private readonly string text;
            /// <summary>
            /// Set only by Terminate; the held thread waits on it.
            /// </summary>
            private readonly ManualResetEventSlim released = new ManualResetEventSlim();

            public HoldingMessenger(string text) => this.text = text;

            /// <summary>
            /// Set when the first matching message arrives, which tells the test that the logging
            /// thread is now blocked.
            /// </summary>
            public ManualResetEventSlim Reached { get; } = new ManualResetEventSlim();

            public void Initialize()
            {
            }

            public void Message(IMessage message)
            {
                // Once Reached is set no later message blocks, so after Terminate the messenger,
                // which stays on the logger, lets everything through.
                if (!this.Reached.IsSet && message.Message.Contains(this.text))
                {
                    this.Reached.Set();
                    // Blocks the logging thread, and with it the code that logged, until
                    // Terminate.
                    this.released.Wait();
                }
            }

            public void Terminate() => this.released.Set();
        }

        private sealed class CapturingMessenger : IMessenger
        {
            /// <summary>
            /// Not readonly because Terminate clears it to stop capture.
            /// </summary>
            private List<LogMessageEventArgs> messages;

            public CapturingMessenger(List<LogMessageEventArgs> messages) => this.messages = messages;

            public void Initialize()
            {
            }

            public void Message(IMessage message)
            {
                // Read once into a local, so a Terminate between the null check and the Add cannot
                // leave a null to lock on.
                var list = this.messages;
                if (list != null)
                {
                    // Stored as LogMessageEventArgs, whose Level and Message the tests check,
                    // under the list lock that Messages also takes.
                    lock (list)
                        list.Add((LogMessageEventArgs)message);
                }
            }

            /// <summary>Stops capturing; the logger keeps the messenger, since others' messengers must stay.</summary>
            public void Terminate() => this.messages = null;
        }
    }
}
