/*
 * Polls the database on a timed interval for event occurrences newer than the last one handled,
 * matches each against the active event listeners, and runs the listeners that match.
 * InitializeAsync sets the starting occurrence id, and RunAsync moves it forward after every pass.
 * A listener is filtered by application, by application group (including ancestor groups) and by
 * pipeline stage, then by event code. Occurrence details and the application group chain are
 * fetched lazily, only when a filter or listener needs them. Before a listener fires, its
 * persisted text properties are expanded as variable expressions against the occurrence's details.
 */
using System;
using Privobex.BuildMaster.Data;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Events;
using Privobex.Diagnostics;
using Privobex.BuildMaster.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.Serialization;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Event Listener Dispatcher")]
    [Description("Monitors BuildMaster events and notifies any configured event listeners when they have occurred.")]
    internal sealed partial class EventListenerRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Id of the newest occurrence already seen; RunAsync asks only for occurrences after it.
        /// It stays 0 when no occurrence existed at initialization, so the first run then picks up
        /// everything.
        /// </summary>
        private int lastOccurrenceId;

        public static void Run()
        {
            WebUtil.RunExecuter("Event Listener Dispatcher");
        }

        /// <summary>
        /// The throttle setting is read as a number of seconds each time the interval is requested.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, BuildMasterConfig.Service.EventListenerThrottle);

        protected async override Task InitializeAsync(CancellationToken cancellationToken)
        {
            var events = await new DB.Context(false).Events_GetEventOccurrencesAsync(null, 1, null);
            // The first occurrence this query returns sets the starting point, so occurrences that
            // existed before the service started are not dispatched.
            this.lastOccurrenceId = events.FirstOrDefault()?.EventOccurence_Id ?? 0;
        }

        protected async override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
