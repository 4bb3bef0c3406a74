/*
 * Runs executions end to end against a seeded JSON store and raft files. Each test writes store
 * tables into its temporary folder, writes a pipeline and orchestration plans under the raft
 * folder for a random application id, then either creates and runs one execution with RunAsync or
 * lets the Server Checker and Execution Dispatcher runners run every pending one with
 * DispatchAllAsync. Outcomes are read back from the store: status code, run state, log entry texts
 * by level, promotion status and rows the run created. Runs that wake other runners install a
 * TaskRunnerManager in WebUtil's private static ExecuterManager property for their duration and
 * clear it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions;
using Xunit;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Tests
{
    /// <summary>
    /// Executions created by kind from a seeded store and a raft folder, run, and read back from the store:
    /// status code and log entries.
    /// </summary>
    [Collection("DataStore")]
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// Holds this test's store file; raft files live elsewhere and are removed by Dispose.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
        // A fresh application id keeps this test's raft files apart from any other's.
        private readonly int appId = new Random().Next(100000, 900000);

        public EngineTests() => Directory.CreateDirectory(this.dir);

        public void Dispose()
        {
            foreach (var type in new[] { "OrchestrationPlan", "Pipeline" })
            {
                // GetItemPath with a placeholder item name yields the folder for this type and
                // application id, which is removed whole.
                var folder = Path.GetDirectoryName(RaftFolder.GetItemPath(type, this.appId, "x"));
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            Directory.Delete(this.dir, true);
        }

        [Fact]
        public async Task Build_RunsThePlanOfItsStageTarget()
        {
            // A build execution of release 1.0 for environment 1, pipeline Main, stage
            // Integration, plan Deploy.
            this.Seed(this.Tables(BuildRow()));
            this.WritePipeline(Target("Integration", "Deploy"));
            // The lines are joined with newlines: $ReleaseNumber expands to the row's 1.0, the #
            // line logs nothing, and backtick-escaped quotes come out as plain quotes while the
            // backslash stays literal.
            this.WritePlan("Deploy", "Log-Information \"Deploying release $ReleaseNumber.\";", "# comment", "Log-Information \"done in C:\\work `\"x`\"\";");

            await RunAsync(1);

            Assert.Equal(ExecStatus.Normal, Status(1));
            Assert.Equal(new[] { "Deploying release 1.0.", "done in C:\\work \"x\"" }, Entries(1, Information));
        }

        [Theory]
        [InlineData("canceled", "Execution 1 (release 1.0) was canceled before the execution started.")]
        [InlineData("syntax", "Line 2: Expected ';' at the end of the statement.")]
        [InlineData("missing plan", "Could not find \"Missing\" plan specified in pipeline \"Main\" stage \"Integration\"")]
        [InlineData("missing stage", "Pipeline \"Main\" for execution 1 (release 1.0) does not have a pipeline stage \"Production\".")]
        [InlineData("missing pipeline", "Execution 1 (release 1.0) does not have a valid pipeline.")]
        [InlineData("no target", "Could not find a target matching the execution of the \"Deploy\" plan to the \"Testing\" environment")]
        public async Task Build_BadConfiguration_CompletesWithTheMessage(string problem, string message)
        {
            var row = BuildRow();
            // Each case changes one field of the row: canceling it, naming a plan only the
            // environment-less second target carries, naming a stage or pipeline that has no file,
            // or moving to environment 2, which has no Deploy target.
            switch (problem)
            {
                case "canceled": row["CanceledOn_Date"] = DateTime.UtcNow; break;
                case "missing plan": row["Plan_Name"] = "Missing"; row["Environment_Id"] = null; break;
                case "missing stage": row["PipelineStage_Name"] = "Production"; break;
                case "missing pipeline": row["Pipeline_Name"] = "Other"; break;
                case "no target": row["Environment_Id"] = 2; break;
            }
            this.Seed(this.Tables(row));
            // The second target has no environment and plan Missing, which the missing plan case
            // matches with its null Environment_Id.
            this.WritePipeline(Target("Integration", "Deploy"), Target(null, "Missing"));
            // Only the syntax case writes a second statement without its semicolon; the other
            // cases add an empty line.
            this.WritePlan("Deploy", "Log-Information \"one\";", problem == "syntax" ? "Log-Information \"two\"" : "");

            await RunAsync(1);

            // Every bad configuration still completes the execution, with Error status and the
            // message among its error entries.
            Assert.Equal(ExecStatus.Error, Status(1));
            Assert.Contains(Entries(1, Error), e => e.Contains(message));
        }

        /// <summary>The stored index wins; without one, environment and plan names match ignoring case.</summary>
        [Theory]
        [InlineData(1, "Integration", "t1")]
        [InlineData(null, "TESTING", "t1")]
        public async Task Build_ResolvesTheTarget(int? index, string environment, string server)
        {
            var row = BuildRow();
            row["PipelineStageTarget_Index"] = index;
            // Case one keeps environment 1 but stores index 1, which points at the second target;
            // case two has no index and environment 2.
            row["Environment_Id"] = environment == "Integration" ? 1 : 2;
            this.Seed(this.Tables(row));
            // Neither t0 nor t1 is in the store, so the server named in the resolve error shows
            // which target was chosen.
            this.WritePipeline(Target("Integration", "Deploy", "Selected", servers: new[] { "t0" }), Target("Testing", "DEPLOY", "Selected", servers: new[] { "t1" }));
            this.WritePlan("Deploy", "Log-Information \"run\";");

            await RunAsync(1);

            Assert.Equal(ExecStatus.Error, Status(1));
            // Both cases land on the second target: by stored index, or by matching TESTING and
            // DEPLOY against Testing and Deploy ignoring case.
            Assert.Contains($"Could not resolve server {server}", Entries(1, Error));
        }

        /// <summary>Each server context mode wraps the plan: servers come from the role, the pool's acquisition, the list or the environment.</summary>
        [Theory]
        [InlineData("Role", "web", "Cannot use server web1 because it is marked as inactive.")]
        [InlineData("Environment", null, "Cannot use server db1 because it is marked as inactive.")]
        [InlineData("Selected", null, "Server other not found.")]
        [InlineData("Pool", "Web,Db", "When using a Server Pool deployment target, there must be exactly one server role specified.")]
        public async Task Build_WrapsThePlanInTheServerContext(string mode, string roles, string message)
        {
            var tables = this.Tables(BuildRow());
            // Both servers are inactive. Role Web holds web1, Db holds db1, and environment 1
            // holds both.
            tables["Servers"] = new JArray(Server(2, "db1"), Server(1, "web1"));
            tables["ServerRoles"] = new JArray(new JObject { ["ServerRole_Id"] = 1, ["ServerRole_Name"] = "Web" }, new JObject { ["ServerRole_Id"] = 2, ["ServerRole_Name"] = "Db" });
            tables["ServerRoleServers"] = new JArray(new JObject { ["ServerRole_Id"] = 1, ["Server_Id"] = 1 }, new JObject { ["ServerRole_Id"] = 2, ["Server_Id"] = 2 });
            tables["ServerEnvironments"] = new JArray(new JObject { ["Environment_Id"] = 1, ["Server_Id"] = 1 }, new JObject { ["Environment_Id"] = 1, ["Server_Id"] = 2 });
            this.Seed(tables);
            // The Role case names web, which matches role Web ignoring case; the Pool case names
            // two roles; Selected names other, a server that is not in the store.
            this.WritePipeline(Target("Integration", "Deploy", mode, roles?.Split(','), new[] { "other" }));
            this.WritePlan("Deploy", "Log-Information \"run\";");

            await RunAsync(1);

            Assert.Equal(ExecStatus.Error, Status(1));
            Assert.Contains(message, Entries(1, Error));
            // The plan never runs: each mode fails while resolving its servers, before the plan
            // body.
            Assert.DoesNotContain("run", Entries(1, Information));
        }

        /// <summary>Named roles without servers in the environment leave the plan unwrapped.</summary>
        [Fact]
        public async Task Build_RoleWithoutServers_RunsThePlanUnwrapped()
        {
            this.Seed(this.Tables(BuildRow()));
            // No ServerRoles table is seeded, so role Web has no servers in the environment.
            this.WritePipeline(Target("Integration", "Deploy", "Role", new[] { "Web" }));
            // The backtick escapes the dollar sign, so $x holds the literal a$b; a warning entry
            // makes the status Warning.
            this.WritePlan("Deploy", "set $x = a`$b;", "Log-Warning \"got $x\";");

            await RunAsync(1);

            Assert.Equal(ExecStatus.Warning, Status(1));
            Assert.Contains("got a$b", Entries(1, Warning));
        }

        /// <summary>A successful run of the last stage completes the promotion and applies the pipeline's release options.</summary>
        [Fact]
        public async Task PipelineStage_LastStageCompletesThePromotionAndHandlesTheReleases()
        {
            this.Seed(new JObject
            {
                ["Applications"] = new JArray(new JObject { ["Application_Id"] = this.appId, ["Application_Name"] = "App" }),
                ["Releases"] = new JArray(
                    new JObject { ["Release_Id"] = 1, ["Application_Id"] = this.appId, ["Release_Number"] = "1.0.0", ["Release_Sequence"] = 1, ["ReleaseStatus_Code"] = "Active", ["Pipeline_Name"] = "Main" },
                    new JObject { ["Release_Id"] = 2, ["Application_Id"] = this.appId, ["Release_Number"] = "1.1.0", ["Release_Sequence"] = 2, ["ReleaseStatus_Code"] = "Active", ["Pipeline_Name"] = "Main" }),
                ["Builds"] = new JArray(new JObject { ["Build_Id"] = 1, ["Release_Id"] = 2, ["Build_Number"] = "1", ["BuildStatus_Code"] = "Active", ["Pipeline_Name"] = "Main" }),
                ["BuildPromotions"] = new JArray(new JObject { ["Promotion_Id"] = 1, ["Build_Id"] = 1, ["Pipeline_Name"] = "Main", ["PipelineStage_Name"] = "Production", ["PromotionStatus_Name"] = "Pending" }),
                ["Executions"] = new JArray(new JObject { ["Execution_Id"] = 1, ["ExecutionMode_Code"] = "P", ["ExecutionRunState_Code"] = "P", ["Application_Id"] = this.appId, ["Promotion_Id"] = 1, ["Pipeline_Name"] = "Main", ["PipelineStage_Name"] = "Production" })
            });
            // Production is the last stage and has no targets, so the stage run has nothing to
            // deploy.
            var pipeline = new JObject
            {
                ["Stages"] = new JArray(new JObject { ["Name"] = "Integration", ["Targets"] = new JArray() }, new JObject { ["Name"] = "Production", ["Targets"] = new JArray() }),
                ["PostDeploymentOptions"] = new JObject { ["DeployRelease"] = true, ["CancelReleases"] = true, ["CreateRelease"] = true }
            };
            this.WriteRaft("Pipeline", "Main.json", pipeline.ToString());

            // A completed promotion wakes the stage validator and the promotion dispatcher through the service's manager;
            // this one has no runners, so the wake-ups are only logged.
            await WithManagerAsync(new TaskRunnerManager(), () => RunAsync(1));

            Assert.Equal(ExecStatus.Normal, Status(1));
            Assert.Equal("Completed", (string)DB.Read(() => DB.Rows("BuildPromotions").Single()["PromotionStatus_Name"]));
            var releases = DB.Read(() => DB.Rows("Releases").Select(r => (string)r["Release_Number"] + ":" + (string)r["ReleaseStatus_Code"]).ToList());
            // The build's release 1.1.0 is marked deployed, the other active release 1.0.0 is
            // canceled, and a new release 1.1.1 is created active.
            Assert.Equal(new[] { "1.0.0:Canceled", "1.1.0:Deployed", "1.1.1:Active" }, releases);
        }

        /// <summary>The dispatcher begins each pending execution, creates it by kind, runs it and completes it with log entries.</summary>
        [Fact]
        public async Task Dispatcher_RunsPendingExecutionsOfEachKind()
        {
            var tables = this.Tables(BuildRow());
            var executions = (JArray)tables["Executions"];
            // The plan text is stored as base64 of its UTF-8 bytes, the form the store keeps byte
            // columns in.
            executions.Add(new JObject { ["Execution_Id"] = 2, ["ExecutionMode_Code"] = "L", ["ExecutionRunState_Code"] = "P", ["EventOccurrence_Id"] = 5, ["PlanText_Bytes"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("Log-Information \"heard\";")) });
            executions.Add(new JObject { ["Execution_Id"] = 3, ["ExecutionMode_Code"] = "T", ["ExecutionRunState_Code"] = "P", ["Application_Id"] = this.appId, ["Plan_Name"] = "Deploy", ["Webhook_Name"] = "hook" });
            executions.Add(new JObject { ["Execution_Id"] = 4, ["ExecutionMode_Code"] = "R", ["ExecutionRunState_Code"] = "P", ["RetentionPolicy_Id"] = 1, ["Simulation_Indicator"] = "Y" });
            // A stage execution for promotion 1 whose Integration stage has one target; running it
            // creates execution 8.
            executions.Add(new JObject { ["Execution_Id"] = 5, ["ExecutionMode_Code"] = "P", ["ExecutionRunState_Code"] = "P", ["Application_Id"] = this.appId, ["Promotion_Id"] = 1, ["Pipeline_Name"] = "Main", ["PipelineStage_Name"] = "Integration" });
            // A D-mode execution with no server; it completes with an error entry.
            executions.Add(new JObject { ["Execution_Id"] = 6, ["ExecutionMode_Code"] = "D", ["ExecutionRunState_Code"] = "P", ["Application_Id"] = this.appId });
            executions.Add(new JObject { ["Execution_Id"] = 7, ["ExecutionMode_Code"] = "M", ["ExecutionRunState_Code"] = "P", ["ExecutionType_Name"] = "Import", ["Execution_Configuration"] = "<Nothing />" });
            // The event occurrence ties the L-mode execution to the application.
            tables["EventOccurences"] = new JArray(new JObject { ["EventOccurence_Id"] = 5, ["Application_Id"] = this.appId });
            tables["RetentionPolicies"] = new JArray(new JObject { ["RetentionPolicy_Id"] = 1, ["PurgeType_Code"] = "Build", ["CreatedOn_Date"] = DateTime.UtcNow });
            tables["Releases"][0]["Pipeline_Name"] = "Main";
            tables["Builds"] = new JArray(new JObject { ["Build_Id"] = 1, ["Release_Id"] = 1, ["Application_Id"] = this.appId, ["Build_Number"] = "1" });
            tables["BuildPromotions"] = new JArray(new JObject { ["Promotion_Id"] = 1, ["Build_Id"] = 1, ["Pipeline_Name"] = "Main", ["PipelineStage_Name"] = "Integration", ["PromotionStatus_Name"] = "Pending" });
            this.Seed(tables);
            this.WritePipeline(Target("Integration", "Deploy"));
            this.WritePlan("Deploy", "Log-Information \"planned\";");

            await DispatchAllAsync();

            // The stage execution (5) deployed its one target through a build execution of its own (8).
            var ids = Enumerable.Range(1, 8).ToArray();
            // All eight, including the one created during dispatch, must end completed with at
            // least one log entry.
            Assert.All(ids, id => Assert.Equal("C", RunState(id)));
            Assert.All(ids, id => Assert.NotEmpty(Entries(id)));
            Assert.Equal(ExecStatus.Normal, Status(1));
            Assert.Contains("heard", Entries(2, Information));
            Assert.Contains("planned", Entries(3, Information));
            Assert.Equal(ExecStatus.Normal, Status(5));
            Assert.Contains("planned", Entries(8, Information));
            Assert.Contains("Execution does not have a target server.", Entries(6, Error));
        }

        /// <summary>
        /// Each target of a stage runs as a build execution of the promotion (the Selected one on its server); the
        /// promotion completes when every target succeeded and fails when one failed.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task PipelineStage_DeploysEachTargetAsABuildExecution(bool fails)
        {
            // A stage execution whose row names only the promotion; the stage comes from the
            // promotion row.
            var tables = this.Tables(new JObject { ["Execution_Id"] = 1, ["ExecutionMode_Code"] = "P", ["ExecutionRunState_Code"] = "P", ["Application_Id"] = this.appId, ["Promotion_Id"] = 1 });
            tables["Releases"][0]["Pipeline_Name"] = "Main";
            tables["Builds"] = new JArray(new JObject { ["Build_Id"] = 1, ["Release_Id"] = 1, ["Build_Number"] = "1", ["BuildStatus_Code"] = "Active" });
            tables["BuildPromotions"] = new JArray(new JObject { ["Promotion_Id"] = 1, ["Build_Id"] = 1, ["PipelineStage_Name"] = "Integration", ["PromotionStatus_Name"] = "Pending" });
            // Server 7 is active, so the Selected target on it can run.
            tables["Servers"] = new JArray(Server(7, "here", active: true));
            // A deployment variable of the stage execution, a build variable and a release variable.
            tables["VariableValues"] = new JArray(new[] { ("Execution_Id", "Color", "green"), ("Build_Id", "Commit", "abc"), ("Release_Id", "Channel", "beta") }
                .Select(v => new JObject { [v.Item1] = 1, ["Variable_Name"] = v.Item2, ["ValueType_Code"] = "S", ["Variable_Value"] = Encoding.UTF8.GetBytes(v.Item3) }));
            this.Seed(tables);
            // The second target's environment is lowercase testing; it resolves to Testing, id 2.
            this.WritePipeline(Target("Integration", "Deploy"), Target("testing", "Remote", "Selected", servers: new[] { "here" }));
            this.WritePlan("Deploy", fails ? "Log-Error \"broken\";" : "Log-Information \"first\";");
            this.WritePlan("Remote", "Log-Information \"on $ServerId color=$Color commit=$Commit channel=$Channel\";");

            await DispatchAllAsync();

            Assert.Equal(fails ? "Failed" : "Completed", (string)DB.Read(() => DB.Rows("BuildPromotions").Single()["PromotionStatus_Name"]));
            Assert.Equal(fails ? ExecStatus.Error : ExecStatus.Normal, Status(1));
            // The first target runs as build execution 2 with target index 0 in environment 1.
            Assert.Equal("B:0:1", $"{Execution(2)["ExecutionMode_Code"]}:{Execution(2)["PipelineStageTarget_Index"]}:{Execution(2)["Environment_Id"]}");
            if (!fails)
            {
                // Only checked on success: the second target runs as execution 3 with target index
                // 1 in environment 2.
                Assert.Equal("B:1:2", $"{Execution(3)["ExecutionMode_Code"]}:{Execution(3)["PipelineStageTarget_Index"]}:{Execution(3)["Environment_Id"]}");
                // The remote plan sees server 7 and the variables of all three scopes.
                Assert.Equal(new[] { "on 7 color=green commit=abc channel=beta" }, Entries(3, Information));
            }
        }

        /// <summary>A pool target runs its plan on a server it acquires from the role's servers; the dispatcher frees the server when the execution ends.</summary>
        [Fact]
        public async Task Build_PoolTargetRunsOnAnAcquiredServerThatIsFreedAfterwards()
        {
            var tables = this.Tables(BuildRow());
            // Both servers are active and in role Web, the role the pool target names.
            tables["Servers"] = new JArray(Server(3, "web1", active: true), Server(4, "web2", active: true));
            tables["ServerRoles"] = new JArray(new JObject { ["ServerRole_Id"] = 1, ["ServerRole_Name"] = "Web" });
            tables["ServerRoleServers"] = new JArray(new JObject { ["ServerRole_Id"] = 1, ["Server_Id"] = 3 }, new JObject { ["ServerRole_Id"] = 1, ["Server_Id"] = 4 });
            this.Seed(tables);
            this.WritePipeline(Target("Integration", "Deploy", "Pool", new[] { "web" }));
            this.WritePlan("Deploy", "Log-Information \"on $ServerId\";");

            await DispatchAllAsync();

            Assert.Equal(ExecStatus.Normal, Status(1));
            // Server 3 is the one acquired for the run.
            Assert.Contains("on 3", Entries(1, Information));
            // Acquiring again under execution 99 returns server 3, which shows it was freed.
            // ServerPools is static, so the test releases it again to keep other tests clean.
            Assert.Equal(3, await ServerPools.AcquireServerAsync(1, 99, default));
            ServerPools.ReleaseServers(99);
        }

        /// <summary>
        /// A trigger without a plan creates a build of the newest active release with the trigger's variables and
        /// deploys it to the first stage; without an active release it fails.
        /// </summary>
        [Theory]
        [InlineData("Active")]
        [InlineData("Deployed")]
        public async Task BuildTrigger_WithoutAPlanCreatesABuildAndDeploysIt(string releaseStatus)
        {
            var tables = this.Tables(new JObject { ["Execution_Id"] = 1, ["ExecutionMode_Code"] = "T", ["ExecutionRunState_Code"] = "P", ["Application_Id"] = this.appId, ["Webhook_Name"] = "hook" });
            // Both releases carry the theory's status; release 2 has the higher sequence.
            tables["Releases"] = new JArray(
                new JObject { ["Release_Id"] = 1, ["Application_Id"] = this.appId, ["Release_Number"] = "1.0", ["Release_Sequence"] = 1, ["ReleaseStatus_Code"] = releaseStatus, ["Pipeline_Name"] = "Main" },
                new JObject { ["Release_Id"] = 2, ["Application_Id"] = this.appId, ["Release_Number"] = "2.0", ["Release_Sequence"] = 2, ["ReleaseStatus_Code"] = releaseStatus, ["Pipeline_Name"] = "Main" });
            tables["Builds"] = new JArray(new JObject { ["Build_Id"] = 1, ["Release_Id"] = 2, ["Build_Number"] = "4", ["BuildStatus_Code"] = "Active" });
            // The trigger's variable, which the new build must receive.
            tables["VariableValues"] = new JArray(new JObject { ["Execution_Id"] = 1, ["Variable_Name"] = "CommitHash", ["ValueType_Code"] = "S", ["Variable_Value"] = Encoding.UTF8.GetBytes("abc123") });
            this.Seed(tables);
            this.WritePipeline(Target("Integration", "Deploy"));
            this.WritePlan("Deploy", "Log-Information \"deployed $ReleaseNumber $CommitHash\";");

            await DispatchAllAsync();

            if (releaseStatus != "Active")
            {
                // Without an active release the trigger logs only this one error.
                Assert.Equal(new[] { "App has no active release." }, Entries(1, Error));
            }
            else
            {
                Assert.Empty(Entries(1, Error));
                var build = DB.Read(() => DB.Rows("Builds").Single(b => (int)b["Build_Id"] == 2));
                // The build goes to release 2, the newest active one, and gets number 5, after its
                // existing build 4.
                Assert.Equal("2:5", $"{build["Release_Id"]}:{build["Build_Number"]}");
                Assert.Equal("abc123", Encoding.UTF8.GetString((byte[])DB.Read(() => DB.Rows("VariableValues").Single(v => (int?)v["Build_Id"] == 2))["Variable_Value"]));
                // The trigger creates promotion execution 2, which deploys through build execution
                // 3.
                Assert.Equal(new[] { "P", "B" }, new[] { 2, 3 }.Select(id => (string)Execution(id)["ExecutionMode_Code"]));
                Assert.Equal(new[] { "deployed 2.0 abc123" }, Entries(3, Information));
            }
        }

        /// <summary>Runs with the manager as the service's own (what WebUtil wakes runners through), then without one.</summary>
        private static async Task WithManagerAsync(TaskRunnerManager manager, Func<Task> run)
        {
            // Set through reflection because the property is private; the setter takes null as the
            // target because the property is static.
            var managerProperty = typeof(WebUtil).GetProperty("ExecuterManager", BindingFlags.NonPublic | BindingFlags.Static);
            managerProperty.SetValue(null, manager);
            try
            {
                await run();
            }
            finally
            {
                // Cleared in finally, so a failing run does not leave the manager for later tests.
                managerProperty.SetValue(null, null);
            }
        }

        /// <summary>
        /// The dispatcher runs only after extension initialization has finished.
        /// </summary>
        private static Task ExtensionsManagerReady() => ExtensionsManager.WaitForInitializationAsync();

        /// <summary>A Server Checker pass (so servers can be used), then the dispatcher, until every execution in the store has completed and its subtask ended.</summary>
        private static async Task DispatchAllAsync()
        {
            var manager = new TaskRunnerManager(new ServerCheckerRunner(), new ExecutionDispatcherRunner());
            await WithManagerAsync(manager, async () =>
            {
                await ExtensionsManagerReady();
                // The Server Checker runs first, so servers are marked usable before the
                // dispatcher picks up executions.
                await manager.RunOnceAsync("Server Checker", null);
                await manager.RunOnceAsync("Execution Dispatcher", null);

                // An execution's subtask goes on after its row is completed (the promotion, the runners it wakes).
                for (int i = 0; i < 300 && (DB.Read(() => DB.Rows("Executions").Any(e => (string)e["ExecutionRunState_Code"] != "C")) || manager.GetStatus().Any(s => s.Subtasks.Count > 0)); i++)
                    await Task.Delay(100);
            });
        }

        private static class ExecStatus
        {
            /// <summary>
            /// Execution status codes as the store holds them.
            /// </summary>
            public const string Normal = "N", Warning = "W", Error = "E";
        }

        /// <summary>
        /// A pending build execution of release 1.0 in environment 1, for stage Integration of
        /// pipeline Main, running plan Deploy.
        /// </summary>
        private JObject BuildRow() => new JObject
        {
            ["Execution_Id"] = 1,
            ["ExecutionMode_Code"] = "B",
            ["ExecutionRunState_Code"] = "P",
            ["Application_Id"] = this.appId,
            ["Release_Id"] = 1,
            ["Release_Number"] = "1.0",
            ["Environment_Id"] = 1,
            ["Pipeline_Name"] = "Main",
            ["PipelineStage_Name"] = "Integration",
            ["Plan_Name"] = "Deploy"
        };

        /// <summary>
        /// The smallest store an execution runs against: one application, one release, environments
        /// Integration (1) and Testing (2), and the given execution.
        /// </summary>
        private JObject Tables(JObject execution) => new JObject
        {
            ["Applications"] = new JArray(new JObject { ["Application_Id"] = this.appId, ["Application_Name"] = "App" }),
            ["Releases"] = new JArray(new JObject { ["Release_Id"] = 1, ["Application_Id"] = this.appId, ["Release_Number"] = "1.0" }),
            ["Environments"] = new JArray(new JObject { ["Environment_Id"] = 1, ["Environment_Name"] = "Integration" }, new JObject { ["Environment_Id"] = 2, ["Environment_Name"] = "Testing" }),
            ["Executions"] = new JArray(execution)
        };

        /// <summary>
        /// Servers are inactive unless asked for, which several tests rely on for their errors.
        /// </summary>
        private static JObject Server(int id, string name, bool active = false) => new JObject { ["Server_Id"] = id, ["Server_Name"] = name, ["ServerType_Code"] = "S", ["Active_Indicator"] = active ? "Y" : "N" };

        /// <summary>
        /// A pipeline target with server context None unless given; missing role and server lists
        /// become empty arrays.
        /// </summary>
        private static JObject Target(string environment, string plan, string mode = "None", string[] roles = null, string[] servers = null) => new JObject
        {
            ["EnvironmentName"] = environment,
            ["PlanName"] = plan,
            ["DefaultServerContext"] = mode,
            ["ServerRoleNames"] = new JArray(roles ?? new string[0]),
            ["ServerNames"] = new JArray(servers ?? new string[0])
        };

        private void WritePipeline(params JObject[] targets)
        {
            // Always pipeline Main with its single stage Integration.
            var pipeline = new JObject { ["Stages"] = new JArray(new JObject { ["Name"] = "Integration", ["Targets"] = new JArray(targets) }) };
            this.WriteRaft("Pipeline", "Main.json", pipeline.ToString());
        }

        /// <summary>
        /// Plans are .otter raft items, their lines joined with newline characters.
        /// </summary>
        private void WritePlan(string name, params string[] lines) => this.WriteRaft("OrchestrationPlan", name + ".otter", string.Join("\n", lines));

        private void WriteRaft(string type, string file, string text)
        {
            // The item path is keyed by application id, so each test's random appId keeps its
            // files apart.
            var path = RaftFolder.GetItemPath(type, this.appId, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private void Seed(JObject tables)
        {
            var path = Path.Combine(this.dir, "store.json");
            File.WriteAllText(path, tables.ToString());
            // Points the process-wide store at this test's file.
            DataStore.Open(path);
        }

        private static async Task RunAsync(int executionId)
        {
            // Reads the execution row back through the context and lets CreateAsync build the
            // execution for its mode; the using block disposes it after the run.
            var row = await new DB.Context().Executions_GetExecutionAsync(executionId);
            using (var execution = await ActiveExecution.CreateAsync(row))
                await execution.ExecuteAsync();
        }

        /// <summary>
        /// The first row with the id; tests call it after the run has written the status and run
        /// state.
        /// </summary>
        private static JObject Execution(int id) => DB.Read(() => DB.Rows("Executions").First(e => (int)e["Execution_Id"] == id));
        private static string Status(int id) => (string)Execution(id)["ExecutionStatus_Code"];
        private static string RunState(int id) => (string)Execution(id)["ExecutionRunState_Code"];

        /// <summary>
        /// Log levels as stored in LogEntry_Level.
        /// </summary>
        private const int Information = 1, Warning = 2, Error = 3;

        /// <summary>The texts of the execution's log entries, of one level or of all.</summary>
        private static List<string> Entries(int id, int? level = null) => DB.Read(() => DB.Rows("ExecutionLogEntries")
            .Where(e => (int)e["Execution_Id"] == id && (level == null || (int)e["LogEntry_Level"] == level))
            .Select(e => (string)e["LogEntry_Text"])
            .ToList());
    }
}
