// Stand-in for the outside agent SDK (Privobex.Extensibility.Agents, Privobex.BuildMaster.Extensibility.Agents.*): agent kinds built from a server's stored configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.Extensibility.Agents
{
    public sealed class ServiceRequestedEventArgs : EventArgs
    {
        public ServiceRequestedEventArgs(Type serviceType) => this.ServiceType = serviceType;

        public Type ServiceType { get; }
    }

    /// <summary>An agent on some machine; its services are asked for by interface type.</summary>
    public abstract class Agent : IDisposable
    {
        public virtual event EventHandler<ServiceRequestedEventArgs> ServiceRequested;

        /// <summary>The service, or null when this kind of agent does not offer it.</summary>
        public T TryGetService<T>() where T : class
        {
            this.ServiceRequested?.Invoke(this, new ServiceRequestedEventArgs(typeof(T)));
            return this.GetAgentServiceInternal(typeof(T)) as T;
        }

        public T GetService<T>() where T : class => this.TryGetService<T>() ?? throw new NotSupportedException($"{this.GetType().Name} does not offer {typeof(T).Name}.");

        public abstract RichDescription GetDescription();

        protected abstract object GetAgentServiceInternal(Type serviceType);

        public virtual void Dispose()
        {
        }
    }

    /// <summary>Creates the agent of a stored server.</summary>
    public static class Factory
    {
        public static Task<Agent> CreateAgentAsync(int serverId) => Task.Run<Agent>(() => Privobex.BuildMaster.Extensibility.Agents.BuildMasterAgent.Create(serverId));
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents
{
    using Privobex.Extensibility.Agents;

    public abstract class BuildMasterAgent : Agent
    {
        /// <summary>The agent stored in the configuration of the server row with that id.</summary>
        public static BuildMasterAgent Create(int serverId)
        {
            var server = new DB.Context(false).Servers_GetServerAsync(serverId).GetAwaiter().GetResult().Servers.FirstOrDefault()
                ?? throw new InvalidOperationException($"Server {serverId} was not found.");
            return FromConfiguration(server.Agent_Configuration);
        }

        /// <summary>The agent a persisted agent configuration describes; none stored means the local agent.</summary>
        public static BuildMasterAgent FromConfiguration(string agentConfiguration)
        {
            if (string.IsNullOrWhiteSpace(agentConfiguration))
                return new LocalAgent();

            return Persistence.DeserializeFromPersistedObjectXml(agentConfiguration) as BuildMasterAgent
                ?? throw new InvalidOperationException("The server's agent configuration does not describe an agent.");
        }

        /// <summary>Base working directory of agents on this machine; when not set, a folder under the temporary folder.</summary>
        public static string DefaultBaseWorkingDirectory { get; set; }

        internal static string GetBaseWorkingDirectory() => DefaultBaseWorkingDirectory ?? Path.Combine(Path.GetTempPath(), "privobex-work");
    }

    /// <summary>An agent reached by host name; it behaves as the local agent when the host name resolves to loopback.</summary>
    public abstract class RemoteBuildMasterAgent : BuildMasterAgent
    {
        private LocalAgentServices services;

        [Persistent]
        public string HostName { get; set; }

        protected abstract int DefaultPort { get; }

        public int EffectivePort => this.Port > 0 ? this.Port : this.DefaultPort;

        [Persistent]
        public int Port { get; set; }

        protected void EnsureConnected() => LocalMachine.EnsureReachable(this.HostName, this.EffectivePort);

        protected override object GetAgentServiceInternal(Type serviceType)
        {
            if (this.services == null)
                this.services = new LocalAgentServices(this.EnsureConnected, GetBaseWorkingDirectory());

            return serviceType.IsInstanceOfType(this.services) ? this.services : null;
        }

        public override RichDescription GetDescription() => new RichDescription(this.GetType().Name.Replace("Agent", string.Empty) + " agent on ", new Hilite(this.HostName + ":" + this.EffectivePort));
    }

    /// <summary>The hosted agent, spoken to over TCP.</summary>
    public sealed class TcpAgent : RemoteBuildMasterAgent
    {
        protected override int DefaultPort => 46336;

        [Persistent]
        public string InstanceId { get; set; }

        public AgentEndpoint GetEndpoint() => new AgentEndpoint(this.HostName, this.EffectivePort);
    }

    /// <summary>Adds to <see cref="Privobex.Agents.IFileOperationsExecuter"/> the folder an execution works in.</summary>
    public static class FileOperationsExecuterExtensions
    {
        public static string GetExecutionBaseDirectory(this IFileOperationsExecuter executer, IBuildMasterContext context)
        {
            var folder = context?.ExecutionId != null ? "_E" + context.ExecutionId : "_E0";
            return Path.Combine(executer.GetBaseWorkingDirectory(), folder);
        }
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents.Local
{
    using Privobex.Extensibility.Agents;

    /// <summary>The agent of this machine: its files and processes.</summary>
    public sealed class LocalAgent : BuildMasterAgent
    {
        private readonly LocalAgentServices services = new LocalAgentServices(null, GetBaseWorkingDirectory());

        public override RichDescription GetDescription() => new RichDescription("Local agent");

        protected override object GetAgentServiceInternal(Type serviceType) => serviceType.IsInstanceOfType(this.services) ? this.services : null;
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    /// <summary>An agent over SSH: files and processes but no jobs.</summary>
    public sealed class SshAgent : RemoteBuildMasterAgent
    {
        protected override int DefaultPort => 22;

        [Persistent]
        public string UserName { get; set; }

        public Task PingAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            this.EnsureConnected();
            return Task.CompletedTask;
        }

        protected override object GetAgentServiceInternal(Type serviceType) => serviceType == typeof(IRemoteJobExecuter) ? null : base.GetAgentServiceInternal(serviceType);
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents.PowerShell
{
    /// <summary>An agent over PowerShell remoting; the agent files it needs are copied into its folder on this machine.</summary>
    public sealed class PowerShellAgent : RemoteBuildMasterAgent
    {
        protected override int DefaultPort => 5985;

        [Persistent]
        public string UserName { get; set; }

        public Task CheckAndUpdateAgent(IEnumerable<string> assemblyPaths)
        {
            this.EnsureConnected();
            var install = new AgentEndpoint(this.HostName, this.EffectivePort).InstallPath;
            Directory.CreateDirectory(install);
            foreach (var path in assemblyPaths)
            {
                if (!File.Exists(path))
                    continue;

                var target = Path.Combine(install, Path.GetFileName(path));
                if (!File.Exists(target) || File.GetLastWriteTimeUtc(target) != File.GetLastWriteTimeUtc(path) || new FileInfo(target).Length != new FileInfo(path).Length)
                {
                    File.Copy(path, target, true);
                    File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(path));
                }
            }

            return Task.CompletedTask;
        }
    }
}
