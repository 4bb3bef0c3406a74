// Stand-in for the outside infrastructure model and manual executions (Privobex.BuildMaster.Infrastructure, .ManualExecutions): the infrastructure JSON and its import into the data store.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.ManualExecutions;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.ManualExecutions
{
    public interface IManualExecutionContext
    {
        int ExecutionId { get; }
        CancellationToken CancellationToken { get; }
        ScopedExecutionLog Log { get; }
    }

    /// <summary>A system task run as an execution; stored as persisted XML in the execution's configuration.</summary>
    public abstract class ManualExecution
    {
        public virtual ActiveExecutionStatus GetProgress() => null;

        public abstract Task ExecuteAsync(IManualExecutionContext context);
    }
}

namespace Privobex.BuildMaster.Infrastructure
{
    /// <summary>
    /// Servers, server roles and environments as JSON:
    /// <c>{"Environments":[{"Name":"Test"}],"ServerRoles":[{"Name":"web"}],"Servers":[{"Name":"web01","Active":true,
    /// "AgentConfiguration":"&lt;persisted agent XML&gt;","Roles":["web"],"Environments":["Test"]}]}</c>.
    /// Two models are equal when they hold the same items, whatever their order or the case of names.
    /// </summary>
    public sealed class AllInfrastructureJsonModel : IEquatable<AllInfrastructureJsonModel>
    {
        public AllInfrastructureJsonModel()
        {
        }

        public AllInfrastructureJsonModel(DB.Outputs.Infrastructure infrastructure)
        {
            var roles = infrastructure.ServerRoles ?? new List<Data.Tables.ServerRoles>();
            var environments = infrastructure.Environments ?? new List<Data.Tables.Environments_Extended>();
            this.Environments = environments.Select(e => new NamedJsonModel { Name = e.Environment_Name }).ToList();
            this.ServerRoles = roles.Select(r => new NamedJsonModel { Name = r.ServerRole_Name }).ToList();
            this.Servers = (infrastructure.Servers ?? new List<Data.Tables.Servers>()).Select(s => new ServerJsonModel
            {
                Name = s.Server_Name,
                Active = s.Active_Indicator,
                AgentConfiguration = s.Agent_Configuration,
                Roles = (infrastructure.ServerRoleServers ?? new List<Data.Tables.ServerRoleServers>()).Where(l => l.Server_Id == s.Server_Id)
                    .Select(l => roles.FirstOrDefault(r => r.ServerRole_Id == l.ServerRole_Id)?.ServerRole_Name).Where(n => n != null).ToList(),
                Environments = (infrastructure.ServerEnvironments ?? new List<Data.Tables.ServerEnvironments>()).Where(l => l.Server_Id == s.Server_Id)
                    .Select(l => environments.FirstOrDefault(e => e.Environment_Id == l.Environment_Id)?.Environment_Name).Where(n => n != null).ToList()
            }).ToList();
        }

        public List<NamedJsonModel> Environments { get; set; } = new List<NamedJsonModel>();
        public List<NamedJsonModel> ServerRoles { get; set; } = new List<NamedJsonModel>();
        public List<ServerJsonModel> Servers { get; set; } = new List<ServerJsonModel>();

        /// <summary>The model with items and names sorted and names in lower case, as JSON text.</summary>
        private string Canonical()
        {
            IEnumerable<string> Names(IEnumerable<string> names) => (names ?? Enumerable.Empty<string>()).Select(n => n?.ToLowerInvariant()).OrderBy(n => n, StringComparer.Ordinal);
            var canonical = new
            {
                Environments = Names(this.Environments?.Select(e => e.Name)),
                ServerRoles = Names(this.ServerRoles?.Select(r => r.Name)),
                Servers = (this.Servers ?? new List<ServerJsonModel>())
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(s => new { Name = s.Name?.ToLowerInvariant(), s.Active, s.AgentConfiguration, Roles = Names(s.Roles), Environments = Names(s.Environments) })
            };
            return JsonConvert.SerializeObject(canonical);
        }

        public bool Equals(AllInfrastructureJsonModel other) => other != null && this.Canonical() == other.Canonical();
        public override bool Equals(object obj) => this.Equals(obj as AllInfrastructureJsonModel);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(this.Canonical());
    }

    public sealed class NamedJsonModel
    {
        public string Name { get; set; }
    }

