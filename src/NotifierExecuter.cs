/*
 * Runs event notifiers on a timer. Each run passes the previous run's time to a stored procedure,
 * which returns the notifier rows to run and their event occurrence details. For each notifier
 * row, the code rebuilds the notifier from its persisted XML configuration, replaces its variables
 * and calls it with a notification context. lastExecute is the state shared between runs: it marks
 * where the next query window starts and is reset when the executer starts. A failure in one
 * notifier is written to the message log, and the loop goes on with the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Notifiers;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class NotifierExecuter : TimedExecuterBase
    {
        /// <summary>
        /// Where the next Execute call's query window begins; kept in UTC and replaced at the start
        /// of each run.
        /// </summary>
        private DateTime lastExecute = DateTime.UtcNow;

        public NotifierExecuter()
        {
        }

        public override bool AllowTrigger
        {
            get { return true; }
        }
        protected override int Throttle
        {
            get { return ServiceConfig.EmailNotifierThrottle; }
        }

        protected override void OnStarting(EventArgs e)
        {
            // Moving the window start to the moment of starting means events from before that
            // point are not queried, including those between construction and start.
            this.lastExecute = DateTime.UtcNow;
            base.OnStarting(e);
        }

        protected override void Execute()
        {
            var since = this.lastExecute;
            // The new mark is taken before the query runs, so an event recorded while the query
            // and the notifiers run falls into the next run's window.
            this.lastExecute = DateTime.UtcNow;

            Logger.Debug("Seeking notifiers since {0}...", since);

            var data = StoredProcs.Events_GetNotifiers(since).Execute();

            // GroupJoin keeps every notifier row, even one with no matching detail rows, and gives
            // it the details that share its event occurrence id. A notifier row's own application
            // id is placed first as an Application_Id detail. GetInt takes the first match, so
            // this value wins over any Application_Id among the occurrence details. ToArray fixes
            // the list, which is then used both for variable replacement and for the notification.
            var notifiers = data.EventNotifiers
                .GroupJoin(
                    data.EventOccurenceDetails,
                    n => n.EventOccurence_Id,
                    d => d.EventOccurence_Id,
                    (n, d) => new
                    {
                        Notifier = n,
                        Details = (n.Application_Id.HasValue
                                ? new[] { new EventDetail("Application_Id", n.Application_Id.Value) }
                                : Enumerable.Empty<EventDetail>())
                            .Concat(d.Select(d2 => new EventDetail(d2.Detail_Name, d2.Detail_Value)))
                            .ToArray()
                    })
                .ToList();

            Logger.Debug("{0} notifiers need to be run", notifiers.Count);

            foreach (var item in notifiers)
            {
                Logger.Information("Running notifier '{0}' for event {1} ({2})", item.Notifier.Notifier_Name, item.Notifier.Occurence_Date, item.Notifier.Event_Code);

                try
                {
                    // If the stored configuration is not a NotifierBase, the cast throws. Like any
                    // failure in this block, that is logged, and the loop moves on.
                    var notifier = (NotifierBase)Util.Persistence.DeserializeFromPersistedObjectXml(item.Notifier.Notifier_Configuration);
                    // Variable values come from this event's details, through the context class
                    // below.
                    Util.Variables.ApplyVariableReplacementsToPersistentProperties(
                        notifier,
                        new StandardVariableEvaluationContext(new NotifierVariableContext(item.Details))
                    );

                    notifier.EventOccured(
                        new NotificationContext(
                            EventTypes.FromCode(item.Notifier.Event_Code),
                            item.Notifier.Owner_User_Name,
                            item.Details
                        )
                    );
                }
                catch (Exception ex)
                {
                    // The exception text goes into the message. The stack trace is stored as UTF-8
                    // bytes, or as null when there is none.
                    StoredProcs.LogMessages_AddMessage(
                        string.Format(
                            "An error occurred while running notifier '{0}' for event {1} ({2}): {3}",
                            item.Notifier.Notifier_Name,
                            item.Notifier.Occurence_Date,
                            item.Notifier.Event_Code,
                            ex.Message
                        ),
                        30,
                        LogCategory,
                        ex.StackTrace != null ? Encoding.UTF8.GetBytes(ex.StackTrace) : null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null
                    ).Execute();
                }
            }
        }

        /// <summary>
        /// Supplies context values for variable evaluation from one event's details. Each property
        /// first looks up a detail by key. Application, release, build and environment fall back to
        /// the build execution named by Execution_Id. The application group falls back to the
        /// application's record. Both lookups are Lazy, so each runs its query at most once per
        /// instance.
        /// </summary>
        private sealed class NotifierVariableContext : IGenericBuildMasterContext
        {
            private IEnumerable<EventDetail> details;
            private Lazy<int?> applicationGroupId;
            private Lazy<BuildExecutions_Extended> execution;

            public NotifierVariableContext(IEnumerable<EventDetail> details)
            {
                this.details = details;
                // For example, details with Application_Id 5 and no ApplicationGroup_Id lead to
                // one Applications_GetApplication(5) call. The group stays null if that call
                // returns no row.
                this.applicationGroupId = new Lazy<int?>(() =>
                {
                    var groupId = this.GetInt("ApplicationGroup_Id");
                    if (!groupId.HasValue)
                    {
                        // This may itself trigger the execution lookup, when no Application_Id
                        // detail exists.
                        var applicationId = this.ApplicationId;
                        if (applicationId.HasValue)
                        {
                            var application = StoredProcs.Applications_GetApplication(applicationId).Execute().Applications_Extended.FirstOrDefault();
                            if (application != null)
                                groupId = application.ApplicationGroup_Id;
                        }
                    }

                    return groupId;
                });
                // With no Execution_Id detail, no query runs and the result is null. Otherwise it
                // is the first row returned, or null if there is none.
                this.execution = new Lazy<BuildExecutions_Extended>(() =>
                {
                    var executionId = this.ExecutionId;
                    if (!executionId.HasValue)
                        return null;

                    return StoredProcs.Builds_GetExecution(executionId).Execute().FirstOrDefault();
                });
            }

            public int? ApplicationGroupId
            {
                get { return this.applicationGroupId.Value; }
            }
            /// <summary>
            /// A detail value takes precedence. Otherwise the loaded execution supplies the value,
            /// and the result is null when there is no execution. ReleaseNumber, BuildNumber and
            /// EnvironmentId follow the same pattern.
            /// </summary>
            public int? ApplicationId
            {
                get
                {
                    var value = this.GetInt("Application_Id");
                    if (!value.HasValue)
                    {
                        if (this.execution.Value == null)
                            return null;

                        return this.execution.Value.Application_Id;
                    }

                    return value;
                }
            }
            public string ReleaseNumber
            {
                get
                {
                    var value = this.GetString("Release_Number");
                    if (value == null)
                    {
                        if (this.execution.Value == null)
                            return null;

                        value = this.execution.Value.Release_Number;
                    }

                    return value;
                }
            }
            public string BuildNumber
            {
                get
                {
                    var value = this.GetString("Build_Number");
                    if (value == null)
                    {
                        if (this.execution.Value == null)
                            return null;

                        value = this.execution.Value.Build_Number;
                    }

                    return value;
                }
            }
            /// <summary>
            /// DeployableId, ExecutionId, ServerId and WorkflowId have no fallback and come only
            /// from the details.
            /// </summary>
            public int? DeployableId
            {
                get { return this.GetInt("Deployable_Id"); }
            }
            public int? ExecutionId
            {
                get { return this.GetInt("Execution_Id"); }
            }
            public int? EnvironmentId
            {
                get
                {
                    var value = this.GetInt("Environment_Id");
                    if (!value.HasValue)
                    {
                        if (this.execution.Value == null)
                            return null;

                        return this.execution.Value.Environment_Id;
                    }

                    return value;
                }
            }
            public int? ServerId
            {
                get { return this.GetInt("Server_Id"); }
            }
            public int? WorkflowId
            {
                get { return this.GetInt("Workflow_Id"); }
            }

            private string GetString(string key)
            {
                // The first detail with the key decides. A present key with a null value gives
                // null, the same as a missing key, so the getters above then fall back to the
                // execution.
                var detail = this.details.FirstOrDefault(d => d.KeyName == key);
                if (detail != null && detail.Value != null)
                    return (detail.Value ?? string.Empty).ToString();

                return null;
            }
            /// <summary>
            /// A detail value that is not a number yields null rather than throwing.
            /// </summary>
            private int? GetInt(string key)
            {
                // As with GetString, a missing key and a null value both give null; otherwise the
                // value's text form is parsed.
                var detail = this.details.FirstOrDefault(d => d.KeyName == key);
                if (detail != null && detail.Value != null)
                    return AH.ParseInt(detail.Value.ToString());

                return null;
            }
        }
    }
}
