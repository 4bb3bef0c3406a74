/*
 * Keeps remote build agents current with the assemblies and .bmx extension files that sit beside
 * this service. On each timed run, ExecuteAsync starts one background check per server that is not
 * already being checked. CheckServerAsync deserializes the server's stored agent configuration and
 * routes it to the check for its kind: legacy hosted, TCP, SSH or PowerShell. The TCP and legacy
 * checks compare the agent's reported assembly versions and extension files with local copies,
 * push what differs, and scan again; SSH only pings, and PowerShell hands the work to the agent
 * itself. The outcome of each check is recorded as a server status such as Checking, Updating,
 * Ready, Outdated or Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using System.IO;
using System.IO.Compression;
using Privobex.Data;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Files;
using Privobex.Diagnostics;
using Privobex.IO;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    internal sealed class AgentUpdater : TimedExecuter
    {
        /// <summary>
        /// Files pushed to a TCP agent, resolved next to this assembly by GetAgentAssemblyPaths.
        /// IsUpdateNeeded also uses this list as the expected set, so its length must match the
        /// number of assemblies the agent reports.
        /// </summary>
        private static readonly string[] AgentAssemblyNames =
        {
            "BuildMaster.Agent.exe",
            "BuildMasterCore.dll",
            "BuildMaster.dll",
            "BuildMasterExtensions.dll",
            "PrivobexLib.dll",
            "Privobex.Agents.dll",
            "BuildMaster.Web.Controls.dll",
            "Privobex.Agents.Client.dll",
            "Privobex.ExecutionEngine.dll",
            "Newtonsoft.Json.dll"
        };

        /// <summary>
        /// PowerShell agent payload: the same list without BuildMaster.Agent.exe, plus
        /// Privobex.Agents.PowerShell.dll.
        /// </summary>
        private static readonly string[] PowerShellAgentAssemblyNames =
        {
            "BuildMasterCore.dll",
            "BuildMaster.dll",
            "BuildMasterExtensions.dll",
            "PrivobexLib.dll",
            "Privobex.Agents.dll",
            "Privobex.Agents.PowerShell.dll",
            "BuildMaster.Web.Controls.dll",
            "Privobex.Agents.Client.dll",
            "Privobex.ExecutionEngine.dll",
            "Newtonsoft.Json.dll"
        };

        public override bool AllowTrigger
        {
            get { return true; }
        }

        public override string LogCategory
        {
            get { return "Agent Updates"; }
        }

        protected override int Throttle
        {
            // Minimum spacing between runs is read from service configuration rather than fixed
            // here.
            get { return BuildMasterConfig.Service.AgentUpdaterThrottle; }
        }

        /// <summary>
        /// Runs before the timer starts. Every server returned by
        /// Servers_GetServers(YNIndicator.No) is reset to Unknown, so statuses left over from an
        /// earlier service run are not shown as current.
        /// </summary>
        protected override void OnStarting(EventArgs e)
        {
            using (var context = new Context())
            {
                // ToList reads all rows before any status update is issued on the same context.
                foreach (var server in context.Servers_GetServers(YNIndicator.No).ToList())
                    context.Servers_UpdateServerStatus(server.Server_Id, ServerStatus.Unknown);
            }

            base.OnStarting(e);
        }
        /// <summary>
        /// Only schedules work and does not await it. Each server check runs as a background task
        /// keyed by Server_Id.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken cancellationToken, object triggeredArguments)
        {
            this.LogDebug("Beginning agent scan...");

            // The context is built with throwOnConnectionError set to false. Only rows whose type
            // code is ServerTypeCodes.Server are checked.
            var servers = (await new Context(throwOnConnectionError: false).Servers_GetServersAsync(YNIndicator.No))
                .Where(s => s.ServerType_Code == ServerTypeCodes.Server)
                .ToList();

            foreach (var server in servers)
            {
                // A check still running from an earlier pass is left alone, so one server never
                // has two overlapping checks.
                if (this.IsTaskRunning(server.Server_Id))
                    continue;

                this.StartBackgroundTask(
                    server.Server_Id,
                    c => this.CheckServerAsync(c, server),
                    string.Format("Checking {0}...", server.Server_Name),
                    new AgentUpdateLogContext(server.Server_Id)
                );
            }
        }

        /// <summary>
        /// Marks the server Checking, then dispatches on the runtime type of the deserialized
        /// agent. Each typed branch returns early and sets its own final status. An agent of any
        /// other type falls through to Ready. Any exception escaping a branch, including one from
        /// the TCP update loop or the legacy check, is logged and turns the status into Error.
        /// </summary>
        private async Task CheckServerAsync(BackgroundTaskContext<int> context, Servers server)
        {
            try
            {
                context.LogDebug($"Beginning status check for agent on {server.Server_Name}...");
                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Checking);

                // Disposal of the agent happens when the branch returns, before CheckServerAsync
                // itself completes.
                using (var agent = (BuildMasterAgent)Serialization.Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration))
                {
                    if (agent is IHostedLegacyAgent hostedLegacy)
                    {
                        Legacy.CheckLegacyAgent(context, hostedLegacy, server);
                        return;
                    }
                    else if (agent is TcpAgent tcpAgent)
                    {
                        await CheckAgentAsync(context, server, tcpAgent.GetEndpoint());
                        return;
                    }
                    else if (agent is SshAgent sshAgent)
                    {
                        await CheckSshAgentAsync(context, server, sshAgent);
                        return;
                    }
                    else if (agent is PowerShellAgent psAgent)
                    {
                        await CheckPowerShellAgentAsync(context, server, psAgent);
                        return;
                    }
                }

                // Reached only when the agent matches none of the four handled types.
                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready);
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception while attempting agent update check.", ex.ToString());
                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Error);
            }
        }

        /// <summary>
        /// An SSH agent gets no file push here. A successful ping within 30 seconds means Ready,
        /// while a timeout or any other failure means Error.
        /// </summary>
        private static async Task CheckSshAgentAsync(BackgroundTaskContext<int> context, Servers server, SshAgent agent)
        {
            try
            {
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    await agent.PingAsync(timeoutCts.Token).ConfigureAwait(false);
                }

                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready);
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception while attempting agent update check.", ex.ToString());
                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Error);
            }
        }

        /// <summary>
        /// Loops as check, update, check again until the agent reports matching assembly versions
        /// and no extension differences. Only then is Ready written. There is no retry limit, and
        /// exceptions other than AgentUnavailableException leave the method and are handled by
        /// CheckServerAsync.
        /// </summary>
        private static async Task CheckAgentAsync(BackgroundTaskContext<int> context, Servers server, AgentEndpoint endpoint)
        {
            while (true)
            {
                bool updateNeeded;
                ExtensionUpdateInfo extensionsToUpdate;

                try
                {
                    using (var client = new PrivobexAgentClient(AgentType.TCPAgent, endpoint))
                    {
                        context.LogDebug($"Attempting to connect to agent at {endpoint}...");
                        await client.ConnectAsync();
                        context.LogDebug($"Connected to {endpoint} (v{client.MetaServerVersion}); checking status...");

                        HostedAgentStatus agentInfo;

                        try
                        {
                            // Both comparisons need this status, and both are taken while the
                            // connection is still open.
                            agentInfo = await client.GetAgentStatusAsync();

                            context.LogWithDetails(MessageLevel.Debug, "Status received.", string.Join(Environment.NewLine, agentInfo.Assemblies));

                            updateNeeded = IsUpdateNeeded(agentInfo);
                            extensionsToUpdate = GetExtensionsToUpdate(agentInfo);
                        }
                        catch (AgentConnectionException ex) when (ex.Reason == AgentConnectionError.AgentNotInstalled)
                        {
                            // An agent that is not installed is turned into
                            // AgentUnavailableException, which the outer catch treats as needing a
                            // full install.
                            throw new AgentUnavailableException(AgentType.TCPAgent);
                        }
                    }
                }
                catch (AgentUnavailableException)
                {
                    // No status is available to compare, so every local .bmx file is sent and
                    // nothing is deleted on the agent.
                    updateNeeded = true;
                    if (!string.IsNullOrWhiteSpace(BuildMasterConfig.Extensions.ExtensionsPath) && Directory.Exists(BuildMasterConfig.Extensions.ExtensionsPath))
                    {
                        var localExtensionFiles = Directory.EnumerateFiles(BuildMasterConfig.Extensions.ExtensionsPath, "*.bmx");
                        // The extra EndsWith test is needed because Windows matches a
                        // three-character extension pattern such as "*.bmx" against longer
                        // extensions too, for example ".bmxx".
                        extensionsToUpdate = new ExtensionUpdateInfo(localExtensionFiles.Where(f => f.EndsWith(".bmx", StringComparison.OrdinalIgnoreCase)), Enumerable.Empty<string>());
                    }
                    else
                    {
                        extensionsToUpdate = new ExtensionUpdateInfo();
                    }
                }

                // This is the only exit from the loop. It is reached when the assemblies match and
                // there are no extension files to push or remove.
                if (!updateNeeded && !extensionsToUpdate.Any)
                    break;

                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Updating);
                context.Description = $"Updating {server.Server_Name}...";
                context.LogDebug("Update needed; connecting to meta agent...");

                // The update itself goes through the meta agent at the same endpoint rather than
                // the TCP agent being replaced. After it returns, the loop connects again to
                // verify the result.
                using (var client = new MetaAgentClient(endpoint))
                {
                    await client.ConnectAsync();
                    context.LogDebug($"Connected to meta agent (v{client.MetaServerVersion}); updating BuildMaster agent...");

                    await client.UpdateAgentAsync(AgentType.TCPAgent, GetAgentAssemblyPaths(), extensionsToUpdate.Update, extensionsToUpdate.Delete);

                    context.LogDebug("BuildMaster agent updated; rescanning...");
                }
            }

            context.LogDebug("Agent is up to date.");
            await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready);
        }

        /// <summary>
        /// The agent compares and updates itself from the listed local paths. This method only maps
        /// that outcome to Ready or Error.
        /// </summary>
        private static async Task CheckPowerShellAgentAsync(BackgroundTaskContext<int> context, Servers server, PowerShellAgent agent)
        {
            // Paths are resolved against the directory of this assembly's file, as in
            // GetAgentAssemblyPaths.
            string getPath(string n) => Path.Combine(Path.GetDirectoryName(typeof(AgentUpdater).Assembly.Location), n);

            try
            {
                await agent.CheckAndUpdateAgent(PowerShellAgentAssemblyNames.Select(n => getPath(n))).ConfigureAwait(false);
                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Ready).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                context.LogWithDetails(MessageLevel.Error, "Unhandled exception while attempting agent update check.", ex.ToString());
                await new Context(throwOnConnectionError: false).Servers_UpdateServerStatusAsync(server.Server_Id, ServerStatus.Error).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns true when the agent reports nothing, a different number of assemblies, a set of
        /// names that differs, or any version that differs. For example, with 10 local and 10
        /// remote assemblies where one remote name is different, the join yields 9 pairs, 9 is not
        /// 10, and an update is needed. Direction is not considered: a remote version newer than
        /// the local one also counts.
        /// </summary>
        private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
        {
            if (agentInfo == null)
                return true;

            // Reads the assembly name and version from each local file without loading it. A
            // missing file makes GetAssemblyName throw, which ends the whole check with Error.
            var localAssemblies = GetAgentAssemblyPaths().Select(AssemblyName.GetAssemblyName).ToList();
            if (localAssemblies.Count != agentInfo.Assemblies.Count)
                return true;

            var mapped = localAssemblies.Join(
                agentInfo.Assemblies,
                l => l.Name,
                a => a.Name,
                (l, a) => new { Local = l, Remote = a }
            ).ToList();

            // Equal counts alone do not prove the same set, so the join catches renamed or
            // replaced entries.
            if (mapped.Count != localAssemblies.Count)
                return true;

            return !mapped.All(a => a.Local.Version == a.Remote.Version);
        }

        /// <summary>
        /// Compares local .bmx files with those the agent reports, matching names
        /// case-insensitively. For example, local a.bmx and b.bmx against remote b.bmx with a
        /// different size and remote c.bmx yields Update as the full local paths of a.bmx and
        /// b.bmx, and Delete as c.bmx. Update holds full local paths while Delete holds bare remote
        /// names. A missing or blank extensions directory means nothing to do.
        /// </summary>
        private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
        {
            var dir = BuildMasterConfig.Extensions.ExtensionsPath;
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return new ExtensionUpdateInfo();

            // Keys are bare file names so they can be matched with the names the agent reports.
            // FileEx.GetInfo supplies the size and UTC write time used below.
            var localExtensionFiles = Directory.EnumerateFiles(dir, "*.bmx")
                .Where(f => f.EndsWith(".bmx", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    PathEx.GetFileName,
                    FileEx.GetInfo,
                    StringComparer.OrdinalIgnoreCase
                );

            // ToDictionary throws if the agent reports two extensions whose names differ only by
            // case.
            var remoteExtensionFiles = agentInfo.Extensions.ToDictionary(
                f => f.Name,
                StringComparer.OrdinalIgnoreCase
            );

            // These queries are deferred. ExtensionUpdateInfo evaluates them once, through ToList,
            // while the dictionaries are still in scope.
            return new ExtensionUpdateInfo(
                // to update
                localExtensionFiles.Select(l => new
                    {
                        LocalFile = l,
                        RemoteInfo = remoteExtensionFiles.GetValueOrDefault(l.Key)
                    })
                    .Where(a =>
                        a.RemoteInfo == null
                        || (a.RemoteInfo.Size != a.LocalFile.Value.Size || a.RemoteInfo.ModifiedTime != a.LocalFile.Value.LastWriteTimeUtc)
                    )
                    .Select(a => a.LocalFile.Value.FullName),
                // to delete
                remoteExtensionFiles.Where(r => !localExtensionFiles.ContainsKey(r.Key))
                    .Select(r => r.Key)
            );
        }

        /// <summary>
        /// Resolved against this assembly's own directory, not the process base directory that
        /// Legacy uses.
        /// </summary>
        private static IEnumerable<string> GetAgentAssemblyPaths()
        {
            var agentFilePath = Path.GetDirectoryName(typeof(AgentUpdater).Assembly.Location);
            return AgentAssemblyNames.Select(n => Path.Combine(agentFilePath, n));
        }

        /// <summary>
        /// Holds the two materialized lists the meta agent update needs. Any is what lets the TCP
        /// loop stop once both lists are empty.
        /// </summary>
        private sealed class ExtensionUpdateInfo
        {
            public ExtensionUpdateInfo()
            {
                // Both lists share one empty array, so "nothing to do" never uses null.
                this.Update = this.Delete = new string[0];
            }
            public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
            {
                this.Update = update.ToList();
                this.Delete = delete.ToList();
            }

            public IReadOnlyList<string> Update { get; }
            public IReadOnlyList<string> Delete { get; }
            public bool Any => (this.Update.Count + this.Delete.Count) > 0;
        }

        /// <summary>
        /// Log scope for agent update messages, tied only to a server. The other scope identifiers
        /// are null, and no header notification is shown.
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

        /// <summary>
        /// Check and update path for hosted legacy agents. It is synchronous and writes statuses
        /// through the static DB calls instead of a Context. It decides from the BuildMasterCore
        /// version and extension file differences, and it rescans once after an update rather than
        /// looping.
        /// </summary>
        private static class Legacy
        {
            /// <summary>
            /// Shared payload for both legacy agent kinds. BuildAgentZipFile appends the primary
            /// assembly for each kind.
            /// </summary>
            private static readonly string[] CoreAssemblies = new string[]
            {
                "BuildMaster.dll",
                "BuildMasterCore.dll",
                "BuildMasterExtensions.dll",
                "PrivobexLib.dll",
                "Privobex.Agents.Client.dll",
                "Privobex.Agents.dll",
                "BuildMaster.Web.Controls.dll",
                "Privobex.ExecutionEngine.dll",
                "Newtonsoft.Json.dll"
            };

            /// <summary>
            /// Each zip is built on first use and then reused for the life of the process, so
            /// assemblies replaced on disk later are not picked up. Lazy's default mode also caches
            /// an exception thrown while building.
            /// </summary>
            private static readonly Lazy<byte[]> IISAgentBytes = new Lazy<byte[]>(() => BuildAgentZipFile("BuildMaster.Web.RemoteAgentWebApplication.dll"));
            private static readonly Lazy<byte[]> TCPAgentBytes = new Lazy<byte[]>(() => BuildAgentZipFile("bmtcpagent.exe"));

            /// <summary>
            /// An update runs when the server was marked ForcingUpdate or the agent is found
            /// Outdated. After it, the server is set to Checking and scanned once more, and
            /// whatever that scan reports, even Outdated again, becomes the final status.
            /// </summary>
            public static void CheckLegacyAgent(BackgroundTaskContext<int> context, IHostedLegacyAgent agent, Servers server)
            {
                var status = GetAgentStatus(agent, HostedAgentContext.Instance);
                var serverStatus = status.Item1;

                context.LogDebug(string.Format("Agent for {0} ({1}) reported {2}.", server.Server_Name, server.Server_Id, serverStatus));

                // require update if outdated or we are forcing as well
                if (server.ServerStatus_Code == ServerStatus.ForcingUpdate || serverStatus == ServerStatus.Outdated)
                {
                    context.LogDebug(string.Format("Updating agent for {0} ({1})....", server.Server_Name, server.Server_Id));
                    context.Description = "Updating agent " + server.Server_Name;

                    DB.Servers_UpdateServerStatus(server.Server_Id, ServerStatus.Updating);

                    // LegacyTcpAgent gets the zip built around bmtcpagent.exe. Every other legacy
                    // agent gets the one built around the IIS remote agent assembly.
                    agent.Update(HostedAgentContext.Instance, (agent is LegacyTcpAgent ? TCPAgentBytes.Value : IISAgentBytes.Value), status.Item2.ToUpdate, status.Item2.ToDelete);

                    // run the agent check again
                    context.LogDebug(string.Format("Rescanning agent for {0} ({1})....", server.Server_Name, server.Server_Id));
                    context.Description = "Rescanning agent for " + server.Server_Name;

                    DB.Servers_UpdateServerStatus(server.Server_Id, ServerStatus.Checking);
                    status = GetAgentStatus(agent, HostedAgentContext.Instance);
                    serverStatus = status.Item1;
                }

                DB.Servers_UpdateServerStatus(server.Server_Id, serverStatus);
            }

            /// <summary>
            /// Decides from the agent's BuildMasterCore version compared with this code base's.
            /// Below 4.0, or newer than local, gives Error. Older than local gives Outdated. Equal
            /// versions give Outdated only when extension files differ, otherwise Ready. For
            /// example, local 5.2 against agent 5.1 gives Outdated, and the extension differences
            /// are still returned for the update.
            /// </summary>
            private static Tuple<string, AgentFileUpdates> GetAgentStatus(IHostedLegacyAgent agent, IHostedAgentContext context)
            {
                var serverStatus = ServerStatus.Ready;
                var info = agent.GetHostedAgentInfo(context);
                var extendedFileEntries = GetExtensionUpdates(context, info);

                var currentCoreVersion = typeof(BuildMasterAgent).Assembly.GetName().Version;
                // First throws when the agent reports no BuildMasterCore assembly, and that
                // failure surfaces as Error in CheckServerAsync.
                var coreVersion = info.CoreAssemblies.First(n => n.Name == "BuildMasterCore").Version;
                if (coreVersion < new Version(4, 0))
                {
                    serverStatus = ServerStatus.Error;
                }
                else if (currentCoreVersion < coreVersion) // current code base is behind the what the agent is reporting... should never happen
                {
                    serverStatus = ServerStatus.Error;
                }
                else if (currentCoreVersion > coreVersion) // agent is behind; update needed
                {
                    serverStatus = ServerStatus.Outdated;
                }
                else // core version matches... check the extensions directory
                {
                    if (extendedFileEntries.Any())
                    {
                        serverStatus = ServerStatus.Outdated;
                    }
                }

                ServerStatus.Validate(serverStatus);
                return Tuple.Create(serverStatus, extendedFileEntries);
            }

            /// <summary>
            /// Local extensions come from the context and remote ones from the agent, matched by
            /// name case-insensitively. A file is updated if the remote copy is missing, older, or
            /// a different size; a remote file with no local match is deleted. The newer-date rule
            /// here differs from the TCP path, which reacts to any time difference.
            /// </summary>
            private static AgentFileUpdates GetExtensionUpdates(IHostedAgentContext context, IHostedAgentInfo info)
            {
                if (context == null)
                    throw new ArgumentNullException(nameof(context));
                if (context.ExtensionFiles == null)
                    throw new ArgumentException("ExtensionFiles property cannot return null.", nameof(context));
                if (info == null)
                    throw new ArgumentNullException(nameof(info));
                if (info.ExtensionFiles == null)
                    throw new ArgumentException("ExtensionFiles property cannot return null.", nameof(info));

                var local = context.ExtensionFiles;
                var remote = info.ExtensionFiles;
                var toUpdate = local.GroupJoin(
                        remote,
                        l => l.Name,
                        r => r.Name,
                        (l, r) => new { LX = l, RX = r.FirstOrDefault() },
                        StringComparer.OrdinalIgnoreCase)
                    .Where(x => x.RX == null
                        || x.LX.LastModifiedDate > x.RX.LastModifiedDate
                        || x.LX.Size != x.RX.Size)
                    .Select(x => x.LX);

                var toDelete = remote.GroupJoin(
                        local,
                        r => r.Name,
                        l => l.Name,
                        (r, l) => new { LX = l.FirstOrDefault(), RX = r },
                        StringComparer.OrdinalIgnoreCase)
                    .Where(x => x.LX == null)
                    .Select(x => x.RX);

                // Both sequences stay deferred LINQ queries, so they are evaluated again each time
                // Any() or the agent update enumerates them.
                return new AgentFileUpdates()
                {
                    ToUpdate = toUpdate,
                    ToDelete = toDelete
                };
            }

            /// <summary>
            /// Builds an in-memory zip of the core assemblies plus the given primary assembly, all
            /// read from the process base directory. Each entry carries its source file's last
            /// write time.
            /// </summary>
            private static byte[] BuildAgentZipFile(string primaryAgentAssembly)
            {
                using (var ms = new SlimMemoryStream())
                {
                    // The archive writes its central directory when it is disposed. leaveOpen
                    // keeps the stream usable so ToArray can run after this block closes.
                    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        foreach (var assemblyName in CoreAssemblies.Concat(new[] { primaryAgentAssembly }))
                        {
                            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName);

                            using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                var entry = zip.CreateEntry(assemblyName);
                                entry.LastWriteTime = File.GetLastWriteTimeUtc(localPath);

                                using (var zs = entry.Open())
                                {
                                    fs.CopyTo(zs);
                                }
                            }
                        }
                    }

                    // Taking the bytes inside the inner using would produce an incomplete archive.
                    return ms.ToArray();
                }
            }

            /// <summary>
            /// Extension differences for a legacy agent. Any() must enumerate both lazy sequences,
            /// so it reruns the comparison each time.
            /// </summary>
            internal sealed class AgentFileUpdates
            {
                public IEnumerable<ExtendedFileEntryInfo> ToUpdate { get; set; }
                public IEnumerable<ExtendedFileEntryInfo> ToDelete { get; set; }
                public bool Any()
                {
                    return this.ToUpdate.Any() || this.ToDelete.Any();
                }
            }

            /// <summary>
            /// Process-wide snapshot of this side's core version and visible top-level .bmx files,
            /// taken once on first use. Extensions added or removed afterwards are not seen by
            /// legacy checks.
            /// </summary>
            private sealed class HostedAgentContext : IHostedAgentContext
            {
                private HostedAgentContext()
                {
                    this.CoreVersion = typeof(BuildMasterAgent).Assembly.GetName().Version;
                    // A null file list from the directory query becomes an empty array, so
                    // GetExtensionUpdates sees an empty set instead of failing its null check.
                    var extFiles = (Util.Files.GetDirectoryEntry(
                        new GetDirectoryEntryCommand
                        {
                            Path = BuildMasterConfig.Extensions.ExtensionsPath,
                            IncludeRootPath = true,
                            Recurse = false
                        }
                    ).Entry.Files) ?? new ExtendedFileEntryInfo[0];

                    // Hidden files and names not ending in .bmx, compared case-insensitively, are
                    // dropped. The read-only wrapper keeps callers from changing the shared
                    // snapshot.
                    this.ExtensionFiles = Array.AsReadOnly((
                        from f in extFiles
                        let fx = (ExtendedFileEntryInfo)f
                        where (fx.Attributes & FileAttributes.Hidden) == 0 && fx.Name.EndsWith(".bmx", StringComparison.OrdinalIgnoreCase)
                        select fx).ToArray());
                }

                public static HostedAgentContext Instance => instance.Value;

                public Version CoreVersion { get; }
                public IEnumerable<ExtendedFileEntryInfo> ExtensionFiles { get; }

                /// <summary>
                /// Lazy creation defers the directory scan until the first legacy check and runs it
                /// only once, even if several checks start at the same time.
                /// </summary>
                private static readonly Lazy<HostedAgentContext> instance = new Lazy<HostedAgentContext>(() => new HostedAgentContext());
            }
        }
    }
}
