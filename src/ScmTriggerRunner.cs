/*
 * Polls source control for schedules triggered by source changes and starts a build when a
 * schedule's observed state changes. Each pass selects SCM-triggered schedules whose application
 * has no execution in progress, has no pending quiet-period timer, and has a matching
 * source-control provider, then checks them in parallel. Observed states are kept in memory per
 * schedule: the first observation only records a baseline. State queries for providers of the same
 * type are serialized through a per-type task queue. A positive quiet period defers the build to a
 * one-shot timer, which re-reads the state and builds only if nothing changed in the meantime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Files;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [Category("Automatic Builds")]
    [DisplayName("SCM Trigger Dispatcher")]
    internal sealed class ScmTriggerRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Pending one-shot timers keyed by schedule ID. A schedule listed here is skipped by each
        /// pass until its timer callback removes it.
        /// </summary>
        private ConcurrentDictionary<int, Timer> quietPeriods = new ConcurrentDictionary<int, Timer>();
        /// <summary>
        /// Last observed source state per schedule ID, either a revision object or a ScmFileInfo
        /// snapshot; compared with StructuralEqualityComparer.
        /// </summary>
        private ConcurrentDictionary<int, object> scmStates = new ConcurrentDictionary<int, object>();
        /// <summary>
        /// Per provider type key (root element name plus Assembly attribute of the provider
        /// configuration), a FIFO of state queries. Only the head task runs, so queries to the same
        /// provider type never overlap.
        /// </summary>
        private ConcurrentDictionary<string, Queue<Task<object>>> scmStateQueries = new ConcurrentDictionary<string, Queue<Task<object>>>();

        public override TimeSpan? TimedInterval
        {
            // Throttle minutes between passes, and the first pass waits five minutes after
            // startup.
            get { return new TimeSpan(0, BuildMasterConfig.Service.ScheduleExecuterThrottle, 0); }
        }
        public override TimeSpan StartupDelay
        {
            get { return new TimeSpan(0, 5, 0); }
        }

        protected async override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            var currentExec = await new DB.Context(false).Builds_GetExecutionsInProgressAsync(null);
            var scmProviders = await new DB.Context(false).Providers_GetProvidersAsync(Domains.ProviderTypes.SourceControl, null, null);
            var allSchedules = await new DB.Context(false).BuildSchedules_GetBuildSchedulesAsync(null, (YNIndicator)true);

            // GroupJoin maps a schedule to null when its application has any execution in
            // progress, and the inner Join drops schedules with no provider ID or no matching
            // source-control provider.
            var scmTriggers = allSchedules
                .Where(s => s.Schedule_Type == Domains.BuildScheduleTypes.ScmTriggered)
                .GroupJoin(
                    currentExec,
                    s => s.Application_Id,
                    e => e.Application_Id,
                    (s, e) => e.Any() ? null : s
                )
                .Where(s => s != null) //remove all that are executing
                .Where(s => !quietPeriods.ContainsKey(s.Schedule_Id))
                .Join(
                    scmProviders,
                    s => s.SourceControl_Provider_Id,
                    p => (int?)p.Provider_Id,
                    (s, p) => new { Build = s, Provider = p }
                ).ToList();

            LogSink.LogDebug(this, $"{scmTriggers.Count} eligible SCM triggered builds found");

            // Extensions are awaited only when there is work, because provider creation depends on
            // them.
            if (scmTriggers.Count > 0)
                await ExtensionsManager.WaitForInitializationAsync();

            // Parallel.ForEach blocks until every trigger has been checked, so a pass ends only
            // after all state queries finish.
            Parallel.ForEach(scmTriggers, b => RunTriggeredBuild(b.Build, b.Provider));
        }

        private void RunTriggeredBuild(BuildSchedules_Extended build, Providers provider)
        {
            Logger.Debug($"Executing SCM trigger {build.Schedule_Id} for path {build.SourceControl_Path_Name}...");
            object currentState;
            try
            {
                currentState = this.GetCurrentState(build, provider);
            }
            catch (AggregateException ex)
            {
                // Wait in GetCurrentState wraps query failures in AggregateException; flattening
                // gathers all nested inner messages for the log text.
                ex = ex.Flatten();
                LogAutomaticBuildError(build, "Errors getting SCM state: " + string.Join("; ", ex.InnerExceptions.Select(e => e.Message)), ex);
                return;
            }
            catch (Exception ex)
            {
                LogAutomaticBuildError(build, "Error getting SCM state: " + ex.Message, ex);
                return;
            }

            // GetOrAdd stores the current state on first sight and returns it, so a new schedule
            // compares equal and no build starts until a later pass sees a different state. Arrays
            // are compared element by element; other objects use their Equals.
            if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(
                scmStates.GetOrAdd(build.Schedule_Id, currentState), currentState))
            {
                //state is different, run build
                scmStates[build.Schedule_Id] = currentState;

                var quietPeriod = build.SourceControl_QuietPeriod_Minutes ?? 0;
                if (quietPeriod <= 0)
                {
                    //execute build immediately
                    Logger.Debug($"Changes detected for SCM triggered schedule #{build.Schedule_Id} - running scheduled build");

                    try
                    {
                        API.Builds.ExecuteScheduledBuild(build.Application_Id, build.Schedule_Id);
                    }
                    catch (Exception ex)
                    {
                        this.LogAutomaticBuildError(build, "Error executing automatic build: " + ex.Message, ex);
                    }
                }
                else
                {
                    //wait for quiet period before starting build
                    Logger.Debug($"Changes detected for SCM triggered schedule #{build.Schedule_Id} - running scheduled build after {quietPeriod} minute quiet period");

                    // Created with no due time, so it cannot fire before it is registered in
                    // quietPeriods below.
                    var timer = new Timer(_obj => this.RunTriggeredBuildAfterQuietPeriod(build, provider));
                    // If a timer is already registered for this schedule, it is disposed and
                    // replaced, restarting the wait from now.
                    this.quietPeriods.AddOrUpdate(build.Schedule_Id, timer, (s, t) =>
                    {
                        //race condition - another fs change, just start over
                        t.Dispose();
                        return timer;
                    });
                    // A period of -1 milliseconds makes the timer fire once, after the quiet
                    // period.
                    timer.Change(TimeSpan.FromMinutes(quietPeriod), TimeSpan.FromMilliseconds(-1));
                }
            }
            else
            {
                Logger.Debug($"No changes detected for SCM triggered schedule #{build.Schedule_Id}");
            }
        }

        /// <summary>
        /// The query task is created cold, and its continuation is attached before it can start.
        /// The continuation runs even when the query faults, so it always dequeues the finished
        /// head and starts the next one. Enqueueing under the lock starts the task only when it is
        /// alone in the queue; otherwise a previous continuation starts it. The caller blocks until
        /// its own query completes, and query exceptions surface wrapped by Wait.
        /// </summary>
        private object GetCurrentState(BuildSchedules_Extended build, Providers provider)
        {
            var doc = XDocument.Parse(provider.Provider_Configuration);
            // Queries are grouped by provider type rather than by provider instance. A missing
            // Assembly attribute yields just the name and a comma.
            var queueName = doc.Elements().First().Name.LocalName + "," + (string)doc.Elements().First().Attribute("Assembly");
            var queue = this.scmStateQueries.GetOrAdd(queueName, t => new Queue<Task<object>>());

            var scmQuery = new Task<object>(() => this.GetScmState(build));
            scmQuery.ContinueWith(t =>
            {
                lock (queue)
                {
                    queue.Dequeue();
                    if (queue.Count > 0)
                    {
                        queue.Peek().Start();
                    }
                }
            });

            lock (queue)
            {
                queue.Enqueue(scmQuery);
                if (queue.Count == 1)
                {
                    scmQuery.Start();
                }
            }

            scmQuery.Wait();
            return scmQuery.Result;
        }

        /// <summary>
        /// Runs on a timer thread. The state stored in scmStates was updated when the change was
        /// first seen, so a build starts only if the state is still the same. If it changed again,
        /// nothing runs, and the next pass sees a difference and starts a new quiet period. The
        /// finally block removes and disposes the timer, making the schedule eligible for polling
        /// again even after a failure or skip.
        /// </summary>
        private void RunTriggeredBuildAfterQuietPeriod(BuildSchedules_Extended build, Providers provider)
        {
            try
            {
                Logger.Debug($"Quiet period has elapsed for {build.Schedule_Name} (#{build.Schedule_Id})");

                // The application may have started a build during the quiet period; in that case
                // this trigger is dropped.
                if (DB.Builds_GetExecutionsInProgress(build.Application_Id).Any())
                {
                    Logger.Debug($"A build for #{build.Schedule_Id} is already executing");
                    return;
                }

                var currentState = this.GetCurrentState(build, provider);
                if (System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(scmStates.GetOrAdd(build.Schedule_Id, currentState), currentState))
                {
                    API.Builds.ExecuteScheduledBuild(build.Application_Id, build.Schedule_Id);
                }
            }
            catch (Exception ex)
            {
                this.LogAutomaticBuildError(build, "Error executing automatic build: " + ex.Message, ex);
            }
            finally
            {
                if (this.quietPeriods.TryRemove(build.Schedule_Id, out var timer))
                    timer.Dispose();
            }
        }

        /// <summary>
        /// The provider is disposed when the query ends. Revision-capable providers return their
        /// current revision. Other providers fetch the latest sources into a per-schedule folder
        /// under the agent's base working directory and return a recursive listing of that folder,
        /// which ScmFileInfo compares.
        /// </summary>
        private object GetScmState(BuildSchedules_Extended schedule)
        {
            using (var provider = Util.Providers.CreateProviderFromId<SourceControlProviderBase>(schedule.SourceControl_Provider_Id.Value))
            {
                if (provider is IRevisionProvider revProvider)
                {
                    Logger.Debug($"Getting current revision ({schedule.Schedule_Id}) for path {schedule.SourceControl_Path_Name}...");
                    return revProvider.GetCurrentRevision(schedule.SourceControl_Path_Name);
                }
                else
                {
                    var fileOps = ((ProviderBase)provider).Agent.GetService<IFileOperationsExecuter>();
                    var baseDir = fileOps.CombinePath(fileOps.GetBaseWorkingDirectory(), "_SCMTRIG", schedule.Schedule_Id.ToString());

                    Logger.Debug($"Getting Latest ({schedule.Schedule_Id}) for path {schedule.SourceControl_Path_Name} to {baseDir}");
                    provider.GetLatest(schedule.SourceControl_Path_Name, baseDir);

                    var dir = fileOps.GetDirectoryEntry(new GetDirectoryEntryCommand
                    {
                        Path = baseDir,
                        Recurse = true,
                        IncludeRootPath = true
                    }).Entry;

                    return new ScmFileInfo(dir);
                }
            }
        }

        private void LogAutomaticBuildError(BuildSchedules_Extended build, string message, Exception ex)
        {
            // The exception's stack trace is used as the log details, and the log context carries
            // the schedule's IDs.
            LogSink.Log(
                this,
                MessageLevel.Error,
                $"SCM-Triggered Automatic Build \"{build.Schedule_Name}\" (#{build.Schedule_Id}) in application \"{build.Application_Name}\" using \"{build.SourceControl_Provider_Name}\" provider: {message}",
                ex.StackTrace,
                this.LogCategory,
                new AutomaticBuildLogContext(build));
        }

        /// <summary>
        /// Wraps a directory listing so two snapshots are equal when a directory comparison reports
        /// no differing, source-only or target-only entries.
        /// </summary>
        private sealed class ScmFileInfo
        {
            private DirectoryEntryInfo entry;
            public ScmFileInfo(DirectoryEntryInfo entry)
            {
                this.entry = entry;
            }
            public override bool Equals(object obj)
            {
                var other = obj as ScmFileInfo;
                if (other == null)
                    return false;

                var diff = Util.Files.Comparison.CompareDirectories(this.entry, other.entry);
                return !diff.Different.Any() && !diff.SourceOnly.Any() && !diff.TargetOnly.Any();
            }
            public override int GetHashCode()
            {
                // Equality comes from a directory comparison rather than stored values, so a
                // constant hash keeps equal instances hashing alike.
                return 0;
            }
        }
    }
}
