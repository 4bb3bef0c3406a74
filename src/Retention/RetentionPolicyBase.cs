/*
 * Holds a stored retention policy and decides whether it may run now; a subclass then performs the
 * purge. CreateRetentionPolicy chooses the subclass from the policy's purge type code.
 * ShouldRunAsync checks the time since the last modification, then the daily purge window, then
 * the subclass's IsReadyToRunAsync hook. Messages reach Log through ILogSink and are re-raised as
 * MessageLogged events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention
{
    internal abstract class RetentionPolicyBase : ILogSink
    {
        protected RetentionPolicyBase(RetentionPolicies_Extended policy)
        {
            this.Policy = policy;
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public RetentionPolicies_Extended Policy { get; }
        public bool Simulation { get; set; }

        public static RetentionPolicyBase CreateRetentionPolicy(RetentionPolicies_Extended policy)
        {
            // Matches the purge type code case-insensitively against the four known codes.
            return AH.Switch<string, RetentionPolicyBase>(policy.PurgeType_Code, StringComparer.OrdinalIgnoreCase)
                .Case(RetentionPolicyTypeCodes.Release, () => new ReleaseRetentionPolicy(policy))
                .Case(RetentionPolicyTypeCodes.Build, () => new BuildRetentionPolicy(policy))
                .Case(RetentionPolicyTypeCodes.ExecutionLog, () => new ExecutionLogRetentionPolicy(policy))
                .Case(RetentionPolicyTypeCodes.Artifact, () => new ArtifactRetentionPolicy(policy))
                .End();
        }
        public abstract Task PurgeAsync(CancellationToken cancellationToken);

        public ValueTask<bool> ShouldRunAsync()
        {
            // Uses the creation date when the policy was never modified; a policy edited under 30
            // minutes ago is skipped.
            if ((DateTime.UtcNow.Subtract(this.Policy.ModifiedOn_Date ?? this.Policy.CreatedOn_Date).TotalMinutes < 30))
            {
                this.LogDebug("Retention policy was recently modified, waiting at least 30 minutes before running.");
                return new ValueTask<bool>(false);
            }

            if (!this.CheckDayTimeFrequencyCondition())
            {
                this.LogDebug("Not executing retention policy because current time is not in the specified policy window.");
                return new ValueTask<bool>(false);
            }

            // The subclass's check runs only after both time checks pass; by default it returns
            // true.
            return this.IsReadyToRunAsync();
        }
        public void Log(IMessage message)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(message.Level, message.Message));
        }

        /// <summary>
        /// Subclasses override this to add their own readiness condition.
        /// </summary>
        protected virtual ValueTask<bool> IsReadyToRunAsync() => new ValueTask<bool>(true);

        private bool CheckDayTimeFrequencyCondition()
        {
            // With no window start set, the policy may run at any time of day.
            if (!this.Policy.PurgeWindow_Start_Minutes.HasValue)
                return true;

            var now = DateTime.UtcNow;
            var start = new TimeSpan(0, this.Policy.PurgeWindow_Start_Minutes.Value, 0);
            var duration = new TimeSpan(0, this.Policy.PurgeWindow_Duration_Minutes.Value, 0);
            var end = start + duration;

            // Both bounds are exclusive. For example, start 120 and duration 60 give 02:00 to
            // 03:00, so 02:30 falls inside. Start 1410 and duration 210 give an end of 27:00,
            // which is one day past, so the window wraps and 01:00 falls inside because it is
            // before 03:00.
            if (end.Days == 0)
            {
                //normal scenario
                return start < now.TimeOfDay && now.TimeOfDay < end;
            }
            else
            {
                //start is before midnight and end is after (ex. 23:30-03:00)
                return start < now.TimeOfDay || now.TimeOfDay < end.Subtract(TimeSpan.FromDays(1));
            }
        }
    }
}
