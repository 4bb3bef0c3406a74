/*
 * Polls stored event occurrences on a timer and passes each new one to every active event listener
 * whose filters match it. The newest handled occurrence id is kept between runs, and each run
 * fetches only occurrences after it. Listener rows are joined with their stage, application and
 * application-group filters, then every occurrence is checked against every listener in ascending
 * id order. Event details and the application-group tree load lazily, only when a filter or a
 * matching listener first needs them. The id mark advances in a finally block, so fetched
 * occurrences are not fetched again even when a run fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class EventListenerExecuter : TimedExecuter
    {
        /// <summary>
        /// High-water mark shared by OnStarting and every run; only occurrences with a larger id
        /// are fetched.
        /// </summary>
        private int lastOccurrenceId;

        public override bool AllowTrigger => true;
        public override string LogCategory => "Event Listeners";

        public static void Run() => WebUtil.RunExecuter(nameof(EventListenerExecuter));

        protected override int Throttle => BuildMasterConfig.Service.EventListenerThrottle;

        protected override void OnStarting(EventArgs e)
        {
            // Seeds the mark from the first occurrence the query returns, or 0 when there is none,
            // so occurrences up to that id count as already handled.
            this.lastOccurrenceId = DB.Events_GetEventOccurrences(take: 1).FirstOrDefault()?.EventOccurence_Id ?? 0;

            base.OnStarting(e);
        }
        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object triggeredArguments)
        {
            this.LogDebug($"Checking for event occurrences after #{this.lastOccurrenceId}...");

            var context = new DB.Context();
            // Fetched before the try block, so an empty result returns without moving the mark.
            var occurrences = await context.Events_GetEventOccurrencesAsync(afterOccurrenceId: this.lastOccurrenceId);
            if (occurrences.Count == 0)
            {
                this.LogDebug("No event listeners need to be run.");
                return;
            }

            try
            {
                var listenerData = await new DB.Context().EventListeners_GetEventListenersAsync();

                // Inactive listeners are dropped here; each group join collects a listener's stage
                // and application rows.
                var listeners = from v in listenerData.EventListeners
                                where (bool)v.Active_Indicator
                                join s in listenerData.EventListenerStages on v.EventListener_Id equals s.EventListener_Id into stages
                                let ev = new { v, stages }
                                join a in listenerData.EventListenerApplications on ev.v.EventListener_Id equals a.EventListener_Id into applications
                                select new { ev, applications };

                // Each active listener becomes one entry holding sorted filter sets, with stage
                // names compared ignoring case. An empty set means no filter on that dimension: a
                // listener with applications {3, 7} and no stages or groups matches an occurrence
                // in application 7 at any stage.
                var mapping = (from l in listeners
                               join g in listenerData.EventListenerApplicationGroups on l.ev.v.EventListener_Id equals g.EventListener_Id into groups
                               select new { v = l.ev.v, stages = l.ev.stages.Select(s => s.PipelineStage_Name).ToSortedSet(StringComparer.OrdinalIgnoreCase), applications = l.applications.Select(b => b.Application_Id).ToSortedSet(), groups = groups.Select(c => c.ApplicationGroup_Id).ToSortedSet() }).ToList();

                // Returning here still runs the finally block, so these occurrences are consumed
                // without any listener seeing them.
                if (mapping.Count == 0)
                {
                    this.LogDebug("No event listeners need to be run.");
                    return;
                }

                // Extension initialization is awaited before any listener configuration is
                // deserialized below.
                await ExtensionsManager.WaitForInitializationAsync();
                var lazyApplicationGroups = getLazyApplicationGroups();

                // Ascending id order hands occurrences to listeners in the order they were
                // recorded.
                foreach (var occurrence in occurrences.OrderBy(o => o.EventOccurence_Id))
                {
                    var lazyDetails = getLazyEventDetails(occurrence);

                    foreach (var info in mapping)
                    {
                        // With an application filter, an occurrence that has no application id
                        // never matches.
                        if (info.applications.Count > 0 && !(occurrence.Application_Id != null && info.applications.Contains((int)occurrence.Application_Id)))
                            continue;

                        // Passes when any group GetAncestors returns for the occurrence's group is
                        // in the listener's set; the first evaluation loads all application groups
                        // for this run.
                        if (info.groups.Count > 0 && !(occurrence.ApplicationGroup_Id != null && lazyApplicationGroups.Value.GetAncestors((int)occurrence.ApplicationGroup_Id).Any(g => info.groups.Contains(g.ApplicationGroup_Id))))
                            continue;

                        // Checking the stage forces the occurrence details to load; the stage name
                        // comes from the details or from the related execution.
                        if (info.stages.Count > 0 && !(lazyDetails.Value.PipelineStageName != null && info.stages.Contains(lazyDetails.Value.PipelineStageName)))
                            continue;

                        // Each listener gets its own try, so one failing listener does not stop
                        // the others or later occurrences.
                        try
                        {
                            var listener = (EventListenerBase)Persistence.DeserializeFromPersistedObjectXml(info.v.EventListener_Configuration);
                            listener.OwnerUsername = info.v.Owner_User_Name;

                            // The event type is checked only after deserialization, ignoring case,
                            // because the types come from the listener's configuration.
                            if (!listener.GetEventTypes().Contains(occurrence.Event_Code, StringComparer.OrdinalIgnoreCase))
                                continue;

                            this.LogInformation($"Running listener (ID {info.v.EventListener_Id}) for event {occurrence.Event_Code} ({occurrence.Occurence_Date})");

                            // Variable replacements in the listener's persistent properties must
                            // happen before the event is raised, using this occurrence's context.
                            Util.Variables.ApplyVariableReplacementsToPersistentProperties(listener, new LegacyVariableEvaluationContext(lazyDetails.Value));

                            var evt = BuildMasterEventFactory.CreateEventWithDetails(occurrence.Event_Code, occurrence.Application_Id, lazyDetails.Value.Details);

                            listener.EventOccurred(evt);
                        }
                        catch (Exception ex)
                        {
                            // The log entry carries the listener id and the occurrence's
                            // application id.
                            this.LogWithContext(MessageLevel.Error, $"An error occurred while running event listener (ID {info.v.EventListener_Id}) for event {occurrence.Event_Code} ({occurrence.Occurence_Date}): {ex.Message}", ex.ToString(), new EventListenerLogContext(info.v.EventListener_Id, occurrence.Application_Id));
                        }
                    }
                }
            }
            finally
            {
                if (occurrences != null && occurrences.Count > 0)
                {
                    // The mark jumps to the largest fetched id even after an early return or an
                    // exception, so failed occurrences are not retried.
                    this.lastOccurrenceId = occurrences.Max(o => o.EventOccurence_Id);
                }
            }
        }

        /// <summary>
        /// Defers the details query until first use. Duplicate detail names keep their first value,
        /// and keys are compared ignoring case. The Lazy has no thread-safety and is used only
        /// inside one run's loop.
        /// </summary>
        private static Lazy<EventListenerVariableContext> getLazyEventDetails(EventOccurences_Extended occurrence)
        {
            return new Lazy<EventListenerVariableContext>(() => new EventListenerVariableContext(
                DB.Events_GetEventOccurrence(occurrence.EventOccurence_Id).EventOccurenceDetails.GroupBy(d => d.Detail_Name, StringComparer.OrdinalIgnoreCase).ToDictionary(
                    g => g.Key,
                    g => (object)g.First().Detail_Value,
                    StringComparer.OrdinalIgnoreCase
                ),
                occurrence.Application_Id), LazyThreadSafetyMode.None);
        }
        /// <summary>
        /// Loads the whole application-group chain at most once per run, and only when a group
        /// filter is evaluated.
        /// </summary>
        private static Lazy<ApplicationGroupChain> getLazyApplicationGroups()
        {
            return new Lazy<ApplicationGroupChain>(() => new ApplicationGroupChain(new DB.Context().ApplicationGroups_GetApplicationGroups()), LazyThreadSafetyMode.None);
        }

        [Serializable]
        private sealed class EventListenerLogContext : SimpleBuildMasterContext, IBuildMasterLogContext
        {
            public EventListenerLogContext(int eventListenerId, int? applicationId)
                : base(applicationId: applicationId)
            {
                EventListenerId = eventListenerId;
            }

            public int? EventListenerId { get; }
            public int? ProviderId => null;
            public int? ScheduleId => null;
            public int? RequirementId => null;

            public bool DisplayHeaderNotification => false;
        }

        /// <summary>
        /// Resolves context values from the event details first, then from the execution named by
        /// the Execution_Id detail, which is loaded at most once.
        /// </summary>
        private sealed class EventListenerVariableContext : IGenericBuildMasterContext
        {
            private Dictionary<string, object> details;
            private Lazy<int?> applicationGroupId;
            private Lazy<BuildExecutions_Extended> execution;
            private int? applicationId;

            public EventListenerVariableContext(Dictionary<string, object> details, int? occurredInApplicationId)
            {
                this.details = details;
                this.applicationId = occurredInApplicationId;
                this.applicationGroupId = new Lazy<int?>(() =>
                {
                    // Uses an ApplicationGroup_Id detail first; otherwise looks up the
                    // application's group, and stays null when there is no application.
                    return this.GetInt("ApplicationGroup_Id") ?? (this.ApplicationId != null ? DB.Applications_GetApplication(this.ApplicationId).Applications_Extended.FirstOrDefault()?.ApplicationGroup_Id : null);
                });
                this.execution = new Lazy<BuildExecutions_Extended>(() => this.ExecutionId != null ? DB.Builds_GetExecution(this.ExecutionId) : null);
            }

            public int? ApplicationGroupId => this.applicationGroupId.Value;
            /// <summary>
            /// The application id given to the constructor wins over both the detail and the
            /// execution.
            /// </summary>
            public int? ApplicationId => this.applicationId ?? (this.GetInt("Application_Id") ?? this.execution?.Value?.Application_Id);
            public string ReleaseNumber => this.GetString("Release_Number") ?? this.execution?.Value?.Release_Number;
            public string BuildNumber => this.GetString("Build_Number") ?? this.execution?.Value?.Build_Number;
            public int? DeployableId => this.GetInt("Deployable_Id");
            public int? ExecutionId => this.GetInt("Execution_Id");
            public int? EnvironmentId => this.GetInt("Environment_Id") ?? this.execution?.Value?.Environment_Id;
            public string PipelineStageName => this.GetString("PipelineStage_Name") ?? this.execution?.Value?.PipelineStage_Name;
            public int? ServerId => this.GetInt("Server_Id");
            public int? ServerRoleId => null;
            public int? PromotionId => this.GetInt("Promotion_Id") ?? this.execution?.Value?.Promotion_Id;
            public IDictionary<string, object> Details => this.details;

            private string GetString(string key) => this.details.GetValueOrDefault(key) as string;
            /// <summary>
            /// Details are stored as text, so a numeric string gives its value; anything else gives
            /// null.
            /// </summary>
            private int? GetInt(string key) => AH.ParseInt(this.GetString(key));
        }
    }
}
