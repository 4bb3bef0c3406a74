// Stand-in for the outside task-runner library (Privobex): timed background runners, their subtasks and the manager that drives them.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Diagnostics;
using Privobex.Diagnostics;

namespace Privobex
{
    /// <summary>
    /// A background runner: <see cref="InitializeAsync"/> once when started, then after <see cref="StartupDelay"/> one
    /// pass of <see cref="RunAsync"/> every <see cref="TimedInterval"/> (re-read before each wait; null means on demand
    /// only). Passes never overlap; a failing pass is logged and the runner goes on. Subtasks keyed by id run beside the
    /// passes and are cancelled when the runner stops.
    /// </summary>
    public abstract class TaskRunnerWithLoupe : ILogSink
    {
        private static readonly TimeSpan FallbackInterval = TimeSpan.FromMinutes(1);
        private readonly SemaphoreSlim passLock = new SemaphoreSlim(1, 1);
        private readonly Dictionary<object, SubtaskEntry> subtasks = new Dictionary<object, SubtaskEntry>();
        private readonly object statusLock = new object();
        private CancellationTokenSource stopSource;
        private Task loop;
        private DateTime? lastStarted;
        private DateTime? lastCompleted;
        private DateTime? nextRun;
        private string lastError;

        protected TaskRunnerWithLoupe()
        {
            var type = this.GetType();
            this.DisplayName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;
            this.Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description;
            this.Category = type.GetCustomAttribute<CategoryAttribute>()?.Category;
        }

        public string DisplayName { get; }
        public string Description { get; }
        public string Category { get; }
        public virtual TimeSpan? TimedInterval => null;
        public virtual TimeSpan StartupDelay => TimeSpan.FromSeconds(30);

        protected virtual Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        protected abstract Task RunAsync(CancellationToken cancellationToken, object arguments);

        public void Log(IMessage message)
        {
            var details = (message as LogMessageEventArgs)?.Details;
            Logger.Log(message.Level, message.Message, this.DisplayName, details);
        }

        public void Log(MessageLevel level, string message, string details, string category, IBuildMasterLogContext context, Exception ex)
        {
            var fullCategory = string.IsNullOrEmpty(category) ? this.DisplayName : this.DisplayName + "/" + category;
            Logger.Log(level, message, fullCategory, details ?? ex?.ToString());
        }

        internal void Start()
        {
            lock (this.statusLock)
            {
                if (this.loop != null)
                    return;
                this.stopSource = new CancellationTokenSource();
                var token = this.stopSource.Token;
                this.loop = Task.Run(() => this.LoopAsync(token));
            }
        }

        internal Task StopAsync()
        {
            Task loop;
            Task[] running;
            lock (this.statusLock)
            {
                loop = this.loop;
                this.loop = null;
                this.stopSource?.Cancel();
            }
            lock (this.subtasks)
            {
                foreach (var s in this.subtasks.Values)
                    s.Cancellation.Cancel();
                running = this.subtasks.Values.Select(s => s.Task).ToArray();
            }
            return Task.WhenAll(running.Concat(new[] { loop ?? Task.CompletedTask }).Select(t => t.ContinueWith(_ => { })));
        }

        /// <summary>Runs one pass with the arguments, after any pass in progress has finished.</summary>
        internal async Task RunPassAsync(object arguments, CancellationToken cancellationToken)
        {
            await this.passLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (this.statusLock)
                    this.lastStarted = DateTime.UtcNow;
                this.LogDebug("Running " + this.DisplayName + "...");
                string error = null;
                try
                {
                    await this.RunAsync(cancellationToken, arguments).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    this.LogError("Unhandled exception in " + this.DisplayName + ": " + ex.Message, ex);
                }
                lock (this.statusLock)
                {
                    this.lastCompleted = DateTime.UtcNow;
                    this.lastError = error;
                }
            }
            finally
            {
                this.passLock.Release();
            }
        }

        internal CancellationToken CurrentToken
        {
            get
            {
                lock (this.statusLock)
                    return this.loop != null ? this.stopSource.Token : CancellationToken.None;
            }
        }

