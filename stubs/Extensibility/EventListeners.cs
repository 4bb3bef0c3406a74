// Stand-in for the outside extension SDK (event listeners and BuildMaster events): the listener contract and one plain listener that records each event to a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Events;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Events
{
    /// <summary>One occurrence of a BuildMaster event, with the details recorded for it.</summary>
    public sealed class BuildMasterEvent
    {
        public BuildMasterEvent(string eventCode, int? applicationId, IReadOnlyDictionary<string, object> details, int occurrenceId)
        {
            this.EventCode = eventCode;
            this.ApplicationId = applicationId;
            this.Details = details;
            this.OccurrenceId = occurrenceId;
        }

        public string EventCode { get; }
        public int? ApplicationId { get; }
        public int OccurrenceId { get; }
        public IReadOnlyDictionary<string, object> Details { get; }
    }

    public static class BuildMasterEventFactory
    {
        public static BuildMasterEvent CreateEventWithDetails(string eventCode, int? applicationId, IDictionary<string, object> details, int occurrenceId)
        {
            if (string.IsNullOrWhiteSpace(eventCode))
                throw new ArgumentNullException(nameof(eventCode));

            var copy = new SortedDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in details ?? new Dictionary<string, object>())
                copy[d.Key] = d.Value;

            return new BuildMasterEvent(eventCode, applicationId, copy, occurrenceId);
        }
    }
}

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    public abstract class EventListenerBase
    {
        /// <summary>The user who owns the stored listener; set before each event.</summary>
        public string OwnerUsername { get; set; }

        /// <summary>The event codes this listener wants.</summary>
        public abstract IEnumerable<string> GetEventTypes();
        public abstract void EventOccurred(BuildMasterEvent e);
    }

    /// <summary>
    /// Plain listener: appends one tab-separated line per event it receives to <see cref="FileName"/>:
    /// UTC time, occurrence id, event code, application id, owner, then the details as name=value pairs.
    /// </summary>
    public sealed class RecordingEventListener : EventListenerBase
    {
        private static readonly object fileLock = new object();

        /// <summary>The event codes to record (for example DeployableCreated, ExecutionCompleted).</summary>
        [Persistent]
        public string[] EventTypes { get; set; }
        /// <summary>The file the lines are appended to; variables are expanded in it.</summary>
        [Persistent]
        public string FileName { get; set; }

        public override IEnumerable<string> GetEventTypes() => this.EventTypes ?? new string[0];

        public override void EventOccurred(BuildMasterEvent e)
        {
            if (string.IsNullOrWhiteSpace(this.FileName))
                throw new InvalidOperationException("The listener has no FileName to record events in.");

            var line = string.Join(
                "\t",
                DateTime.UtcNow.ToString("o"),
                e.OccurrenceId,
                e.EventCode,
                e.ApplicationId?.ToString() ?? string.Empty,
                this.OwnerUsername ?? string.Empty,
                string.Join(";", e.Details.Select(d => d.Key + "=" + d.Value))
            );

            var directory = Path.GetDirectoryName(Path.GetFullPath(this.FileName));
            Directory.CreateDirectory(directory);
            lock (fileLock)
                File.AppendAllText(this.FileName, line + Environment.NewLine);
        }
    }
}
