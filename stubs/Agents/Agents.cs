// Stand-in for the outside agent library (Privobex.Agents): agent clients, services and errors, reaching only this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    public enum AgentType
    {
        Windows
    }

    public enum AgentConnectionError
    {
        ConnectionFailed,
        InstanceIdMismatch,
        AgentNotSupported
    }

    public class AgentConnectionException : Exception
    {
        public AgentConnectionException(string message, AgentConnectionError reason = AgentConnectionError.ConnectionFailed)
            : base(message)
        {
            this.Reason = reason;
        }

        public AgentConnectionError Reason { get; }
    }

    /// <summary>Thrown when no agent of the expected type answers at an endpoint that is itself reachable.</summary>
    public class AgentUnavailableException : Exception
    {
        public AgentUnavailableException(AgentType agentType)
            : base($"No {agentType} agent is installed at this endpoint.")
        {
        }
    }

    public class AgentImpersonationException : Exception
    {
    }

    /// <summary>A host name and port; only host names that resolve to loopback addresses can be reached.</summary>
    public sealed class AgentEndpoint
    {
        public AgentEndpoint(string hostName, int port)
        {
            this.HostName = hostName;
            this.Port = port;
        }

        public string HostName { get; }
        public int Port { get; }

        /// <summary>Folder on this machine standing for the agent installed at this endpoint.</summary>
        internal string InstallPath => LocalMachine.GetAgentInstallPath($"{this.HostName}_{this.Port}");

        public override string ToString() => $"{this.HostName}:{this.Port}";
    }

    /// <summary>Reachability and folders of the one machine every agent reaches.</summary>
    public static class LocalMachine
    {
        /// <summary>Root folder under which agents "installed" on this machine keep their files.</summary>
        public static string AgentsRoot { get; set; } = Path.Combine(Path.GetTempPath(), "privobex-agents");

        internal static string GetAgentInstallPath(string key) => Path.Combine(AgentsRoot, string.Concat(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));

        /// <summary>True when every address the host name resolves to is a loopback address.</summary>
        public static bool IsLoopback(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName))
                return false;

            try
            {
                var addresses = Dns.GetHostAddresses(hostName);
                return addresses.Length > 0 && addresses.All(IPAddress.IsLoopback);
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Throws <see cref="AgentConnectionException"/> as a connection to an unreachable server does.</summary>
        public static void EnsureReachable(string hostName, int port)
        {
            if (string.IsNullOrWhiteSpace(hostName))
                throw new AgentConnectionException("No host name is specified for the agent.");

            if (!IsLoopback(hostName))
                throw new AgentConnectionException($"Could not connect to {hostName}:{port}: the host is unreachable.");
        }
    }

    public sealed class HostedAgentFileInfo
    {
        public string Name { get; set; }
        public DateTimeOffset Time { get; set; }
        public long Size { get; set; }
    }

    public sealed class HostedAgentExtensionInfo
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime ModifiedTime { get; set; }
    }

    public sealed class HostedAgentStatus
    {
        public IEnumerable<string> Assemblies { get; set; }
        public IReadOnlyList<HostedAgentFileInfo> Files { get; set; }
        public IReadOnlyList<HostedAgentExtensionInfo> Extensions { get; set; }
    }

    /// <summary>Client of an installed agent; the agent is the folder kept for its endpoint on this machine.</summary>
    public sealed class PrivobexAgentClient : IDisposable
    {
        private readonly AgentType agentType;
        private readonly AgentEndpoint endpoint;
        private readonly string instanceId;
        private bool connected;

        public PrivobexAgentClient(AgentType agentType, AgentEndpoint endpoint, string instanceId)
        {
            this.agentType = agentType;
            this.endpoint = endpoint;
            this.instanceId = instanceId;
        }

        public Version MetaServerVersion { get; private set; }

        public Task ConnectAsync()
        {
            LocalMachine.EnsureReachable(this.endpoint.HostName, this.endpoint.Port);
            var install = new AgentInstallation(this.endpoint.InstallPath);
            if (!install.Exists)
                throw new AgentUnavailableException(this.agentType);

            this.MetaServerVersion = install.Version;
            this.connected = true;
            return Task.CompletedTask;
        }

        public Task<HostedAgentStatus> GetAgentStatusAsync()
        {
            if (!this.connected)
                throw new InvalidOperationException("The client is not connected.");

            var install = new AgentInstallation(this.endpoint.InstallPath);
            if (!string.Equals(install.InstanceId ?? string.Empty, this.instanceId ?? string.Empty, StringComparison.Ordinal))
                throw new AgentConnectionException($"The agent at {this.endpoint} has a different instance ID.", AgentConnectionError.InstanceIdMismatch);

            return Task.FromResult(install.GetStatus());
        }

        public void Dispose() => this.connected = false;
    }

    /// <summary>Client of the meta agent that installs and updates agents at an endpoint.</summary>
    public sealed class MetaAgentClient : IDisposable
    {
        private readonly AgentEndpoint endpoint;

        public MetaAgentClient(AgentEndpoint endpoint) => this.endpoint = endpoint;

        public Version MetaServerVersion { get; private set; }

        public Task ConnectAsync()
        {
            LocalMachine.EnsureReachable(this.endpoint.HostName, this.endpoint.Port);
            this.MetaServerVersion = typeof(MetaAgentClient).Assembly.GetName().Version;
            return Task.CompletedTask;
        }

        /// <summary>Copies the agent files that exist and the extensions to update into the agent's folder; deletes the named extensions.</summary>
        public Task UpdateAgentAsync(AgentType agentType, IEnumerable<string> agentFiles, IReadOnlyList<string> extensionsToUpdate, IReadOnlyList<string> extensionsToDelete, string instanceId)
        {
            if (this.MetaServerVersion == null)
                throw new InvalidOperationException("The client is not connected.");

            var install = new AgentInstallation(this.endpoint.InstallPath);
            install.Install(agentFiles, extensionsToUpdate, extensionsToDelete, instanceId, this.MetaServerVersion);
            return Task.CompletedTask;
        }

        public void Dispose() => this.MetaServerVersion = null;
    }

    /// <summary>The folder of an agent installed on this machine: its files, an "extensions" folder and a "meta" folder.</summary>
    internal sealed class AgentInstallation
    {
        private readonly string path;

        public AgentInstallation(string path) => this.path = path;

        private string ExtensionsPath => Path.Combine(this.path, "extensions");
        private string MetaPath => Path.Combine(this.path, "meta");

        public bool Exists => File.Exists(Path.Combine(this.MetaPath, "version"));
        public string InstanceId => ReadMeta("instance-id");
        public Version Version => Version.TryParse(ReadMeta("version"), out var v) ? v : null;

        public HostedAgentStatus GetStatus()
        {
            var files = Directory.GetFiles(this.path).Select(f => new FileInfo(f)).ToList();
            var extensions = Directory.Exists(this.ExtensionsPath) ? new DirectoryInfo(this.ExtensionsPath).GetFiles() : new FileInfo[0];
            return new HostedAgentStatus
            {
                Assemblies = files.Select(f => f.Name).ToList(),
                Files = files.Select(f => new HostedAgentFileInfo { Name = f.Name, Time = new DateTimeOffset(f.LastWriteTimeUtc), Size = f.Length }).ToList(),
                Extensions = extensions.Select(f => new HostedAgentExtensionInfo { Name = f.Name, Size = f.Length, ModifiedTime = f.LastWriteTimeUtc }).ToList()
            };
        }

        public void Install(IEnumerable<string> files, IEnumerable<string> extensions, IEnumerable<string> deleteExtensions, string instanceId, Version version)
        {
            Directory.CreateDirectory(this.ExtensionsPath);
            Directory.CreateDirectory(this.MetaPath);
            foreach (var file in files ?? Enumerable.Empty<string>())
                CopyKeepingTime(file, this.path);
            foreach (var file in extensions ?? Enumerable.Empty<string>())
                CopyKeepingTime(file, this.ExtensionsPath);
            foreach (var name in deleteExtensions ?? Enumerable.Empty<string>())
                File.Delete(Path.Combine(this.ExtensionsPath, Path.GetFileName(name)));

            File.WriteAllText(Path.Combine(this.MetaPath, "instance-id"), instanceId ?? string.Empty);
            File.WriteAllText(Path.Combine(this.MetaPath, "version"), version.ToString());
        }

        private static void CopyKeepingTime(string source, string targetDirectory)
        {
            if (!File.Exists(source))
                return;

            var target = Path.Combine(targetDirectory, Path.GetFileName(source));
            File.Copy(source, target, true);
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        }

        private string ReadMeta(string name)
        {
            var file = Path.Combine(this.MetaPath, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }

    /// <summary>File operations on the agent's machine.</summary>
    public interface IFileOperationsExecuter
    {
        string GetBaseWorkingDirectory();
        Task CreateDirectoryAsync(string path);
        Task DeleteDirectoryAsync(string path);
        Task<bool> DirectoryExistsAsync(string path);
    }

    public sealed class RemoteProcessStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public sealed class RemoteProcessResult
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
    }

    /// <summary>Runs processes on the agent's machine.</summary>
    public interface IRemoteProcessExecuter
    {
        Task<RemoteProcessResult> ExecuteProcessAsync(RemoteProcessStartInfo startInfo, CancellationToken cancellationToken);
    }

    /// <summary>A unit of work sent to an agent and run there.</summary>
    public abstract class RemoteJob
    {
        public abstract Task<object> ExecuteAsync(CancellationToken cancellationToken);
    }

    /// <summary>Runs <see cref="RemoteJob"/>s on the agent's machine.</summary>
    public interface IRemoteJobExecuter
    {
        Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The services of an agent on this machine. Each call first runs the connection check of the agent that handed it
    /// out, so an agent whose host is not this machine fails on use as an unreachable server does.
    /// </summary>
    public sealed class LocalAgentServices : IFileOperationsExecuter, IRemoteProcessExecuter, IRemoteJobExecuter
    {
        private readonly Action ensureConnected;
        private readonly string baseWorkingDirectory;

        public LocalAgentServices(Action ensureConnected, string baseWorkingDirectory)
        {
            this.ensureConnected = ensureConnected ?? (() => { });
            this.baseWorkingDirectory = baseWorkingDirectory;
        }

        public string GetBaseWorkingDirectory()
        {
            this.ensureConnected();
            return this.baseWorkingDirectory;
        }

        public Task CreateDirectoryAsync(string path)
        {
            this.ensureConnected();
            Directory.CreateDirectory(path);
            return Task.CompletedTask;
        }

        public Task DeleteDirectoryAsync(string path)
        {
            this.ensureConnected();
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            return Task.CompletedTask;
        }

        public Task<bool> DirectoryExistsAsync(string path)
        {
            this.ensureConnected();
            return Task.FromResult(Directory.Exists(path));
        }

        public async Task<RemoteProcessResult> ExecuteProcessAsync(RemoteProcessStartInfo startInfo, CancellationToken cancellationToken)
        {
            this.ensureConnected();
            var psi = new ProcessStartInfo(startInfo.FileName, startInfo.Arguments ?? string.Empty)
            {
                WorkingDirectory = startInfo.WorkingDirectory ?? string.Empty,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(psi))
            using (cancellationToken.Register(() => { try { process.Kill(); } catch { } }))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return new RemoteProcessResult { ExitCode = process.ExitCode, Output = await output.ConfigureAwait(false), Error = await error.ConfigureAwait(false) };
            }
        }

        public Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
        {
            this.ensureConnected();
            return job.ExecuteAsync(cancellationToken);
        }
    }
}