    public sealed class ServerJsonModel
    {
        public string Name { get; set; }
        public bool Active { get; set; } = true;
        public string AgentConfiguration { get; set; }
        public List<string> Roles { get; set; } = new List<string>();
        public List<string> Environments { get; set; } = new List<string>();
    }
}

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// Imports infrastructure JSON (<see cref="AllInfrastructureJsonModel"/>) into the data store: environments, server roles
    /// and servers are created or updated by name, with each server's roles and environments; with <see cref="Mirror"/>
    /// the ones the JSON lacks are deleted; with <see cref="DryRun"/> the changes are only logged.
    /// </summary>
    public sealed class ImportInfrastructureExecution : ManualExecution
    {
        [Persistent]
        public bool DryRun { get; set; }

        [Persistent]
        public bool IncludeVariables { get; set; }

        [Persistent]
        public bool Mirror { get; set; }

        /// <summary>The JSON as base 64, the persisted form of <see cref="InfrastructureJson"/>.</summary>
        [Persistent]
        public string InfrastructureJsonBase64 { get; set; }

        public byte[] InfrastructureJson
        {
            get => this.InfrastructureJsonBase64 == null ? null : Convert.FromBase64String(this.InfrastructureJsonBase64);
            set => this.InfrastructureJsonBase64 = value == null ? null : Convert.ToBase64String(value);
        }

        public override Task ExecuteAsync(IManualExecutionContext context)
        {
            var log = context.Log;
            var json = this.InfrastructureJson ?? throw new InvalidOperationException("No infrastructure JSON to import.");
            var model = JsonConvert.DeserializeObject<AllInfrastructureJsonModel>(PrivobexLib.UTF8Encoding.GetString(json))
                ?? throw new InvalidOperationException("The infrastructure JSON is empty.");

            log.LogInformation($"Importing {model.Environments.Count} environment(s), {model.ServerRoles.Count} server role(s) and {model.Servers.Count} server(s){(this.DryRun ? " (dry run)" : string.Empty)}...");
            if (this.IncludeVariables)
                log.LogDebug("The infrastructure JSON carries no variables.");

            DB.Write(() =>
            {
                var environments = this.Sync(log, "Environments", "Environment_Id", "Environment_Name", model.Environments.Select(e => e.Name), null);
                var roles = this.Sync(log, "ServerRoles", "ServerRole_Id", "ServerRole_Name", model.ServerRoles.Select(r => r.Name), null);
                var servers = this.Sync(log, "Servers", "Server_Id", "Server_Name", model.Servers.Select(s => s.Name), (row, name) =>
                {
                    var server = model.Servers.First(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                    row["Active_Indicator"] = server.Active ? "Y" : "N";
                    row["Agent_Configuration"] = server.AgentConfiguration;
                    if (row["ServerStatus_Code"] == null)
                        row["ServerStatus_Code"] = Data.Domains.ServerStatus.Unknown;
                    if (row["LogServerErrors_Indicator"] == null)
                        row["LogServerErrors_Indicator"] = "Y";
                });

                if (this.DryRun)
                    return 0;

                // Each imported server's role and environment links are replaced by those in the JSON.
                foreach (var server in model.Servers)
                {
                    int serverId = servers[server.Name];
                    DB.Delete(null, "ServerRoleServers", l => (int?)l["Server_Id"] == serverId);
                    DB.Delete(null, "ServerEnvironments", l => (int?)l["Server_Id"] == serverId);
                    foreach (var role in (server.Roles ?? new List<string>()).Where(roles.ContainsKey))
                        DB.Insert(null, "ServerRoleServers", null, new JObject { ["ServerRole_Id"] = roles[role], ["Server_Id"] = serverId });
                    foreach (var environment in (server.Environments ?? new List<string>()).Where(environments.ContainsKey))
                        DB.Insert(null, "ServerEnvironments", null, new JObject { ["Environment_Id"] = environments[environment], ["Server_Id"] = serverId });
                }

                // Links to deleted items go with them.
                var serverIds = DB.Rows("Servers").Select(s => (int?)s["Server_Id"]).ToList();
                var roleIds = DB.Rows("ServerRoles").Select(r => (int?)r["ServerRole_Id"]).ToList();
                var environmentIds = DB.Rows("Environments").Select(e => (int?)e["Environment_Id"]).ToList();
                DB.Delete(null, "ServerRoleServers", l => !serverIds.Contains((int?)l["Server_Id"]) || !roleIds.Contains((int?)l["ServerRole_Id"]));
                DB.Delete(null, "ServerEnvironments", l => !serverIds.Contains((int?)l["Server_Id"]) || !environmentIds.Contains((int?)l["Environment_Id"]));
                return 0;
            });

            log.LogInformation(this.DryRun ? "Dry run complete; nothing was changed." : "Infrastructure imported.");
            return Task.CompletedTask;
        }

        /// <summary>Creates or updates a row per name (and deletes the others when mirroring); returns the ids by name.</summary>
        private Dictionary<string, int> Sync(ILogSink log, string table, string idColumn, string nameColumn, IEnumerable<string> names, Action<JObject, string> fill)
        {
            var ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var wanted = new HashSet<string>(names.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
            var rows = DB.Rows(table);
            foreach (var name in wanted)
            {
                var row = rows.FirstOrDefault(r => string.Equals((string)r[nameColumn], name, StringComparison.OrdinalIgnoreCase));
                log.LogDebug($"{(row == null ? "Creating" : "Updating")} {table} row {name}.");
                if (this.DryRun)
                    continue;

                if (row == null)
                {
                    row = new JObject { [nameColumn] = name };
                    fill?.Invoke(row, name);
                    ids[name] = DB.Insert(null, table, idColumn, row);
                }
                else
                {
                    fill?.Invoke(row, name);
                    ids[name] = (int)row[idColumn];
                }
            }

            if (this.Mirror)
            {
                foreach (var row in rows.Where(r => !wanted.Contains((string)r[nameColumn])))
                {
                    log.LogDebug($"Deleting {table} row {row[nameColumn]}.");
                    if (!this.DryRun)
                        DB.Delete(null, table, r => r == row);
                }
            }

            if (!this.Mirror || this.DryRun)
            {
                foreach (var row in rows.Where(r => !ids.ContainsKey((string)r[nameColumn] ?? string.Empty)))
                    ids[(string)row[nameColumn] ?? string.Empty] = (int)row[idColumn];
            }

            return ids;
        }
    }
}
