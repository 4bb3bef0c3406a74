/*
 * Polls source repositories on a schedule and starts builds when branches change. On each timed
 * run, RunAsync reads every monitor and starts a subtask for each active one whose cron schedule
 * fires within the next interval; passing a monitor ID as the argument checks that one monitor at
 * once. For each application the monitor covers, the subtask fetches current branch commits,
 * compares them with stored states, and creates build executions and variables for new or changed
 * branches. Within one database transaction per application, it then saves the new states and
 * clears states for branches that have disappeared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Variables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;
using Quartz;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Processes repository/branch changes.
    /// </summary>
    [Category("Automatic Builds")]
    [DisplayName("Repository Monitor")]
    internal sealed class RepositoryMonitorRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// The throttle setting is read as seconds. It sets both how often RunAsync repeats and how
        /// far ahead GetNextRunTime looks for cron fire times.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, BuildMasterConfig.Service.RepositoryMonitorThrottle);

        /// <summary>
        /// An int argument is a monitor ID to check at once. Any other argument triggers the normal
        /// scan of all monitors.
        /// </summary>
        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            if (arguments is int monitorId)
            {
                this.LogDebug($"Triggering specific repository monitor ID: {monitorId}");

                // Passing the current time as the start time makes CheckRepositoryAsync skip its
                // initial delay.
                this.StartSubtask(monitorId, s => this.CheckRepositoryAsync(s, DateTimeOffset.Now), $"Repo monitor ID: {monitorId}");
            }
            else
            {
                this.LogDebug("Fetching repository monitors and last recorded states...");
                var monitors = await new Context(false).RepositoryMonitors_GetRepositoryMonitorsAsync();
                this.LogDebug($"Found {monitors.Count} active repository monitors.");
                foreach (var monitor in monitors)
                {
                    // Null means the monitor or its application is inactive, or the next fire time
                    // falls beyond this interval; a later run picks that monitor up again.
                    var nextRun = this.GetNextRunTime(monitor);
                    if (nextRun == null)
                        continue;

                    // The subtask is keyed by monitor ID. The lambda captures this monitor's own
                    // fire time, so each subtask waits independently.
                    this.StartSubtask(monitor.RepositoryMonitor_Id, s => this.CheckRepositoryAsync(s, nextRun.Value), monitor.RepositoryMonitor_Name);
                }
            }
        }

        private async Task CheckRepositoryAsync(TaskRunnerSubtask<int> subtask, DateTimeOffset startTime)
        {
            // Waiting only happens when the start is more than five seconds away. For example, a
            // fire time three seconds ahead runs at once. Cancellation during the wait ends the
            // subtask before any agent is created.
            var delay = startTime - DateTimeOffset.Now;
            if (delay > new TimeSpan(0, 0, 5))
                await Task.Delay(delay, subtask.CancellationToken);

            // Agents are cached by server ID for the duration of one check, so applications
            // sharing a monitor reuse one agent per server. The finally block disposes them; a
            // LocalAgent is never cached.
            var cachedAgents = new SortedList<int, Agent>();
            async ValueTask<Agent> GetCachedAgentAsync(int serverId)
            {
                if (cachedAgents.TryGetValue(serverId, out var agent))
                    return agent;

                agent = await Factory.CreateAgentAsync(serverId);
                cachedAgents.Add(serverId, agent);
                return agent;
            }


            try
            {
                // There is one entry per application covered by the monitor, or a single entry
                // with a null application for system-level monitors.
                foreach (var monitor in await RepositoryMonitorApplication.GetRepositoryMonitorApplicationsAsync(subtask.Id))
                {
                    // Failures are caught per application, so one failing application is logged
                    // and the remaining applications are still checked.
                    try
                    {
                        // The configuration is deserialized again for each application because
                        // variable expansion below overwrites its properties with that
                        // application's values.
                        var monitorConfig = (RepositoryMonitor)monitor.RepositoryMonitor.RepositoryMonitor_Configuration.DeserializeFromPersistedObjectXml();
                        var variableContext = new BuildMasterVariableEvaluationContext(
                            new SimpleBuildMasterContext(
                                monitor.Application?.ApplicationGroup_Id,
                                monitor.Application?.Application_Id,
                                null,
                                null,
                                null,
                                monitor.RepositoryMonitor.ExecuteOn_Server_Id,
                                null,
                                null,
                                null,
                                null
                            ),
                            null
                        );
                        // Only string properties are expanded. Properties marked with
                        // DisableVariableExpansionAttribute, and values that are blank or
                        // whitespace, are left as they are.
                        foreach (var prop in monitorConfig.GetType().GetPersistentProperties(false))
                        {
                            if (prop.PropertyType == typeof(string) && !prop.IsDefined(typeof(DisableVariableExpansionAttribute)))
                            {
                                var value = (string)prop.GetValue(monitorConfig);
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    var result = await ProcessedString.Parse(value).EvaluateValueAsync(variableContext);
                                    prop.SetValue(monitorConfig, result.AsString());
                                }
                            }
                        }

                        if (monitorConfig is IHasCredentials hasCredentials)
                            ResourceCredentialsExtensions.SetValues(hasCredentials);

                        var storedBranchStates = monitor.States;

                        // For a system monitor the application is null, so the resulting
                        // ApplicationId holds no application.
                        var applicationId = (ApplicationId)monitor.Application?.Application_Id;

                        // Monitors bound to a server run through that server's cached agent; all
                        // others run locally.
                        var agent = monitor.RepositoryMonitor.ExecuteOn_Server_Id is int serverId
                            ? await GetCachedAgentAsync(serverId)
                            : new LocalAgent();

                        var context = new RepositoryMonitorContext(applicationId, agent, subtask.CancellationToken);
                        // The result maps each branch name to its current commit.
                        IReadOnlyDictionary<string, RepositoryCommit> currentBranchStates = await monitorConfig.GetCurrentCommitsAsync(context);

                        using (var db = new Context())
                        {
                            // State is stored per monitor, application and branch. System monitors
                            // use application ID 0, and a null commit is stored as a null
                            // configuration.
                            async Task setState(string branch, RepositoryCommit state)
                            {
                                await db.RepositoryMonitors_SetStateAsync(
                                    monitor.RepositoryMonitor.RepositoryMonitor_Id,
                                    monitor.Application?.Application_Id ?? 0,
                                    branch,
                                    state?.SerializeToPersistedObjectXml()
                                );
                            }

                            // State changes, created executions and the last-run date for this
                            // application are written inside one transaction.
                            db.BeginTransaction();
                            foreach (var currentState in currentBranchStates)
                            {
                                // Branches rejected by the filter neither trigger a build nor get
                                // a stored state.
                                if (!monitor.IsBranchIncluded(currentState.Key))
                                    continue;

                                // Stored states are keyed case-insensitively, so a branch reported
                                // as "Main" matches a stored "main".
                                if (storedBranchStates.TryGetValue(currentState.Key, out var storedState))
                                {
                                    var storedCommit = (RepositoryCommit)storedState.RepositoryState_Configuration.DeserializeFromPersistedObjectXml();
                                    // A stored commit that differs from the current one means the
                                    // branch moved, so a build is triggered and the new commit is
                                    // recorded.
                                    if (!storedCommit.Equals(currentState.Value))
                                    {
                                        await createExecutionAsync(currentState.Key, currentState.Value);
                                        await setState(currentState.Key, currentState.Value);
                                    }
                                }
                                else
                                {
                                    // A branch with no stored state is new. It triggers a build on
                                    // its first sighting.
                                    await createExecutionAsync(currentState.Key, currentState.Value);
                                    await setState(currentState.Key, currentState.Value);
                                }
                            }

                            // Stored branches missing from the current results have their state
                            // set to null. Stored branches that are still present but filtered out
                            // are left untouched.
                            foreach (var oldBranch in storedBranchStates.Keys)
                            {
                                if (!currentBranchStates.ContainsKey(oldBranch))
                                {
                                    await setState(oldBranch, null);
                                }
                            }

                            // Creates one build-trigger execution for the monitor's plan and
                            // application, then optionally attaches runtime variables to it.
                            async Task createExecutionAsync(string branch, RepositoryCommit state)
                            {
                                var executionId = (await db.Executions_CreateBuildTriggerExecutionAsync(
                                    monitor.RepositoryMonitor.Plan_Name,
                                    monitor.Application?.Application_Id,
                                    monitor.RepositoryMonitor.RepositoryMonitor_Id
                                )).Value;

                                // Variables are written when the monitor asks for them or when a
                                // plan name is set.
                                if (monitor.RepositoryMonitor.CreateVariables_Indicator || !string.IsNullOrEmpty(monitor.RepositoryMonitor.Plan_Name))
                                {
                                    var variables = new Dictionary<string, RuntimeValue>();
                                    // Variables from the commit come first, keyed by their name.
                                    var stateVariables = state.GetRuntimeVariables();
                                    if (stateVariables != null)
                                    {
                                        foreach (var variable in stateVariables)
                                            variables[variable.Key.Name] = variable.Value;
                                    }

                                    // Branch is assigned last, so it overwrites a commit variable
                                    // with exactly the same name.
                                    variables["Branch"] = branch;

                                    foreach (var variable in variables)
                                    {
                                        // Each value is written in processed-string form and
                                        // stored as UTF-8 bytes.
                                        using var writer = new StringWriter();
                                        ProcessedString.FromRuntimeValue(variable.Value).Write(writer);
                                        var value = PrivobexLib.UTF8Encoding.GetBytes(writer.ToString());

                                        // Map and vector values keep their type; every other
                                        // runtime type is stored as scalar.
                                        await db.Variables_CreateDeploymentVariableAsync(
                                            executionId,
                                            variable.Key,
                                            variable.Value.ValueType switch
                                            {
                                                RuntimeValueType.Map => VariableValueType.Map,
                                                RuntimeValueType.Vector => VariableValueType.Vector,
                                                _ => VariableValueType.Scalar
                                            },
                                            value,
                                            false,
                                            false
                                        );
                                    }
                                }
                            }

                            // The last-run date is recorded in UTC on every successful check, even
                            // when no branch changed.
                            await db.RepositoryMonitors_SetLastRunDateAsync(monitor.RepositoryMonitor.RepositoryMonitor_Id, DateTime.UtcNow);

                            db.CommitTransaction();
                        }
                    }
                    catch (Exception ex)
                    {
                        // System monitors have no application name, so the message shows
                        // "(system)" instead.
                        subtask.LogError($"Unhandled exception checking repository monitor {monitor.RepositoryMonitor.RepositoryMonitor_Name} for {AH.CoalesceString(monitor.Application?.Application_Name, "(system)")}.", ex);
                    }
                }
            }
            finally
            {
                // Disposal errors are ignored so that every cached agent still gets disposed.
                foreach (var agent in cachedAgents.Values)
                {
                    try { agent.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the next cron fire time for the monitor if it falls within the current interval,
        /// otherwise null.
        /// </summary>
        private DateTimeOffset? GetNextRunTime(RepositoryMonitors_Extended monitor)
        {
            // A null application-active flag does not block the monitor; only an explicit false
            // does.
            if (!monitor.Active_Indicator || (monitor.Application_Active_Indicator.HasValue && !monitor.Application_Active_Indicator.Value))
                return null;

            // Builds a trigger from the cron expression and asks for its first fire time, with no
            // calendar applied.
            var fireTimes = Quartz.TriggerUtils.ComputeFireTimes(
                (Quartz.Spi.IOperableTrigger)Quartz.TriggerBuilder.Create().WithCronSchedule(monitor.CronExpression_Text).Build(),
                null,
                1
            );
            if (fireTimes.Count == 0)
                return null;

            var fireTime = fireTimes[0];

            // Example: with a 60-second interval, a fire time 30 seconds ahead is returned, while
            // one 90 seconds ahead yields null and is considered again on a later run.
            var maxWait = this.TimedInterval ?? new TimeSpan(0, 0, 1000);
            var maxTime = DateTimeOffset.UtcNow + maxWait;
            return fireTime < maxTime ? fireTime : (DateTimeOffset?)null;
        }

        /// <summary>
        /// Passes the application, the agent and the subtask's cancellation token to the monitor's
        /// GetCurrentCommitsAsync. EnvironmentId is never assigned and stays null.
        /// </summary>
        private sealed class RepositoryMonitorContext : IRepositoryMonitorContext
        {
            public RepositoryMonitorContext(ApplicationId applicationId, Agent agent, CancellationToken cancellationToken)
            {
                this.Agent = agent;
                this.CancellationToken = cancellationToken;
                this.ApplicationId = (int?)applicationId;
            }

            public Agent Agent { get; }
            public CancellationToken CancellationToken { get; }
            public int? EnvironmentId { get; }
            public int? ApplicationId { get; }
        }

        private sealed class RepositoryMonitorApplication
        {
            /// <summary>
            /// Null when the monitor has no branch filter.
            /// </summary>
            private readonly Regex branchFilterRegex;

            /// <summary>
            /// Private so that instances come only from GetRepositoryMonitorApplicationsAsync.
            /// </summary>
            private RepositoryMonitorApplication(Applications_Extended application, RepositoryMonitors_Extended repositoryMonitor, IReadOnlyDictionary<string, RepositoryMonitorStates> states, Regex branchFilterRegex)
            {
                this.Application = application;
                this.RepositoryMonitor = repositoryMonitor;
                this.States = states;
                this.branchFilterRegex = branchFilterRegex;
            }

            public Applications_Extended Application { get; }
            public RepositoryMonitors_Extended RepositoryMonitor { get; }
            /// <summary>
            /// Stored states for this application, keyed case-insensitively by branch name.
            /// </summary>
            public IReadOnlyDictionary<string, RepositoryMonitorStates> States { get; }

            public bool IsBranchIncluded(string branchName)
            {
                // When there is no filter, every branch is included.
                return this.branchFilterRegex?.IsMatch(branchName) ?? true;
            }

            /// <summary>
            /// Loads the monitor and all its stored states, then yields one entry per target
            /// application, each holding that application's own states.
            /// </summary>
            public static async Task<IEnumerable<RepositoryMonitorApplication>> GetRepositoryMonitorApplicationsAsync(int repositoryMonitorId)
            {
                using var db = new Context();

                var (monitor, states) = await db.RepositoryMonitors_GetRepositoryMonitorAsync(repositoryMonitorId);
                // Monitor types without the properties attribute get the attribute's default
                // settings.
                var props = ((RepositoryMonitor)monitor.RepositoryMonitor_Configuration.DeserializeFromPersistedObjectXml()).GetType().GetCustomAttribute<RepositoryMonitorPropertiesAttribute>() ?? new RepositoryMonitorPropertiesAttribute();

                // System states are found under key 0, matching the ID that setState writes for
                // them.
                var statesByApplication = states.ToLookup(s => s.Application_Id);

                Regex branchFilterRegex = null;
                if (!string.IsNullOrWhiteSpace(monitor.BranchFilter_Text))
                {
                    // Any ^ or $ the user entered is removed and the whole filter is anchored, so
                    // it must match the entire name. For example, "release-.*" becomes
                    // "^(release-.*)$" and does not match "old-release-1". Matching stops after
                    // ten seconds.
                    var branchRegex = "^(" + monitor.BranchFilter_Text.TrimStart('^').TrimEnd('$') + ")$";
                    branchFilterRegex = new Regex(branchRegex, RegexOptions.Singleline, new TimeSpan(0, 0, 10));
                }

                IEnumerable<Applications_Extended> apps;

                // System-only monitor types run once, with no application.
                if (props.SystemOnly)
                {
                    apps = new[] { (Applications_Extended)null };
                }
                else if (monitor.Application_Id != null)
                {
                    // A monitor bound to one application targets only that application.
                    apps = new[] { ApplicationCache.GetApplication(monitor.Application_Id.Value) };
                }
                else
                {
                    var allApplications = ApplicationCache.GetApplications(false);
                    if (monitor.ApplicationGroup_Id != null)
                    {
                        // A monitor bound to a group covers applications in that group and in any
                        // group nested beneath it. Applications without a group are excluded.
                        var chain = new ApplicationGroupChain((await db.ApplicationGroups_GetApplicationGroupsAsync()).ToSortedList(g => g.ApplicationGroup_Id));
                        apps = allApplications.Where(
                            a =>
                            {
                                if (!a.ApplicationGroup_Id.HasValue)
                                    return false;

                                if (a.ApplicationGroup_Id == monitor.ApplicationGroup_Id.Value)
                                    return true;

                                return chain.IsDescendantOfGroup(monitor.ApplicationGroup_Id.Value, a.ApplicationGroup_Id.Value);
                            });
                    }
                    else
                    {
                        // A monitor with no application or group covers every application returned
                        // by the cache.
                        apps = allApplications;
                    }
                }

                // The query is lazy and runs as the caller enumerates. ToDictionary throws if one
                // application has two stored branch names that differ only in letter case.
                return apps.Select(
                    a => new RepositoryMonitorApplication(
                        a,
                        monitor,
                        statesByApplication[a?.Application_Id ?? 0].ToDictionary(s => s.Branch_Name, StringComparer.OrdinalIgnoreCase),
                        branchFilterRegex
                    )
                );
            }
        }
    }
}