        private async Task LoopAsync(CancellationToken token)
        {
            try
            {
                try
                {
                    await this.InitializeAsync(token).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && token.IsCancellationRequested))
                {
                    this.LogError("Error initializing " + this.DisplayName + ": " + ex.Message, ex);
                }

                await this.WaitAsync(this.StartupDelay, token).ConfigureAwait(false);
                while (!token.IsCancellationRequested)
                {
                    await this.RunPassAsync(null, token).ConfigureAwait(false);

                    TimeSpan? interval;
                    try
                    {
                        interval = this.TimedInterval;
                    }
                    catch (Exception ex)
                    {
                        this.LogError("Could not read the interval of " + this.DisplayName + "; using " + FallbackInterval + ": " + ex.Message, ex);
                        interval = FallbackInterval;
                    }
                    await this.WaitAsync(interval, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        private async Task WaitAsync(TimeSpan? delay, CancellationToken token)
        {
            lock (this.statusLock)
                this.nextRun = delay == null ? (DateTime?)null : DateTime.UtcNow + (delay.Value < TimeSpan.Zero ? TimeSpan.Zero : delay.Value);
            if (delay == null)
                await Task.Delay(Timeout.Infinite, token).ConfigureAwait(false);
            else if (delay.Value > TimeSpan.Zero)
                await Task.Delay(delay.Value, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a subtask beside the passes unless one with the same id is running; returns whether it was started.
        /// </summary>
        protected bool StartSubtask<TKey>(TKey id, Func<TaskRunnerSubtask<TKey>, Task> run, string description, IBuildMasterLogContext logContext = null)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(this.CurrentToken);
            var subtask = new TaskRunnerSubtask<TKey>(this, id, description, logContext, cancellation.Token);
            var entry = new SubtaskEntry { Cancellation = cancellation, Info = subtask };
            // Continuations run asynchronously, so the subtask never runs inline in the caller (a pass holding its locks).
            var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (this.subtasks)
            {
                if (this.subtasks.ContainsKey(id))
                {
                    this.LogDebug($"Subtask {id} is already running.");
                    cancellation.Dispose();
                    return false;
                }
                this.subtasks.Add(id, entry);
                entry.Task = Task.Run(async () =>
                {
                    await gate.Task.ConfigureAwait(false);
                    try
                    {
                        await run(subtask).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                    }
                    catch (Exception ex)
                    {
                        subtask.LogError("Unhandled exception in subtask " + subtask.Description + ": " + ex.Message, ex);
                    }
                    finally
                    {
                        lock (this.subtasks)
                            this.subtasks.Remove(id);
                        cancellation.Dispose();
                    }
                });
            }
            gate.SetResult(true);
            return true;
        }

        protected bool IsSubtaskRunning<TKey>(TKey id)
        {
            lock (this.subtasks)
                return this.subtasks.ContainsKey(id);
        }

        internal TaskRunnerStatus GetStatus()
        {
            SubtaskStatus[] subtasks;
            lock (this.subtasks)
                subtasks = this.subtasks.Values.Select(s => new SubtaskStatus(s.Info.Key.ToString(), s.Info.Description, s.Info.Started)).ToArray();
            lock (this.statusLock)
                return new TaskRunnerStatus(this.DisplayName, this.Description, this.Category, this.loop != null, this.passLock.CurrentCount == 0, this.lastStarted, this.lastCompleted, this.lastError, this.loop != null ? this.nextRun : null, subtasks);
        }

        private sealed class SubtaskEntry
        {
            public CancellationTokenSource Cancellation;
            public ITaskRunnerSubtaskInfo Info;
            public Task Task;
        }
    }

    internal interface ITaskRunnerSubtaskInfo
    {
        object Key { get; }
        string Description { get; }
        DateTime Started { get; }
    }

    /// <summary>A subtask started by a runner; its log messages go to the runner's category with the subtask's description.</summary>
    public sealed class TaskRunnerSubtask<TKey> : ILogSink, ITaskRunnerSubtaskInfo
    {
        private readonly TaskRunnerWithLoupe runner;

        internal TaskRunnerSubtask(TaskRunnerWithLoupe runner, TKey id, string description, IBuildMasterLogContext logContext, CancellationToken cancellationToken)
        {
            this.runner = runner;
            this.Id = id;
            this.Description = description;
            this.LogContext = logContext;
            this.CancellationToken = cancellationToken;
            this.Started = DateTime.UtcNow;
        }

        public TKey Id { get; }
        public string Description { get; set; }
        public IBuildMasterLogContext LogContext { get; }
        public CancellationToken CancellationToken { get; }
        public DateTime Started { get; }
        object ITaskRunnerSubtaskInfo.Key => this.Id;

        public void Log(IMessage message)
        {
            var details = (message as LogMessageEventArgs)?.Details;
            Logger.Log(message.Level, message.Message, this.runner.DisplayName + "/" + this.Id, details);
        }
    }

    public sealed class SubtaskStatus
    {
        public SubtaskStatus(string id, string description, DateTime started)
        {
            this.Id = id;
            this.Description = description;
            this.Started = started;
        }

        public string Id { get; }
        public string Description { get; }
        public DateTime Started { get; }
    }

    /// <summary>One runner's state as reported by <see cref="TaskRunnerManager.GetStatus"/>.</summary>
    public sealed class TaskRunnerStatus
    {
        public TaskRunnerStatus(string name, string description, string category, bool started, bool passRunning, DateTime? lastStarted, DateTime? lastCompleted, string lastError, DateTime? nextRun, IReadOnlyList<SubtaskStatus> subtasks)
        {
            this.Name = name;
            this.Description = description;
            this.Category = category;
            this.Started = started;
            this.PassRunning = passRunning;
            this.LastStarted = lastStarted;
            this.LastCompleted = lastCompleted;
            this.LastError = lastError;
            this.NextRun = nextRun;
            this.Subtasks = subtasks;
        }

        public string Name { get; }
        public string Description { get; }
        public string Category { get; }
        public bool Started { get; }
        public bool PassRunning { get; }
        public DateTime? LastStarted { get; }
        public DateTime? LastCompleted { get; }
        public string LastError { get; }
        public DateTime? NextRun { get; }
        public IReadOnlyList<SubtaskStatus> Subtasks { get; }

        public override string ToString() => $"{this.Name}: {(this.PassRunning ? "running" : "idle")}, last run {this.LastStarted?.ToString("u") ?? "never"}, {this.Subtasks.Count} subtask(s)";
    }

    /// <summary>Holds the runners by display name; starts and stops them together and runs passes on demand.</summary>
    public sealed class TaskRunnerManager
    {
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);
        private readonly TaskRunnerWithLoupe[] runners;

        public TaskRunnerManager(params TaskRunnerWithLoupe[] runners)
        {
            this.runners = runners;
        }

        public TaskRunnerWithLoupe this[string displayName] =>
            this.runners.FirstOrDefault(r => string.Equals(r.DisplayName, displayName, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("No task runner is named \"" + displayName + "\".");

        public void StartDispatchers()
        {
            foreach (var runner in this.runners)
                runner.Start();
        }

        /// <summary>Stops every runner and cancels their subtasks, waiting up to 30 seconds for them to end.</summary>
        public void StopDispatchers()
        {
            var stopping = this.runners.Select(r => r.StopAsync()).ToArray();
            Task.WaitAll(new[] { Task.WhenAll(stopping) }, StopTimeout);
        }

        /// <summary>
        /// Runs one pass of the runner with the display name and the arguments, after any pass of it in progress.
        /// A failing pass is logged; an unknown name gives a faulted task.
        /// </summary>
        public Task RunOnceAsync(string displayName, object arguments)
        {
            TaskRunnerWithLoupe runner;
            try
            {
                runner = this[displayName];
            }
            catch (KeyNotFoundException ex)
            {
                Logger.Warning(ex.Message);
                return Task.FromException(ex);
            }
            return Task.Run(() => runner.RunPassAsync(arguments, runner.CurrentToken));
        }

        public IReadOnlyCollection<TaskRunnerStatus> GetStatus() => this.runners.Select(r => r.GetStatus()).ToList().AsReadOnly();
    }
}
