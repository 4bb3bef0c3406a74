/*
 * Periodically checks every configured server's agent, records each server's status (Ready,
 * Updating or Error) in the database, and pushes agent files and extensions where the remote copy
 * differs from the local one. RunAsync reads each server's persisted agent configuration and, for
 * TCP, SSH and PowerShell agents, starts a per-server subtask keyed by server ID; other agent
 * types are marked Ready without being contacted. Each check, whether it succeeds or fails, ends
 * by adding the server ID to a static, lock-guarded set. WaitForServerToBeScannedAsync polls that
 * set, so other code can block until a server has been checked at least once. InitializeAsync
 * resets every server to an unknown status before the first run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.Diagnostics;
using Privobex.Agents;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Server Checker")]
    [Description("Scans servers to verify agent connectivity and automatically pushes agent updates as needed.")]
    internal sealed class ServerCheckerRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// Static, so it is shared by every runner instance and by WaitForServerToBeScannedAsync;
        /// every read and write takes a lock on the set itself. Entries persist across runs until
        /// the server stops being returned by the server query.
        /// </summary>
        private static readonly SortedSet<int> scannedServers = new SortedSet<int>();
        /// <summary>
        /// Files pushed to TCP agents, resolved next to this assembly by GetAgentAssemblyPaths.
        /// IsUpdateNeeded matches them to the agent's reported files by name, so order does not
        /// matter, but the count must equal the number of files the agent reports or an update is
        /// triggered.
        /// </summary>
        private static readonly string[] AgentAssemblyNames =
        {
            "BuildMaster.Agent.exe",
            "BuildMaster.dll",
            "BuildMasterExtensions.dll",
            "PrivobexLib.dll",
            "Privobex.Agents.dll",
            "Privobex.UPack.dll",
            "Privobex.Agents.Client.dll",
            "Privobex.ExecutionEngine.dll",
            "Newtonsoft.Json.dll",
            "BuildMaster.Agent.exe.config",
            "Privobex.SDK.dll",
            "System.Threading.Tasks.Extensions.dll",
            "System.Management.Automation.dll",
            "System.ValueTuple.dll"
        };
        /// <summary>
        /// Files handed to PowerShell agents; unlike the TCP list it has no agent executable, no
        /// config file and no System.Management.Automation.dll.
        /// </summary>
        private static readonly string[] PowerShellAgentAssemblyNames =
        {
            "BuildMaster.dll",
            "BuildMasterExtensions.dll",
            "PrivobexLib.dll",
            "Privobex.Agents.dll",
            "Privobex.UPack.dll",
            "Privobex.Agents.Client.dll",
            "Privobex.ExecutionEngine.dll",
            "Newtonsoft.Json.dll",
            "Privobex.SDK.dll",
            "System.Threading.Tasks.Extensions.dll",
            "System.ValueTuple.dll"
        };

        /// <summary>
        /// Pairs the extension files to push (full local paths) with the remote extension file
        /// names to remove.
        /// </summary>
        private sealed class ExtensionUpdateInfo
        {
            public ExtensionUpdateInfo()
            {
                // Both properties share one empty array, meaning nothing to push or delete.
                this.Delete = this.Update = new string[0];
            }

            /// <summary>
            /// ToList snapshots both sequences, so later changes to the sources do not alter this
            /// object.
            /// </summary>
            public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
            {
                this.Update = update.ToList();
                this.Delete = delete.ToList();
            }

            public IReadOnlyList<string> Update { get; }
            public IReadOnlyList<string> Delete { get; }
            /// <summary>
            /// OR-ing two non-negative counts is zero only when both are zero, e.g. 0|3 = 3, so
            /// this is true if either list has entries.
            /// </summary>
            public bool Any => (this.Update.Count | this.Delete.Count) != 0;
        }

        /// <summary>
        /// Log context that ties subtask log entries to one server; it sets no requirement,
        /// provider, schedule or event listener and shows no header notification.
        /// </summary>
        [Serializable]
        private sealed class AgentUpdateLogContext : SimpleBuildMasterContext, IBuildMasterLogContext
        {
            public AgentUpdateLogContext(int serverId)
                : base(serverId: serverId)
            {
            }

            public int? RequirementId => null;
            public int? ProviderId => null;
            public int? ScheduleId => null;
            public int? EventListenerId => null;
            public bool DisplayHeaderNotification => false;
        }

        public override TimeSpan StartupDelay => TimeSpan.Zero;
        /// <summary>
        /// AgentUpdaterThrottle is read as seconds, e.g. 300 gives a five-minute interval between
        /// runs.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, BuildMasterConfig.Service.AgentUpdaterThrottle);

        /// <summary>
        /// Waits until the specified server has been scanned by the Server Checker.
        /// </summary>
        /// <param name="serverId">Server ID.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <param name="log">Optional log for the waiting message.</param>
        /// <param name="serverName">Server name used in the waiting message.</param>
        public static async Task WaitForServerToBeScannedAsync(int serverId, CancellationToken cancellationToken, ILogSink log, string serverName)
        {
            // Ensures the waiting message is logged once, not on every five-second poll.
            bool wroteLogMessage = false;
            while (true)
            {
                lock (scannedServers)
                {
                    // Returns immediately if the server was already scanned in this or an earlier
                    // run.
                    if (scannedServers.Contains(serverId))
                        break;
                }

                if (!wroteLogMessage)
                {
                    log?.LogDebug($"Waiting for server {serverName} to be scanned by the Server Checker...");
                    wroteLogMessage = true;
                }

                // Cancellation surfaces as an OperationCanceledException, either here or from
                // Task.Delay during the wait.
                cancellationToken.ThrowIfCancellationRequested();

                await Task.Delay(5000, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resets every server's status to unknown before the first scan so stale statuses from a
        /// previous service run are not shown.
        /// </summary>
        protected override Task InitializeAsync(CancellationToken cancellationToken) => new Context(false).Servers_SetAllUnknownAsync();

        protected async override Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            this.LogDebug("Beginning agent scan...");

            var servers = await new Context(false).Servers_GetServersAsync(false);
            foreach (var server in servers)
            {
                var agent = Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration);
                if (agent is TcpAgent hostedAgent)
                {
                    var endpoint = hostedAgent.GetEndpoint();
                    // The subtask uses the agent's own instance ID if set, otherwise the global
                    // configured one.
                    this.StartSubtask(server.Server_Id, c => CheckAgentAsync(c, server, endpoint, hostedAgent.InstanceId ?? BuildMasterConfig.Agents.InstanceId), $"Scanning {server.Server_Name}...", new AgentUpdateLogContext(server.Server_Id));
                }
                else if (agent is SshAgent ssh)
                {
                    this.StartSubtask(server.Server_Id, c => CheckSshAgentAsync(c, server, ssh), $"Scanning {server.Server_Name}...", new AgentUpdateLogContext(server.Server_Id));
                }
                else if (agent is PowerShellAgent powerShell)
                {
                    this.StartSubtask(server.Server_Id, c => CheckPowerShellAgentAsync(c, server, powerShell), $"Scanning {server.Server_Name}...", new AgentUpdateLogContext(server.Server_Id));
                }
                else
                {
                    // Agents of other types are not contacted; they are reported Ready and marked
                    // scanned so that waiters on them do not block indefinitely.
                    await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready);
                    MarkServerAsScanned(server.Server_Id);
                }
            }

            // Drops IDs of servers that are no longer returned, so a removed server does not stay
            // marked as scanned.
            var serverIds = servers.Select(s => s.Server_Id).ToList();

            lock (scannedServers)
                scannedServers.RemoveWhere(i => !serverIds.Contains(i));
        }

        private static async Task CheckSshAgentAsync(TaskRunnerSubtask<int> context, Servers server, SshAgent agent)
        {
            try
            {
                // A ping that takes longer than 30 seconds is cancelled, reaches the catch below
                // and sets the server to Error.
                using (var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                    await agent.PingAsync(tokenSource.Token).ConfigureAwait(false);

                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready);
            }
            catch (Exception ex)
            {
                if (server.LogServerErrors_Indicator)
                    context.LogError($"Error scanning SSH agent {server.Server_Name}: {ex.Message}", ex);
                else
                    context.LogDebug($"Error scanning SSH agent {server.Server_Name}: {ex.Message}");

                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Error);
            }
            finally
            {
                // Runs on success and failure alike, so waiters are released either way and cannot
                // tell the two apart.
                MarkServerAsScanned(server.Server_Id);
            }
        }

        /// <summary>
        /// Runs at most two passes: if an update is pushed on the first pass, the loop continues to
        /// reconnect and re-check; if the second pass still finds differences, it pushes once more
        /// and stops.
        /// </summary>
        private static async Task CheckAgentAsync(TaskRunnerSubtask<int> context, Servers server, AgentEndpoint endpoint, string instanceId)
        {
            // Declared outside the try so the Error status can still record the agent version when
            // the failure happens after connecting.
            Version version = null;
            try
            {
                bool rescanned = false;
                while (true)
                {
                    bool shouldUpdate;
                    ExtensionUpdateInfo extensionsToUpdate;
                    try
                    {
                        using (var client = new PrivobexAgentClient(AgentType.Windows, endpoint, instanceId))
                        {
                            context.LogDebug($"Attempting to connect to agent at {endpoint}...");

                            await client.ConnectAsync();
                            version = client.MetaServerVersion;

                            context.LogDebug($"Connected to {endpoint} (v{client.MetaServerVersion}); checking status...");

                            try
                            {
                                var status = await client.GetAgentStatusAsync();

                                // Logs the reported assembly list as detail text for diagnosing
                                // why an update was or was not chosen.
                                context.LogDebug("Status received.", string.Join(Environment.NewLine, status.Assemblies));

                                shouldUpdate = IsUpdateNeeded(status);
                                extensionsToUpdate = GetExtensionsToUpdate(status);
                            }
                            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.InstanceIdMismatch)
                            {
                                // An instance ID mismatch is turned into AgentUnavailableException
                                // so the catch below treats it like an unreachable agent.
                                throw new AgentUnavailableException(AgentType.Windows);
                            }
                            catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.AgentNotSupported)
                            {
                                // The agent is too old to report status, so a full agent update is
                                // forced without extension changes.
                                shouldUpdate = true;
                                extensionsToUpdate = new ExtensionUpdateInfo();
                            }
                        }
                    }
                    catch (AgentUnavailableException)
                    {
                        // When the agent cannot be used, the full agent is pushed together with
                        // every loaded extension that has a rooted path, and nothing is deleted.
                        shouldUpdate = true;
                        extensionsToUpdate = new ExtensionUpdateInfo(ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && f.Path.IsPathRooted()).Select(f => f.Path), Enumerable.Empty<string>());
                    }

                    if (shouldUpdate || extensionsToUpdate.Any)
                    {
                        // Status is set to Updating before the push, so the server shows Updating
                        // while files are sent.
                        await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Updating);
                        context.Description = $"Updating {server.Server_Name}...";

                        context.LogDebug("Update needed; connecting to meta agent...");
                        using (var client = new MetaAgentClient(endpoint))
                        {
                            await client.ConnectAsync();
                            context.LogDebug($"Connected to meta agent (v{client.MetaServerVersion}); updating BuildMaster agent...");
                            // Updates go through the meta agent at the same endpoint rather than
                            // through the agent itself, since the agent being replaced may be
                            // unavailable or outdated.
                            await client.UpdateAgentAsync(AgentType.Windows, GetAgentAssemblyPaths(), extensionsToUpdate.Update, extensionsToUpdate.Delete, instanceId);

                            if (!rescanned)
                            {
                                context.LogDebug("BuildMaster agent updated; rescanning...");
                                rescanned = true;
                                continue;
                            }

                            context.LogDebug("BuildMaster agent updated.");
                        }
                    }
                    else
                    {
                        context.LogDebug("Agent is up to date.");
                    }

                    // Reached after an up-to-date check or after the second update; the first
                    // update always loops back via continue.
                    break;
                }

                // Records the version from the last successful connection, which after an update
                // is the version seen on the rescan.
                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready, version?.ToString());
            }
            catch (Exception ex)
            {
                if (server.LogServerErrors_Indicator)
                    context.LogError($"Error scanning Privobex agent {server.Server_Name}: {ex.Message}", ex);
                else
                    context.LogDebug($"Error scanning Privobex agent {server.Server_Name}: {ex.Message}");

                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Error, version?.ToString());
            }
            finally
            {
                MarkServerAsScanned(server.Server_Id);
            }
        }

        private static async Task CheckPowerShellAgentAsync(TaskRunnerSubtask<int> context, Servers server, PowerShellAgent agent)
        {
            try
            {
                // The PowerShell agent receives the file paths beside this assembly and does both
                // the comparison and the update itself.
                await agent.CheckAndUpdateAgent(
                    PowerShellAgentAssemblyNames.Select(n => Path.Combine(Path.GetDirectoryName(typeof(ServerCheckerRunner).Assembly.Location), n))
                ).ConfigureAwait(false);

                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if(server.LogServerErrors_Indicator=="Y")
                    context.LogError($"Error scanning PowerShell agent {server.Server_Name}: {ex.Message}", ex);
                else
                    context.LogDebug($"Error scanning PowerShell agent {server.Server_Name}: {ex.Message}");

                await new Context(false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Error).ConfigureAwait(false);
            }
            finally
            {
                MarkServerAsScanned(server.Server_Id);
            }
        }

        /// <summary>
        /// A missing status or file list counts as needing an update. For example, 14 local files
        /// against 13 reported files returns true at once.
        /// </summary>
        private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
        {
            if (agentInfo?.Files == null)
                return true;

            var localFiles = GetAgentAssemblyPaths().Select(f => new FileInfo(f)).ToList();

            if (localFiles.Count != agentInfo.Files.Count)
                return true;

            // An inner join by file name drops names present on only one side, so a smaller result
            // than the local list means some local file is missing remotely.
            var zippedFiles = localFiles
                .Join(agentInfo.Files, l => l.Name, a => a.Name, (l, a) => (l, a))
                .ToList();

            if (zippedFiles.Count != localFiles.Count)
                return true;

            // Timestamps and lengths must match exactly; a file with the same size but a different
            // UTC write time still triggers an update.
            return !zippedFiles.All(pair => pair.l.LastWriteTimeUtc == pair.a.Time.UtcDateTime && pair.l.Length == pair.a.Size);
        }

        private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
        {
            var dir = BuildMasterConfig.Extensions.ExtensionsPath;
            // With no usable local extensions directory, nothing is pushed or deleted, even if the
            // agent reports extensions.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return new ExtensionUpdateInfo();

            // Keyed by file name without case; two loaded extensions with the same file name in
            // different folders would make ToDictionary throw.
            var localExtensionFiles = ExtensionsManager.GetExtensions()
                .Where(f => f.LoadResult.Loaded && f.Path.IsPathRooted())
                .Select(f => f.Path)
                .ToDictionary(PathEx.GetFileName, FileEx.GetInfo, StringComparer.OrdinalIgnoreCase);

            var remoteExtensionFiles = agentInfo.Extensions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

            // Example: local A.bmx and B.bmx, remote a.bmx with matching size and time plus C.bmx;
            // B.bmx's full path is pushed and C.bmx is deleted.
            return new ExtensionUpdateInfo(
                localExtensionFiles
                    .Select(l => new { l, r = remoteExtensionFiles.GetValueOrDefault(l.Key) })
                    .Where(a => a.r == null || a.r.Size != a.l.Value.Size || a.r.ModifiedTime != a.l.Value.LastWriteTimeUtc)
                    .Select(a => a.l.Value.FullName)
                    .ToList(),
                remoteExtensionFiles
                    .Where(r => !localExtensionFiles.ContainsKey(r.Key))
                    .Select(r => r.Key)
                    .ToList()
            );
        }

        /// <summary>
        /// Lazy sequence, so the directory of this assembly is resolved again each time the paths
        /// are enumerated.
        /// </summary>
        private static IEnumerable<string> GetAgentAssemblyPaths()
        {
            return AgentAssemblyNames
                .Select(n => Path.Combine(Path.GetDirectoryName(typeof(ServerCheckerRunner).Assembly.Location), n));
        }

        /// <summary>
        /// Called from every check path, including failures, so each server is eventually released
        /// to WaitForServerToBeScannedAsync.
        /// </summary>
        private static void MarkServerAsScanned(int serverId)
        {
            lock (scannedServers)
                scannedServers.Add(serverId);
        }
    }
}
