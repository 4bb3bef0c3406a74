// Stand-in for the outside Windows-service library (Privobex.WindowsServices): the service base hosted by ServiceBase/mono-service, and a service-manager record kept in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Configuration;
using Privobex.Diagnostics;

namespace Privobex.WindowsServices
{
    /// <summary>
    /// A service that runs either interactively (<see cref="Start"/>/<see cref="Stop"/>, <see cref="Task"/> completing
    /// when it stops) or hosted by a service host through <see cref="GetWindowsService"/>. It always runs in the
    /// current application domain (<see cref="UseAppDomainIsolation"/> is informational here).
    /// </summary>
    public abstract class PrivobexService
    {
        private readonly object sync = new object();
        private TaskCompletionSource<object> completion = new TaskCompletionSource<object>();
        private bool running;

        public static PrivobexService HostedInstance { get; private set; }

        public abstract string Name { get; }
        public abstract string FriendlyName { get; }
        public abstract string Description { get; }
        public virtual bool UseAppDomainIsolation => false;

        /// <summary>Completes when the service stops; faulted when starting or stopping failed.</summary>
        public Task Task
        {
            get
            {
                lock (this.sync)
                    return this.completion.Task;
            }
        }

        protected abstract void OnStart();
        protected abstract void OnStop();

        /// <summary>Starts the service; a failure is logged and faults <see cref="Task"/>.</summary>
        public void Start()
        {
            lock (this.sync)
            {
                if (this.running)
                    return;
                if (this.completion.Task.IsCompleted)
                    this.completion = new TaskCompletionSource<object>();
                this.StartCore();
            }
        }

        public void Stop()
        {
            lock (this.sync)
            {
                var error = this.StopCore();
                if (error != null)
                    this.completion.TrySetException(error);
                else
                    this.completion.TrySetResult(null);
            }
        }

        /// <summary>Stops and starts the service again without completing <see cref="Task"/>.</summary>
        public void Restart()
        {
            lock (this.sync)
            {
                Logger.Information("Restarting " + this.FriendlyName + "...");
                this.StopCore();
                this.StartCore();
            }
        }

        /// <summary>Calls OnStop when the service is running; returns what it threw, after logging it.</summary>
        private Exception StopCore()
        {
            if (!this.running)
                return null;

            this.running = false;
            try
            {
                this.OnStop();
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error("Error stopping " + this.FriendlyName + ": " + ex.Message, ex);
                return ex;
            }
        }

        private void StartCore()
        {
            try
            {
                this.OnStart();
                this.running = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting " + this.FriendlyName + ": " + ex.Message, ex);
                this.completion.TrySetException(ex);
            }
        }

        /// <summary>Returns a <see cref="ServiceBase"/> for <see cref="ServiceBase.Run(ServiceBase)"/> (mono-service on this machine).</summary>
        public ServiceBase GetWindowsService() => new HostedService(this);

        private sealed class HostedService : ServiceBase
        {
            private readonly PrivobexService service;

            public HostedService(PrivobexService service)
            {
                this.service = service;
                this.ServiceName = service.Name;
                this.CanStop = true;
                this.CanShutdown = true;
            }

            protected override void OnStart(string[] args)
            {
                HostedInstance = this.service;
                this.service.Start();
                var task = this.service.Task;
                if (task.IsFaulted)
                    throw task.Exception.InnerException;
            }

            protected override void OnStop() => this.service.Stop();
            protected override void OnShutdown() => this.service.Stop();
        }
    }

    public enum ServiceControllerActionType
    {
        None,
        Restart
    }

    public sealed class ServiceControllerAction
    {
        public ServiceControllerAction(ServiceControllerActionType type, TimeSpan delay)
        {
            this.Type = type;
            this.Delay = delay;
        }

        public ServiceControllerActionType Type { get; }
        public TimeSpan Delay { get; }
    }

