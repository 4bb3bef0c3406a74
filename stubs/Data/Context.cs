// Stand-in for the outside database access layer (Privobex.BuildMaster.Data.DB.Context): a connection with its transaction, and the instance procedures over the JSON data store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>
        /// A connection. Writes are saved as they happen; between BeginTransaction and CommitTransaction they are kept
        /// in memory and undone by RollbackTransaction or by disposing without commit.
        /// </summary>
        public sealed class Context : IDisposable
        {
            private List<Action> undo;

            /// <summary>
            /// The argument-less and forLongRunning constructors set up nothing in this stub: no
            /// database connection is opened, and both constructors give the same empty context.
            /// </summary>
            public Context()
            {
            }

            /// <summary>
            /// forLongRunning is ignored in this stub, so whatever longer-running setting the data
            /// layer would pick for it has no effect here; Timeout is also never read.
            /// </summary>
            public Context(bool forLongRunning)
            {
            }

            /// <summary>Command timeout in seconds (nothing here takes that long).</summary>
            public int Timeout { get; set; }

            /// <summary>
            /// While a transaction is open, each write made through this context records its
            /// inverse here. Outside a transaction the list is null and writes are saved at once,
            /// with nothing to undo.
            /// </summary>
            internal void Undo(Action action) => this.undo?.Add(action);

            public void BeginTransaction()
            {
                if (this.undo != null)
                    return;
                Read(() =>
                {
                    DataStore.Current.BeginTransaction();
                    return this.undo = new List<Action>();
                });
            }

            public void CommitTransaction()
            {
                if (this.undo == null)
                    return;
                Read(() =>
                {
                    this.undo = null;
                    DataStore.Current.EndTransaction();
                    return 0;
                });
            }

            public void RollbackTransaction()
            {
                if (this.undo == null)
                    return;
                Read(() =>
                {
                    var actions = this.undo;
                    this.undo = null;
                    // Rollback in this stub replays the recorded inverse actions newest first
                    // against the in-memory store, rather than handing the rollback to a database.
                    // The order matters: a row set twice is restored to the value it held before
                    // the first change.
                    for (int i = actions.Count - 1; i >= 0; i--)
                        actions[i]();
                    DataStore.Current.EndTransaction();
                    return 0;
                });
            }

            public void Dispose() => this.RollbackTransaction();

            #region Configuration, applications, servers
            public List<ConfigurationValues> Configuration_GetValues() => DB.Configuration_GetValues();

            public IEnumerable<ApplicationGroups> ApplicationGroups_GetApplicationGroups() => Read(() => Rows("ApplicationGroups").As<ApplicationGroups>());

            /// <summary>
            /// This and the other async procedures here contain no await, so they run synchronously
            /// on the calling thread and return an already completed Task, unlike a call that waits
            /// on a database.
            /// </summary>
            public async Task<IEnumerable<ApplicationGroups>> ApplicationGroups_GetApplicationGroupsAsync() => this.ApplicationGroups_GetApplicationGroups();

            public IEnumerable<ServerRoles> ServerRoles_GetServerRoles() => Read(() => Rows("ServerRoles").As<ServerRoles>());

            /// <summary>Servers in the role, and in the environment when one is given.</summary>
            public Outputs.ServerList Servers_SearchServers(int serverRoleId, int? environmentId)
            {
                return Read(() =>
                {
                    var inRole = Rows("ServerRoleServers").Where(l => (int?)l["ServerRole_Id"] == serverRoleId).Select(l => (int?)l["Server_Id"]).ToHashSet();
                    var inEnvironment = Rows("ServerEnvironments").Where(l => (int?)l["Environment_Id"] == environmentId).Select(l => (int?)l["Server_Id"]).ToHashSet();
                    return new Outputs.ServerList { Servers = Rows("Servers").Where(s => inRole.Contains((int?)s["Server_Id"]) && (environmentId == null || inEnvironment.Contains((int?)s["Server_Id"]))).As<Servers>() };
                });
            }

            public async Task Servers_SetAllUnknownAsync() => Write(() => Rows("Servers").ToList().ForEach(s => Set(this, s, "ServerStatus_Code", ServerStatus.Unknown)));

            /// <summary>
            /// includeInactive is ignored in this stub: only rows whose Active_Indicator is set
            /// come back, even when true is passed.
            /// </summary>
            public async Task<IEnumerable<Servers>> Servers_GetServersAsync(bool includeInactive) => Read(() => Rows("Servers").Where(s => YN(s, "Active_Indicator")).As<Servers>());

            public async Task Servers_UpdateServerStatusAsync(int serverId, string serverStatusCode, string agentVersion = null)
            {
                Write(() =>
                {
                    var server = ById("Servers", "Server_Id", serverId) ?? throw new InvalidOperationException($"Server {serverId} does not exist.");
                    Set(this, server, "ServerStatus_Code", serverStatusCode);
                    if (agentVersion != null)
                        Set(this, server, "Agent_Version", agentVersion);
                });
            }

            public async Task<Outputs.ServerList> Servers_GetServerAsync(int? serverId) => Read(() => new Outputs.ServerList { Servers = Rows("Servers").Where(s => (int?)s["Server_Id"] == serverId).As<Servers>() });

            public async Task<Servers> Servers_GetServerByNameAsync(string serverName) => Read(() => One<Servers>(Rows("Servers").FirstOrDefault(s => Match(s, "Server_Name", serverName))));

            public async Task<IEnumerable<Environments_Extended>> Environments_GetEnvironmentsAsync(int? environmentId) => Read(() => Rows("Environments").Where(e => Match(e, "Environment_Id", environmentId)).As<Environments_Extended>());

            public async Task<Outputs.EnvironmentDetail> Environments_GetEnvironmentAsync(int environmentId) => DB.Environments_GetEnvironment(environmentId);
            #endregion

            #region Executions
            /// <summary>Executions left executing (by a stopped service) are completed with Error.</summary>
            public async Task Executions_FailExecutingPlansAsync()
            {
                foreach (var id in Read(() => Rows("Executions").Where(e => Match(e, "ExecutionRunState_Code", ExecutionRunState.Executing)).Select(e => (int)e["Execution_Id"]).ToList()))
                    CompleteExecution(this, id, ExecutionStatus.Error);
            }

            /// <summary>Pending executions, and executing ones that were canceled.</summary>
            public async Task<IList<Executions_Extended>> Executions_GetExecutionsToExecuteOrCancelAsync()
            {
                return Read(() => Rows("Executions")
                    .Where(e => Match(e, "ExecutionRunState_Code", ExecutionRunState.Pending) || (Match(e, "ExecutionRunState_Code", ExecutionRunState.Executing) && e["CanceledOn_Date"]?.Type is JTokenType.Date or JTokenType.String))
                    .OrderBy(e => (int)e["Execution_Id"])
                    .As<Executions_Extended>());
            }

            public async Task Executions_BeginExecutionAsync(int executionId)
            {
                Write(() =>
                {
                    var exec = ById("Executions", "Execution_Id", executionId) ?? throw new InvalidOperationException($"Execution {executionId} does not exist.");
                    Set(this, exec, "ExecutionRunState_Code", ExecutionRunState.Executing);
                    Set(this, exec, "Start_Date", DateTime.UtcNow);
                });
            }

            public async Task Executions_CompleteExecutionAsync(int executionId, string executionStatusCode = null) => CompleteExecution(this, executionId, executionStatusCode);

            public async Task<Executions_Extended> Executions_GetExecutionAsync(int executionId) => Execution<Executions_Extended>(executionId, null);

            public async Task<int?> Executions_CreateLogScopeAsync(int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startedOn) => CreateLogScope(this, executionId, scopeName, parentScopeSequence, startedOn);

            public async Task Executions_AddLogEntryAsync(int executionId, int scopeSequence, int level, byte[] message, DateTime loggedOn) => AddLogEntry(this, executionId, scopeSequence, level, message, loggedOn);

            public async Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int executionId) => Execution<PipelineStageTargetExecutions_Extended>(executionId, ExecutionMode.Build);

            public async Task<BuildTriggerExecutions_Extended> Executions_GetBuildTriggerExecutionAsync(int executionId) => Execution<BuildTriggerExecutions_Extended>(executionId, ExecutionMode.BuildTrigger);

            public async Task<EventListenerExecutions_Extended> Executions_GetEventListenerExecutionAsync(int executionId) => Execution<EventListenerExecutions_Extended>(executionId, ExecutionMode.EventListener);

            public async Task<RetentionPolicyExecutions> Executions_GetRetentionPolicyExecutionAsync(int executionId) => Execution<RetentionPolicyExecutions>(executionId, ExecutionMode.RetentionPolicy);

            public async Task<PipelineStageDeploymentExecutions_Extended> Executions_GetPipelineStageDeploymentExecutionAsync(int executionId) => Execution<PipelineStageDeploymentExecutions_Extended>(executionId, ExecutionMode.PipelineStage);

            public async Task<int?> Executions_CreateRetentionPolicyExecutionAsync(int retentionPolicyId, bool simulation)
            {
                return Write(() => CreateExecution(this, ExecutionMode.RetentionPolicy, new JObject { ["RetentionPolicy_Id"] = retentionPolicyId, ["Simulation_Indicator"] = ((YNIndicator)simulation).ToString() }));
            }

            /// <summary>
            /// Queues the build execution of a promotion's target: the plan, in the environment, for the stage target at
            /// the index, with a copy of the stage execution's deployment variables.
            /// </summary>
            public async Task<int> Executions_CreateBuildExecutionAsync(int promotionId, string planName, int? environmentId, int pipelineStageTargetIndex, int stageExecutionId)
            {
                return Write(() =>
                {
                    int executionId = CreateExecution(this, ExecutionMode.Build, new JObject
                    {
                        ["Promotion_Id"] = promotionId,
                        ["Build_Id"] = ById("BuildPromotions", "Promotion_Id", promotionId)?["Build_Id"],
                        ["Plan_Name"] = planName,
                        ["Environment_Id"] = environmentId,
                        ["PipelineStageTarget_Index"] = pipelineStageTargetIndex
                    });
                    foreach (var variable in Rows("VariableValues").Where(v => (int?)v["Execution_Id"] == stageExecutionId))
                    {
                        var copy = (JObject)variable.DeepClone();
                        copy["Execution_Id"] = executionId;
                        Insert(this, "VariableValues", null, copy);
                    }
                    return executionId;
                });
            }

            public async Task<int?> Executions_CreateBuildTriggerExecutionAsync(string planName, int? applicationId, int repositoryMonitorId)
            {
                return Write(() => CreateExecution(this, ExecutionMode.BuildTrigger, new JObject { ["Plan_Name"] = planName, ["Application_Id"] = applicationId, ["RepositoryMonitor_Id"] = repositoryMonitorId }));
            }

            /// <summary>
            /// Completed system executions (retention policy, build trigger, manual) are purged, all but the newest
            /// keepCount of each kind, with their logs and variables.
            /// </summary>
            public async Task Executions_PurgeSystemExecutionsAsync(int keepCount)
            {
                Write(() =>
                {
                    var ids = Rows("Executions")
                        .Where(e => Match(e, "ExecutionRunState_Code", ExecutionRunState.Completed))
                        .Where(e => new[] { ExecutionMode.RetentionPolicy, ExecutionMode.BuildTrigger, ExecutionMode.Manual }.Any(m => Match(e, "ExecutionMode_Code", m)))
                        .GroupBy(e => ((string)e["ExecutionMode_Code"]).ToUpperInvariant())
                        .SelectMany(g => g.OrderByDescending(e => (int)e["Execution_Id"]).Skip(Math.Max(keepCount, 0)))
                        .Select(e => (int)e["Execution_Id"])
                        .ToHashSet();
                    DeleteExecutions(this, ids);
                });
            }

            public async Task Variables_CreateDeploymentVariableAsync(int executionId, string variableName, string valueTypeCode, byte[] value, bool sensitive, bool evaluate)
            {
                Write(() => Insert(this, "VariableValues", null, new JObject
                {
                    ["Execution_Id"] = executionId,
                    ["Variable_Name"] = variableName,
                    ["ValueType_Code"] = valueTypeCode,
                    ["Variable_Value"] = value,
                    ["Sensitive_Indicator"] = ((YNIndicator)sensitive).ToString(),
                    ["Evaluate_Indicator"] = ((YNIndicator)evaluate).ToString()
                }));
            }

            public async Task<IEnumerable<VariableValues>> Variables_GetDeploymentVariablesAsync(int executionId) => Read(() => Rows("VariableValues").Where(v => (int?)v["Execution_Id"] == executionId).As<VariableValues>());

            public async Task<IEnumerable<VariableValues>> Variables_GetReleaseVariablesAsync(int releaseId) => Read(() => Rows("VariableValues").Where(v => (int?)v["Release_Id"] == releaseId).As<VariableValues>());
            #endregion

            #region Events and listeners
            /// <summary>Newest first; only those after afterOccurrenceId, at most take.</summary>
            public async Task<IList<EventOccurences_Extended>> Events_GetEventOccurrencesAsync(string eventCode, int? take, int? afterOccurrenceId)
            {
                return Read(() => Rows("EventOccurences")
                    .Where(o => Match(o, "Event_Code", eventCode) && (afterOccurrenceId == null || (int)o["EventOccurence_Id"] > afterOccurrenceId))
                    .OrderByDescending(o => (int)o["EventOccurence_Id"])
                    .Take(take ?? int.MaxValue)
                    .Select(o => Join(o, ApplicationJ((int?)o["Application_Id"])))
                    .As<EventOccurences_Extended>());
            }

            public async Task<Outputs.EventOccurrence> Events_GetEventOccurrenceAsync(int eventOccurrenceId) => DB.Events_GetEventOccurrence(eventOccurrenceId);

            public async Task<Outputs.EventListenerSet> EventListeners_GetEventListenersAsync(int? eventListenerId)
            {
                return Read(() => new Outputs.EventListenerSet
                {
                    EventListeners = Rows("EventListeners").Where(l => Match(l, "EventListener_Id", eventListenerId)).As<EventListeners>(),
                    EventListenerStages = Rows("EventListenerStages").Where(l => Match(l, "EventListener_Id", eventListenerId)).As<EventListenerStages>(),
                    EventListenerApplications = Rows("EventListenerApplications").Where(l => Match(l, "EventListener_Id", eventListenerId)).As<EventListenerApplications>(),
                    EventListenerApplicationGroups = Rows("EventListenerApplicationGroups").Where(l => Match(l, "EventListener_Id", eventListenerId)).As<EventListenerApplicationGroups>()
                });
            }
            #endregion

            #region Releases, builds, promotions
            public async Task<Releases_Slim> Releases_GetReleaseSlimAsync(int? applicationId, string releaseNumber) => Read(() => One<Releases_Slim>(ReleaseJ(Rows("Releases").FirstOrDefault(r => (int?)r["Application_Id"] == applicationId && Match(r, "Release_Number", releaseNumber ?? "")))));

            public async Task<Releases_Slim> Releases_GetReleaseSlimByIdAsync(int? releaseId) => Read(() => One<Releases_Slim>(ReleaseJ(ById("Releases", "Release_Id", releaseId))));

            public async Task<IEnumerable<Releases_Slim>> Releases_GetReleasesSlimAsync(int? applicationId, string releaseStatusCode) => Read(() => Rows("Releases").Where(r => Match(r, "Application_Id", applicationId) && Match(r, "ReleaseStatus_Code", releaseStatusCode)).Select(ReleaseJ).As<Releases_Slim>());

            public async Task Releases_CancelReleaseAsync(int applicationId, string releaseNumber)
            {
                Write(() => Rows("Releases").Where(r => (int?)r["Application_Id"] == applicationId && Match(r, "Release_Number", releaseNumber)).ToList().ForEach(r => Set(this, r, "ReleaseStatus_Code", ReleaseStatus.Canceled)));
            }

            public async Task<IEnumerable<ReleaseDeployables>> Releases_GetReleaseDeployablesAsync(int? applicationId, int? releaseId)
            {
                return Read(() =>
                {
                    var releases = Rows("Releases").Where(r => Match(r, "Application_Id", applicationId) && Match(r, "Release_Id", releaseId)).Select(r => (int?)r["Release_Id"]).ToHashSet();
                    return Rows("ReleaseDeployables").Where(d => releases.Contains((int?)d["Release_Id"])).As<ReleaseDeployables>();
                });
            }

            public List<Builds_Slim> Builds_GetBuilds(int? applicationId, string releaseNumber, string buildStatusCode, int? releaseId) => Read(() => Builds(applicationId, releaseNumber, buildStatusCode, releaseId).As<Builds_Slim>());

            public async Task<IEnumerable<Builds_Slim>> Builds_GetBuildsSlimAsync(int? applicationId, string releaseNumber, string buildStatusCode, int? releaseId) => this.Builds_GetBuilds(applicationId, releaseNumber, buildStatusCode, releaseId);

            public async Task<Builds_Slim> Builds_GetBuildSlimByIdAsync(int buildId) => Read(() => One<Builds_Slim>(BuildJ(ById("Builds", "Build_Id", buildId))));

            public async Task<Builds_Slim> Builds_GetBuildSlimAsync(int? applicationId, string releaseNumber, string buildNumber)
            {
                return Read(() => One<Builds_Slim>(Builds(applicationId, releaseNumber ?? "", null, null).FirstOrDefault(b => Match(b, "Build_Number", buildNumber ?? ""))));
            }

            /// <summary>Marks the build deployed, and its release deployed with it.</summary>
            public async Task Builds_DeployBuildAsync(int buildId)
            {
                Write(() =>
                {
                    var build = ById("Builds", "Build_Id", buildId) ?? throw new InvalidOperationException($"Build {buildId} does not exist.");
                    Set(this, build, "BuildStatus_Code", BuildStatus.Deployed);
                    var release = ById("Releases", "Release_Id", (int?)build["Release_Id"]);
                    if (release != null)
                    {
                        Set(this, release, "ReleaseStatus_Code", ReleaseStatus.Deployed);
                        Set(this, release, "Deployed_Build_Id", buildId);
                    }
                });
            }

            public async Task<IEnumerable<BuildPromotions_Extended>> Builds_GetPromotionsAsync(int? applicationId, string releaseNumber, string buildNumber)
            {
                return Read(() => Rows("BuildPromotions").Select(PromotionJ)
                    .Where(p => Match(p, "Application_Id", applicationId) && Match(p, "Release_Number", releaseNumber) && Match(p, "Build_Number", buildNumber))
                    .OrderBy(p => (int)p["Promotion_Id"])
                    .As<BuildPromotions_Extended>());
            }

            public async Task<BuildPromotions_Extended> Builds_GetPromotionAsync(int promotionId) => Read(() => One<BuildPromotions_Extended>(PromotionJ(ById("BuildPromotions", "Promotion_Id", promotionId))));

            public async Task Builds_CompletePromotionAsync(int promotionId, string promotionStatus)
            {
                Write(() =>
                {
                    var promotion = ById("BuildPromotions", "Promotion_Id", promotionId) ?? throw new InvalidOperationException($"Promotion {promotionId} does not exist.");
                    Set(this, promotion, "PromotionStatus_Name", promotionStatus);
                    Set(this, promotion, "Completed_Date", DateTime.UtcNow);
                });
            }

            /// <summary>Records (replaces) the status of an automatic promotion requirement for a build and stage.</summary>
            public async Task Promotions_SetAutomaticRequirementStatusAsync(int requirementId, int applicationId, string releaseNumber, string buildNumber, string pipelineStageName, bool notPassed, bool failed, string message)
            {
                var row = new JObject
                {
                    ["Requirement_Id"] = requirementId,
                    ["Application_Id"] = applicationId,
                    ["Release_Number"] = releaseNumber,
                    ["Build_Number"] = buildNumber,
                    ["PipelineStage_Name"] = pipelineStageName
                };
                Write(() =>
                {
                    Delete(this, "PromotionRequirementStatuses", r => row.Properties().All(c => Match(r, c.Name, (string)c.Value)));
                    row["NotPassed_Indicator"] = ((YNIndicator)notPassed).ToString();
                    row["Failed_Indicator"] = ((YNIndicator)failed).ToString();
                    row["Status_Message"] = message;
                    row["Checked_Date"] = DateTime.UtcNow;
                    return Insert(this, "PromotionRequirementStatuses", null, row);
                });
            }

            /// <summary>Scheduled promotions due by the given time (all when null), oldest first.</summary>
            public async Task<IList<ScheduledPromotions_Extended>> Promotions_GetScheduledAsync(int? applicationId, int? releaseId, int? buildId, string pipelineStageName, DateTime? dueBy)
            {
                return Read(() => Rows("ScheduledPromotions")
                    .Where(s => dueBy == null || (DateTime?)s["Scheduled_Date"] <= dueBy)
                    .Select(s => Join(s, BuildJ(ById("Builds", "Build_Id", (int?)s["Build_Id"]))))
                    .Where(s => Match(s, "Application_Id", applicationId) && Match(s, "Release_Id", releaseId) && Match(s, "Build_Id", buildId) && Match(s, "PipelineStage_Name", pipelineStageName))
                    .OrderBy(s => (DateTime?)s["Scheduled_Date"])
                    .As<ScheduledPromotions_Extended>());
            }

            /// <summary>Schedules the build's promotion to the stage (replacing one already scheduled for the build); a null stage schedules nothing.</summary>
            public async Task Promotions_SchedulePromotionAsync(int buildId, string pipelineStageName, DateTime scheduledDate)
            {
                if (pipelineStageName == null)
                    return;
                Write(() =>
                {
                    Delete(this, "ScheduledPromotions", s => (int?)s["Build_Id"] == buildId);
                    return Insert(this, "ScheduledPromotions", null, new JObject { ["Build_Id"] = buildId, ["PipelineStage_Name"] = pipelineStageName, ["Scheduled_Date"] = scheduledDate });
                });
            }

            private static IEnumerable<JObject> Builds(int? applicationId, string releaseNumber, string buildStatusCode, int? releaseId)
            {
                return Rows("Builds").Select(BuildJ)
                    .Where(b => Match(b, "Application_Id", applicationId) && Match(b, "Release_Number", releaseNumber) && Match(b, "BuildStatus_Code", buildStatusCode) && Match(b, "Release_Id", releaseId))
                    .OrderBy(b => (int)b["Build_Id"]);
            }
            #endregion

            #region Artifacts
            public List<Artifacts_Extended> Artifacts_GetArtifacts(int? applicationId, string releaseNumber, string buildNumber, int? deployableId, string artifactName)
            {
                return Read(() => Rows("Artifacts").Select(a => Join(a, BuildJ(ById("Builds", "Build_Id", (int?)a["Build_Id"]))))
                    .Where(a => Match(a, "Application_Id", applicationId) && Match(a, "Release_Number", releaseNumber) && Match(a, "Build_Number", buildNumber) && Match(a, "Deployable_Id", deployableId) && Match(a, "Artifact_Name", artifactName))
                    .As<Artifacts_Extended>());
            }

            public async Task<Artifacts_Extended> Artifacts_GetArtifactByBuildIdAsync(int buildId, string artifactName)
            {
                return Read(() => One<Artifacts_Extended>(Rows("Artifacts").Where(a => (int?)a["Build_Id"] == buildId && Match(a, "Artifact_Name", artifactName ?? "")).Select(a => Join(a, BuildJ(ById("Builds", "Build_Id", buildId)))).FirstOrDefault()));
            }
            #endregion

            #region Repository monitors
            public async Task<IList<RepositoryMonitors_Extended>> RepositoryMonitors_GetRepositoryMonitorsAsync() => Read(() => Rows("RepositoryMonitors").Select(MonitorJ).As<RepositoryMonitors_Extended>());

            public async Task<Outputs.RepositoryMonitor> RepositoryMonitors_GetRepositoryMonitorAsync(int? repositoryMonitorId)
            {
                return Read(() => new Outputs.RepositoryMonitor
                {
                    RepositoryMonitors_Extended = Rows("RepositoryMonitors").Where(m => (int?)m["RepositoryMonitor_Id"] == repositoryMonitorId).Select(MonitorJ).As<RepositoryMonitors_Extended>(),
                    RepositoryMonitorStates = Rows("RepositoryMonitorStates").Where(s => (int?)s["RepositoryMonitor_Id"] == repositoryMonitorId).As<RepositoryMonitorStates>()
                });
            }

            /// <summary>Stores a branch's state; a null state deletes it.</summary>
            public async Task RepositoryMonitors_SetStateAsync(int repositoryMonitorId, int applicationId, string branchName, string stateXml)
            {
                Write(() =>
                {
                    Delete(this, "RepositoryMonitorStates", s => (int?)s["RepositoryMonitor_Id"] == repositoryMonitorId && ((int?)s["Application_Id"] ?? 0) == applicationId && Match(s, "Branch_Name", branchName ?? ""));
                    if (stateXml != null)
                        Insert(this, "RepositoryMonitorStates", null, new JObject { ["RepositoryMonitor_Id"] = repositoryMonitorId, ["Application_Id"] = applicationId, ["Branch_Name"] = branchName, ["RepositoryState_Configuration"] = stateXml });
                });
            }

            public async Task RepositoryMonitors_SetLastRunDateAsync(int repositoryMonitorId, DateTime lastRunDate)
            {
                Write(() => Set(this, ById("RepositoryMonitors", "RepositoryMonitor_Id", repositoryMonitorId) ?? throw new InvalidOperationException($"Repository monitor {repositoryMonitorId} does not exist."), "LastRun_Date", lastRunDate));
            }

            private static JObject MonitorJ(JObject monitor)
            {
                var app = ById("Applications", "Application_Id", (int?)monitor["Application_Id"]);
                return Join(
                    monitor,
                    app == null ? null : new JObject { ["Application_Active_Indicator"] = YNIndicator.Parse(app["Active_Indicator"] ?? "Y").ToString() },
                    Pick(app, "ApplicationGroup_Id"),
                    new JObject { ["ExecuteOn_Server_Name"] = ById("Servers", "Server_Id", (int?)monitor["ExecuteOn_Server_Id"])?["Server_Name"] }
                );
            }
            #endregion

            #region Retention policies
            /// <summary>
            /// includeInactive is ignored in this stub, as in Servers_GetServersAsync: only active
            /// retention policies come back, whatever is passed.
            /// </summary>
            public async Task<IList<RetentionPolicies_Extended>> RetentionPolicies_GetRetentionPoliciesAsync(bool includeInactive) => Read(() => Rows("RetentionPolicies").Where(p => YN(p, "Active_Indicator")).Select(PolicyJ).As<RetentionPolicies_Extended>());

            public async Task<RetentionPolicies_Extended> RetentionPolicies_GetRetentionPolicyAsync(int? retentionPolicyId) => Read(() => One<RetentionPolicies_Extended>(PolicyJ(ById("RetentionPolicies", "RetentionPolicy_Id", retentionPolicyId))));

            public async Task<IEnumerable<Releases_Slim>> RetentionPolicies_GetReleasesToPurgeAsync(int retentionPolicyId) => Read(() => ReleasesToPurge(Policy(retentionPolicyId)).As<Releases_Slim>());

            public async Task<IEnumerable<Builds_Slim>> RetentionPolicies_GetBuildsToPurgeAsync(int retentionPolicyId) => Read(() => BuildsToPurge(Policy(retentionPolicyId)).As<Builds_Slim>());

            /// <summary>The builds the policy selects that have execution log entries (in the policy's environment, when set).</summary>
            public async Task<IList<Builds_Slim>> RetentionPolicies_GetBuildsWithLogsToPurgeAsync(int retentionPolicyId)
            {
                return Read(() =>
                {
                    var policy = Policy(retentionPolicyId);
                    var logged = Rows("ExecutionLogEntries").Select(e => (int?)e["Execution_Id"] ?? 0).ToHashSet();
                    return BuildsToPurge(policy).Where(b => ExecutionIdsOfBuild((int)b["Build_Id"], (int?)policy["PurgeIn_Environment_Id"]).Any(logged.Contains)).As<Builds_Slim>();
                });
            }

            /// <summary>The artifacts of the builds the policy selects, oldest first.</summary>
            public async Task<IEnumerable<Artifacts_Extended>> RetentionPolicies_GetArtifactsToPurgeAsync(int retentionPolicyId)
            {
                return Read(() =>
                {
                    var builds = BuildsToPurge(Policy(retentionPolicyId)).ToDictionary(b => (int)b["Build_Id"]);
                    return Rows("Artifacts").Where(a => builds.ContainsKey((int?)a["Build_Id"] ?? 0)).OrderBy(a => (int?)a["Artifact_Id"]).Select(a => Join(a, builds[(int)a["Build_Id"]])).As<Artifacts_Extended>();
                });
            }

            /// <summary>Deletes the build with its promotions, schedules, artifact rows, executions, logs and variables.</summary>
            public async Task Builds_PurgeBuildDataAsync(int buildId) => Write(() => PurgeBuild(this, buildId));

            /// <summary>Deletes the release with its builds (as Builds_PurgeBuildData), variables and deployables.</summary>
            public async Task Releases_PurgeReleaseDataAsync(int applicationId, string releaseNumber)
            {
                Write(() =>
                {
                    foreach (var release in Rows("Releases").Where(r => (int?)r["Application_Id"] == applicationId && Match(r, "Release_Number", releaseNumber ?? "")))
                    {
                        var releaseId = (int?)release["Release_Id"];
                        foreach (var build in Rows("Builds").Where(b => (int?)b["Release_Id"] == releaseId))
                            PurgeBuild(this, (int)build["Build_Id"]);
                        Delete(this, "VariableValues", v => (int?)v["Release_Id"] == releaseId);
                        Delete(this, "ReleaseDeployables", d => (int?)d["Release_Id"] == releaseId);
                        Delete(this, "Releases", r => (int?)r["Release_Id"] == releaseId);
                    }
                });
            }

            /// <summary>Deletes the log scopes and entries of the build's executions (in the environment, of the execution, before the date, when given); returns the entries deleted.</summary>
            public async Task<long?> Builds_PurgeExecutionLogsAsync(int buildId, int? environmentId, int? executionId, DateTime? loggedBefore, int? maximumCount)
            {
                return Write(() =>
                {
                    var ids = ExecutionIdsOfBuild(buildId, environmentId).Where(id => executionId == null || id == executionId).ToHashSet();
                    int left = maximumCount ?? int.MaxValue;
                    long deleted = Delete(this, "ExecutionLogEntries", e => ids.Contains((int?)e["Execution_Id"] ?? 0) && (loggedBefore == null || (DateTime?)e["LogEntry_Date"] < loggedBefore) && left-- > 0);
                    var stillLogged = Rows("ExecutionLogEntries").Select(e => (int?)e["Execution_Id"] ?? 0).ToHashSet();
                    Delete(this, "ExecutionLogScopes", s => ids.Contains((int?)s["Execution_Id"] ?? 0) && !stillLogged.Contains((int?)s["Execution_Id"] ?? 0));
                    return (long?)deleted;
                });
            }

            private static JObject Policy(int retentionPolicyId) => PolicyJ(ById("RetentionPolicies", "RetentionPolicy_Id", retentionPolicyId)) ?? throw new InvalidOperationException($"Retention policy {retentionPolicyId} does not exist.");

            private static JObject PolicyJ(JObject policy) => policy == null ? null : Join(policy, new JObject { ["PurgeIn_Environment_Name"] = ById("Environments", "Environment_Id", (int?)policy["PurgeIn_Environment_Id"])?["Environment_Name"] });

            /// <summary>
            /// A release or build the policy may purge: of the policy's application (any when unset), with one of its
            /// status codes (any but Active when unset), created at least MinimumAge_Days ago (a row without a creation
            /// date counts as old), and not among the newest KeepLast_Count.
            /// </summary>
            private static bool Eligible(JObject policy, JObject item, string statusColumn)
            {
                if (!Match(item, "Application_Id", (int?)policy["Application_Id"]))
                    return false;
                var codes = ((string)policy["Status_Codes"])?.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
                var status = (string)item[statusColumn] ?? "";
                if (codes == null || codes.Count == 0 ? status.Equals(ReleaseStatus.Active, StringComparison.OrdinalIgnoreCase) : !codes.Contains(status, StringComparer.OrdinalIgnoreCase))
                    return false;
                var days = (int?)policy["MinimumAge_Days"];
                var created = (DateTime?)item["CreatedOn_Date"];
                return days == null || created == null || created.Value.ToUniversalTime() <= DateTime.UtcNow.AddDays(-days.Value);
            }

            private static IEnumerable<JObject> ReleasesToPurge(JObject policy)
            {
                int keep = (int?)policy["KeepLast_Count"] ?? 0;
                var kept = Rows("Releases").GroupBy(r => (int?)r["Application_Id"])
                    .SelectMany(g => g.OrderByDescending(r => (long?)r["Release_Sequence"] ?? 0).ThenByDescending(r => (int)r["Release_Id"]).Take(keep))
                    .Select(r => (int)r["Release_Id"]).ToHashSet();
                return Rows("Releases").Select(ReleaseJ).Where(r => !kept.Contains((int)r["Release_Id"]) && Eligible(policy, r, "ReleaseStatus_Code")).OrderBy(r => (long?)r["Release_Sequence"] ?? 0).ThenBy(r => (int)r["Release_Id"]).ToList();
            }

            private static IEnumerable<JObject> BuildsToPurge(JObject policy)
            {
                int keep = (int?)policy["KeepLast_Count"] ?? 0;
                var kept = Rows("Builds").GroupBy(b => (int?)b["Release_Id"])
                    .SelectMany(g => g.OrderByDescending(b => (int)b["Build_Id"]).Take(keep))
                    .Select(b => (int)b["Build_Id"]).ToHashSet();
                return Rows("Builds").Select(BuildJ).Where(b => !kept.Contains((int)b["Build_Id"]) && Eligible(policy, b, "BuildStatus_Code")).OrderBy(b => (int)b["Build_Id"]).ToList();
            }

            private static int PurgeBuild(Context context, int buildId)
            {
                var executions = ExecutionIdsOfBuild(buildId, null);
                DeleteExecutions(context, executions);
                var promotions = Rows("BuildPromotions").Where(p => (int?)p["Build_Id"] == buildId).Select(p => (int?)p["Promotion_Id"]).ToHashSet();
                Delete(context, "BuildPromotions", p => promotions.Contains((int?)p["Promotion_Id"]));
                Delete(context, "ScheduledPromotions", s => (int?)s["Build_Id"] == buildId);
                Delete(context, "Artifacts", a => (int?)a["Build_Id"] == buildId);
                return Delete(context, "Builds", b => (int?)b["Build_Id"] == buildId);
            }
            #endregion
        }
    }
}