#pragma warning disable CS0618 // Type or member is obsolete
            this.LogDebug("Checking for event occurrences after #" + this.lastOccurrenceId + "...");
            var occurrences = await new DB.Context(false).Events_GetEventOccurrencesAsync(null, null, lastOccurrenceId);

            // The finally block advances lastOccurrenceId even if something outside the
            // per-listener catch throws, so the same batch is not fetched again on the next pass.
            try
            {
                if (occurrences.Count == 0)
                {
                    this.LogDebug("No event listeners need to be run.");
                    return;
                }

                var activeEventListeners = await new DB.Context(false).EventListeners_GetEventListenersAsync(null);

                // Each active listener gets three sets: stage names (compared case-insensitively),
                // application ids and application group ids. An empty set means that filter is not
                // applied.
                var eventInfo = (from v in activeEventListeners.EventListeners
                    where v.Active_Indicator
                    join s in activeEventListeners.EventListenerStages on v.EventListener_Id equals s.EventListener_Id into stages
                    join a in activeEventListeners.EventListenerApplications on v.EventListener_Id equals a.EventListener_Id
                        into applications
                    join g in activeEventListeners.EventListenerApplicationGroups on v.EventListener_Id equals g.EventListener_Id
                        into groups
                    select new
                    {
                        Listener = v,
                        Stages = stages.Select(s => s.PipelineStage_Name).ToSortedSet(StringComparer.OrdinalIgnoreCase),
                        Applications = applications.Select(c => c.Application_Id).ToSortedSet(),
                        ApplicationGroups = groups.Select(d => d.ApplicationGroup_Id).ToSortedSet()
                    }).ToList();

                if (!eventInfo.Any())
                {
                    this.LogDebug("No event listeners need to be run.");
                    return;
                }

                // Listener configurations are deserialized into extension types below, so
                // extensions must finish loading first.
                await ExtensionsManager.WaitForInitializationAsync();
                // The group chain is loaded at most once per run, and only if some listener has a
                // group filter and an occurrence carries a group id.
                var groupMap = GetLazyApplicationGroups();

                // Occurrences are dispatched oldest first.
                foreach (var o in occurrences.OrderBy(o => o.EventOccurence_Id))
                {
                    // Details are fetched at most once per occurrence, on first use by a stage
                    // filter or a running listener, and shared by all listeners for that
                    // occurrence.
                    var details = GetLazyEventDetails(o);

                    foreach (var info in eventInfo)
                    {
                        // Example: a listener limited to applications {3, 7} skips an occurrence
                        // in application 5 or with no application, but runs for application 7.
                        if (info.Applications.Count > 0 && (!o.Application_Id.HasValue || !info.Applications.Contains(o.Application_Id.Value)))
                            continue;

                        // The occurrence passes if any group returned by GetAncestors for its
                        // group is in the listener's set, so a filter on a parent group also
                        // matches occurrences in its subgroups.
                        if (info.ApplicationGroups.Count > 0 && (!o.ApplicationGroup_Id.HasValue || !groupMap.Value.GetAncestors(o.ApplicationGroup_Id.Value).Any(g => info.ApplicationGroups.Contains(g.ApplicationGroup_Id))))
                            continue;

                        // The stage name comes from the details or, failing that, from the
                        // execution record, and is matched case-insensitively.
                        if (info.Stages.Count > 0 && (details.Value.PipelineStageName == null || !info.Stages.Contains(details.Value.PipelineStageName)))
                            continue;

                        try
                        {
                            // The listener is deserialized afresh for every occurrence, so the
                            // variable expansion below changes only this copy and not the stored
                            // configuration.
                            var listener = (EventListenerBase)Persistence.DeserializeFromPersistedObjectXml(info.Listener.EventListener_Configuration);
                            listener.OwnerUsername = info.Listener.Owner_User_Name;
                            // The event code check comes after deserialization but before any
                            // variable evaluation, so listeners for other event types cost no
                            // evaluation.
                            if (!listener.GetEventTypes().Contains(o.Event_Code, StringComparer.OrdinalIgnoreCase))
                                continue;

                            this.LogInformation($"Running listener (ID {info.Listener.EventListener_Id}) for event {o.Event_Code} ({o.Occurence_Date})");
                            await EvaluateVariablesAsync(listener, details.Value);

                            var buildMasterEvent = BuildMasterEventFactory.CreateEventWithDetails(o.Event_Code, o.Application_Id, details.Value.Details, o.EventOccurence_Id);
                            listener.EventOccurred(buildMasterEvent);
                        }
                        catch (Exception ex)
                        {
                            // A failure in one listener, including a variable evaluation error, is
                            // logged with its listener and application, and the loop continues
                            // with the next listener.
                            this.Log(MessageLevel.Error, $"An error occurred while running event listener (ID {info.Listener.EventListener_Id}) for event {o.Event_Code} ({o.Occurence_Date}): {ex.Message}", ex.ToString(), "Event Listeners", new EventListenerLogContext(info.Listener.EventListener_Id, o.Application_Id), ex);
                        }
                    }
                }
            }
            finally
            {
                if (occurrences.Count > 0)
                {
                    // Uses the highest id in the batch, whether or not every listener succeeded.
                    this.lastOccurrenceId = occurrences.Max(o => o.EventOccurence_Id);
                }
            }
        }

        /// <summary>
        /// Walks the listener's persistent properties and replaces each string or string-sequence
        /// value with its evaluated text. Blank values and properties marked with
        /// DisableVariableExpansion are left as they are. The first failure is rethrown with the
        /// property name, which stops the listener from running.
        /// </summary>
        private static async Task EvaluateVariablesAsync(EventListenerBase eventListener, EventListenerVariableContext details)
        {
            var variableContext = new BuildMasterVariableEvaluationContext(details);

            async ValueTask<string> ProcessParameterAsync(string s)
            {
                var result = await ProcessedString.Parse(s).EvaluateValueAsync(variableContext);
                // A list or map result is rejected because the property can only hold text.
                if (result.ValueType != Privobex.ExecutionEngine.RuntimeValueType.Scalar)
                    throw new VariableEvaluationException("Invalid variable type; expected text.");

                return result.AsString();
            }

            foreach (var p in Persistence.GetPersistentProperties(eventListener.GetType(), false))
            {
                try
                {
                    if (Attribute.IsDefined(p, typeof(DisableVariableExpansionAttribute)))
                        continue;

                    if (p.PropertyType == typeof(string))
                    {
                        var value = (string)p.GetValue(eventListener);
                        if (string.IsNullOrWhiteSpace(value))
                            continue;
                        p.SetValue(eventListener, await ProcessParameterAsync(value));
                    }
                    else if (typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType))
                    {
                        var value = (IEnumerable<string>)p.GetValue(eventListener);
                        if (value == null)
                            continue;

                        var list = new List<string>();
                        foreach (var v in value)
                        {
                            // Blank items are kept in place, so the evaluated list keeps the same
                            // positions as the original.
                            if (string.IsNullOrWhiteSpace(v))
                                list.Add(v);
                            else
                                list.Add(await ProcessParameterAsync(v));
                        }

                        // Sequence properties are always written back as a string array, whatever
                        // collection type they held before.
                        p.SetValue(eventListener, list.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Error evaluating variables in " + p.Name + ": " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Not thread-safe (LazyThreadSafetyMode.None); it is used only inside the sequential
        /// dispatch loop. Details are grouped by name case-insensitively, and the first value wins
        /// when a name repeats.
        /// </summary>
        private static Lazy<EventListenerVariableContext> GetLazyEventDetails(EventOccurences_Extended occurrence)
        {
            return new Lazy<EventListenerVariableContext>(
                () =>
                {
                    var details = DB.Events_GetEventOccurrence(occurrence.EventOccurence_Id);
                    return new EventListenerVariableContext(
                        details.EventOccurenceDetails.GroupBy(d => d.Detail_Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (object)g.First().Detail_Value, StringComparer.OrdinalIgnoreCase),
                        occurrence.Application_Id
                    );
                },
                LazyThreadSafetyMode.None
            );
        }

        private static Lazy<ApplicationGroupChain> GetLazyApplicationGroups()
        {
            return new Lazy<ApplicationGroupChain>(
                () =>
                {
                    var context = new DB.Context(false);
                    return new ApplicationGroupChain(context.ApplicationGroups_GetApplicationGroups());
                },
                LazyThreadSafetyMode.None
            );
        }

        [Serializable]
        private sealed partial class EventListenerLogContext : SimpleBuildMasterContext, IBuildMasterLogContext
        {
            public int? EventListenerId { get; }
            /// <summary>
            /// Only the listener id and application are carried; the other ids are always null, and
            /// no header notification is shown.
            /// </summary>
            public int? ProviderId => null;
            public int? ScheduleId => null;
            public int? RequirementId => null;
            public bool DisplayHeaderNotification => false;
        }

        /// <summary>
        /// Answers variable lookups from the occurrence's detail values first and falls back to the
        /// pipeline stage execution named by the Execution_Id detail, which is loaded on first
        /// need.
        /// </summary>
        private sealed class EventListenerVariableContext : IBuildMasterContext
        {
            private Dictionary<string, object> details;
            private Lazy<int?> applicationGroupId;
            private Lazy<PipelineStageTargetExecutions_Extended> execution;
            private int? applicationId;

            public EventListenerVariableContext(Dictionary<string, object> details, int? occurredInApplicationId)
            {
                this.details = details;
                this.applicationId = occurredInApplicationId;
                // The group comes from the ApplicationGroup_Id detail or, failing that, from the
                // cached application's group.
                this.applicationGroupId = new Lazy<int?>(() =>
                {
                    var id = this.GetInt("ApplicationGroup_Id");
                    if (id == null)
                    {
                        var appId = this.ApplicationId;
                        if (appId.HasValue)
                            id = ApplicationCache.GetApplication(appId.GetValueOrDefault())?.ApplicationGroup_Id;
                    }
                    return id;
                });
                // The database is queried only when a property falls back to the execution and the
                // Execution_Id detail parses as a number; otherwise the fallback is null.
                this.execution = new Lazy<PipelineStageTargetExecutions_Extended>(() =>
                {
                    var id = this.ExecutionId;
                    if (id == null)
                        return null;
                    return DB.Builds_GetPipelineStageTargetExecution(id);
                });
            }

            public int? ApplicationGroupId => this.applicationGroupId.Value;
            /// <summary>
            /// Precedence: the occurrence's own application id, then the Application_Id detail,
            /// then the execution record.
            /// </summary>
            public int? ApplicationId => this.applicationId ?? this.GetInt("Application_Id") ?? this.execution?.Value?.Application_Id;
            public string ReleaseNumber => GetString("Release_Number") ?? this.execution?.Value?.Release_Number;
            public string BuildNumber => GetString("Build_Number") ?? this.execution?.Value?.Build_Number;
            public int? DeployableId => GetInt("Deployable_Id");
            public int? ExecutionId => GetInt("Execution_Id");
            public int? EnvironmentId => GetInt("Environment_Id") ?? this.execution?.Value?.Environment_Id;
            public string PipelineStageName => GetString("PipelineStage_Name") ?? this.execution?.Value?.PipelineStage_Name;
            public int? ServerId => GetInt("Server_Id");
            public int? ServerRoleId => null;
            public int? PromotionId => GetInt("Promotion_Id") ?? this.execution?.Value?.Promotion_Id;
            public IDictionary<string, object> Details => this.details;
            public int? ProjectId => null;
            public CancellationToken CancellationToken => default;
            public int? BuildId => this.execution?.Value?.Build_Id;
            public int? ReleaseId => this.execution?.Value?.Release_Id;
            /// <summary>
            /// Returns a value only if the execution has already been loaded by another property,
            /// so reading it never triggers a database call.
            /// </summary>
            Privobex.BuildMaster.Rafts.RaftItemId IBuildMasterContext.PipelineId => this.execution?.IsValueCreated == true ? Privobex.BuildMaster.Rafts.RaftItemId.TryParse(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, execution.Value.Application_Id, execution.Value.Pipeline_Name) : null;

            private string GetString(string key)
            {
                // A missing key or a value stored as something other than a string gives null.
                return this.details.GetValueOrDefault(key) as string;
            }

            private int? GetInt(string key)
            {
                // Details are stored as text; a missing key or a value that is not a number gives
                // null.
                return AH.ParseInt(this.GetString(key));
            }
        }
#pragma warning restore CS0618 // Type or member is obsolete
    }
}