    public sealed class ServiceFailureActions
    {
        /// <param name="resetPeriod">Time without failures after which the failure count resets; null for never.</param>
        public ServiceFailureActions(TimeSpan? resetPeriod, ServiceControllerAction[] actions)
        {
            this.ResetPeriod = resetPeriod;
            this.Actions = actions ?? new ServiceControllerAction[0];
        }

        public TimeSpan? ResetPeriod { get; }
        public ServiceControllerAction[] Actions { get; }
    }

    /// <summary>
    /// An installed service in the service record: the JSON file services.json under the base working directory,
    /// holding one object per service (Name, DisplayName, CommandLine, User, Description, DelayedStart,
    /// FailureActions). Setting a property writes the record at once.
    /// </summary>
    public sealed class WindowsService : IDisposable
    {
        private static readonly object FileLock = new object();
        private readonly string name;

        private WindowsService(string name) => this.name = name;

        internal static string RecordPath => Path.Combine(CoreConfig.BaseWorkingDirectory, "services.json");

        public string Description { set => this.Update(r => r.Description = value); }
        public bool DelayedStart { set => this.Update(r => r.DelayedStart = value); }
        public ServiceFailureActions FailureActions
        {
            set => this.Update(r => r.FailureActions = value == null ? null : new FailureRecord { ResetPeriod = value.ResetPeriod, Actions = value.Actions.Select(a => new ActionRecord { Type = a.Type, Delay = a.Delay }).ToList() });
        }

        /// <summary>Registers a service; throws when one with the name is already installed.</summary>
        public static WindowsService CreateService(string name, string displayName, string commandLine, string user, string password)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A service name is required.", nameof(name));
            lock (FileLock)
            {
                var records = Load();
                if (records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("The specified service already exists.");
                records.Add(new ServiceRecord { Name = name, DisplayName = displayName, CommandLine = commandLine, User = user });
                Save(records);
            }
            return new WindowsService(name);
        }

        /// <summary>Opens an installed service; throws when none has the name.</summary>
        public static WindowsService GetService(string name)
        {
            var service = new WindowsService(name);
            service.Read();
            return service;
        }

        public void Delete()
        {
            lock (FileLock)
            {
                var records = Load();
                if (records.RemoveAll(r => string.Equals(r.Name, this.name, StringComparison.OrdinalIgnoreCase)) == 0)
                    throw NotInstalled();
                Save(records);
            }
        }

        public void Dispose()
        {
        }

        private ServiceRecord Read()
        {
            lock (FileLock)
                return Load().FirstOrDefault(r => string.Equals(r.Name, this.name, StringComparison.OrdinalIgnoreCase)) ?? throw NotInstalled();
        }

        private void Update(Action<ServiceRecord> change)
        {
            lock (FileLock)
            {
                var records = Load();
                var record = records.FirstOrDefault(r => string.Equals(r.Name, this.name, StringComparison.OrdinalIgnoreCase)) ?? throw NotInstalled();
                change(record);
                Save(records);
            }
        }

        private static InvalidOperationException NotInstalled() => new InvalidOperationException("The specified service does not exist as an installed service.");

        private static List<ServiceRecord> Load()
        {
            var path = RecordPath;
            return File.Exists(path) ? JsonConvert.DeserializeObject<List<ServiceRecord>>(File.ReadAllText(path)) ?? new List<ServiceRecord>() : new List<ServiceRecord>();
        }

        private static void Save(List<ServiceRecord> records)
        {
            var path = RecordPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(records, Formatting.Indented));
        }

        private sealed class ServiceRecord
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string CommandLine { get; set; }
            public string User { get; set; }
            public string Description { get; set; }
            public bool DelayedStart { get; set; }
            public FailureRecord FailureActions { get; set; }
        }

        private sealed class FailureRecord
        {
            public TimeSpan? ResetPeriod { get; set; }
            public List<ActionRecord> Actions { get; set; } = new List<ActionRecord>();
        }

        private sealed class ActionRecord
        {
            [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
            public ServiceControllerActionType Type { get; set; }
            public TimeSpan Delay { get; set; }
        }
    }
}
