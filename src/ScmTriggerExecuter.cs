/*
 * Polls enabled SCM-triggered build schedules and starts a build when the source control state of
 * a schedule's path has changed since the last poll. Each poll picks schedules whose application
 * has no build in progress and no pending quiet-period timer, then checks them in parallel. State
 * is a revision from providers that offer one, or else a recursive listing of a fresh checkout,
 * with queries run one at a time per provider type. A change either builds at once or arms a
 * one-shot timer that builds only if the state is unchanged when it fires.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using FileEntryInfo = Privobex.BuildMaster.Files.FileEntryInfo;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Linq;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Privobex.Agents;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class ScmTriggerExecuter : TimedExecuterBase
    {
        /// <summary>
        /// Wraps a directory listing so two checkouts compare equal when no file differs and
        /// neither side has entries the other lacks.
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

                var comparison = Util.Files.Comparison.CompareDirectories(this.entry, other.entry);
                return !comparison.Different.Any() && !comparison.SourceOnly.Any() && !comparison.TargetOnly.Any();
            }

            /// <summary>
            /// A constant hash stays consistent with the structural Equals. Every instance lands in
            /// one bucket, and equality is left to Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return 0;
            }
        }

        /// <summary>
        /// Holds one pending timer per schedule id. While an entry exists, Execute skips that
        /// schedule.
        /// </summary>
        private ConcurrentDictionary<int, System.Threading.Timer> quietPeriods = new ConcurrentDictionary<int, System.Threading.Timer>();
        /// <summary>
        /// Holds the last state seen per schedule id, which is the query result or null once
        /// cleared.
        /// </summary>
        private ConcurrentDictionary<int, object> scmStates = new ConcurrentDictionary<int, object>();
        /// <summary>
        /// Holds one queue of state queries per provider type key built in GetCurrentState. Only
        /// the head task of each queue runs.
        /// </summary>
        private ConcurrentDictionary<string, Queue<Task<object>>> scmStateQueries = new ConcurrentDictionary<string, Queue<Task<object>>>();

        protected override int Throttle => BuildMasterConfig.Service.ScheduleExecuterThrottle * 60;

        public override string LogCategory => "Automatic Builds";

        protected override void Execute()
        {
            var executions = DB.Builds_GetExecutionsInProgress();
            var sourceControlProviders = DB.Providers_GetProviders(ProviderTypes.SourceControl);
            // The group join drops schedules whose application has a build in progress, and the
            // quiet-period check drops schedules already waiting. The inner join drops schedules
            // whose provider id is not among the source control providers.
            var eligibleSchedules = (from schedule in DB.BuildSchedules_GetBuildSchedules(null, (Privobex.Data.YNIndicator)"Y")
                                     where schedule.Schedule_Type == BuildScheduleTypes.ScmTriggered
                                     join execution in executions on schedule.Application_Id equals execution.Application_Id into appExecs
                                     let s = !appExecs.Any() ? schedule : null
                                     where s != null
                                     where !this.quietPeriods.ContainsKey(s.Schedule_Id)
                                     join p in sourceControlProviders on schedule.SourceControl_Provider_Id equals p.Provider_Id
                                     select new { Build = schedule, Provider = p }).ToList();

            Logger.Debug($"{eligibleSchedules.Count} eligible SCM triggered builds found");

            if (eligibleSchedules.Count > 0)
                ExtensionsManager.WaitForInitializationAsync().Wait();

            Parallel.ForEach(
                eligibleSchedules,
                b => this.RunTriggeredBuild(b.Build, b.Provider)
            );
        }
        private void RunTriggeredBuild(BuildSchedules_Extended build, Providers provider)
        {
            Logger.Debug($"Executing SCM trigger {build.Schedule_Id} for path {build.SourceControl_Path_Name}...");

            object currentState;
            try
            {
                currentState = this.GetCurrentState(build, provider);
            }
            catch (AggregateException x)
            {
                x = x.Flatten();

                this.LogAutomaticBuildError(
                    build,
                    "Errors getting SCM state: " + string.Join("; ", x.InnerExceptions.Select(ex => ex.Message)),
                    x
                );
                return;
            }
            catch (Exception ex)
            {
                this.LogAutomaticBuildError(
                    build,
                    "Error getting SCM state: " + ex.Message,
                    ex
                );
                return;
            }

            // On a schedule's first check, GetOrAdd stores the current state and returns it, so
            // nothing is built and the first poll only records a baseline.
            object priorState = this.scmStates.GetOrAdd(build.Schedule_Id, currentState);
            // The structural comparer falls back to Equals for plain objects, which brings in
            // ScmFileInfo's directory comparison. A stored null never equals a non-null state.
            if (!StructuralComparisons.StructuralEqualityComparer.Equals(priorState, currentState))
            {
                this.scmStates[build.Schedule_Id] = currentState;

                // A missing or non-positive quiet period builds at once. A value of 5, for
                // example, arms a timer due in five minutes.
                var quietPeriod = (int?)build.SourceControl_QuietPeriod_Minutes ?? 0;
                if (quietPeriod <= 0)
                {
                    Logger.Debug($"Changes detected for SCM triggered schedule #{build.Schedule_Id} - running scheduled build");
                    try
                    {
                        API.Builds.ExecuteScheduledBuild(build.Application_Id, build.Schedule_Id);
                    }
                    catch (Exception ex)
                    {
                        this.LogAutomaticBuildError(
                            build,
                            "Error executing automatic build: " + ex.Message,
                            ex
                        );
                    }
                }
                else
                {
                    Logger.Debug($"Changes detected for SCM triggered schedule #{build.Schedule_Id} - running scheduled build after {quietPeriod} minute quiet period");

                    // The timer is created with no due time, so it cannot fire before it is
                    // stored. AddOrUpdate disposes any timer already held for the schedule, and
                    // the -1 ms period makes it fire once.
                    var timer = new Timer(_obj => this.RunTriggeredBuildAfterQuietPeriod(build, provider));
                    this.quietPeriods.AddOrUpdate(
                        build.Schedule_Id,
                        timer,
                        (s, t) =>
                        {
                            t.Dispose();
                            return timer;
                        }
                    );

                    timer.Change(TimeSpan.FromMinutes(quietPeriod), TimeSpan.FromMilliseconds(-1));
                }
            }
            else
            {
                Logger.Debug($"No changes detected for SCM triggered schedule #{build.Schedule_Id}");
            }
        }
        private object GetCurrentState(BuildSchedules_Extended build, Providers provider)
        {
            var doc = XDocument.Parse(provider.Provider_Configuration);
            // The queue key is the local name of the configuration's root element, a comma and its
            // Assembly attribute, so schedules on the same provider type share one queue.
            var queueName = doc.Elements().First().Name.LocalName + "," + (string)doc.Elements().First().Attribute("Assembly");

            var queue = this.scmStateQueries.GetOrAdd(queueName, t => new Queue<Task<object>>());

            var getValueTask = new Task<object>(() => this.GetScmState(build));

            // The continuation is attached before the task can start and runs whether the task
            // succeeds or faults. It removes the finished head and starts the next task, so the
            // queue always moves on.
            getValueTask.ContinueWith(t =>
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
                queue.Enqueue(getValueTask);
                // Only a task that finds the queue empty starts itself. For example, with A
                // running, B is queued at count 2 and waits. When A ends, the continuation
                // dequeues A and starts B.
                if (queue.Count == 1)
                {
                    getValueTask.Start();
                }
            }

            // Blocks the calling thread until this query has run. A fault surfaces as an
            // AggregateException.
            getValueTask.Wait();
            return getValueTask.Result;
        }
        private void RunTriggeredBuildAfterQuietPeriod(BuildSchedules_Extended build, Providers provider)
        {
            try
            {
                Logger.Debug($"Quiet period has elapsed for {build.Schedule_Name} (#{build.Schedule_Id})");

                // An application is never built twice at once. The recorded state is forgotten, so
                // a later poll sees the change again and builds it.
                if (DB.Builds_GetExecutionsInProgress(build.Application_Id).Any())
                {
                    Logger.Debug($"A build for #{build.Schedule_Id} is already executing");
                    this.scmStates[build.Schedule_Id] = null;
                    return;
                }

                object currentState = this.GetCurrentState(build, provider);

                // Polls skip this schedule while its timer exists, so the stored state is still
                // the one that started the quiet period, and the build runs only if nothing
                // changed since. If it did change, nothing is stored, so the next poll sees the
                // difference and starts a new quiet period.
                object priorState = this.scmStates.GetOrAdd(build.Schedule_Id, currentState);
                if (StructuralComparisons.StructuralEqualityComparer.Equals(priorState, currentState))
                {
                    API.Builds.ExecuteScheduledBuild(build.Application_Id, build.Schedule_Id);
                }
            }
            catch (Exception ex)
            {
                this.LogAutomaticBuildError(
                    build,
                    "Error executing automatic build: " + ex.Message,
                    ex
                );
            }
            finally
            {
                // The entry is removed even on failure so later polls consider the schedule again.
                Timer t;
                if (this.quietPeriods.TryRemove(build.Schedule_Id, out t))
                    t.Dispose();
            }
        }
        private object GetScmState(BuildSchedules_Extended schedule)
        {
            // The provider instance is disposed once the state has been taken.
            using (var provider = Util.Providers.CreateProviderFromId<SourceControlProviderBase>(schedule.SourceControl_Provider_Id.Value))
            {
                var revisionProvider = provider as IRevisionProvider;
                if (revisionProvider != null)
                {
                    Logger.Debug($"Getting current revision ({schedule.Schedule_Id}) for path {schedule.SourceControl_Path_Name}...");
                    return revisionProvider.GetCurrentRevision(schedule.SourceControl_Path_Name);
                }
                else
                {
                    var fileOps = provider.Agent.GetService<IFileOperationsExecuter>();
                    // Each schedule gets its own checkout folder, named by schedule id, under the
                    // agent's base working directory.
                    var path = fileOps.CombinePath(fileOps.GetBaseWorkingDirectory(), "_SCMTRIG", schedule.Schedule_Id.ToString());
                    Logger.Debug($"Getting Latest ({schedule.Schedule_Id}) for path {schedule.SourceControl_Path_Name} to {path}");
                    provider.GetLatest(schedule.SourceControl_Path_Name, path);
                    return new ScmFileInfo(fileOps.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = path, Recurse = true, IncludeRootPath = true }).Entry);
                }
            }
        }

        private void LogAutomaticBuildError(BuildSchedules_Extended build, string message, Exception ex)
        {
            // Only the stack trace goes in the details, since the message is already part of the
            // text. AutomaticBuildLogContext ties the entry to the schedule.
            this.LogWithContext(
                MessageLevel.Error,
                $"SCM-Triggered Automatic Build \"{build.Schedule_Name}\" (#{build.Schedule_Id}) in application \"{build.Application_Name}\" using \"{build.SourceControl_Provider_Name}\" provider: {message}",
                ex.StackTrace,
                new AutomaticBuildLogContext(build)
            );
        }
    }
}
